using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Services.Kortex.Proxy;
using TorroZo.Services.Kortex.Security;
using TorroZo.Services.Kortex.Tests.Cdn;

namespace TorroZo.Services.Kortex.Tests.Proxy;

/// <summary>
/// A backend on a free loopback port that answers "NAME PROTOCOL PATH BODY", echoes one WebSocket message
/// as "NAME: message" and answers gRPC calls with their body and grpc-status 0; with TLS (the certificate the
/// program's clients trust in tests) it speaks HTTP/1.1 and HTTP/2.
/// </summary>
public sealed class Backend
{
    public int Port { get; }

    public Backend(string name, bool tls = false)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
        {
            if (tls) listen.UseHttps(TlsContentServer.Certificate);
        }));
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(async context =>
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                var buffer = new byte[1024];
                var received = await socket.ReceiveAsync(buffer, default);
                var answer = System.Text.Encoding.UTF8.GetBytes($"{name}: {System.Text.Encoding.UTF8.GetString(buffer, 0, received.Count)}");
                await socket.SendAsync(answer, System.Net.WebSockets.WebSocketMessageType.Text, true, default);
                await socket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, null, default);
                return;
            }
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            if (context.Request.ContentType == "application/grpc")
            {
                context.Response.ContentType = "application/grpc";
                await context.Response.WriteAsync(body);
                context.Response.AppendTrailer("grpc-status", "0");
                return;
            }
            await context.Response.WriteAsync($"{name} {context.Request.Protocol} {context.Request.Path} {body}".TrimEnd());
        });
        app.StartAsync().GetAwaiter().GetResult();
        Port = new Uri(app.Urls.First()).Port;
    }
}

/// <summary>Captures the program's request pipeline, for the program's listeners below.</summary>
public class PipelineCapture : IStartupFilter
{
    public static RequestDelegate? Pipeline { get; private set; }

    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
    {
        app.Use(rest => Pipeline = rest);
        next(app);
    };
}

/// <summary>
/// The program's Kestrel listeners, started once with real sockets (the test host's own server is in
/// memory): the proxy configurations below are stored first, then Kestrel's options are set by
/// DynamicKestrelService as at the program's start, and the listeners serve the program's pipeline.
/// App (round robin over backends one and two, a disabled one left out) and Down (its backend not
/// listening) share one port; Secure terminates TLS with the store's certificate and forwards HTTP/2.
/// </summary>
public sealed class ProgramListeners : IHttpApplication<HttpContext>
{
    private static readonly SemaphoreSlim Lock = new(1, 1);
    private static ProgramListeners? _started;
    private readonly IHttpContextFactory _contexts;

    public ProxyConfiguration App { get; }
    public ProxyConfiguration Down { get; }
    public ProxyConfiguration Secure { get; }
    /// <summary>An HttpRedirect rule, and a TLS rule with no certificate in the store, each on a port of its own.</summary>
    public ProxyConfiguration Redirect { get; }
    public ProxyConfiguration NoCertificate { get; }
    public Backend One { get; } = new("one");
    public Backend Two { get; } = new("two");
    /// <summary>Raw-TCP ports: the SMTP, IMAP and POP3 proxies of mail.proxy.test, one port with FTP, SSH
    /// and TELNET rules, and one with a plain-TCP rule; all convert to HTTP calls on the backend "raw".</summary>
    public List<ProxyConfiguration> Raw { get; } = [];

    private ProgramListeners(KortexFactory factory)
    {
        _contexts = factory.Get<IHttpContextFactory>();
        var shared = LiveHttpServer.FreePort();
        App = new() { Domain = "app.proxy.test", ListenPort = shared, Backends =
            [new() { Host = "127.0.0.1", Port = One.Port }, new() { Host = "127.0.0.1", Port = LiveHttpServer.FreePort(), Enabled = false }, new() { Host = "127.0.0.1", Port = Two.Port }] };
        Down = new() { Domain = "down.proxy.test", ListenPort = shared, Backends = [new() { Host = "127.0.0.1", Port = LiveHttpServer.FreePort() }] };
        Secure = new() { Domain = "secure.proxy.test", ListenPort = LiveHttpServer.FreePort(),
            TlsConfig = new() { EnableTlsTermination = true, EnableHttp2 = true }, Backends = [new() { Host = "localhost", Port = new Backend("tls", tls: true).Port }] };
        Redirect = new() { Domain = "redirect.proxy.test", Type = ProxyType.HttpRedirect, ListenPort = LiveHttpServer.FreePort(), Backends = [new() { Host = "127.0.0.1", Port = One.Port }] };
        NoCertificate = new() { Domain = "nocert.proxy.test", ListenPort = LiveHttpServer.FreePort(), TlsConfig = new() { EnableTlsTermination = true },
            Backends = [new() { Host = "127.0.0.1", Port = One.Port }] };
        var raw = new Backend("raw").Port;
        Raw.Add(MailServerProxyConfiguration.CreateSmtpProxy("mail.proxy.test", LiveHttpServer.FreePort(), "127.0.0.1", raw));
        Raw.Add(MailServerProxyConfiguration.CreateImapProxy("mail.proxy.test", LiveHttpServer.FreePort(), "127.0.0.1", raw));
        Raw.Add(MailServerProxyConfiguration.CreatePop3Proxy("mail.proxy.test", LiveHttpServer.FreePort(), "127.0.0.1", raw));
        var shell = LiveHttpServer.FreePort();
        var tcp = LiveHttpServer.FreePort();
        foreach (var (protocol, port) in new[] { (ProtocolType.FTP, shell), (ProtocolType.SSH, shell), (ProtocolType.TELNET, shell), (ProtocolType.TCP, tcp) })
            Raw.Add(new() { Domain = "raw.proxy.test", Type = ProxyType.TCP_RAW, ListenPort = port, Backends = [new() { Host = "127.0.0.1", Port = raw }],
                ProtocolConversion = new() { Enabled = true, SourceProtocol = protocol, TargetProtocol = ProtocolType.HTTP } });
    }

    public static async Task<ProgramListeners> StartAsync(KortexFactory factory)
    {
        await Lock.WaitAsync();
        try
        {
            if (_started != null) return _started;
            var listeners = new ProgramListeners(factory);
            var proxy = factory.Get<ProxyService>();
            foreach (var configuration in listeners.Raw.Prepend(listeners.NoCertificate).Prepend(listeners.Redirect).Prepend(listeners.Secure).Prepend(listeners.Down).Prepend(listeners.App))
            {
                await proxy.CreateProxyConfigurationAsync(configuration);
            }
            await factory.Get<UnifiedCertificateManagementService>().CreateSelfSignedCertificateAsync(listeners.Secure.Domain);
            await factory.Get<DynamicPortManager>().ForceRefreshAsync();
            var kestrel = factory.Get<DynamicKestrelService>();
            await kestrel.ForceRefreshAsync();

            var options = new KestrelServerOptions { ApplicationServices = factory.Services };
            kestrel.ConfigureKestrelOptions(options);
            var server = new KestrelServer(Options.Create(options), factory.Get<IConnectionListenerFactory>(), factory.Get<ILoggerFactory>());
            await server.StartAsync(listeners, default);
            return _started = listeners;
        }
        finally
        {
            Lock.Release();
        }
    }

    public HttpContext CreateContext(IFeatureCollection contextFeatures) => _contexts.Create(contextFeatures);
    public Task ProcessRequestAsync(HttpContext context) => PipelineCapture.Pipeline!(context);
    public void DisposeContext(HttpContext context, Exception? exception) => _contexts.Dispose(context);
}
