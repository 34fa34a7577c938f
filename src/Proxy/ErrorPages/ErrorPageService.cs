/*
 * Builds the HTML error responses the proxy sends to browsers. Each public generator returns an
 * ErrorPageResponse holding the page, status code, content type, error type and request ID.
 * GenerateErrorPageAsync and GenerateCustomErrorPageAsync hand rendering to ErrorPageTemplate,
 * while the service-not-available and protected-port pages load their own named templates through
 * the shared TemplateLoaderService. When rendering throws, each generator catches the exception,
 * logs it, and returns a hard-coded fallback page that does not touch the loader.
 * ShouldServeErrorPage lets a caller first decide whether a request looks like a browser request
 * or an API request.
 */
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;

namespace TorroZo.Services.Kortex.Proxy.ErrorPages;

/// <summary>
/// Holds no per-request state; its only fields are the injected logger and template loader, so one
/// instance can serve concurrent requests as long as the loader allows it.
/// </summary>
public class ErrorPageService : IOEliteService
{
    private readonly ILogger<ErrorPageService> _logger;
    /// <summary>
    /// The same loader is passed into ErrorPageTemplate, so a page built there and a page built
    /// here read from the same template source.
    /// </summary>
    private readonly TemplateLoaderService _templateLoader;
    
    public ErrorPageService(
        ILogger<ErrorPageService> logger,
        TemplateLoaderService templateLoader)
    {
        _logger = logger;
        _templateLoader = templateLoader;
    }
    
    /// <summary>
    /// Only writes a log line; no other method here depends on it having run first.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Error Page Service...");
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Generate comprehensive error page based on error type and context
    /// </summary>
    public async Task<ErrorPageResponse> GenerateErrorPageAsync(
        ErrorType errorType, 
        string? requestId = null, 
        string? additionalInfo = null,
        string? originalUrl = null)
    {
        try
        {
            // The error type picks both the template, through its status code, and the title and
            // description text filled into it.
            var html = await ErrorPageTemplate.GenerateErrorPageAsync(_templateLoader, errorType, requestId, additionalInfo);
            
            // Uses this class's own table, which must agree with the copy in ErrorPageTemplate so
            // that the status sent matches the page that was loaded.
            var statusCode = GetStatusCode(errorType);
            
            _logger.LogInformation("Generated error page for {ErrorType} (Status: {StatusCode}, RequestId: {RequestId})",
                errorType, statusCode, requestId);
            
            return new ErrorPageResponse
            {
                Html = html,
                StatusCode = statusCode,
                ContentType = "text/html; charset=utf-8",
                ErrorType = errorType,
                RequestId = requestId
            };
        }
        catch (Exception ex)
        {
            // On failure the error type and its status are kept, so a DdosBlocked request that
            // hits a template error is answered with 429, as the fallback page body shows.
            _logger.LogError(ex, "Failed to generate error page for {ErrorType}", errorType);
            
            return new ErrorPageResponse
            {
                Html = GenerateFallbackErrorPage(errorType, requestId),
                StatusCode = GetStatusCode(errorType),
                ContentType = "text/html; charset=utf-8",
                ErrorType = errorType,
                RequestId = requestId
            };
        }
    }
    
    /// <summary>
    /// Generate custom error page with specific status code and message
    /// </summary>
    public async Task<ErrorPageResponse> GenerateCustomErrorPageAsync(
        int statusCode, 
        string title, 
        string description,
        string? requestId = null,
        string? additionalInfo = null)
    {
        try
        {
            // The type only selects the template and default text, and the caller's status code is
            // still the one returned; for example 401 maps to SecurityBlocked, so the 403 template
            // is loaded but the response carries 401, and an unlisted code such as 418 loads the
            // 500 template.
            var errorType = GetErrorTypeFromStatusCode(statusCode);
            var html = await ErrorPageTemplate.GenerateErrorPageAsync(_templateLoader, errorType, requestId, additionalInfo);
            
            // If title and description are both empty or null, the template's own text for the
            // derived error type is kept unchanged.
            if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(description))
            {
                // Replacement only works if the rendered template contains the error-title and
                // error-description divs that the regex looks for; otherwise the HTML passes
                // through unchanged.
                html = OverrideErrorContent(html, statusCode, title, description);
            }
            
            _logger.LogInformation("Generated custom error page (Status: {StatusCode}, Title: {Title}, RequestId: {RequestId})",
                statusCode, title, requestId);
            
            return new ErrorPageResponse
            {
                Html = html,
                StatusCode = statusCode,
                ContentType = "text/html; charset=utf-8",
                ErrorType = errorType,
                RequestId = requestId
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate custom error page for status {StatusCode}", statusCode);
            
            // Unlike GenerateErrorPageAsync, a failure here drops the requested status and always
            // answers 500 with the InternalError fallback.
            return new ErrorPageResponse
            {
                Html = GenerateFallbackErrorPage(ErrorType.InternalError, requestId),
                StatusCode = 500,
                ContentType = "text/html; charset=utf-8",
                ErrorType = ErrorType.InternalError,
                RequestId = requestId
            };
        }
    }
    
    /// <summary>
    /// Check if the request should receive an error page (browser vs API)
    /// </summary>
    public bool ShouldServeErrorPage(HttpContext context)
    {
        // Checks run from the cheapest to the most specific, and the first rule that matches
        // returns false; a request that passes all three gets an HTML page.
        var request = context.Request;
        
        // Don't serve error pages for API requests
        if (request.Path.StartsWithSegments("/api") || 
            request.Path.StartsWithSegments("/v1") ||
            request.Path.StartsWithSegments("/v2"))
        {
            return false;
        }
        
        // Don't serve error pages for JSON requests
        var acceptHeader = request.Headers.Accept.ToString();
        if (acceptHeader.Contains("application/json") && 
            !acceptHeader.Contains("text/html"))
        {
            return false;
        }
        
        // Don't serve error pages for AJAX requests
        var contentType = request.ContentType;
        // A JSON request body excludes the request even when its Accept header includes text/html.
        if (!string.IsNullOrEmpty(contentType) && 
            contentType.Contains("application/json"))
        {
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Generate unique request ID for tracking
    /// </summary>
    public string GenerateRequestId()
    {
        // Takes the first 8 of the 32 hex digits in the "N" format and upper-cases them, for
        // example "3F2A9B1C"; at that length, two requests can end up with the same ID.
        return Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    }
    
    /// <summary>
    /// Get HTTP status code based on error type
    /// </summary>
    private static int GetStatusCode(ErrorType errorType)
    {
        // Codes 521, 523 and 526 are outside the standard HTTP set, and InternalError or any
        // unlisted value gives 500; ErrorPageTemplate keeps a matching copy of this table.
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
    /// Get error type from HTTP status code
    /// </summary>
    private static ErrorType GetErrorTypeFromStatusCode(int statusCode)
    {
        // This is not an exact inverse of GetStatusCode: 400 maps to ProxyFailed, whose own status
        // is 502, and 401 shares SecurityBlocked with 403, so a round trip can change the code.
        return statusCode switch
        {
            400 => ErrorType.ProxyFailed,
            401 => ErrorType.SecurityBlocked,
            403 => ErrorType.SecurityBlocked,
            404 => ErrorType.NotFound,
            429 => ErrorType.DdosBlocked,
            451 => ErrorType.GeoBlocked,
            500 => ErrorType.InternalError,
            502 => ErrorType.ProxyFailed,
            503 => ErrorType.AllTargetsFailed,
            504 => ErrorType.Timeout,
            521 => ErrorType.ConnectionRefused,
            523 => ErrorType.DnsError,
            526 => ErrorType.SslError,
            _ => ErrorType.InternalError
        };
    }
    
    /// <summary>
    /// Override error title and description in HTML
    /// </summary>
    private static string OverrideErrorContent(string html, int statusCode, string title, string description)
    {
        // Repeats the caller's emptiness check so the method returns the input untouched when it
        // is called with nothing to replace.
        if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(description))
            return html;
        
        // The builder only holds the text between steps; each Regex.Replace works on a string and
        // the result is wrapped again.
        var result = new System.Text.StringBuilder(html);
        
        // Replace error title if provided
        if (!string.IsNullOrEmpty(title))
        {
            // [^<]* matches only a div whose content contains no tags, so a title div holding
            // nested markup is left as it is.
            var titlePattern = @"<div class=""error-title"">[^<]*</div>";
            var titleReplacement = $"<div class=\"error-title\">{title}</div>";
            // Regex.Replace rewrites every matching div, not just the first one, and the title is
            // inserted as given with no encoding.
            result = new System.Text.StringBuilder(System.Text.RegularExpressions.Regex.Replace(result.ToString(), titlePattern, titleReplacement));
        }
        
        // Replace error description if provided
        if (!string.IsNullOrEmpty(description))
        {
            var descriptionPattern = @"<div class=""error-description"">[^<]*</div>";
            var descriptionReplacement = $"<div class=\"error-description\">{description}</div>";
            result = new System.Text.StringBuilder(System.Text.RegularExpressions.Regex.Replace(result.ToString(), descriptionPattern, descriptionReplacement));
        }
        
        return result.ToString();
    }
    
    /// <summary>
    /// Generate service not available error page for ports with no configured services
    /// </summary>
    public async Task<ErrorPageResponse> GenerateServiceNotAvailableErrorPageAsync(
        string serviceName,
        string? requestId = null,
        string? additionalInfo = null)
    {
        try
        {
            // The template is chosen by file name here rather than by status code, so this page is
            // independent of ErrorPageTemplate's mapping.
            var template = await _templateLoader.LoadTemplateAsync("service-not-available.html");
            
            // Empty request ID or extra info becomes an empty string, so those placeholders
            // disappear; SERVICE_NAME is inserted as passed.
            var variables = new Dictionary<string, string>
            {
                { "REQUEST_ID", !string.IsNullOrEmpty(requestId) ? $"<div class=\"request-id\">Request ID: {requestId}</div>" : "" },
                { "ADDITIONAL_INFO", !string.IsNullOrEmpty(additionalInfo) ? $"<div class=\"additional-info\"><h4>Additional Information</h4><p>{additionalInfo}</p></div>" : "" },
                { "SERVICE_NAME", serviceName }
            };

            var html = _templateLoader.ProcessTemplate(template, variables);
            
            _logger.LogInformation("Generated service not available error page for {ServiceName} (RequestId: {RequestId})", 
                serviceName, requestId);
            
            // Both this success response and the fallback report 404 with NotFound.
            return new ErrorPageResponse
            {
                Html = html,
                StatusCode = 404,
                ContentType = "text/html; charset=utf-8",
                ErrorType = ErrorType.NotFound,
                RequestId = requestId
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate service not available error page for {ServiceName}", serviceName);
            
            // The fallback keeps the service name and request ID but drops additionalInfo.
            return new ErrorPageResponse
            {
                Html = GenerateFallbackServiceNotAvailableErrorPage(serviceName, requestId),
                StatusCode = 404,
                ContentType = "text/html; charset=utf-8",
                ErrorType = ErrorType.NotFound,
                RequestId = requestId
            };
        }
    }
    
    /// <summary>
    /// Generate protected port error page for core service ports
    /// </summary>
    public async Task<ErrorPageResponse> GenerateProtectedPortErrorPageAsync(
        string? requestId = null,
        string? additionalInfo = null)
    {
        try
        {
            // Loaded by name, as in the service-not-available page; both the success path and the
            // fallback answer 403 with SecurityBlocked.
            var template = await _templateLoader.LoadTemplateAsync("403-protected");
            
            var variables = new Dictionary<string, string>
            {
                { "REQUEST_ID", !string.IsNullOrEmpty(requestId) ? $"<div class=\"request-id\">Request ID: {requestId}</div>" : "" },
                { "ADDITIONAL_INFO", !string.IsNullOrEmpty(additionalInfo) ? $"<div class=\"additional-info\"><h4>Additional Information</h4><p>{additionalInfo}</p></div>" : "" }
            };

            var html = _templateLoader.ProcessTemplate(template, variables);
            
            _logger.LogInformation("Generated protected port error page (RequestId: {RequestId})", 
                requestId);
            
            return new ErrorPageResponse
            {
                Html = html,
                StatusCode = 403,
                ContentType = "text/html; charset=utf-8",
                ErrorType = ErrorType.SecurityBlocked,
                RequestId = requestId
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate protected port error page");
            
            return new ErrorPageResponse
            {
                Html = GenerateFallbackProtectedPortErrorPage(requestId),
                StatusCode = 403,
                ContentType = "text/html; charset=utf-8",
                ErrorType = ErrorType.SecurityBlocked,
                RequestId = requestId
            };
        }
    }
    
    /// <summary>
    /// Generate fallback error page for service not available when template loading fails
    /// </summary>
    private static string GenerateFallbackServiceNotAvailableErrorPage(string serviceName, string? requestId)
    {
        // An empty or null request ID omits the paragraph entirely instead of showing a blank
        // label.
        var requestIdHtml = !string.IsNullOrEmpty(requestId) 
            ? $"<p>Request ID: {requestId}</p>" 
            : "";
            
        // Inside this interpolated verbatim string, CSS braces are doubled so that only
        // {serviceName} and {requestIdHtml} are interpolated, and "" stands for a literal quote.
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <title>Service Not Available - Kortex</title>
    <style>
        body {{ font-family: Arial, sans-serif; text-align: center; padding: 50px; background: #f5f5f5; }}
        .container {{ max-width: 500px; margin: 0 auto; background: white; padding: 40px; border-radius: 8px; box-shadow: 0 2px 10px rgba(0,0,0,0.1); }}
        h1 {{ color: #a3e635; margin-bottom: 20px; }}
        p {{ color: #666; line-height: 1.6; }}
        .info {{ background: #f0fdf4; border: 1px solid #a3e635; padding: 15px; border-radius: 5px; margin: 20px 0; }}
    </style>
</head>
<body>
    <div class=""container"">
        <h1>⚙️ Service Not Available</h1>
        <p>The {serviceName} is running but doesn't serve content at this endpoint.</p>
        <div class=""info"">
            <strong>What is this service?</strong><br>
            This is an internal management service designed for API endpoints and internal operations, not web browsing.
        </div>
        {requestIdHtml}
        <p><a href=""javascript:history.back()"">Go Back</a> | <a href=""/"">Home</a></p>
    </div>
</body>
</html>";
    }
    
    /// <summary>
    /// Generate fallback protected port error page when template loading fails
    /// </summary>
    private static string GenerateFallbackProtectedPortErrorPage(string? requestId)
    {
        var requestIdHtml = !string.IsNullOrEmpty(requestId) 
            ? $"<p>Request ID: {requestId}</p>" 
            : "";
            
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <title>Protected Service - Kortex</title>
    <style>
        body {{ font-family: Arial, sans-serif; text-align: center; padding: 50px; background: #f5f5f5; }}
        .container {{ max-width: 500px; margin: 0 auto; background: white; padding: 40px; border-radius: 8px; box-shadow: 0 2px 10px rgba(0,0,0,0.1); }}
        h1 {{ color: #e74c3c; margin-bottom: 20px; }}
        p {{ color: #666; line-height: 1.6; }}
        .warning {{ background: #fff3cd; border: 1px solid #ffeaa7; padding: 15px; border-radius: 5px; margin: 20px 0; }}
    </style>
</head>
<body>
    <div class=""container"">
        <h1>Protected Service</h1>
        <p>This port is reserved for core management services and is not accessible to public visitors.</p>
        <div class=""warning"">
            <strong>Security Notice:</strong> Access to this service is restricted to authorized personnel and systems only.
        </div>
        {requestIdHtml}
        <p><a href=""javascript:history.back()"">Go Back</a> | <a href=""/"">Home</a></p>
    </div>
</body>
</html>";
    }
    
    /// <summary>
    /// Built purely from constants and the status table, so it still renders when the template
    /// loader is the cause of the failure.
    /// </summary>
    private static string GenerateFallbackErrorPage(ErrorType errorType, string? requestId)
    {
        // Uses the type's own status for the heading, the same status the callers' catch blocks send.
        var statusCode = GetStatusCode(errorType);
        var requestIdHtml = !string.IsNullOrEmpty(requestId) 
            ? $"<p>Request ID: {requestId}</p>" 
            : "";
            
        // For example, DdosBlocked with ID "3F2A9B1C" gives the title and heading "Error 429" plus
        // a "Request ID: 3F2A9B1C" paragraph.
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <title>Error {statusCode}</title>
    <style>
        body {{ font-family: Arial, sans-serif; text-align: center; padding: 50px; background: #f5f5f5; }}
        .container {{ max-width: 500px; margin: 0 auto; background: white; padding: 40px; border-radius: 8px; box-shadow: 0 2px 10px rgba(0,0,0,0.1); }}
        h1 {{ color: #e74c3c; margin-bottom: 20px; }}
        p {{ color: #666; line-height: 1.6; }}
    </style>
</head>
<body>
    <div class=""container"">
        <h1>Error {statusCode}</h1>
        <p>An error occurred while processing your request.</p>
        {requestIdHtml}
        <p><a href=""javascript:history.back()"">Go Back</a> | <a href=""/"">Home</a></p>
    </div>
</body>
</html>";
    }
}

/// <summary>
/// Response model for error page generation
/// </summary>
public class ErrorPageResponse
{
    /// <summary>
    /// ContentType defaults to the same value that every generator sets explicitly.
    /// </summary>
    public string Html { get; set; } = string.Empty;
    public int StatusCode { get; set; }
    public string ContentType { get; set; } = "text/html; charset=utf-8";
    public ErrorType ErrorType { get; set; }
    public string? RequestId { get; set; }
}
