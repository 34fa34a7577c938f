/*
 * Catches exceptions thrown further down the pipeline, logs them, and replaces the response with
 * an error page when nothing has been sent yet. Its public handlers mirror ErrorPageExtensions but
 * use the ErrorPageService injected at construction. They take request ids from GenerateRequestId
 * rather than TraceIdentifier, and add cache-prevention and X-Request-ID headers to HTML pages.
 * HTML is written as UTF-8 bytes straight to the body, and each outcome is logged. JSON bodies
 * here are camel-cased and carry a timestamp.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Proxy.ErrorPages;

/// <summary>
/// Middleware that handles exceptions and serves dynamic error pages for proxy operations
/// </summary>
public class ErrorPageMiddleware
{
    /// <summary>
    /// The rest of the pipeline; anything it throws passes through InvokeAsync.
    /// </summary>
    private readonly RequestDelegate _next;
    private readonly ILogger<ErrorPageMiddleware> _logger;
    /// <summary>
    /// Injected once when the middleware is built. AddErrorPageServices registers it as a
    /// singleton, so this is the same instance the extension methods resolve.
    /// </summary>
    private readonly ErrorPageService _errorPageService;
    
    public ErrorPageMiddleware(
        RequestDelegate next, 
        ILogger<ErrorPageMiddleware> logger,
        ErrorPageService errorPageService)
    {
        _next = next;
        _logger = logger;
        _errorPageService = errorPageService;
    }
    
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in proxy pipeline");
            
            // Only handle if response hasn't started: a browser gets the page, an API client JSON
            if (!context.Response.HasStarted)
            {
                // Every unhandled exception is reported as InternalError, which maps to 500; the
                // exception's details are logged, never shown to the client. Headers the failed
                // handler set (length, encoding) are cleared first.
                context.Response.Clear();
                // This calls the instance method below, not the HttpContext extension of the same
                // name, because instance methods win overload resolution. As a result, this
                // class's JSON format, headers and logging apply.
                await HandleProxyErrorAsync(context, ErrorType.InternalError);
            }
            else
            {
                // Once headers are sent the status can no longer change, so the exception is left
                // to the server.
                throw; // Re-throw if we can't handle it gracefully
            }
        }
    }
    
    /// <summary>
    /// Handle proxy-specific errors and serve appropriate error pages
    /// </summary>
    public async Task HandleProxyErrorAsync(HttpContext context, ErrorType errorType, string? additionalInfo = null, string? originalUrl = null)
    {
        if (!_errorPageService.ShouldServeErrorPage(context))
        {
            // For non-browser requests, return JSON error or simple text
            await WriteJsonErrorResponseAsync(context, errorType, additionalInfo);
            return;
        }
        
        // HandleErrorAsync does not check ShouldServeErrorPage itself, so calling it directly
        // always produces HTML.
        await HandleErrorAsync(context, errorType, additionalInfo, originalUrl);
    }
    
    /// <summary>
    /// Handle specific error types and serve appropriate error pages
    /// </summary>
    public async Task HandleErrorAsync(HttpContext context, ErrorType errorType, string? additionalInfo = null, string? originalUrl = null)
    {
        try
        {
            // The same generated id goes into the page, the X-Request-ID header and the log entry,
            // so the three can be matched.
            var requestId = _errorPageService.GenerateRequestId();
            var errorResponse = await _errorPageService.GenerateErrorPageAsync(errorType, requestId, additionalInfo, originalUrl);
            
            // Set response properties
            context.Response.StatusCode = errorResponse.StatusCode;
            context.Response.ContentType = errorResponse.ContentType;
            
            // Add security headers
            AddSecurityHeaders(context);
            
            // Add custom headers for debugging
            context.Response.Headers["X-Request-ID"] = requestId;
            // ToString gives the enum member name, e.g. "Timeout".
            context.Response.Headers["X-Error-Type"] = errorType.ToString();
            
            var bytes = Encoding.UTF8.GetBytes(errorResponse.Html);
            // Encoding.UTF8.GetBytes emits no byte-order mark, so the body starts with the HTML
            // itself.
            await context.Response.Body.WriteAsync(bytes);
            
            _logger.LogInformation("Served error page for {ErrorType} (Status: {StatusCode}, RequestId: {RequestId})",
                errorType, errorResponse.StatusCode, requestId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to serve error page for {ErrorType}", errorType);
            
            // Fallback to basic HTTP error
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("Internal Server Error");
        }
    }
    
    /// <summary>
    /// Handle custom error codes with dynamic error pages
    /// </summary>
    public async Task HandleCustomErrorAsync(HttpContext context, int statusCode, string title, string description, string? additionalInfo = null)
    {
        if (!_errorPageService.ShouldServeErrorPage(context))
        {
            // For non-browser requests, return JSON error
            await WriteJsonErrorResponseAsync(context, statusCode, title, description);
            return;
        }
        
        try
        {
            var requestId = _errorPageService.GenerateRequestId();
            // The HTML status comes from the service's response; the log line below records the
            // statusCode that was requested.
            var errorResponse = await _errorPageService.GenerateCustomErrorPageAsync(statusCode, title, description, requestId, additionalInfo);
            
            // Set response properties
            context.Response.StatusCode = errorResponse.StatusCode;
            context.Response.ContentType = errorResponse.ContentType;
            
            // Add security headers
            AddSecurityHeaders(context);
            
            // Add custom headers for debugging
            context.Response.Headers["X-Request-ID"] = requestId;
            
            var bytes = Encoding.UTF8.GetBytes(errorResponse.Html);
            await context.Response.Body.WriteAsync(bytes);
            
            _logger.LogInformation("Served custom error page (Status: {StatusCode}, Title: {Title}, RequestId: {RequestId})",
                statusCode, title, requestId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to serve custom error page for status {StatusCode}", statusCode);
            
            // Fallback to basic HTTP error
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("Internal Server Error");
        }
    }
    
    /// <summary>
    /// Here error is the enum member name rather than a readable title. For ErrorType.NotFound the
    /// body has error "NotFound", statusCode 404 and message "Not Found - Resource not found on
    /// server".
    /// </summary>
    private async Task WriteJsonErrorResponseAsync(HttpContext context, ErrorType errorType, string? additionalInfo = null)
    {
        var statusCode = GetStatusCode(errorType);
        var errorResponse = new
        {
            error = errorType.ToString(),
            message = GetErrorMessage(errorType),
            statusCode,
            requestId = _errorPageService.GenerateRequestId(),
            timestamp = DateTime.UtcNow,
            details = additionalInfo
        };
        
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";
        
        // The camel-case policy leaves these already lower-initial names unchanged, and
        // System.Text.Json writes the timestamp in ISO 8601 form.
        var json = System.Text.Json.JsonSerializer.Serialize(errorResponse, 
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        
        await context.Response.WriteAsync(json);
    }

    /// <summary>
    /// Same shape as the ErrorType overload, without a details field.
    /// </summary>
    private async Task WriteJsonErrorResponseAsync(HttpContext context, int statusCode, string title, string description)
    {
        var errorResponse = new
        {
            error = title,
            message = description,
            statusCode,
            requestId = _errorPageService.GenerateRequestId(),
            timestamp = DateTime.UtcNow
        };
        
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";
        
        var json = System.Text.Json.JsonSerializer.Serialize(errorResponse, 
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        
        await context.Response.WriteAsync(json);
    }
    
    private static void AddSecurityHeaders(HttpContext context)
    {
        var response = context.Response;
        
        // Security headers
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["X-Frame-Options"] = "DENY";
        response.Headers["X-XSS-Protection"] = "1; mode=block";
        response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
        
        // Cache control (no caching for error pages)
        response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
        response.Headers["Pragma"] = "no-cache";
        response.Headers["Expires"] = "0";
    }
    
    private static int GetStatusCode(ErrorType errorType)
    {
        // Matches the table in ErrorPageExtensions. Keep the two aligned so an ErrorType gets the
        // same status whichever path serves it.
        return errorType switch
        {
            ErrorType.ProxyFailed => 502,
            ErrorType.AllTargetsFailed => 503,
            ErrorType.SecurityBlocked => 403,
            ErrorType.DdosBlocked => 429,
            ErrorType.GeoBlocked => 451,
            ErrorType.NotFound => 404,
            ErrorType.Timeout => 504,
            ErrorType.SslError => 526,
            ErrorType.ConnectionRefused => 521,
            ErrorType.DnsError => 523,
            _ => 500
        };
    }
    
    private static string GetErrorMessage(ErrorType errorType)
    {
        // Short "title - reason" strings used only in the JSON message field; the HTML page text
        // comes from ErrorPageService.
        return errorType switch
        {
            ErrorType.ProxyFailed => "Bad Gateway - Invalid response from upstream server",
            ErrorType.AllTargetsFailed => "Service Unavailable - All backend servers are down",
            ErrorType.SecurityBlocked => "Access Denied - Request blocked by security policies",
            ErrorType.DdosBlocked => "Too Many Requests - Rate limit exceeded",
            ErrorType.GeoBlocked => "Unavailable For Legal Reasons - Geographic restriction",
            ErrorType.NotFound => "Not Found - Resource not found on server",
            ErrorType.Timeout => "Gateway Timeout - Upstream server timeout",
            ErrorType.SslError => "Invalid SSL Certificate - SSL certificate error",
            ErrorType.ConnectionRefused => "Web Server Is Down - Origin server refused connection",
            ErrorType.DnsError => "Origin Is Unreachable - DNS resolution failed",
            _ => "Internal Server Error - Unexpected error occurred"
        };
    }
}
