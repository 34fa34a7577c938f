/*
 * Turns security decisions made elsewhere into logged warnings and error responses. Every public
 * method runs the same three steps: pick a client IP string, write one warning through the
 * injected logger with the request path and the method's detail, then await
 * HttpContext.HandleErrorAsync with an ErrorType and a message. The logger is the only state the
 * methods share, and no method keeps anything between calls. Since the warning is written before
 * the response is handed off, a block is logged even if that call throws.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TorroZo.Services.Kortex.Proxy.ErrorPages;
using System;
using System.Threading.Tasks;

namespace TorroZo.Services.Kortex.Proxy.Security;

/// <summary>
/// Security error handler for rate limiting, DDoS protection, and security violations
/// </summary>
public class SecurityErrorHandler
{
    /// <summary>
    /// Used only for the warnings. Each template's named placeholders are filled in order by the
    /// arguments after it, so reordering arguments mislabels the logged fields.
    /// </summary>
    private readonly ILogger<SecurityErrorHandler> _logger;

    /// <summary>
    /// Stores the logger without a null check.
    /// </summary>
    public SecurityErrorHandler(ILogger<SecurityErrorHandler> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Handles rate limit exceeded errors (Code 429)
    /// </summary>
    public async Task HandleRateLimitExceededAsync(HttpContext context, string clientIp = null)
    {
        // A caller-supplied IP wins, so a proxy can pass an address it resolved itself. Otherwise
        // the connection's remote address is used. A missing address gives "unknown" through the
        // null-conditional call rather than throwing.
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        _logger.LogWarning("Rate limit exceeded for IP {ClientIp} accessing {Path}", 
            ip, context.Request.Path);

        // DdosBlocked is the ErrorType used by both this method and HandleTooManyRequestsAsync.
        // This message is the only one that puts the resolved IP into the client-facing text.
        await context.HandleErrorAsync(
            ErrorType.DdosBlocked,
            $"Rate limit exceeded. Please slow down your requests and try again later. (IP: {ip})");
    }

    /// <summary>
    /// Handles general security violation errors (Code 403)
    /// </summary>
    public async Task HandleSecurityViolationAsync(HttpContext context, string reason, string clientIp = null)
    {
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        _logger.LogWarning("Security violation for IP {ClientIp} accessing {Path}: {Reason}", 
            ip, context.Request.Path, reason);

        // The caller's reason is inserted as-is into the message that goes back to the client, not
        // only into the log.
        await context.HandleErrorAsync(
            ErrorType.SecurityBlocked,
            $"Access denied due to security policy violation: {reason}");
    }

    /// <summary>
    /// Handles geographic restriction violations (Code 403)
    /// </summary>
    public async Task HandleGeoBlockedAsync(HttpContext context, string country, string clientIp = null)
    {
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        _logger.LogWarning("Geographic block for IP {ClientIp} from {Country} accessing {Path}", 
            ip, country, context.Request.Path);

        // GeoBlocked is used by this method alone. The country appears in both the log and the
        // message.
        await context.HandleErrorAsync(
            ErrorType.GeoBlocked,
            $"Access from {country} is not permitted due to geographic restrictions.");
    }

    /// <summary>
    /// Handles suspicious activity detection (Code 403)
    /// </summary>
    public async Task HandleSuspiciousActivityAsync(HttpContext context, string activity, string clientIp = null)
    {
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        _logger.LogWarning("Suspicious activity detected for IP {ClientIp} accessing {Path}: {Activity}", 
            ip, context.Request.Path, activity);

        // Shares SecurityBlocked with the violation, WAF, bot, blacklist, user-agent and
        // request-size handlers. Only the message text tells them apart.
        await context.HandleErrorAsync(
            ErrorType.SecurityBlocked,
            $"Access denied due to suspicious activity: {activity}");
    }

    /// <summary>
    /// Handles Web Application Firewall (WAF) violations (Code 403)
    /// </summary>
    public async Task HandleWafBlockAsync(HttpContext context, string rule, string clientIp = null)
    {
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        _logger.LogWarning("WAF block for IP {ClientIp} accessing {Path}: Rule {Rule}", 
            ip, context.Request.Path, rule);

        // The rule name is shown to the client as well as logged.
        await context.HandleErrorAsync(
            ErrorType.SecurityBlocked,
            $"Request blocked by security rules: {rule}");
    }

    /// <summary>
    /// Handles bot detection and blocking (Code 403)
    /// </summary>
    public async Task HandleBotDetectedAsync(HttpContext context, string botType, string clientIp = null)
    {
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        _logger.LogWarning("Bot detected for IP {ClientIp} accessing {Path}: {BotType}", 
            ip, context.Request.Path, botType);

        // The bot type reaches both the log and the response.
        await context.HandleErrorAsync(
            ErrorType.SecurityBlocked,
            $"Automated traffic detected and blocked: {botType}");
    }

    /// <summary>
    /// Handles IP blacklisting (Code 403)
    /// </summary>
    public async Task HandleIpBlacklistedAsync(HttpContext context, string clientIp = null)
    {
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        _logger.LogWarning("Blacklisted IP {ClientIp} attempted to access {Path}", 
            ip, context.Request.Path);

        // The message is a fixed string with no caller data in it.
        await context.HandleErrorAsync(
            ErrorType.SecurityBlocked,
            "Access denied: IP address is blacklisted");
    }

    /// <summary>
    /// Handles user agent blocking (Code 403)
    /// </summary>
    public async Task HandleUserAgentBlockedAsync(HttpContext context, string userAgent, string clientIp = null)
    {
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        // The user agent is recorded only here in the log.
        _logger.LogWarning("Blocked user agent for IP {ClientIp} accessing {Path}: {UserAgent}", 
            ip, context.Request.Path, userAgent);

        // The message does not echo the agent string, even though it is written as an interpolated
        // string.
        await context.HandleErrorAsync(
            ErrorType.SecurityBlocked,
            $"Access denied: User agent is not permitted");
    }

    /// <summary>
    /// Handles request size limit exceeded (Code 413)
    /// </summary>
    public async Task HandleRequestTooLargeAsync(HttpContext context, long size, long limit, string clientIp = null)
    {
        // Size and limit are taken as the caller reports them. The method does not compare them.
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        _logger.LogWarning("Request too large for IP {ClientIp} accessing {Path}: {Size} bytes (limit: {Limit})", 
            ip, context.Request.Path, size, limit);

        // Uses SecurityBlocked, the same type as the 403 handlers, so any distinct status would
        // have to come from elsewhere. Both byte counts are shown raw, for example "Request size
        // (2048 bytes) exceeds the allowed limit (1024 bytes)".
        await context.HandleErrorAsync(
            ErrorType.SecurityBlocked,
            $"Request size ({size} bytes) exceeds the allowed limit ({limit} bytes)");
    }

    /// <summary>
    /// Handles too many requests from the same source (Code 429)
    /// </summary>
    public async Task HandleTooManyRequestsAsync(HttpContext context, int requestCount, TimeSpan window, string clientIp = null)
    {
        var ip = clientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        
        // The window is logged as a full TimeSpan, while the message uses minutes.
        _logger.LogWarning("Too many requests for IP {ClientIp} accessing {Path}: {Count} requests in {Window}", 
            ip, context.Request.Path, requestCount, window);

        await context.HandleErrorAsync(
            ErrorType.DdosBlocked,
            $"Too many requests ({requestCount} in {window.TotalMinutes:F1} minutes). Please slow down and try again later.");
    }
}
