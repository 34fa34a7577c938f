using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common.Security;

namespace TorroZo.Services.Kortex.Authentication;

/// <summary>
/// Middleware that validates JWT tokens issued by the TorroZo API service
/// and enforces authentication for all Kortex API endpoints.
/// </summary>
public class JwtValidationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<JwtValidationMiddleware> _logger;
    private readonly JwtValidationConfig _config;
    private readonly TokenValidationParameters _tokenValidationParameters;

    public JwtValidationMiddleware(
        RequestDelegate next,
        ILogger<JwtValidationMiddleware> logger,
        IConfiguration configuration)
    {
        _next = next;
        _logger = logger;
        // A missing section falls back to defaults, whose signing key is empty, so the key must
        // come from configuration for any token to verify.
        _config = configuration.GetSection("TorroZo:JwtValidation").Get<JwtValidationConfig>() ?? new JwtValidationConfig();
        
        // Built once per middleware instance; configuration changes after startup are not picked
        // up here.
        _tokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config.SigningKey)),
            ValidateIssuer = true,
            ValidIssuer = _config.Issuer,
            ValidateAudience = true,
            ValidAudiences = _config.ValidAudiences,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromSeconds(30), // Allow 30 seconds clock skew
            RequireExpirationTime = true,
            RequireSignedTokens = true
        };
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var host = context.Request.Host.Value?.ToLowerInvariant();
        
        // ONLY apply JWT validation to management domain (kortex.localhost)
        // All proxy traffic (*.torrozo.io, user domains) should pass through without JWT validation
        var managementDomains = new[] { "kortex.localhost", "localhost:5081", "localhost:5544", "127.0.0.1:5081", "127.0.0.1:5544" };
        
        // Repeats the host check so this middleware gives the same result when it is registered
        // directly, without the conditional wrapper.
        if (!managementDomains.Any(domain => host != null && (host == domain || host.EndsWith("." + domain))))
        {
            _logger.LogDebug("KORTEX AUTH: Skipping JWT validation for proxy domain {Host}", host);
            await _next(context);
            return;
        }
        
        _logger.LogDebug("KORTEX AUTH: Validating JWT for management domain {Host}", host);

        // Skip authentication for certain paths
        if (ShouldSkipAuthentication(context))
        {
            await _next(context);
            return;
        }

        // Any exception thrown while authenticating ends in a 401 response; one from further down
        // the pipeline after authentication succeeds is not caught here.
        try
        {
            // Extract token from Authorization header
            var token = ExtractTokenFromRequest(context);
            if (string.IsNullOrEmpty(token))
            {
                await HandleAuthenticationFailure(context, "Missing authorization token");
                return;
            }

            // Validate the JWT token
            var validationResult = await ValidateTokenAsync(token);
            // Expired, badly signed, wrong issuer or wrong audience tokens all come back as null
            // and get the same "Invalid token" reply.
            if (validationResult == null)
            {
                await HandleAuthenticationFailure(context, "Invalid token");
                return;
            }

            // Set the principal and context from the validated token
            context.User = validationResult;
            // The principal is set first so that anything reading context.User sees the
            // authenticated identity even if claim parsing fails.
            SetTorroZoRequestContext(context, validationResult);

            _logger.LogDebug("Successfully authenticated request for user {UserId}", 
                validationResult.FindFirst("sub")?.Value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during JWT token validation");
            await HandleAuthenticationFailure(context, "Authentication error");
            return;
        }

        await _next(context);
    }

    /// <summary>
    /// Returns true for everything outside /api/, and for /api/ paths starting with one of the
    /// listed prefixes.
    /// </summary>
    private bool ShouldSkipAuthentication(HttpContext context)
    {
        var path = context.Request.Path.Value?.ToLowerInvariant();
        
        // Skip authentication for health checks, metrics and public API endpoints
        string[] skipPaths = new[]
        {
            "/health",
            "/healthz", 
            "/ready",
            "/metrics",
            "/swagger",
            "/favicon.ico",
            "/api/authtest/public",    // Public test endpoint
            "/api/authtest/status",    // Service status
            "/api/config/bootstrap",   // DNS bootstrap config (IP addresses for name servers)
            "/api/config/scopes",      // Scope configuration (required for login)
            "/api/config/stage"        // Deployment stage configuration
        };
        
        // Only requests under /api/ on the management domain require JWT
        if (path != null && !path.StartsWith("/api/"))
        {
            // Requests with no path value fall through to the prefix list, which matches nothing,
            // so they are authenticated.
            return true;
        }

        // This is a prefix match, so "/api/config/stagex" is also skipped.
        return skipPaths.Any(skipPath => path?.StartsWith(skipPath) == true);
    }

    private static string? ExtractTokenFromRequest(HttpContext context)
    {
        // Only the first Authorization value is read; any others are ignored.
        var authHeader = context.Request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;

        // Whatever follows "Bearer " is trimmed; a header of just "Bearer " gives an empty token,
        // which the caller treats as missing.
        return authHeader["Bearer ".Length..].Trim();
    }

    private async Task<ClaimsPrincipal?> ValidateTokenAsync(string token)
    {
        try
        {
            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler { MapInboundClaims = false };
            var validationResult = await tokenHandler.ValidateTokenAsync(token, _tokenValidationParameters);
            
            if (!validationResult.IsValid)
            {
                _logger.LogWarning("Token validation failed: {Exception}", validationResult.Exception?.Message);
                return null;
            }

            // Builds a fresh principal from the validated identity only, so the raw token itself
            // is not kept.
            return new ClaimsPrincipal(validationResult.ClaimsIdentity);
        }
        catch (SecurityTokenExpiredException)
        {
            _logger.LogWarning("Token has expired");
            return null;
        }
        catch (SecurityTokenException ex)
        {
            _logger.LogWarning("Token validation failed: {Message}", ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during token validation");
            return null;
        }
    }

    /// <summary>
    /// The "torrozo" claim is expected to hold a JSON object. If it is malformed, the five
    /// TorroZo.* items are simply not set and the request still proceeds.
    /// </summary>
    private static void SetTorroZoRequestContext(HttpContext context, ClaimsPrincipal principal)
    {
        // Extract the custom TorroZo claims
        var torrozoClaimsJson = principal.FindFirst("torrozo")?.Value;
        if (!string.IsNullOrEmpty(torrozoClaimsJson))
        {
            try
            {
                var torrozoClaims = JsonSerializer.Deserialize<TorroZoTokenClaims>(torrozoClaimsJson);
                if (torrozoClaims != null)
                {
                    context.Items["TorroZo.UserType"] = torrozoClaims.UserType;
                    context.Items["TorroZo.ClientId"] = torrozoClaims.ClientId;
                    context.Items["TorroZo.Roles"] = torrozoClaims.Roles;
                    context.Items["TorroZo.Permissions"] = torrozoClaims.Permissions;
                    context.Items["TorroZo.ClientType"] = torrozoClaims.ClientType;
                }
            }
            catch (JsonException)
            {
                // Handle JSON parsing errors gracefully
            }
        }

        // Also set standard claims for easy access
        context.Items["UserId"] = principal.FindFirst("sub")?.Value;
        // Items are set even when the claim is absent, so readers must expect a null value under
        // these keys.
        context.Items["UserName"] = principal.FindFirst("preferred_username")?.Value;
    }

    /// <summary>
    /// Writes the 401 body directly; if the response has already started, setting the status will
    /// throw.
    /// </summary>
    private async Task HandleAuthenticationFailure(HttpContext context, string reason)
    {
        _logger.LogWarning("Authentication failed for management request {Path}: {Reason}", context.Request.Path, reason);
        
        context.Response.StatusCode = 401;
        context.Response.ContentType = "application/json";
        
        var errorResponse = new
        {
            error = "unauthorized",
            message = reason,
            timestamp = DateTime.UtcNow
        };
        
        await context.Response.WriteAsync(JsonSerializer.Serialize(errorResponse));
    }
}

/// <summary>
/// Configuration for JWT validation middleware
/// </summary>
public class JwtValidationConfig
{
    /// <summary>
    /// The issuer that tokens should be issued by (must match TorroZo API)
    /// </summary>
    public string Issuer { get; set; } = "torrozo-api";
    
    /// <summary>
    /// Valid audiences for tokens
    /// </summary>
    public string[] ValidAudiences { get; set; } = new[] { "torrozo-platform", "oe-api", "oe-kortex" };
    
    /// <summary>
    /// The signing key used to validate tokens (must match TorroZo API exactly)
    /// </summary>
    public string SigningKey { get; set; } = string.Empty;
    
    /// <summary>
    /// Require HTTPS for token transmission
    /// </summary>
    public bool RequireHttps { get; set; } = true;
    
    /// <summary>
    /// Clock skew tolerance in seconds
    /// </summary>
    public int ClockSkewSeconds { get; set; } = 30;
}
