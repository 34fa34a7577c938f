using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Bootstrap;

/// <summary>
/// Middleware for handling multi-stage configuration authentication and routing
/// </summary>
public class BootstrapConfigurationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly BootstrapAuthenticationService _bootstrapAuth;
    private readonly ConfigurationStagingService _stagingService;
    private readonly ILogger<BootstrapConfigurationMiddleware> _logger;

    public BootstrapConfigurationMiddleware(
        RequestDelegate next,
        BootstrapAuthenticationService bootstrapAuth,
        ConfigurationStagingService stagingService,
        ILogger<BootstrapConfigurationMiddleware> logger)
    {
        _next = next;
        _bootstrapAuth = bootstrapAuth;
        _stagingService = stagingService;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Requests outside the configuration paths pass through with no IP lookup or stage read.
        if (!IsConfigurationRequest(context))
        {
            await _next(context);
            return;
        }

        var clientIp = GetClientIpAddress(context);
        // The stage is read once, so the whole request is handled under one stage even if it
        // changes meanwhile.
        var currentStage = _stagingService.CurrentStage;

        _logger.LogDebug("Processing configuration request from {ClientIp} in {Stage} stage", clientIp, currentStage);

        try
        {
            // Handle bootstrap stage authentication
            if (currentStage == ConfigurationStage.Bootstrap)
            {
                // On success HandleBootstrapRequestAsync calls the next middleware itself, so this
                // path must not call it again.
                await HandleBootstrapRequestAsync(context, clientIp);
                return;
            }

            // For other stages, authentication is left to downstream middleware
            await HandleLiveRequestAsync(context);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing configuration request from {ClientIp}", clientIp);
            await WriteErrorResponseAsync(context, "Internal server error", System.Net.HttpStatusCode.InternalServerError);
        }
    }

    /// <summary>
    /// Handles bootstrap phase authentication using IP whitelist and shared secret
    /// </summary>
    private async Task HandleBootstrapRequestAsync(HttpContext context, System.Net.IPAddress clientIp)
    {
        var sharedSecret = ExtractSharedSecret(context);
        
        // A missing secret gets 401. A wrong secret, a non-whitelisted IP or bootstrap mode being
        // off all get 403 from the validation below.
        if (string.IsNullOrEmpty(sharedSecret))
        {
            _logger.LogWarning("Bootstrap request from {ClientIp} missing shared secret", clientIp);
            await WriteErrorResponseAsync(context, "Missing bootstrap credentials", System.Net.HttpStatusCode.Unauthorized);
            return;
        }

        var isAuthorized = await _bootstrapAuth.ValidateBootstrapAccessAsync(clientIp, sharedSecret);
        
        if (!isAuthorized)
        {
            _logger.LogWarning("Bootstrap authentication failed for {ClientIp}", clientIp);
            await WriteErrorResponseAsync(context, "Bootstrap authentication failed", System.Net.HttpStatusCode.Forbidden);
            return;
        }

        // Check if the requested scope is allowed in bootstrap mode
        var requestedScope = ExtractRequestedScope(context);
        // A request naming no scope passes here, and RequestedScope is then stored as null.
        if (!string.IsNullOrEmpty(requestedScope) && !_bootstrapAuth.IsScopeAllowed(requestedScope))
        {
            _logger.LogWarning("Bootstrap request from {ClientIp} for unauthorized scope: {Scope}", 
                clientIp, requestedScope);
            await WriteErrorResponseAsync(context, "Scope not allowed in bootstrap mode", System.Net.HttpStatusCode.Forbidden);
            return;
        }

        // Add bootstrap authentication context
        context.Items["IsBootstrapAuthenticated"] = true;
        // Downstream middleware reads these Items keys, so renaming them breaks that link.
        context.Items["AuthenticationStage"] = ConfigurationStage.Bootstrap;
        context.Items["RequestedScope"] = requestedScope;

        _logger.LogInformation("Bootstrap authentication successful for {ClientIp}, scope: {Scope}", 
            clientIp, requestedScope ?? "none");
            
        await _next(context);
    }

    /// <summary>
    /// Handles live phase requests by passing them to downstream middleware
    /// </summary>
    private async Task HandleLiveRequestAsync(HttpContext context)
    {
        // Add authentication stage context for downstream middleware
        context.Items["AuthenticationStage"] = ConfigurationStage.Live;
        
        // Let downstream middleware handle live requests
        await _next(context);
    }

    /// <summary>
    /// Determines if the request is targeting configuration endpoints
    /// </summary>
    private static bool IsConfigurationRequest(HttpContext context)
    {
        var path = context.Request.Path.Value?.ToLowerInvariant();
        // The path is lowercased first, so matching ignores case. "/bootstrap" matches anywhere in
        // the path, not only as a prefix.
        return path?.StartsWith("/api/config") == true || 
               path?.StartsWith("/api/configuration") == true ||
               path?.Contains("/bootstrap") == true;
    }

    /// <summary>
    /// Extracts shared secret from request headers or query parameters
    /// </summary>
    private static string? ExtractSharedSecret(HttpContext context)
    {
        // Check header first
        if (context.Request.Headers.TryGetValue("X-Bootstrap-Secret", out var headerValue))
        {
            // If the header is present, it wins even when its value is empty, and the query
            // parameter is then ignored. Only the first header value is used.
            return headerValue.FirstOrDefault();
        }

        // Fallback to query parameter
        return context.Request.Query["bootstrap_secret"].FirstOrDefault();
    }

    /// <summary>
    /// Extracts requested configuration scope from request 
    /// </summary>
    private static string? ExtractRequestedScope(HttpContext context)
    {
        // Check header first
        if (context.Request.Headers.TryGetValue("X-Config-Scope", out var headerValue))
        {
            // Precedence is header, then query string, then route value.
            return headerValue.FirstOrDefault();
        }

        // Check query parameter
        if (context.Request.Query.TryGetValue("scope", out var queryValue))
        {
            return queryValue.FirstOrDefault();
        }

        // Check route values
        if (context.Request.RouteValues.TryGetValue("scope", out var routeValue))
        {
            return routeValue?.ToString();
        }

        return null;
    }

    /// <summary>
    /// Gets the client's IP address, accounting for proxy headers from a known proxy
    /// </summary>
    private static System.Net.IPAddress GetClientIpAddress(HttpContext context)
    {
        // The connection's address (an IPv4 client on a dual-stack port arrives IPv4-mapped; none in the in-memory test server)
        var remoteIp = context.Connection.RemoteIpAddress;
        // A null connection address is treated as loopback, so forwarding headers are then
        // honoured as well.
        remoteIp = remoteIp is { IsIPv4MappedToIPv6: true } ? remoteIp.MapToIPv4() : remoteIp ?? System.Net.IPAddress.Loopback;

        // Forwarding headers are trusted only from a known proxy, a loopback peer; any other peer is the client itself
        if (!System.Net.IPAddress.IsLoopback(remoteIp))
        {
            return remoteIp;
        }

        // Check for forwarded IP first (when behind load balancer/proxy)
        if (context.Request.Headers.TryGetValue("X-Forwarded-For", out var forwardedFor))
        {
            var firstIp = forwardedFor.FirstOrDefault()?.Split(',').FirstOrDefault()?.Trim();
            if (!string.IsNullOrEmpty(firstIp) && System.Net.IPAddress.TryParse(firstIp, out var parsedForwardedIp))
            {
                return parsedForwardedIp;
            }
        }

        // Check for real IP header
        if (context.Request.Headers.TryGetValue("X-Real-IP", out var realIp))
        {
            var ipString = realIp.FirstOrDefault();
            // An unparsable header value falls through to the next source instead of failing the
            // request.
            if (!string.IsNullOrEmpty(ipString) && System.Net.IPAddress.TryParse(ipString, out var parsedRealIp))
            {
                return parsedRealIp;
            }
        }

        // Fall back to connection remote IP
        return remoteIp;
    }

    /// <summary>
    /// Writes an error response to the client
    /// </summary>
    private static async Task WriteErrorResponseAsync(HttpContext context, string message, System.Net.HttpStatusCode statusCode)
    {
        // Status and content type are set before the body is written.
        context.Response.StatusCode = (int)statusCode;
        context.Response.ContentType = "application/json";
        
        var errorResponse = System.Text.Json.JsonSerializer.Serialize(new
        {
            error = "bootstrap_auth_error",
            message = message,
            timestamp = DateTime.UtcNow,
            stage = "bootstrap"
        }, new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });

        await context.Response.WriteAsync(errorResponse);
    }
}
