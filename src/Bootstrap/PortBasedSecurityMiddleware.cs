/*
 * Blocks management routes on any port other than the configured management port. The request path
 * is lowercased and prefix-matched against a fixed list, and the port the server accepted the
 * connection on is compared with torrozo:neurons:kortex:corePorts:managementHttp. A mismatch gets
 * a JSON 403 and the pipeline stops there. Every other request passes through to the next
 * middleware.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Bootstrap;

/// <summary>
/// Security middleware that restricts access to management endpoints based on port
/// Management endpoints are only accessible via the management port (8081 by default)
/// </summary>
public class PortBasedSecurityMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<PortBasedSecurityMiddleware> _logger;
    private readonly IConfiguration _configuration;
    
    public PortBasedSecurityMiddleware(RequestDelegate next, ILogger<PortBasedSecurityMiddleware> logger, IConfiguration configuration)
    {
        _next = next;
        _logger = logger;
        _configuration = configuration;
    }
    
    public async Task InvokeAsync(HttpContext context)
    {
        var localPort = context.Connection.LocalPort;
        // Lowercasing makes the match case-insensitive, and a null path becomes "", which matches
        // no prefix.
        var requestPath = context.Request.Path.Value?.ToLowerInvariant() ?? "";
        
        // Check if this is a management endpoint
        var managementEndpoints = new[] { "/api/config", "/api/admin", "/api/management", "/bootstrap" };
        // This is a plain prefix test, so paths such as "/api/configs" or "/bootstrapper" are also
        // treated as management endpoints.
        var isManagementEndpoint = managementEndpoints.Any(path => requestPath.StartsWith(path));
        
        if (isManagementEndpoint)
        {
            // Read from configuration on every matching request. The value 8081 applies when the
            // key is absent.
            var managementPort = _configuration.GetValue<int>("torrozo:neurons:kortex:corePorts:managementHttp", 8081);
            
            // LocalPort is the server-side port of the connection, not the client's port.
            if (localPort != managementPort)
            {
                _logger.LogWarning("SECURITY: Blocked access to management endpoint {Path} from non-management port {Port}. Management endpoints only accessible on port {ManagementPort}",
                    requestPath, localPort, managementPort);
                
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                
                var errorResponse = new
                {
                    error = "access_forbidden",
                    message = "Management endpoints are only accessible via the management port",
                    currentPort = localPort,
                    requiredPort = managementPort,
                    timestamp = DateTime.UtcNow.ToString("O")
                };
                
                await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(errorResponse));
                // Returning without calling _next ends the pipeline with the 403 already written.
                return;
            }
            
            _logger.LogDebug("SECURITY: Allowing access to management endpoint {Path} on management port {Port}", requestPath, localPort);
        }
        
        await _next(context);
    }
}
