using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Authentication;

/// <summary>
/// Conditional JWT middleware that only applies JWT validation for management domain requests.
/// Proxy traffic (*.torrozo.io, user custom domains) skips JWT validation entirely.
/// </summary>
public class ConditionalJwtMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ConditionalJwtMiddleware> _logger;
    private readonly JwtValidationMiddleware _jwtMiddleware;

    public ConditionalJwtMiddleware(
        RequestDelegate next, 
        ILogger<ConditionalJwtMiddleware> logger,
        JwtValidationMiddleware jwtMiddleware)
    {
        _next = next;
        _logger = logger;
        _jwtMiddleware = jwtMiddleware;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var host = context.Request.Host.Value?.ToLowerInvariant();
        
        // ONLY apply JWT validation to management domain (kortex.localhost)
        // All other traffic (*.torrozo.io, user proxy domains) passes through as-is
        string[] managementDomains = new[] { "kortex.localhost", "localhost:5081", "localhost:5544", "127.0.0.1:5081", "127.0.0.1:5544" };
        
        // Matches the host exactly or as a subdomain, port included, so "api.kortex.localhost"
        // qualifies but "localhost:9999" does not. A request with no host always takes the
        // pass-through branch.
        if (managementDomains.Any(domain => host != null && (host == domain || host.EndsWith("." + domain))))
        {
            _logger.LogDebug("KORTEX CONDITIONAL: Applying JWT validation for management domain {Host}", host);
            // The JWT middleware is handed this request without this middleware's own next
            // delegate, so on success it runs the pipeline it was constructed with.
            await _jwtMiddleware.InvokeAsync(context);
        }
        else
        {
            _logger.LogDebug("KORTEX CONDITIONAL: Skipping JWT validation for proxy domain {Host}", host);
            // Non-management hosts skip every token check and go straight down the pipeline.
            await _next(context);
        }
    }
}
