using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Data.Repositories.Core.Infrastructure;
using TorroZo.Services.Kortex.Proxy.ErrorPages;

namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// The reverse proxy, a middleware of the program. A request that arrived on the ListenPort of an active
/// proxy configuration, for its Domain, goes to one of the configuration's enabled backends (in turn; by
/// Weight under the Weighted strategy; the DefaultBackend when none is enabled), and the backend's answer
/// goes back: WebSocket and gRPC requests through ModernProtocolService, and HTTP/2 requests too where the
/// configuration's TlsConfig enables HTTP/2 (sent on as HTTP/2 over HTTPS); others over HTTP/1.1.
/// A backend that cannot be reached answers with the proxy error page. Other requests go on down the
/// pipeline. A configuration is served while it is active in the store; Kestrel listens on the ports of
/// the configurations active at start.
/// </summary>
public class ProxyService : IMiddleware
{
    private static readonly HashSet<string> HopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Connection", "Keep-Alive", "Transfer-Encoding", "Upgrade", "TE", "Trailer",
        "Proxy-Connection", "Proxy-Authenticate", "Proxy-Authorization"
    };

    private readonly ProxyRepository _proxyRepository;
    private readonly DynamicPortManager _portManager;
    private readonly ModernProtocolService _modernProtocols;
    private readonly HttpClient _httpClient;
    private readonly ILogger<ProxyService> _logger;
    private readonly ConcurrentDictionary<DbObjectId, int> _turns = new();

    public ProxyService(
        ProxyRepository proxyRepository,
        DynamicPortManager portManager,
        ModernProtocolService modernProtocols,
        IHttpClientFactory httpClientFactory,
        ILogger<ProxyService> logger)
    {
        _proxyRepository = proxyRepository;
        _portManager = portManager;
        _modernProtocols = modernProtocols;
        _httpClient = httpClientFactory.CreateClient(nameof(ProxyService));
        _logger = logger;
    }

    public Task CreateProxyConfigurationAsync(ProxyConfiguration configuration) => _proxyRepository.SaveAsync(configuration);

    public Task UpdateProxyConfigurationAsync(ProxyConfiguration configuration) => _proxyRepository.SaveAsync(configuration);

    public Task DeleteProxyConfigurationAsync(DbObjectId configurationId) => _proxyRepository.DeleteAsync(configurationId);

    /// <summary>Serves the configuration from now on (stored as active); the port tracking follows at once.</summary>
    public async Task StartProxyListenerAsync(ProxyConfiguration configuration)
    {
        configuration.Status = EntityStatus.Active;
        await _proxyRepository.SaveAsync(configuration);
        await _portManager.ForceRefreshAsync();
        _logger.LogInformation("Serving {Domain} on port {Port}", configuration.Domain, configuration.ListenPort);
    }

    /// <summary>Stops serving the configuration (stored as inactive).</summary>
    public async Task StopProxyListenerAsync(ProxyConfiguration configuration)
    {
        configuration.Status = EntityStatus.Inactive;
        await _proxyRepository.SaveAsync(configuration);
        await _portManager.ForceRefreshAsync();
        _logger.LogInformation("Stopped serving {Domain} on port {Port}", configuration.Domain, configuration.ListenPort);
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var configuration = (await _proxyRepository.GetActiveConfigurationsAsync())
            .Where(c => c.ListenPort == context.Connection.LocalPort
                && string.Equals(c.Domain, context.Request.Host.Host, StringComparison.OrdinalIgnoreCase))
            .MaxBy(c => c.Priority);
        if (configuration == null)
        {
            await next(context);
            return;
        }

        var backend = ChooseBackend(configuration);
        if (backend == null)
        {
            await context.HandleProxyErrorAsync(ErrorType.AllTargetsFailed, $"{configuration.Domain} has no enabled backend.");
            return;
        }

        try
        {
            if (!await ForwardAsync(context, configuration, backend) && !context.Response.HasStarted)
            {
                await context.HandleProxyErrorAsync(ErrorType.ProxyFailed, $"The backend {backend.Host}:{backend.Port} could not be reached.");
            }
        }
        catch (HttpRequestException ex) when (!context.Response.HasStarted)
        {
            _logger.LogWarning(ex, "Backend {Host}:{Port} of {Domain} could not be reached", backend.Host, backend.Port, configuration.Domain);
            await context.HandleProxyErrorAsync(ErrorType.ProxyFailed, $"The backend {backend.Host}:{backend.Port} could not be reached.");
        }
    }

    /// <summary>The enabled backends in turn, each as often as its Weight under Weighted; else the default backend.</summary>
    private ProxyBackend? ChooseBackend(ProxyConfiguration configuration)
    {
        var backends = configuration.Backends.Where(b => b.Enabled).ToList();
        if (backends.Count == 0) return configuration.DefaultBackend;

        var turn = _turns.AddOrUpdate(configuration.Id, 0, (_, n) => (n + 1) & int.MaxValue);
        if (configuration.LoadBalancingStrategy == LoadBalancingStrategy.Weighted && backends.Sum(b => Math.Max(b.Weight, 0)) is > 0 and var total)
        {
            var point = turn % total;
            return backends.First(b => (point -= Math.Max(b.Weight, 0)) < 0);
        }
        return backends[turn % backends.Count];
    }

    /// <summary>Forwards the request and writes the backend's answer; false when a protocol handler failed.</summary>
    private async Task<bool> ForwardAsync(HttpContext context, ProxyConfiguration configuration, ProxyBackend backend)
    {
        var request = context.Request;
        if (context.WebSockets.IsWebSocketRequest)
        {
            return (await _modernProtocols.HandleWebSocketAsync(context, backend.Host, backend.Port, $"{request.Path}{request.QueryString}")).Success;
        }
        if (request.ContentType?.StartsWith("application/grpc") == true)
        {
            var grpc = await _modernProtocols.HandleGrpcRequestAsync(request, backend.Host, backend.Port);
            return grpc.Success && await CopyResponseAsync(context, grpc.Response!);
        }
        if (HttpProtocol.IsHttp2(request.Protocol) && configuration.TlsConfig?.EnableHttp2 == true)
        {
            var http2 = await _modernProtocols.HandleHttp2RequestAsync(request, backend.Host, backend.Port, forceHttp2: true);
            return http2.Success && await CopyResponseAsync(context, http2.Response!);
        }

        var target = new UriBuilder(Uri.UriSchemeHttp, backend.Host, backend.Port, request.Path) { Query = request.QueryString.Value }.Uri;
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), target);
        if (request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0)
        {
            message.Content = new StreamContent(request.Body);
        }
        foreach (var header in request.Headers.Where(h => !HopHeaders.Contains(h.Key)))
        {
            if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
            {
                message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
        }
        var response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
        return await CopyResponseAsync(context, response);
    }

    private static async Task<bool> CopyResponseAsync(HttpContext context, HttpResponseMessage response)
    {
        using (response)
        {
            context.Response.StatusCode = (int)response.StatusCode;
            foreach (var header in response.Headers.Concat(response.Content.Headers).Where(h => !HopHeaders.Contains(h.Key)))
            {
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }
            await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
            if (context.Response.SupportsTrailers())
            {
                foreach (var trailer in response.TrailingHeaders)
                {
                    context.Response.AppendTrailer(trailer.Key, trailer.Value.ToArray());
                }
            }
        }
        return true;
    }
}
