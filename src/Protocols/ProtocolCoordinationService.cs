/*
 * Routes raw bytes from proxied client connections to protocol handlers. Each call to
 * ProcessProtocolDataAsync finds or creates a per-session record in a shared concurrent map, and
 * sniffs the protocol from the bytes until one is recognised. It then picks a configuration and
 * backend for the destination port and hands the data to the SMTP, IMAP, HTTP-passthrough or
 * generic converter branch. Every failure path returns a result carrying a short textual status
 * line instead of throwing. A timer prunes idle sessions, and GetSessionStatistics summarises the
 * current map.
 */
using TorroZo.Services.Kortex.Proxy;
using System.Net;
using TorroZo.Common.Kortex.Proxy;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Kortex.Proxy;

namespace TorroZo.Services.Kortex.Protocols;

/// <summary>
/// Keeps session state in memory for the service's lifetime; sessions are keyed only by the
/// caller-supplied session id.
/// </summary>
public class ProtocolCoordinationService : IOEliteService
{
    private readonly ILogger<ProtocolCoordinationService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly ProxyConfigurationRepository _configRepository;
    /// <summary>
    /// Shared by request processing, the cleanup timer and GetSessionStatistics, so it must
    /// tolerate concurrent reads, adds and removes.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProtocolSession> _activeSessions = new();
    /// <summary>
    /// Fires on a thread-pool thread independently of requests; Dispose stops it.
    /// </summary>
    private readonly Timer _cleanupTimer;

    // Protocol detection
    private static readonly Dictionary<ProtocolType, Func<byte[], bool>> ProtocolDetectors = new()
    {
        { ProtocolType.Http, data => DetectHttp(data) },
        { ProtocolType.Https, data => DetectHttps(data) },
        { ProtocolType.Smtp, data => DetectSmtp(data) },
        { ProtocolType.Smtps, data => DetectSmtps(data) },
        { ProtocolType.Imap, data => DetectImap(data) },
        { ProtocolType.Imaps, data => DetectImaps(data) },
        { ProtocolType.Pop3, data => DetectPop3(data) },
        { ProtocolType.Pop3s, data => DetectPop3s(data) },
        { ProtocolType.Ftp, data => DetectFtp(data) },
        { ProtocolType.Ftps, data => DetectFtps(data) },
        { ProtocolType.Ssh, data => DetectSsh(data) },
        { ProtocolType.Telnet, data => DetectTelnet(data) }
    };

    public ProtocolCoordinationService(
        ILogger<ProtocolCoordinationService> logger,
        IServiceProvider serviceProvider,
        ProxyConfigurationRepository configRepository)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _configRepository = configRepository;

        // Cleanup expired sessions every 5 minutes
        _cleanupTimer = new Timer(CleanupExpiredSessions, null,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Resolves the SMTP and IMAP services from a temporary scope only to run their own
    /// initialisation; the instances are dropped when the scope ends. An error from either is
    /// logged and rethrown, so the final success message is logged only when both complete.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Protocol Coordination Service...");

        using var scope = _serviceProvider.CreateScope();

        try
        {
            var smtpService = scope.ServiceProvider.GetRequiredService<SmtpProtocolService>();
            var imapService = scope.ServiceProvider.GetRequiredService<ImapProtocolService>();

            await smtpService.InitializeAsync();
            await imapService.InitializeAsync();

            _logger.LogInformation("All protocol services initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing protocol services");
            throw;
        }

        _logger.LogInformation("Protocol Coordination Service initialized successfully");
    }

    /// <summary>
    /// Never throws for processing errors: unexpected exceptions become a failed result whose
    /// ResponseData is a "500" line, while missing configuration or backend gives a "503" line.
    /// </summary>
    public async Task<ProtocolProcessingResult> ProcessProtocolDataAsync(
        byte[] data,
        string sessionId,
        IPAddress clientIp,
        int sourcePort,
        int destinationPort)
    {
        try
        {
            _logger.LogDebug("Processing protocol data for session {SessionId}, size: {Size} bytes",
                sessionId, data.Length);

            // Get or create session
            var session = GetOrCreateSession(sessionId, clientIp, sourcePort, destinationPort);

            // Detect protocol if not already detected
            if (session.DetectedProtocol == ProtocolType.Unknown)
            {
                // Only ports with enabled conversion contribute protocols here; this set lets
                // DetectProtocol break ties such as a TLS handshake, which every TLS detector
                // accepts.
                var configured = (await _configRepository.GetConfigurationsByPortAsync(destinationPort))
                    .Where(c => c.ProtocolConversion?.Enabled == true).Select(c => c.ProtocolConversion!.SourceProtocol).ToHashSet();
                // Detection is retried on every chunk until something matches, so a session whose
                // first bytes are unrecognised can still be classified by a later chunk.
                var detectedProtocol = DetectProtocol(data, configured);
                if (detectedProtocol != ProtocolType.Unknown)
                {
                    session.DetectedProtocol = detectedProtocol;
                    _logger.LogDebug("Detected protocol {Protocol} for session {SessionId}",
                        detectedProtocol, sessionId);
                }
            }

            // Get configuration for the detected protocol and port
            var config = await GetProtocolConfigurationAsync(session.DetectedProtocol, destinationPort);
            // While the protocol is still Unknown, the lookup can only succeed through a
            // configuration whose SourceProtocol is itself Unknown, which acts as a catch-all for
            // the port.
            if (config == null)
            {
                _logger.LogWarning("No configuration found for protocol {Protocol} on port {Port}",
                    session.DetectedProtocol, destinationPort);
                return new ProtocolProcessingResult
                {
                    Success = false,
                    ErrorMessage = "Protocol not configured",
                    ResponseData = System.Text.Encoding.UTF8.GetBytes("503 Service unavailable\r\n")
                };
            }

            // Get backend configuration
            var backend = config.DefaultBackend ?? config.Backends.FirstOrDefault(b => b.Enabled);
            // An explicit default backend wins even if it is disabled; otherwise the first enabled
            // entry in Backends is used.
            if (backend == null)
            {
                _logger.LogWarning("No backend configured for protocol {Protocol} on port {Port}",
                    session.DetectedProtocol, destinationPort);
                return new ProtocolProcessingResult
                {
                    Success = false,
                    ErrorMessage = "No backend available",
                    ResponseData = System.Text.Encoding.UTF8.GetBytes("503 Service unavailable\r\n")
                };
            }

            // Route to appropriate protocol handler
            var result = await RouteToProtocolHandler(session, data, config, backend);

            // Update session activity
            session.LastActivity = DateTime.UtcNow;
            // The early returns above skip these updates, so calls that end in "503" neither
            // refresh LastActivity nor count bytes or commands.
            session.BytesReceived += data.Length;
            session.CommandCount++;

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing protocol data for session {SessionId}", sessionId);
            return new ProtocolProcessingResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                ResponseData = System.Text.Encoding.UTF8.GetBytes("500 Internal server error\r\n")
            };
        }
    }

    /// <summary>
    /// Creates a fresh DI scope per call, so scoped protocol services are resolved anew for each
    /// chunk of data; any per-session memory they keep must come from the session id passed to
    /// them.
    /// </summary>
    private async Task<ProtocolProcessingResult> RouteToProtocolHandler(
        ProtocolSession session,
        byte[] data,
        ProxyConfiguration config,
        ProxyBackend backend)
    {
        using var scope = _serviceProvider.CreateScope();

        try
        {
            // Decodes the whole chunk as UTF-8 for the text-based handlers; invalid byte sequences
            // become replacement characters, which is why the HTTP branch returns the original
            // bytes rather than this string.
            var command = System.Text.Encoding.UTF8.GetString(data);

            // Unknown, Pop3, Ftp, Ssh and Telnet all fall through to the default branch.
            switch (session.DetectedProtocol)
            {
                case ProtocolType.Smtp:
                case ProtocolType.Smtps:
                    var smtpService = scope.ServiceProvider.GetRequiredService<SmtpProtocolService>();
                    var smtpResponse = await smtpService.ProcessSmtpCommandAsync(
                        command, session.SessionId, session.ClientIp,
                        config.ProtocolConversion, config.MailServerConversion,
                        backend.Host, backend.Port);

                    return new ProtocolProcessingResult
                    {
                        Success = true,
                        ResponseData = System.Text.Encoding.UTF8.GetBytes(smtpResponse),
                        Protocol = session.DetectedProtocol
                    };

                case ProtocolType.Imap:
                case ProtocolType.Imaps:
                    var imapService = scope.ServiceProvider.GetRequiredService<ImapProtocolService>();
                    var imapResponse = await imapService.ProcessImapCommandAsync(
                        command, session.SessionId, session.ClientIp,
                        config.ProtocolConversion, config.MailServerConversion,
                        backend.Host, backend.Port);

                    return new ProtocolProcessingResult
                    {
                        Success = true,
                        ResponseData = System.Text.Encoding.UTF8.GetBytes(imapResponse),
                        Protocol = session.DetectedProtocol
                    };

                // No backend call happens here; RequiresPassthrough tells the caller to forward
                // the untouched input bytes, which are returned as ResponseData.
                case ProtocolType.Http:
                case ProtocolType.Https:
                    // For HTTP, pass through with minimal processing
                    return new ProtocolProcessingResult
                    {
                        Success = true,
                        ResponseData = data,
                        Protocol = session.DetectedProtocol,
                        RequiresPassthrough = true
                    };

                // Two-step conversion: the raw bytes are first turned into an HTTP exchange with
                // the backend, then the HTTP response is re-encoded for the client's protocol,
                // using the decoded command as context.
                default:
                    // For other protocols, delegate to protocol converter
                    var protocolConverter = scope.ServiceProvider.GetRequiredService<ProtocolConverterService>();
                    var httpResponse = await protocolConverter.ConvertProtocolAsync(
                        data, config.ProtocolConversion, config.MailServerConversion,
                        backend.Host, backend.Port);

                    var encodedResponse = await protocolConverter.ConvertHttpToTargetProtocolAsync(
                        httpResponse, config.ProtocolConversion, config.MailServerConversion, command);

                    return new ProtocolProcessingResult
                    {
                        Success = true,
                        ResponseData = encodedResponse,
                        Protocol = session.DetectedProtocol
                    };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in protocol handler for {Protocol}", session.DetectedProtocol);
            return new ProtocolProcessingResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                ResponseData = System.Text.Encoding.UTF8.GetBytes("500 Internal server error\r\n")
            };
        }
    }

    /// <summary>
    /// Overlaps are decided by the port's configured protocols: a TLS handshake satisfies Https, Smtps,
    /// Imaps, Pop3s and Ftps alike, "220 " both Smtp and Ftp, "USER " both Pop3 and Ftp. The first
    /// matching detector whose protocol the port is configured for wins; else the first that matches,
    /// in the dictionary's enumeration order.
    /// </summary>
    private ProtocolType DetectProtocol(byte[] data, ISet<ProtocolType> configured)
    {
        // Holds the first detector that matched when none of the matches is configured for the
        // port. Example: for "USER bob" on a port configured only for Ftp, Pop3 and Ftp both
        // match; if Pop3 is enumerated first it is held here, and Ftp is returned once reached.
        // With an empty set, the first match is the answer.
        var firstMatch = ProtocolType.Unknown;
        foreach (var detector in ProtocolDetectors)
        {
            try
            {
                if (detector.Value(data))
                {
                    if (configured.Contains(detector.Key))
                    {
                        return detector.Key;
                    }
                    if (firstMatch == ProtocolType.Unknown)
                    {
                        firstMatch = detector.Key;
                    }
                }
            }
            catch (Exception ex)
            {
                // A detector that throws counts as no match and does not stop the remaining
                // detectors.
                _logger.LogDebug(ex, "Error in protocol detector for {Protocol}", detector.Key);
            }
        }

        return firstMatch;
    }

    private async Task<ProxyConfiguration?> GetProtocolConfigurationAsync(ProtocolType protocol, int port)
    {
        try
        {
            var configs = await _configRepository.GetConfigurationsByPortAsync(port);
            // Returns the first enabled configuration in repository order, so an Unknown
            // (catch-all) entry listed before a protocol-specific one on the same port takes
            // precedence.
            return configs.FirstOrDefault(c => 
                c.ProtocolConversion.Enabled && 
                (c.ProtocolConversion.SourceProtocol == protocol || 
                 c.ProtocolConversion.SourceProtocol == ProtocolType.Unknown));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting configuration for protocol {Protocol} on port {Port}",
                protocol, port);
            // Lookup failures are folded into null, which the caller reports to the client as "503
            // Service unavailable".
            return null;
        }
    }

    private ProtocolSession GetOrCreateSession(string sessionId, IPAddress clientIp, int sourcePort, int destinationPort)
    {
        // The endpoint values are recorded only when the id is first seen; later calls with the
        // same id but different addresses or ports reuse the stored session unchanged.
        return _activeSessions.GetOrAdd(sessionId, id => new ProtocolSession
        {
            SessionId = id,
            ClientIp = clientIp,
            SourcePort = sourcePort,
            DestinationPort = destinationPort,
            CreatedAt = DateTime.UtcNow,
            LastActivity = DateTime.UtcNow,
            DetectedProtocol = ProtocolType.Unknown
        });
    }

    private void CleanupExpiredSessions(object? state)
    {
        try
        {
            // Example: run at 12:35 UTC, the cutoff is 12:05, so any session last active at 12:04
            // is removed while one active at 12:06 stays.
            var cutoffTime = DateTime.UtcNow.AddMinutes(-30); // 30 minutes timeout
            var expiredSessions = _activeSessions
                .Where(kvp => kvp.Value.LastActivity < cutoffTime)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var sessionId in expiredSessions)
            {
                // TryRemove can return false if the entry disappeared between the scan and the
                // removal; the summary count still includes such ids.
                if (_activeSessions.TryRemove(sessionId, out var session))
                {
                    _logger.LogDebug("Cleaned up expired session {SessionId} for protocol {Protocol}",
                        sessionId, session.DetectedProtocol);
                }
            }

            if (expiredSessions.Count > 0)
            {
                _logger.LogInformation("Cleaned up {Count} expired protocol sessions", expiredSessions.Count);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed here because an exception escaping a timer callback would
            // not reach any caller.
            _logger.LogError(ex, "Error during session cleanup");
        }
    }

    public ProtocolSessionStatistics GetSessionStatistics()
    {
        // Copies the values once so that every figure below is computed from the same set, even
        // while sessions are added or removed concurrently.
        var sessions = _activeSessions.Values.ToList();
        var protocolCounts = sessions.GroupBy(s => s.DetectedProtocol)
            .ToDictionary(g => g.Key, g => g.Count());

        return new ProtocolSessionStatistics
        {
            TotalActiveSessions = sessions.Count,
            ProtocolCounts = protocolCounts,
            TotalBytesReceived = sessions.Sum(s => s.BytesReceived),
            TotalCommandsProcessed = sessions.Sum(s => s.CommandCount),
            AverageSessionDuration = sessions.Count > 0 
                ? TimeSpan.FromTicks((long)sessions.Average(s => (DateTime.UtcNow - s.CreatedAt).Ticks))
                : TimeSpan.Zero
        };
    }

    public void Dispose()
    {
        _cleanupTimer?.Dispose();
    }

    // Protocol detection methods
    private static bool DetectHttp(byte[] data)
    {
        // Matching is case-sensitive and looks only at the first 100 bytes, so "get /" does not
        // match while the mail and FTP detectors upper-case first.
        var dataStr = System.Text.Encoding.ASCII.GetString(data.Take(100).ToArray());
        return dataStr.StartsWith("GET ") || dataStr.StartsWith("POST ") || 
               dataStr.StartsWith("PUT ") || dataStr.StartsWith("DELETE ") ||
               dataStr.StartsWith("HEAD ") || dataStr.StartsWith("OPTIONS ") ||
               dataStr.StartsWith("PATCH ") || dataStr.StartsWith("TRACE ") ||
               dataStr.StartsWith("CONNECT ");
    }

    private static bool DetectHttps(byte[] data)
    {
        // Check for TLS handshake
        return data.Length >= 3 && 
               data[0] == 0x16 && // TLS Handshake
               data[1] == 0x03 && // TLS Version
               data[2] >= 0x01 && data[2] <= 0x04; // TLS 1.0-1.3
    }

    /// <summary>
    /// Accepts both server greetings ("220 ") and client commands, so either side's bytes can
    /// classify the session; "DATA" has no trailing space and also matches any text beginning with
    /// it.
    /// </summary>
    private static bool DetectSmtp(byte[] data)
    {
        var dataStr = System.Text.Encoding.ASCII.GetString(data.Take(100).ToArray()).ToUpper();
        return dataStr.StartsWith("220 ") || dataStr.StartsWith("EHLO ") || 
               dataStr.StartsWith("HELO ") || dataStr.StartsWith("MAIL FROM:") ||
               dataStr.StartsWith("RCPT TO:") || dataStr.StartsWith("DATA");
    }

    private static bool DetectSmtps(byte[] data)
    {
        return DetectHttps(data); // SMTPS uses TLS
    }

    private static bool DetectImap(byte[] data)
    {
        // Unlike the other text detectors this uses Contains, so a tagged command such as "A001
        // LOGIN bob x" matches even though the keyword is not at the start.
        var dataStr = System.Text.Encoding.ASCII.GetString(data.Take(100).ToArray()).ToUpper();
        return dataStr.Contains("* OK ") || dataStr.Contains("LOGIN ") || 
               dataStr.Contains("SELECT ") || dataStr.Contains("CAPABILITY") ||
               dataStr.Contains("FETCH ") || dataStr.Contains("STORE ");
    }

    private static bool DetectImaps(byte[] data)
    {
        return DetectHttps(data); // IMAPS uses TLS
    }

    private static bool DetectPop3(byte[] data)
    {
        // "STAT" and "LIST" need no following space, and "USER "/"PASS " are shared with FTP, so
        // the configured-protocol tie-break in DetectProtocol decides those cases.
        var dataStr = System.Text.Encoding.ASCII.GetString(data.Take(100).ToArray()).ToUpper();
        return dataStr.StartsWith("+OK ") || dataStr.StartsWith("USER ") || 
               dataStr.StartsWith("PASS ") || dataStr.StartsWith("STAT") ||
               dataStr.StartsWith("LIST") || dataStr.StartsWith("RETR ");
    }

    private static bool DetectPop3s(byte[] data)
    {
        return DetectHttps(data); // POP3S uses TLS
    }

    private static bool DetectFtp(byte[] data)
    {
        var dataStr = System.Text.Encoding.ASCII.GetString(data.Take(100).ToArray()).ToUpper();
        return dataStr.StartsWith("220 ") || dataStr.StartsWith("USER ") || 
               dataStr.StartsWith("PASS ") || dataStr.StartsWith("PWD") ||
               dataStr.StartsWith("CWD ") || dataStr.StartsWith("LIST");
    }

    private static bool DetectFtps(byte[] data)
    {
        return DetectHttps(data); // FTPS uses TLS
    }

    private static bool DetectSsh(byte[] data)
    {
        // Reads at most 10 bytes; a chunk shorter than four bytes cannot match.
        var dataStr = System.Text.Encoding.ASCII.GetString(data.Take(10).ToArray());
        return dataStr.StartsWith("SSH-");
    }

    private static bool DetectTelnet(byte[] data)
    {
        return data.Length > 0 && data[0] == 0xFF; // Telnet IAC
    }
}

/// <summary>
/// Mutable per-session record stored in the coordination map and updated in place by each processed
/// chunk.
/// </summary>
public class ProtocolSession
{
    public string SessionId { get; set; } = string.Empty;
    public IPAddress ClientIp { get; set; } = IPAddress.None;
    public int SourcePort { get; set; }
    public int DestinationPort { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivity { get; set; }
    public ProtocolType DetectedProtocol { get; set; }
    public long BytesReceived { get; set; }
    public long BytesSent { get; set; }
    public int CommandCount { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();
}

/// <summary>
/// Outcome of one processing call; on failure ResponseData still holds a status line that can be
/// written back to the client.
/// </summary>
public class ProtocolProcessingResult
{
    public bool Success { get; set; }
    public byte[] ResponseData { get; set; } = Array.Empty<byte>();
    public string? ErrorMessage { get; set; }
    public ProtocolType Protocol { get; set; }
    public bool RequiresPassthrough { get; set; }
    public Dictionary<string, object> Metadata { get; set; } = new();
}

/// <summary>
/// Point-in-time summary built by GetSessionStatistics; ProtocolCounts includes an Unknown entry
/// for sessions not yet classified.
/// </summary>
public class ProtocolSessionStatistics
{
    public int TotalActiveSessions { get; set; }
    public Dictionary<ProtocolType, int> ProtocolCounts { get; set; } = new();
    public long TotalBytesReceived { get; set; }
    public long TotalCommandsProcessed { get; set; }
    public TimeSpan AverageSessionDuration { get; set; }
}
