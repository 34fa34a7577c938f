using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroZo.Services.Kortex.Proxy.ErrorPages;

namespace TorroZo.Services.Kortex.Proxy.ErrorPages;

/// <summary>
/// Examples demonstrating how to integrate custom error pages into the TorroZo Kortex proxy
///
/// These examples show various ways to use the error page system for different scenarios
/// </summary>
public class ErrorPageUsageExample
{
    private readonly ILogger<ErrorPageUsageExample> _logger;

    public ErrorPageUsageExample(ILogger<ErrorPageUsageExample> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Example 1: Handle exceptions in proxy route handlers
    /// </summary>
    public async Task HandleProxyErrorsExample(HttpContext context)
    {
        try
        {
            // Your existing proxy logic here
            await SimulateProxyOperation(context);
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("timeout"))
        {
            await context.HandleErrorAsync(ErrorType.Timeout,
                "Backend server timeout");
        }
        // "The SSL connection could not be established" names a connection too: it goes to the SSL case.
        catch (HttpRequestException ex) when (ex.Message.Contains("connection") && !ex.Message.Contains("SSL"))
        {
            await context.HandleErrorAsync(ErrorType.ConnectionRefused,
                "Backend server connection refused");
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("SSL"))
        {
            await context.HandleErrorAsync(ErrorType.SslError,
                "SSL certificate error");
        }
        catch (Exception ex)
        {
            // Only this fallback path logs the exception; the filtered cases above write their
            // error page without logging.
            _logger.LogError(ex, "Unexpected proxy error");
            await context.HandleErrorAsync(ErrorType.ProxyFailed,
                "Unexpected proxy error occurred");
        }
    }

    /// <summary>
    /// Example 2: Handle security violations
    /// </summary>
    public async Task HandleSecurityErrorsExample(HttpContext context)
    {
        // RemoteIpAddress can be null, so a null clientIp reaches the helpers, which take string?.
        var clientIp = context.Connection.RemoteIpAddress?.ToString();

        // Example: DDOS protection check
        if (await IsRateLimitedAsync(clientIp))
        {
            await context.HandleErrorAsync(ErrorType.DdosBlocked,
                $"Rate limit exceeded for IP {clientIp}. Please slow down your requests.");
            // Each failed check returns at once, so at most one error page is written. When every
            // check passes, nothing is written.
            return;
        }

        // Example: Geo blocking check
        var country = await GetClientCountryAsync(clientIp);
        if (await IsCountryBlockedAsync(country))
        {
            await context.HandleErrorAsync(ErrorType.GeoBlocked,
                $"Access from {country} is not permitted due to geographic restrictions.");
            return;
        }

        // Example: Suspicious activity
        if (await IsSuspiciousActivityAsync(context))
        {
            await context.HandleErrorAsync(ErrorType.SecurityBlocked,
                "Access denied due to suspicious activity detected.");
            return;
        }
    }

    /// <summary>
    /// Example 3: Handle custom errors
    /// </summary>
    public async Task HandleCustomErrorsExample(HttpContext context)
    {
        // Example: Legal restriction
        await context.HandleCustomErrorAsync(451, "Content Blocked",
            "This content is not available in your region due to legal restrictions.",
            "Contact support if you believe this is an error.");

        // Example: Custom status with detailed message. A response holds one error page: this one
        // is written only where the one above was not.
        if (context.Response.HasStarted) return;
        await context.HandleCustomErrorAsync(418, "I'm a teapot",
            "The server refuses to brew coffee because it is, permanently, a teapot.",
            "This is a reference to the HTTP 418 status code.");
    }

    /// <summary>
    /// Example 4: Conditional error page handling based on request properties
    /// </summary>
    public async Task HandleConditionalErrorsExample(HttpContext context)
    {
        // The path is lowercased so "/Admin" and ".PHP" still match. A null path makes the "==
        // true" tests false, so it is treated as no match.
        var path = context.Request.Path.Value?.ToLower();
        // An absent User-Agent header gives an empty string, so the Contains check below is false.
        // The user agent is not lowercased, so that match is case-sensitive.
        var userAgent = context.Request.Headers.UserAgent.ToString();

        // Example: Block admin areas for non-authorized users
        if (path?.Contains("/admin") == true && !await IsAuthorizedAsync(context))
        {
            await context.HandleErrorAsync(ErrorType.SecurityBlocked,
                "Access to admin area is restricted.");
            return;
        }

        // Example: Block suspicious user agents
        if (userAgent.Contains("BadBot"))
        {
            await context.HandleErrorAsync(ErrorType.SecurityBlocked,
                "Access denied: User agent is not permitted.");
            return;
        }

        // Example: Reject PHP file requests
        if (path?.EndsWith(".php") == true)
        {
            await context.HandleErrorAsync(ErrorType.NotFound,
                "PHP files are not supported on this server.");
            return;
        }
    }

    /// <summary>
    /// Simulated methods for demonstration
    /// In real implementation, these would connect to your actual systems
    /// </summary>
    private async Task SimulateProxyOperation(HttpContext context)
    {
        // Simulate proxy operation that might fail
        await Task.Delay(100);
    }

    private async Task<bool> IsRateLimitedAsync(string? clientIp)
    {
        // Check rate limiting
        await Task.Delay(1);
        return false;
    }

    private async Task<string> GetClientCountryAsync(string? clientIp)
    {
        // Get client country from IP
        await Task.Delay(1);
        return "US";
    }

    private async Task<bool> IsCountryBlockedAsync(string country)
    {
        // Check against blocked countries list
        await Task.Delay(1);
        return false;
    }

    private async Task<bool> IsSuspiciousActivityAsync(HttpContext context)
    {
        // Check for suspicious patterns
        await Task.Delay(1);
        return false;
    }

    private async Task<bool> IsAuthorizedAsync(HttpContext context)
    {
        // Check user authorization
        await Task.Delay(1);
        return false;
    }

    /// <summary>
    /// Example middleware implementation for comprehensive error handling
    /// </summary>
    public class ExampleMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<ExampleMiddleware> _logger;

        public ExampleMiddleware(RequestDelegate next, ILogger<ExampleMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                // Pre-processing
                if (await IsMaintenanceModeAsync())
                {
                    // Maintenance is checked before the size limit, so it answers every request
                    // regardless of body size.
                    await context.HandleCustomErrorAsync(503, "Service Under Maintenance",
                        "We are currently performing scheduled maintenance. Please try again later.",
                        "Expected completion: 2 hours");
                    return;
                }

                // Request size limit
                if (context.Request.ContentLength > 10 * 1024 * 1024) // 10MB
                {
                    await context.HandleErrorAsync(ErrorType.SecurityBlocked,
                        "Request size exceeds the allowed limit of 10MB.");
                    return;
                }

                // The downstream call is inside the try, so exceptions thrown by later middleware
                // also end in the InternalError page.
                await _next(context);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in middleware");
                await context.HandleErrorAsync(ErrorType.InternalError,
                    "An unexpected error occurred while processing your request.");
            }
        }

        private async Task<bool> IsMaintenanceModeAsync()
        {
            // Check if maintenance mode is active
            await Task.Delay(1);
            return false;
        }
    }

    /// <summary>
    /// Integration with Program.cs - example configuration
    /// </summary>
    public static class ProgramConfigurationExample
    {
        public static void ConfigureServices(IServiceCollection services)
        {
            // Add error page services
            services.AddErrorPageServices();
        }

        public static void ConfigurePipeline(IApplicationBuilder app)
        {
            // Use error page middleware
            app.UseErrorPageMiddleware();
        }
    }
}
