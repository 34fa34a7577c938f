/*
 * Turns an ErrorType into a finished HTML page. The type is mapped twice, once to a status code
 * that selects the template through the loader and once to an ErrorInfo holding the code, title
 * and description text. Those values and the request ID fragments go into a placeholder
 * dictionary, and the loader's ProcessTemplate fills them into the template. The class is static
 * and keeps no state, so the loader is passed in with each call.
 */
using System.Text;

namespace TorroZo.Services.Kortex.Proxy.ErrorPages;

/// <summary>
/// HTML template generator for different error types
/// </summary>
public static class ErrorPageTemplate
{
    /// <summary>
    /// Generate comprehensive error page HTML
    /// </summary>
    public static async Task<string> GenerateErrorPageAsync(TemplateLoaderService templateLoader, ErrorType errorType, string? requestId = null, string? additionalInfo = null)
    {
        // Both mappings switch on the same type, so the ERROR_CODE text and the loaded template
        // stay in step.
        var errorInfo = GetErrorInfo(errorType);
        // Must match ErrorPageService.GetStatusCode, because the service reports its own status
        // next to the page this method renders.
        var statusCode = GetStatusCode(errorType);
        
        // Load template file
        var template = await templateLoader.LoadTemplateAsync(statusCode);
        
        // When a request ID is given, it appears twice: inside the ADDITIONAL_INFO block and again
        // in the REQUEST_ID span.
        var variables = new Dictionary<string, string>
        {
            { "ERROR_CODE", errorInfo.Code },
            { "ERROR_TITLE", errorInfo.Title },
            { "ERROR_DESCRIPTION", errorInfo.Description },
            { "ADDITIONAL_INFO", GetAdditionalInfo(requestId, additionalInfo) },
            { "REQUEST_ID", GetRequestId(requestId) }
        };

        // Fills the placeholders through the loader; this method adds no HTML encoding, so the
        // values are inserted as given.
        return templateLoader.ProcessTemplate(template, variables);
    }
    
    private static int GetStatusCode(ErrorType errorType)
    {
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
    
    private static string GetAdditionalInfo(string? requestId, string? additionalInfo)
    {
        // With neither value, the placeholder is blanked; with only a request ID, the block still
        // renders, containing just the ID paragraph.
        if (string.IsNullOrEmpty(additionalInfo) && string.IsNullOrEmpty(requestId))
        {
            return string.Empty;
        }

        // AppendLine ends each line with Environment.NewLine, which only affects whitespace in the
        // output HTML.
        var sb = new StringBuilder();
        sb.AppendLine("<div class=\"additional-info\">");
        sb.AppendLine("<h4>Additional Information</h4>");
        
        if (!string.IsNullOrEmpty(additionalInfo))
        {
            sb.AppendLine($"<p>{additionalInfo}</p>");
        }
        
        if (!string.IsNullOrEmpty(requestId))
        {
            sb.AppendLine($"<p><strong>Request ID:</strong> {requestId}</p>");
        }
        
        sb.AppendLine("</div>");

        return sb.ToString();
    }

    /// <summary>
    /// Separate from the additional-info block so a template can place a short "ID: ..." label on
    /// its own; empty or null input gives an empty string.
    /// </summary>
    private static string GetRequestId(string? requestId)
    {
        if (string.IsNullOrEmpty(requestId))
        {
            return string.Empty;
        }

        return $"<span class=\"request-id\">ID: {requestId}</span>";
    }

    private static ErrorInfo GetErrorInfo(ErrorType errorType)
    {
        // Each Code string equals the status GetStatusCode returns for that type, and
        // InternalError or any unlisted value falls to the 500 text.
        return errorType switch
        {
            ErrorType.ProxyFailed => new ErrorInfo
            {
                Code = "502",
                Title = "Bad Gateway",
                Description = "The server received an invalid response from an upstream server while trying to fulfill your request."
            },
            ErrorType.AllTargetsFailed => new ErrorInfo
            {
                Code = "503",
                Title = "Service Unavailable",
                Description = "All backend servers are currently unavailable. Please try again in a few moments."
            },
            ErrorType.SecurityBlocked => new ErrorInfo
            {
                Code = "403",
                Title = "Access Denied",
                Description = "Your request has been blocked due to security policies. This may be due to suspicious activity or rate limiting."
            },
            ErrorType.DdosBlocked => new ErrorInfo
            {
                Code = "429",
                Title = "Too Many Requests",
                Description = "Your request has been rate limited due to excessive traffic. Please slow down your requests and try again later."
            },
            ErrorType.GeoBlocked => new ErrorInfo
            {
                Code = "451",
                Title = "Unavailable For Legal Reasons",
                Description = "Access to this resource is not available from your geographic location due to legal restrictions."
            },
            ErrorType.NotFound => new ErrorInfo
            {
                Code = "404",
                Title = "Not Found",
                Description = "The requested resource could not be found on this server. Please check the URL and try again."
            },
            ErrorType.Timeout => new ErrorInfo
            {
                Code = "504",
                Title = "Gateway Timeout",
                Description = "The server did not receive a timely response from an upstream server while trying to fulfill your request."
            },
            ErrorType.SslError => new ErrorInfo
            {
                Code = "526",
                Title = "Invalid SSL Certificate",
                Description = "The SSL certificate presented by the origin server is invalid or expired."
            },
            ErrorType.ConnectionRefused => new ErrorInfo
            {
                Code = "521",
                Title = "Web Server Is Down",
                Description = "The origin web server refused the connection. The server may be down or not accepting connections."
            },
            ErrorType.DnsError => new ErrorInfo
            {
                Code = "523",
                Title = "Origin Is Unreachable",
                Description = "The origin server is unreachable. This may be due to DNS resolution issues or network connectivity problems."
            },
            _ => new ErrorInfo
            {
                Code = "500",
                Title = "Internal Server Error",
                Description = "An unexpected error occurred while processing your request. Please try again later."
            }
        };
    }
}

/// <summary>
/// Error information structure
/// </summary>
public class ErrorInfo
{
    /// <summary>
    /// Defaults to empty strings, so an ErrorInfo built without setting values puts blank text into
    /// the template instead of null.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
