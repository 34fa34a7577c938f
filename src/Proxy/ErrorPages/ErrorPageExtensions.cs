/*
 * Registers the error page services and provides HttpContext extension methods that turn a failure
 * into a response. Each public extension resolves the singleton ErrorPageService from the
 * request's services and hands off to a private handler. That handler first asks
 * ShouldServeErrorPage. When it returns false, the handler writes a small JSON body. Otherwise it
 * renders HTML through the service, copies the returned status and content type, adds security
 * headers and writes the page. If rendering or writing throws, a plain-text fallback is written
 * instead.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TorroZo.Services.Kortex.Proxy.ErrorPages;

/// <summary>
/// Extension methods for setting up error page responses in proxy middleware
/// </summary>
public static class ErrorPageExtensions
{
    /// <summary>
    /// Add error page services to the service collection
    /// </summary>
    public static IServiceCollection AddErrorPageServices(this IServiceCollection services)
    {
        // Both are singletons, so every request shares one instance of each. ErrorPageMiddleware
        // and the extension methods below resolve ErrorPageService from the container and fail if
        // this registration was skipped.
        services.AddSingleton<TemplateLoaderService>();
        services.AddSingleton<ErrorPageService>();
        return services;
    }
    
    /// <summary>
    /// Add error page middleware to the application pipeline
    /// </summary>
    public static IApplicationBuilder UseErrorPageMiddleware(this IApplicationBuilder app)
    {
        // The pipeline builds the middleware once and injects ErrorPageService from the container.
        // It only sees exceptions thrown by components registered after it, since it wraps the
        // call to the next delegate.
        return app.UseMiddleware<ErrorPageMiddleware>();
    }
    
    /// <summary>
    /// Generate an error page response for proxy failures
    /// This method works with the proxy middleware to serve dynamic error pages
    /// </summary>
    public static async Task HandleProxyErrorAsync(
        this HttpContext context, 
        ErrorType errorType, 
        string? additionalInfo = null, 
        string? originalUrl = null)
    {
        // GetRequiredService throws when AddErrorPageServices was not called, rather than
        // returning null.
        var errorPageService = context.RequestServices.GetRequiredService<ErrorPageService>();
        
        await HandleErrorPageAsync(context, errorPageService, errorType, additionalInfo, originalUrl);
    }
    
    /// <summary>
    /// Generate an error page response for any error type
    /// </summary>
    public static async Task HandleErrorAsync(
        this HttpContext context, 
        ErrorType errorType, 
        string? additionalInfo = null, 
        string? originalUrl = null)
    {
        // Follows exactly the same path as HandleProxyErrorAsync; both entry points end in
        // HandleErrorPageAsync.
        var errorPageService = context.RequestServices.GetRequiredService<ErrorPageService>();
        
        await HandleErrorPageAsync(context, errorPageService, errorType, additionalInfo, originalUrl);
    }
    
    /// <summary>
    /// Generate a custom error page response with a specific status code
    /// </summary>
    public static async Task HandleCustomErrorAsync(
        this HttpContext context, 
        int statusCode,
        string title,
        string description,
        string? additionalInfo = null)
    {
        // The caller's status code and text go straight into the JSON body and the plain-text
        // fallback. On the HTML path, the status comes from what ErrorPageService returns.
        var errorPageService = context.RequestServices.GetRequiredService<ErrorPageService>();
        
        await HandleCustomErrorPageAsync(context, errorPageService, statusCode, title, description, additionalInfo);
    }
    
    /// <summary>
    /// Generate an error page response for service not available (e.g., public server, API endpoints)
    /// </summary>
    public static async Task HandleServiceNotAvailableErrorAsync(
        this HttpContext context, 
        string serviceName,
        string? additionalInfo = null)
    {
        // serviceName is inserted into the JSON message and the plain-text fallback, so "api
        // gateway" yields "The api gateway is running but doesn't serve content...".
        var errorPageService = context.RequestServices.GetRequiredService<ErrorPageService>();
        
        await HandleServiceNotAvailableErrorPageAsync(context, errorPageService, serviceName, additionalInfo);
    }
    
    /// <summary>
    /// Generate an error page response for protected port access
    /// </summary>
    public static async Task HandleProtectedPortErrorAsync(
        this HttpContext context, 
        string? additionalInfo = null)
    {
        // Takes no status or text; the 403 and the wording are fixed inside
        // HandleProtectedPortErrorPageAsync.
        var errorPageService = context.RequestServices.GetRequiredService<ErrorPageService>();
        
        await HandleProtectedPortErrorPageAsync(context, errorPageService, additionalInfo);
    }
    
    /// <summary>
    /// Shared body of HandleProxyErrorAsync and HandleErrorAsync. The request id is
    /// context.TraceIdentifier on both the HTML and JSON paths, so either format reports the same
    /// id for a given request.
    /// </summary>
    private static async Task HandleErrorPageAsync(
        HttpContext context, 
        ErrorPageService errorPageService, 
        ErrorType errorType, 
        string? additionalInfo = null, 
        string? originalUrl = null)
    {
        // Check if error page should be served
        if (!errorPageService.ShouldServeErrorPage(context))
        {
            // For non-browser requests, return JSON error
            await WriteJsonErrorResponseAsync(context, errorType, additionalInfo);
            // Returning here skips AddSecurityHeaders, so the JSON path sets only status and
            // content type.
            return;
        }
        
        try
        {
            var requestId = context.TraceIdentifier;
            // Awaited inside the try so that a template or rendering failure lands in the catch
            // below instead of escaping to the caller.
            var errorPageResponse = await errorPageService.GenerateErrorPageAsync(
                errorType, 
                requestId, 
                additionalInfo, 
                originalUrl);
            
            // Set response properties
            context.Response.StatusCode = errorPageResponse.StatusCode;
            // Status and content type must be set before the first WriteAsync, because writing the
            // body sends the headers and they can no longer change afterwards.
            context.Response.ContentType = errorPageResponse.ContentType;
            
            // Add security headers
            AddSecurityHeaders(context);
            
            // This WriteAsync overload encodes the string as UTF-8.
            await context.Response.WriteAsync(errorPageResponse.Html);
        }
        catch (Exception)
        {
            // Fallback to simple text response
            context.Response.StatusCode = 500;
            // The fallback drops the ErrorType and reports 500 for any failure while rendering.
            // For example, a Timeout that would have been 504 becomes 500 here.
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("An error occurred while processing your request.");
        }
    }
    
    /// <summary>
    /// Custom counterpart of HandleErrorPageAsync, with the caller supplying status, title and
    /// description instead of an ErrorType.
    /// </summary>
    private static async Task HandleCustomErrorPageAsync(
        HttpContext context, 
        ErrorPageService errorPageService, 
        int statusCode,
        string title,
        string description,
        string? additionalInfo = null)
    {
        // Check if error page should be served
        if (!errorPageService.ShouldServeErrorPage(context))
        {
            // For non-browser requests, return JSON error
            await WriteJsonErrorResponseAsync(context, statusCode, title, description, additionalInfo);
            return;
        }
        
        try
        {
            var requestId = context.TraceIdentifier;
            // title and description go to the service unchanged; how they appear on the page is
            // decided by ErrorPageService.
            var errorPageResponse = await errorPageService.GenerateCustomErrorPageAsync(
                statusCode,
                title,
                description,
                requestId,
                additionalInfo);
            
            // Set response properties
            context.Response.StatusCode = errorPageResponse.StatusCode;
            context.Response.ContentType = errorPageResponse.ContentType;
            
            // Add security headers
            AddSecurityHeaders(context);
            
            await context.Response.WriteAsync(errorPageResponse.Html);
        }
        catch (Exception)
        {
            // The exception is discarded on purpose; the fallback below keeps the caller's status
            // code and description instead of turning it into a 500.
            // Fallback to simple text response
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(description);
        }
    }
    
    /// <summary>
    /// Builds the JSON body for ErrorType errors, taking the status from GetStatusCode and the
    /// error and message from GetErrorInfo. For ErrorType.DdosBlocked this writes status 429 with
    /// error "Too Many Requests".
    /// </summary>
    private static async Task WriteJsonErrorResponseAsync(HttpContext context, ErrorType errorType, string? additionalInfo = null)
    {
        var statusCode = GetStatusCode(errorType);
        var (title, description) = GetErrorInfo(errorType);
        
        // The anonymous type's property names become the JSON keys as written. System.Text.Json's
        // default settings still emit details as null when additionalInfo is not given.
        var errorResponse = new
        {
            error = title,
            message = description,
            statusCode,
            requestId = context.TraceIdentifier,
            details = additionalInfo
        };
        
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";
        
        await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(errorResponse));
    }
    
    /// <summary>
    /// Same body shape as the ErrorType overload, with the caller's status and text in place of the
    /// lookup tables.
    /// </summary>
    private static async Task WriteJsonErrorResponseAsync(HttpContext context, int statusCode, string title, string description, string? additionalInfo = null)
    {
        var errorResponse = new
        {
            error = title,
            message = description,
            statusCode,
            requestId = context.TraceIdentifier,
            details = additionalInfo
        };
        
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";
        
        await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(errorResponse));
    }
    
    /// <summary>
    /// Applied only on the HTML paths. X-Frame-Options DENY stops any site from framing the error
    /// page, and nosniff makes browsers keep to the declared content type.
    /// </summary>
    private static void AddSecurityHeaders(HttpContext context)
    {
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        context.Response.Headers["X-Frame-Options"] = "DENY";
        context.Response.Headers["X-XSS-Protection"] = "1; mode=block";
        context.Response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
    }
    
    private static int GetStatusCode(ErrorType errorType)
    {
        // Any ErrorType without an arm, such as InternalError, falls through to 500. Keep this
        // table in step with GetErrorInfo so the JSON status and title agree, and with the
        // matching table in ErrorPageMiddleware.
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
    
    /// <summary>
    /// Returns the title and sentence used for the JSON error and message fields. The default arm
    /// pairs with the 500 default in GetStatusCode.
    /// </summary>
    private static (string title, string description) GetErrorInfo(ErrorType errorType)
    {
        return errorType switch
        {
            ErrorType.ProxyFailed => ("Bad Gateway", "The server received an invalid response from an upstream server while trying to fulfill your request."),
            ErrorType.AllTargetsFailed => ("Service Unavailable", "All backend servers are currently unavailable. Please try again in a few moments."),
            ErrorType.SecurityBlocked => ("Access Denied", "Your request has been blocked due to security policies. This may be due to suspicious activity or rate limiting."),
            ErrorType.DdosBlocked => ("Too Many Requests", "Your request has been rate limited due to excessive traffic. Please slow down your requests and try again later."),
            ErrorType.GeoBlocked => ("Unavailable For Legal Reasons", "Access to this resource is not available from your geographic location due to legal restrictions."),
            ErrorType.NotFound => ("Not Found", "The requested resource could not be found on this server. Please check the URL and try again."),
            ErrorType.Timeout => ("Gateway Timeout", "The server did not receive a timely response from an upstream server while trying to fulfill your request."),
            ErrorType.SslError => ("Invalid SSL Certificate", "The SSL certificate presented by the origin server is invalid or expired."),
            ErrorType.ConnectionRefused => ("Web Server Is Down", "The origin web server refused the connection. The server may be down or not accepting connections."),
            ErrorType.DnsError => ("Origin Is Unreachable", "The origin server is unreachable. This may be due to DNS resolution issues or network connectivity problems."),
            _ => ("Internal Server Error", "An unexpected error occurred while processing your request. Please try again later.")
        };
    }
    
    /// <summary>
    /// Unlike the generic handlers, the JSON body here has no details field, so additionalInfo
    /// reaches only the HTML page through the service.
    /// </summary>
    private static async Task HandleServiceNotAvailableErrorPageAsync(
        HttpContext context, 
        ErrorPageService errorPageService, 
        string serviceName,
        string? additionalInfo = null)
    {
        // Check if error page should be served
        if (!errorPageService.ShouldServeErrorPage(context))
        {
            // For non-browser requests, return JSON error
            var errorResponse = new
            {
                error = "Service Not Available",
                message = $"The {serviceName} is running but doesn't serve content at this endpoint. This service is designed for API endpoints and internal operations, not web browsing.",
                statusCode = 404,
                requestId = context.TraceIdentifier
            };
            
            context.Response.StatusCode = 404;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(errorResponse));
            return;
        }
        
        try
        {
            var requestId = context.TraceIdentifier;
            // The HTML status comes from the service's response, while the JSON and fallback paths
            // both fix 404.
            var errorPageResponse = await errorPageService.GenerateServiceNotAvailableErrorPageAsync(
                serviceName,
                requestId,
                additionalInfo);
            
            // Set response properties
            context.Response.StatusCode = errorPageResponse.StatusCode;
            context.Response.ContentType = errorPageResponse.ContentType;
            
            // Add security headers
            AddSecurityHeaders(context);
            
            await context.Response.WriteAsync(errorPageResponse.Html);
        }
        catch (Exception)
        {
            // Fallback to simple text response
            context.Response.StatusCode = 404;
            context.Response.ContentType = "text/plain";
            // Only serviceName is interpolated here; additionalInfo is not shown in the fallback
            // text.
            await context.Response.WriteAsync($"Service Not Available - The {serviceName} is running but doesn't serve content at this endpoint.");
        }
    }
    
    /// <summary>
    /// Same three-way pattern for a protected port: 403 on the JSON and fallback paths, and fixed
    /// wording that names no port.
    /// </summary>
    private static async Task HandleProtectedPortErrorPageAsync(
        HttpContext context, 
        ErrorPageService errorPageService,
        string? additionalInfo = null)
    {
        // Check if error page should be served
        if (!errorPageService.ShouldServeErrorPage(context))
        {
            // For non-browser requests, return JSON error
            var errorResponse = new
            {
                error = "Protected Service",
                message = "This port is reserved for core management services and is not accessible to public visitors.",
                statusCode = 403,
                requestId = context.TraceIdentifier
            };
            
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(errorResponse));
            return;
        }
        
        try
        {
            var requestId = context.TraceIdentifier;
            // The service receives only the request id and additionalInfo; the page content for
            // this case is decided there.
            var errorPageResponse = await errorPageService.GenerateProtectedPortErrorPageAsync(
                requestId,
                additionalInfo);
            
            // Set response properties
            context.Response.StatusCode = errorPageResponse.StatusCode;
            context.Response.ContentType = errorPageResponse.ContentType;
            
            // Add security headers
            AddSecurityHeaders(context);
            
            await context.Response.WriteAsync(errorPageResponse.Html);
        }
        catch (Exception)
        {
            // Fallback to simple text response
            context.Response.StatusCode = 403;
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync("Protected Service - This port is reserved for core management services.");
        }
    }
}
