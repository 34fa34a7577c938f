using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Collections.Concurrent;
using TorroZo.Services;

namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// Service for handling modern protocols including WebSockets, HTTP/2, and gRPC
/// Provides bidirectional communication, connection multiplexing, and protocol upgrading
/// </summary>
public class ModernProtocolService : IOEliteService
{
    #region Constructor and Dependencies

    private readonly ILogger<ModernProtocolService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Shared by the HTTP/2 and gRPC handlers; the constructor changes its defaults and Timeout,
    /// which affects every other user of the same instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read once in the constructor, so later configuration changes do not reach the Enable flags
    /// or the timeout.
    /// </summary>
    private readonly ProtocolConfig _config;
    /// <summary>
    /// Live WebSocket pairs keyed by a fresh GUID string; an entry is added only after both sockets
    /// are connected and is removed by CleanupWebSocketConnectionAsync when its session ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebSocketConnection> _activeConnections;

    public ModernProtocolService(
        ILogger<ModernProtocolService> logger,
        IConfiguration configuration,
        HttpClient httpClient)
    {
        _logger = logger;
        _configuration = configuration;
        _httpClient = httpClient;
        // Must follow the _configuration assignment, because LoadProtocolConfiguration reads it,
        // and must precede ConfigureHttpClient, which reads RequestTimeoutSeconds from _config.
        _config = LoadProtocolConfiguration();
        _activeConnections = new ConcurrentDictionary<string, WebSocketConnection>();
        
        // HttpClient rejects changes to these properties once it has started sending, so they are
        // applied here before any handler can use the client.
        ConfigureHttpClient();
    }

    #endregion

    #region Service Management

    /// <summary>
    /// Initializes the modern protocol service
    /// </summary>
    public async Task InitializeAsync()
    {
        // Only logs the four Enable flags and changes no state, so the handlers behave the same
        // whether or not this has been called.
        _logger.LogInformation("Initializing Modern Protocol service...");
        
        _logger.LogInformation("WebSocket support: {WebSocketEnabled}", _config.EnableWebSocket);
        _logger.LogInformation("HTTP/2 support: {Http2Enabled}", _config.EnableHttp2);
        _logger.LogInformation("gRPC proxying: {GrpcEnabled}", _config.EnableGrpc);
        _logger.LogInformation("Protocol upgrade handling: {UpgradeEnabled}", _config.EnableProtocolUpgrade);
    }

    #endregion

    #region WebSocket Support

    /// <summary>
    /// Handles WebSocket connections and establishes bidirectional proxying
    /// </summary>
    public async Task<WebSocketProxyResult> HandleWebSocketAsync(HttpContext context, string targetHost, int targetPort, string targetPath = "/")
    {
        // Each handler checks its flag first and returns a failed result without touching the
        // request, so a disabled feature never throws.
        if (!_config.EnableWebSocket)
        {
            return new WebSocketProxyResult
            {
                Success = false,
                ErrorMessage = "WebSocket support is disabled"
            };
        }

        try
        {
            // Checked before accepting, so a plain HTTP request gets a failed result and its
            // response is left to the caller.
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return new WebSocketProxyResult
                {
                    Success = false,
                    ErrorMessage = "Not a WebSocket request"
                };
            }

            // Accept the WebSocket connection from the client
            var clientWebSocket = await context.WebSockets.AcceptWebSocketAsync();
            // The GUID string keys _activeConnections and tags every log line from both pump
            // directions.
            var connectionId = Guid.NewGuid().ToString();

            _logger.LogInformation("Accepted WebSocket connection {ConnectionId} for {TargetHost}:{TargetPort}{TargetPath}", 
                connectionId, targetHost, targetPort, targetPath);

            // Connect to the target WebSocket server
            var targetUri = new Uri($"ws://{targetHost}:{targetPort}{targetPath}");
            var targetWebSocket = new System.Net.WebSockets.ClientWebSocket();

            // Copy WebSocket headers/protocols from upgrade request
            CopyWebSocketHeaders(context.Request.Headers, targetWebSocket);

            // The client socket is already accepted at this point, so a failed connect disposes
            // both sockets (the connection is not registered yet) before the catch below.
            try
            {
                await targetWebSocket.ConnectAsync(targetUri, CancellationToken.None);
            }
            catch
            {
                clientWebSocket.Dispose();
                targetWebSocket.Dispose();
                throw;
            }

            // Store the connection for management
            var connection = new WebSocketConnection
            {
                ConnectionId = connectionId,
                ClientWebSocket = clientWebSocket,
                TargetWebSocket = targetWebSocket,
                EstablishedAt = DateTime.UtcNow,
                TargetHost = targetHost,
                TargetPort = targetPort
            };

            // Registered only after ConnectAsync succeeds, so a failed connect never leaves an
            // entry behind.
            _activeConnections[connectionId] = connection;

            // Start bidirectional message proxying
            var clientToServerTask = ProxyWebSocketMessagesAsync(clientWebSocket, targetWebSocket, "ClientToServer", connectionId);
            // Two independent pumps, one per direction, each with its own buffer; they share
            // nothing but the two sockets and the connection id.
            var serverToClientTask = ProxyWebSocketMessagesAsync(targetWebSocket, clientWebSocket, "ServerToClient", connectionId);

            // Wait for either connection to close
            await Task.WhenAny(clientToServerTask, serverToClientTask);

            // Clean up connection
            await CleanupWebSocketConnectionAsync(connectionId);

            // Duration runs from registration until after cleanup. The pump that did not finish
            // first is not awaited; once cleanup closes and disposes the sockets, its receive ends
            // and any exception it raises is logged inside ProxyWebSocketMessagesAsync.
            return new WebSocketProxyResult
            {
                Success = true,
                ConnectionId = connectionId,
                Duration = DateTime.UtcNow - connection.EstablishedAt
            };
        }
        catch (Exception ex)
        {
            // Reached for a failed accept or connect, or for anything else thrown before the
            // result is built; after a connect failure, the inner catch has already disposed both
            // sockets.
            _logger.LogError(ex, "Error handling WebSocket connection to {TargetHost}:{TargetPort}", targetHost, targetPort);
            return new WebSocketProxyResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    #endregion

    #region HTTP/2 Support

    /// <summary>
    /// Handles HTTP/2 requests with proper protocol negotiation
    /// </summary>
    public async Task<Http2ProxyResult> HandleHttp2RequestAsync(HttpRequest request, string targetHost, int targetPort, bool forceHttp2 = false)
    {
        if (!_config.EnableHttp2)
        {
            return new Http2ProxyResult
            {
                Success = false,
                ErrorMessage = "HTTP/2 support is disabled"
            };
        }

        try
        {
            var targetUri = new UriBuilder
            {
                Scheme = "https", // HTTP/2 typically requires HTTPS
                Host = targetHost,
                Port = targetPort,
                Path = request.Path,
                Query = request.QueryString.ToString()
            }.Uri;

            // The incoming method string is reused as is, so custom verbs pass through unchanged.
            var targetRequest = new HttpRequestMessage(new HttpMethod(request.Method), targetUri);

            // Copy headers
            foreach (var header in request.Headers)
            {
                // Hop-by-hop headers are dropped. TryAddWithoutValidation returns false, without
                // throwing, for content headers such as Content-Type, which is instead set on the
                // StreamContent below.
                if (IsForwardableHeader(header.Key))
                {
                    targetRequest.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }
            }

            // Copy request body (over HTTP/2 a streamed body has neither Content-Length nor Transfer-Encoding)
            if (request.ContentLength > 0 || request.Headers.ContainsKey("Transfer-Encoding") ||
                request.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>()?.CanHaveBody == true)
            {
                // Streams the live incoming body straight to the target instead of copying it into
                // memory first.
                var streamContent = new StreamContent(request.Body);
                if (request.ContentType != null)
                {
                    streamContent.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
                }
                targetRequest.Content = streamContent;
            }

            // Configure HTTP/2 specific settings
            if (forceHttp2)
            {
                // Pins the request to exactly HTTP/2; if the target cannot negotiate it, SendAsync
                // throws and the catch returns a failed result. Without forceHttp2, the request
                // keeps whatever version and policy HttpRequestMessage carries.
                targetRequest.Version = HttpVersion.Version20;
                targetRequest.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
            }

            var startTime = DateTime.UtcNow;
            // The default completion option waits until the whole response body is buffered,
            // unlike the gRPC path, so the measured duration includes that read. The response is
            // not disposed here; it passes to the caller inside the result.
            var response = await _httpClient.SendAsync(targetRequest);
            var duration = DateTime.UtcNow - startTime;

            _logger.LogDebug("HTTP/2 request to {TargetUri} completed in {Duration}ms with status {StatusCode}",
                targetUri, duration.TotalMilliseconds, response.StatusCode);

            // ProtocolVersion reports what was actually negotiated, taken from the response rather
            // than the request, such as "2.0" or "1.1".
            return new Http2ProxyResult
            {
                Success = true,
                Response = response,
                Duration = duration,
                ProtocolVersion = response.Version.ToString(),
                TargetUri = targetUri.ToString()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling HTTP/2 request to {TargetHost}:{TargetPort}", targetHost, targetPort);
            return new Http2ProxyResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    #endregion

    #region gRPC Support

    /// <summary>
    /// Handles gRPC requests with proper trailer and header support
    /// </summary>
    public async Task<GrpcProxyResult> HandleGrpcRequestAsync(HttpRequest request, string targetHost, int targetPort)
    {
        if (!_config.EnableGrpc)
        {
            return new GrpcProxyResult
            {
                Success = false,
                ErrorMessage = "gRPC support is disabled"
            };
        }

        try
        {
            // IsGrpcRequest checks the method and content type; grpc-encoding is optional (an
            // uncompressed call omits it).
            if (!IsGrpcRequest(request))
            {
                return new GrpcProxyResult
                {
                    Success = false,
                    ErrorMessage = "Not a valid gRPC request"
                };
            }

            // gRPC is typically over HTTP/2
            var targetUri = new UriBuilder
            {
                Scheme = "https",
                Host = targetHost,
                Port = targetPort,
                Path = request.Path,
                Query = request.QueryString.ToString()
            }.Uri;

            // gRPC always goes out as POST over exactly HTTP/2, whatever version the incoming
            // request used.
            var targetRequest = new HttpRequestMessage(HttpMethod.Post, targetUri)
            {
                Version = HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact
            };

            // Copy gRPC headers
            CopyGrpcHeaders(request.Headers, targetRequest);

            // Copy request body (a streamed call over HTTP/2 has no Content-Length)
            if (request.ContentLength != 0)
            {
                // ContentLength is null for a body of unknown length, which passes the test above,
                // so only an explicit zero sends no content. The content type is forced to
                // application/grpc, so a suffixed type such as application/grpc+proto is not
                // passed on as sent.
                var streamContent = new StreamContent(request.Body);
                streamContent.Headers.TryAddWithoutValidation("Content-Type", "application/grpc");
                targetRequest.Content = streamContent;
            }

            var startTime = DateTime.UtcNow;
            // Only the headers are awaited, so a streaming response reaches the caller as it comes.
            var response = await _httpClient.SendAsync(targetRequest, HttpCompletionOption.ResponseHeadersRead);
            // Measures only the time until response headers arrive, not the streamed body.
            var duration = DateTime.UtcNow - startTime;

            _logger.LogDebug("gRPC request to {TargetUri} completed in {Duration}ms with status {StatusCode}",
                targetUri, duration.TotalMilliseconds, response.StatusCode);

            // ServiceMethod is the last path segment: /pkg.Greeter/SayHello gives SayHello, while
            // a trailing slash or a null path gives an empty string.
            return new GrpcProxyResult
            {
                Success = true,
                Response = response,
                Duration = duration,
                ServiceMethod = request.Path.Value?.Split('/').LastOrDefault() ?? "",
                TargetUri = targetUri.ToString()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling gRPC request to {TargetHost}:{TargetPort}", targetHost, targetPort);
            return new GrpcProxyResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    #endregion

    #region Protocol Upgrade Support

    /// <summary>
    /// Handles protocol upgrades (e.g., HTTP/1.1 to HTTP/2, HTTP to WebSocket)
    /// </summary>
    public async Task<ProtocolUpgradeResult> HandleProtocolUpgradeAsync(HttpRequest request, string targetProtocol)
    {
        if (!_config.EnableProtocolUpgrade)
        {
            return new ProtocolUpgradeResult
            {
                Success = false,
                ErrorMessage = "Protocol upgrade is disabled"
            };
        }

        try
        {
            // Only the first value of each header is examined.
            var upgradeHeader = request.Headers["Upgrade"].FirstOrDefault();
            var connectionHeader = request.Headers["Connection"].FirstOrDefault();

            // A missing Upgrade header fails, but a missing Connection header does not, because
            // the null-conditional yields null and null == false is false. A Connection value
            // passes when it contains "upgrade" in any case, as in "keep-alive, Upgrade".
            if (string.IsNullOrEmpty(upgradeHeader) || connectionHeader?.ToLower().Contains("upgrade") == false)
            {
                return new ProtocolUpgradeResult
                {
                    Success = false,
                    ErrorMessage = "Invalid protocol upgrade request"
                };
            }

            // The whole lowercased header must equal one name: "WebSocket" matches websocket,
            // while a list such as "h2c, websocket" matches nothing and is rejected.
            var requestedProtocol = upgradeHeader.ToLower();
            var supportedUpgrades = new[] { "websocket", "h2c", "grpc" };

            if (!supportedUpgrades.Contains(requestedProtocol))
            {
                return new ProtocolUpgradeResult
                {
                    Success = false,
                    ErrorMessage = $"Unsupported protocol: {requestedProtocol}"
                };
            }

            // Validate protocol upgrade compatibility
            if (!string.IsNullOrEmpty(targetProtocol))
            {
                // Skipped when targetProtocol is null or empty, in which case any supported
                // upgrade is approved.
                if (!IsProtocolCompatible(requestedProtocol, targetProtocol))
                {
                    return new ProtocolUpgradeResult
                    {
                        Success = false,
                        ErrorMessage = $"Protocol {requestedProtocol} not compatible with target {targetProtocol}"
                    };
                }
            }

            _logger.LogInformation("Protocol upgrade from HTTP/1.1 to {RequestedProtocol} approved", requestedProtocol);
            
            // Nothing is sent or switched here; the caller receives the headers to answer with,
            // echoing the protocol in lowercase.
            return new ProtocolUpgradeResult
            {
                Success = true,
                SourceProtocol = "http/1.1",
                TargetProtocol = requestedProtocol,
                UpgradeHeaders = new Dictionary<string, string>
                {
                    ["Upgrade"] = requestedProtocol,
                    ["Connection"] = "Upgrade"
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling protocol upgrade to {TargetProtocol}", targetProtocol);
            return new ProtocolUpgradeResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    #endregion

    #region Connection Management

    /// <summary>
    /// Gets WebSocket connection statistics
    /// </summary>
    public WebSocketStatistics GetWebSocketStatistics()
    {
        // One timestamp for every connection, so all ages are measured against the same moment.
        var now = DateTime.UtcNow;
        // ToList snapshots the concurrent map, so connections added or removed meanwhile do not
        // shift the figures mid-calculation.
        var connections = _activeConnections.Values.ToList();

        // TotalConnectionsToday holds the same count as ActiveConnections. The average age is in
        // minutes: two connections aged 3 and 5 minutes give 4.0, and an empty map gives 0 instead
        // of letting Average throw. ConnectionsByHost groups by the exact TargetHost string, so
        // differently spelled hosts count separately.
        return new WebSocketStatistics
        {
            ActiveConnections = connections.Count,
            TotalConnectionsToday = connections.Count,
            AverageConnectionDuration = connections.Any() 
                ? connections.Average(c => (now - c.EstablishedAt).TotalMinutes) 
                : 0,
            ConnectionsByHost = connections
                .GroupBy(c => c.TargetHost)
                .ToDictionary(g => g.Key, g => g.Count())
        };
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Proxies WebSocket messages between client and server
    /// </summary>
    private async Task ProxyWebSocketMessagesAsync(System.Net.WebSockets.WebSocket source, System.Net.WebSockets.WebSocket target, string direction, string connectionId)
    {
        // One 4096-byte buffer per direction is reused for every receive. A larger message is
        // forwarded in pieces, so 10000 bytes could arrive as 4096, 4096 and 1808, with
        // EndOfMessage true only on the last piece, and the target still sees one message.
        var buffer = new byte[4096];

        try
        {
            // Runs only while both sockets are Open; once either closes or is disposed, the loop
            // stops, or a pending receive throws into the catch below.
            while (source.State == System.Net.WebSockets.WebSocketState.Open && target.State == System.Net.WebSockets.WebSocketState.Open)
            {
                var result = await source.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                {
                    // Forwards the peer's close using NormalClosure as the status and the received
                    // description, then leaves the loop, which ends this direction and lets
                    // WhenAny in HandleWebSocketAsync return.
                    await target.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, result.CloseStatusDescription, CancellationToken.None);
                    break;
                }

                // Sends only result.Count bytes, and copies the message type and end-of-message
                // flag so text or binary framing is preserved.
                await target.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
                
                _logger.LogTrace("WebSocket {Direction} message proxied for connection {ConnectionId}: {Size} bytes", 
                    direction, connectionId, result.Count);
            }
        }
        catch (Exception ex)
        {
            // An error ends this direction without reaching the caller; cleanup still proceeds
            // from HandleWebSocketAsync.
            _logger.LogError(ex, "Error proxying WebSocket {Direction} messages for connection {ConnectionId}", direction, connectionId);
        }
    }

    /// <summary>
    /// Cleans up WebSocket connection resources
    /// </summary>
    private async Task CleanupWebSocketConnectionAsync(string connectionId)
    {
        // TryRemove makes cleanup run once per connection: a second call with the same id finds
        // nothing and returns.
        if (_activeConnections.TryRemove(connectionId, out var connection))
        {
            try
            {
                // Only sockets still Open get a close frame; a socket already closing or closed
                // would reject CloseAsync. Dispose is reached either way, in the finally below.
                if (connection.ClientWebSocket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    await connection.ClientWebSocket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Connection closed", CancellationToken.None);
                }

                if (connection.TargetWebSocket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    await connection.TargetWebSocket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Connection closed", CancellationToken.None);
                }

                // Measured after the close handshakes, so it includes their time.
                var duration = DateTime.UtcNow - connection.EstablishedAt;
                _logger.LogInformation("WebSocket connection {ConnectionId} closed after {Duration}", connectionId, duration);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning up WebSocket connection {ConnectionId}", connectionId);
            }
            finally
            {
                // Runs even if a close throws, so both sockets are released. The client is closed
                // before the target, so a throw on the client close skips the target close but not
                // this disposal.
                connection.ClientWebSocket.Dispose();
                connection.TargetWebSocket.Dispose();
            }
        }
    }

    /// <summary>
    /// Copies WebSocket headers and protocols
    /// </summary>
    private void CopyWebSocketHeaders(IHeaderDictionary clientHeaders, System.Net.WebSockets.ClientWebSocket targetWebSocket)
    {
        // Only sub-protocol and extension negotiation headers are passed on; other upgrade-request
        // headers, such as cookies or authorization, are not copied.
        var websocketHeaders = new[]
        {
            "Sec-WebSocket-Protocol",
            "Sec-WebSocket-Extensions"
        };

        foreach (var headerName in websocketHeaders)
        {
            if (clientHeaders.TryGetValue(headerName, out var values))
            {
                foreach (var value in values)
                {
                    try
                    {
                        // Each value is set separately; a value the options reject is logged and
                        // skipped, and the connect goes ahead without it.
                        targetWebSocket.Options.SetRequestHeader(headerName, value!);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to copy WebSocket header {HeaderName}: {Value}", headerName, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies gRPC-specific headers
    /// </summary>
    private void CopyGrpcHeaders(IHeaderDictionary sourceHeaders, HttpRequestMessage targetRequest)
    {
        // Includes response-side names such as grpc-status and grpc-message, which are copied only
        // if the incoming request carries them. Names outside this list, including custom
        // metadata, are not forwarded.
        var grpcHeaders = new[]
        {
            "grpc-encoding",
            "grpc-message-type", 
            "grpc-accept-encoding",
            "grpc-timeout",
            "grpc-status",
            "grpc-message"
        };

        foreach (var headerName in grpcHeaders)
        {
            if (sourceHeaders.TryGetValue(headerName, out var values))
            {
                // Copies all values of a header together.
                targetRequest.Headers.TryAddWithoutValidation(headerName, values.ToArray());
            }
        }

        // Ensure Content-Type is set for gRPC
        targetRequest.Headers.TryAddWithoutValidation("Content-Type", "application/grpc");
    }

    /// <summary>
    /// Checks if a header should be forwarded
    /// </summary>
    private bool IsForwardableHeader(string headerName)
    {
        // Headers that describe the hop to this proxy rather than the request itself.
        var skipHeaders = new[]
        {
            "Host", "Connection", "Transfer-Encoding", "Upgrade",
            "Proxy-Connection", "Proxy-Authenticate", "Proxy-Authorization"
        };

        // Case-insensitive, so "connection" and "HOST" are both skipped.
        return !skipHeaders.Contains(headerName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detects if this is a gRPC request
    /// </summary>
    private bool IsGrpcRequest(HttpRequest request)
    {
        // The method must equal "POST" exactly, and the content type must begin with
        // application/grpc, so application/grpc+proto and application/grpc-web both match; a
        // missing content type fails.
        return request.Method == "POST" && 
               request.ContentType?.StartsWith("application/grpc") == true;
    }

    /// <summary>
    /// Checks if protocols are compatible for upgrade
    /// </summary>
    private bool IsProtocolCompatible(string sourceProtocol, string targetProtocol)
    {
        // Keys are lowercase and are looked up case-sensitively with the already lowercased
        // requested protocol, while the target side ignores case: grpc with "HTTP/2" is
        // compatible, but websocket with "http/2" is not.
        var compatibilityMatrix = new Dictionary<string, string[]>
        {
            ["websocket"] = new[] { "websocket" },
            ["h2c"] = new[] { "h2c", "http/2" },
            ["grpc"] = new[] { "grpc", "http/2" }
        };

        // A source missing from the matrix yields false, though the caller only passes websocket,
        // h2c or grpc.
        return compatibilityMatrix.TryGetValue(sourceProtocol, out var compatibleProtocols) &&
               compatibleProtocols.Contains(targetProtocol, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Configures HTTP client for modern protocols
    /// </summary>
    private void ConfigureHttpClient()
    {
        // Defaults for requests the client builds itself. The timeout covers each SendAsync, so
        // the default of 30 gives a 30-second limit, after which the send is cancelled and the
        // handler returns a failed result.
        _httpClient.DefaultRequestVersion = HttpVersion.Version20;
        _httpClient.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher;
        _httpClient.Timeout = TimeSpan.FromSeconds(_config.RequestTimeoutSeconds);
    }

    /// <summary>
    /// Loads protocol configuration from settings
    /// </summary>
    private ProtocolConfig LoadProtocolConfiguration()
    {
        // Each key falls back to its default when absent: all four features on, a 30-second
        // timeout and 1000 for MaxWebSocketConnections.
        return new ProtocolConfig
        {
            EnableWebSocket = _configuration.GetValue<bool>("TorroZo:Kortex:Protocols:EnableWebSocket", true),
            EnableHttp2 = _configuration.GetValue<bool>("TorroZo:Kortex:Protocols:EnableHttp2", true),
            EnableGrpc = _configuration.GetValue<bool>("TorroZo:Kortex:Protocols:EnableGrpc", true),
            EnableProtocolUpgrade = _configuration.GetValue<bool>("TorroZo:Kortex:Protocols:EnableProtocolUpgrade", true),
            RequestTimeoutSeconds = _configuration.GetValue<int>("TorroZo:Kortex:Protocols:RequestTimeoutSeconds", 30),
            MaxWebSocketConnections = _configuration.GetValue<int>("TorroZo:Kortex:Protocols:MaxWebSocketConnections", 1000)
        };
    }

    #endregion
}

#region Configuration Classes

/// <summary>
/// Configuration for modern protocol support
/// </summary>
public class ProtocolConfig
{
    /// <summary>
    /// Each flag gates one public handler, which returns a failed result immediately when its flag
    /// is false.
    /// </summary>
    public bool EnableWebSocket { get; set; }
    public bool EnableHttp2 { get; set; }
    public bool EnableGrpc { get; set; }
    public bool EnableProtocolUpgrade { get; set; }
    /// <summary>
    /// Applied to HttpClient.Timeout once, in the constructor.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; }
    public int MaxWebSocketConnections { get; set; }
}

#endregion

#region Supporting Classes

/// <summary>
/// Represents an active WebSocket connection
/// </summary>
public class WebSocketConnection
{
    public string ConnectionId { get; set; } = string.Empty;
    /// <summary>
    /// The entry owns both sockets once registered; CleanupWebSocketConnectionAsync closes and
    /// disposes them.
    /// </summary>
    public System.Net.WebSockets.WebSocket ClientWebSocket { get; set; } = null!;
    public System.Net.WebSockets.ClientWebSocket TargetWebSocket { get; set; } = null!;
    /// <summary>
    /// UTC time of registration, used for the result duration and for the ages in statistics.
    /// </summary>
    public DateTime EstablishedAt { get; set; }
    /// <summary>
    /// The grouping key for ConnectionsByHost.
    /// </summary>
    public string TargetHost { get; set; } = string.Empty;
    public int TargetPort { get; set; }
}

/// <summary>
/// Result of WebSocket proxy operation
/// </summary>
public class WebSocketProxyResult
{
    /// <summary>
    /// On failure only ErrorMessage is set, so ConnectionId stays empty and Duration stays zero.
    /// </summary>
    public bool Success { get; set; }
    public string ConnectionId { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// Result of HTTP/2 proxy operation
/// </summary>
public class Http2ProxyResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Null when Success is false; on success, the caller gets the undisposed response with its
    /// body already buffered.
    /// </summary>
    public HttpResponseMessage? Response { get; set; }
    public TimeSpan Duration { get; set; }
    public string ProtocolVersion { get; set; } = string.Empty;
    public string TargetUri { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// Result of gRPC proxy operation
/// </summary>
public class GrpcProxyResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Returned once the headers arrive, so its content stream may still be receiving from the
    /// target.
    /// </summary>
    public HttpResponseMessage? Response { get; set; }
    public TimeSpan Duration { get; set; }
    public string ServiceMethod { get; set; } = string.Empty;
    public string TargetUri { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// Result of protocol upgrade operation
/// </summary>
public class ProtocolUpgradeResult
{
    public bool Success { get; set; }
    public string SourceProtocol { get; set; } = string.Empty;
    public string TargetProtocol { get; set; } = string.Empty;
    /// <summary>
    /// Filled only on success, with the Upgrade and Connection values for the reply.
    /// </summary>
    public Dictionary<string, string> UpgradeHeaders { get; set; } = new();
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// WebSocket connection statistics
/// </summary>
public class WebSocketStatistics
{
    public int ActiveConnections { get; set; }
    public int TotalConnectionsToday { get; set; }
    /// <summary>
    /// Mean age in minutes of the connections currently registered, not of finished sessions.
    /// </summary>
    public double AverageConnectionDuration { get; set; }
    /// <summary>
    /// Number of registered connections per exact TargetHost string.
    /// </summary>
    public Dictionary<string, int> ConnectionsByHost { get; set; } = new();
}

#endregion
