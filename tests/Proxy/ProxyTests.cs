using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Core.Infrastructure;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Proxy;
using TorroZo.Services.Kortex.Proxy.ErrorPages;
using TorroZo.Services.Kortex.Security;

namespace TorroZo.Services.Kortex.Tests.Proxy;

[Collection(ProgramCollection.Name)]
public class ProxyTests(KortexFactory factory)
{
    /// <summary>
    /// Core ports come from the factory's settings under TorroZo:neurons:kortex:corePorts. A
    /// missing key makes int.Parse throw.
    /// </summary>
    private static int Setting(string port) => int.Parse(KortexFactory.Settings[$"TorroZo:neurons:kortex:corePorts:{port}"]!);

    /// <summary>A client of the program's listeners that accepts any certificate and records the one presented.</summary>
    private static HttpClient Client(List<X509Certificate2>? presented = null, Version? version = null) => new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => { presented?.Add(new X509Certificate2(certificate!)); return true; } }
    })
    { DefaultRequestVersion = version ?? HttpVersion.Version11, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };

    /// <summary>
    /// The request version is taken from the client, and the client's exact version policy stops an
    /// HTTP/2 request from being silently downgraded. Accept decides whether an error comes back as
    /// an HTML page or as JSON.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body)> Get(int port, string host, string path = "/", string accept = "text/html", string scheme = "http", HttpClient? client = null)
    {
        client ??= Client();
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{scheme}://127.0.0.1:{port}{path}") { Headers = { Host = host }, Version = client.DefaultRequestVersion };
        request.Headers.Accept.ParseAdd(accept);
        using var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Listeners_serve_the_core_ports_and_the_proxy_ports_with_the_stores_certificates()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        var presented = new List<X509Certificate2>();
        using var client = Client(presented, HttpVersion.Version20);

        // On every core port, an unknown host gets 404; the port is served, but nothing routes for
        // "localhost".
        Assert.Equal(HttpStatusCode.NotFound, (await Get(Setting("http"), "localhost")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Get(Setting("managementHttp"), "localhost")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Get(Setting("https"), "localhost", scheme: "https", client: client)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Get(Setting("managementHttps"), "localhost", scheme: "https", client: client)).Status);
        // The body shows the request reached the TLS backend over HTTP/2 through the Secure
        // listener.
        Assert.Equal("tls HTTP/2 /", (await Get(listeners.Secure.ListenPort, "secure.proxy.test", scheme: "https", client: client)).Body);
        // Certificates are recorded in handshake order: the HTTPS core port, the management HTTPS
        // port, then Secure's port. So each port presents a certificate of its own.
        Assert.Equal(["CN=kortex-core.kortex.local", "CN=kortex-management.kortex.local", "CN=secure.proxy.test"], presented.Select(c => c.Subject));
        var stored = await factory.Get<CertificateRepository>().GetCertificateByCommonNameAsync("secure.proxy.test");
        // Secure's certificate is the one stored for its domain, which StartAsync created as a
        // self-signed certificate.
        Assert.Equal(X509Certificate2.CreateFromPem(stored!.CertificateData).Thumbprint, presented[2].Thumbprint);
        // An HttpRedirect rule's port serves plain HTTP; a TLS port without a certificate is not served as plain HTTP.
        Assert.Equal("one HTTP/1.1 /", (await Get(listeners.Redirect.ListenPort, "redirect.proxy.test")).Body);
        // A plain-HTTP request to a TLS port that has no certificate fails at the connection
        // instead of being answered.
        await Assert.ThrowsAsync<HttpRequestException>(() => Get(listeners.NoCertificate.ListenPort, "nocert.proxy.test"));
        // The DNS port is open, without HTTP.
        using var dns = new TcpClient();
        // Only a TCP connect is checked here; nothing is sent to the DNS port.
        await dns.ConnectAsync(IPAddress.Loopback, Setting("dns"));
    }

    [Fact]
    public async Task Busy_core_ports_move_to_the_next_free_port_only_when_the_settings_allow()
    {
        var service = factory.Get<PortConflictDetectionService>();
        // The busy HTTP port is followed by the requested management HTTP port, which the HTTP port moves past.
        int taken;
        // The loop keeps drawing ports until the one above is also free, so taken + 1 can be
        // requested as the management HTTP port.
        do taken = LiveHttpServer.FreePort(); while (!await service.IsPortAvailableAsync(taken + 1));
        // Binding on IPAddress.Any keeps taken busy for the rest of the test.
        using var busy = new TcpListener(IPAddress.Any, taken);
        busy.Start();
        var free = LiveHttpServer.FreePort();
        Assert.False(await service.IsPortAvailableAsync(taken));
        Assert.True(await service.IsPortAvailableAsync(free));

        var requested = new CorePortsConfiguration
        {
            Http = taken, Https = free, Dns = LiveHttpServer.FreePort(), ManagementHttp = taken + 1, ManagementHttps = LiveHttpServer.FreePort()
        };
        // The factory's service runs with the test settings, which allow moving a busy port.
        var resolved = await service.ResolveCorePortConflictsAsync(requested);
        // Http must move past both the busy port and taken + 1, because taken + 1 is already
        // requested by ManagementHttp.
        Assert.True(resolved.Http > taken + 1 && await service.IsPortAvailableAsync(resolved.Http));
        // Only the conflicting port moves; every other requested port is kept.
        Assert.Equal((free, requested.Dns, requested.ManagementHttp, requested.ManagementHttps), (resolved.Https, resolved.Dns, resolved.ManagementHttp, resolved.ManagementHttps));

        // With only EnablePortConflictDetection set, a busy port is detected but kept.
        var keeping = new PortConflictDetectionService(Options.Create(new KortexConfiguration { EnablePortConflictDetection = true }), NullLogger<PortConflictDetectionService>.Instance);
        Assert.Equal(taken, (await keeping.ResolveCorePortConflictsAsync(requested)).Http);
        var unchecked_ = new PortConflictDetectionService(Options.Create(new KortexConfiguration()), NullLogger<PortConflictDetectionService>.Instance);
        // With default settings, the very same object comes back, with no check made.
        Assert.Same(requested, await unchecked_.ResolveCorePortConflictsAsync(requested));
        // The summary is keyed by a fixed list of eight ports, in this order.
        Assert.Equal([80, 443, 53, 8080, 8443, 8081, 8444, 5353], (await service.GetPortUsageSummaryAsync()).Keys);
    }

    [Fact]
    public async Task Port_tracking_follows_configurations_added_to_and_removed_from_the_store()
    {
        var ports = factory.Get<DynamicPortManager>();
        var kestrel = factory.Get<DynamicKestrelService>();
        var repository = factory.Get<ProxyRepository>();
        var port = LiveHttpServer.FreePort();
        var configuration = new ProxyConfiguration { Domain = "tracked.proxy.test", ListenPort = port, TlsConfig = new() { EnableTlsTermination = true } };
        // Saving straight to the repository bypasses ProxyService, so the port manager learns of
        // the configuration only on refresh.
        await repository.SaveAsync(configuration);

        // ForceRefreshAsync makes the port manager read the store now, instead of waiting for its
        // own schedule.
        await ports.ForceRefreshAsync();
        Assert.True(ports.IsPortActive(port));
        Assert.Contains(port, ports.GetActivePorts().Keys);
        Assert.Equal(["tracked.proxy.test"], ports.GetConfigurationsForPort(port).Select(c => c.Domain));
        // The Kestrel service picks up the change on its own, so the test polls until the endpoint
        // appears.
        await LiveHttpServer.Until(() => Task.FromResult(kestrel.GetDynamicEndpoints().ContainsKey(port)), 10);
        // The endpoint is HTTPS because the configuration enables TLS termination.
        Assert.True(kestrel.GetDynamicEndpoints()[port].IsHttps);
        // A domain added on the active port is tracked too.
        var added = new ProxyConfiguration { Domain = "added.proxy.test", ListenPort = port };
        await repository.SaveAsync(added);
        await ports.ForceRefreshAsync();
        // Order() is used because the order in which configurations are returned is not part of
        // the check.
        Assert.Equal(["added.proxy.test", "tracked.proxy.test"], ports.GetConfigurationsForPort(port).Select(c => c.Domain).Order());

        // Marking both configurations Inactive must drop the port from tracking and from the
        // dynamic endpoints.
        configuration.Status = added.Status = EntityStatus.Inactive;
        await repository.SaveAsync(configuration);
        await repository.SaveAsync(added);
        await ports.ForceRefreshAsync();
        Assert.False(ports.IsPortActive(port));
        Assert.Empty(ports.GetConfigurationsForPort(port));
        await LiveHttpServer.Until(() => Task.FromResult(!kestrel.GetDynamicEndpoints().ContainsKey(port)), 10);

        // No core port conflicted at start, so each resolved core port equals its setting.
        var core = kestrel.GetResolvedCorePorts();
        Assert.Equal([Setting("http"), Setting("https"), Setting("dns"), Setting("managementHttp"), Setting("managementHttps")],
            [core.Http, core.Https, core.Dns, core.ManagementHttp, core.ManagementHttps]);
    }

    [Fact]
    public async Task Requests_for_a_configurations_domain_go_to_its_backends_and_configurations_handed_over_are_served_until_stopped()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        var port = listeners.App.ListenPort;
        var answers = new List<string>();
        // App lists One, a disabled backend and Two. Round robin therefore alternates one, two,
        // one, and the query string is not part of the echoed path.
        for (var i = 0; i < 3; i++) answers.Add((await Get(port, "app.proxy.test", "/a?x=1")).Body);
        Assert.Contains(answers[0], new[] { "one HTTP/1.1 /a", "two HTTP/1.1 /a" });
        Assert.NotEqual(answers[0], answers[1]);
        Assert.Equal(answers[0], answers[2]);
        using var post = await Client().SendAsync(new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/form")
            { Headers = { Host = "app.proxy.test" }, Content = new StringContent("hello") });
        // The POST body reaches the backend and is echoed after the path.
        Assert.EndsWith("/form hello", await post.Content.ReadAsStringAsync());

        var (status, page) = await Get(port, "down.proxy.test");
        // Down's backend port was free when chosen and nothing listens on it, so the proxy answers
        // 502 with the HTML error page.
        Assert.Equal(HttpStatusCode.BadGateway, status);
        Assert.Contains("<div class=\"error-title\">Bad Gateway</div>", page);
        // A Host with no configuration on the shared port gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Get(port, "elsewhere.proxy.test")).Status);

        var proxy = factory.Get<ProxyService>();
        var handed = new ProxyConfiguration { Domain = "handed.proxy.test", ListenPort = port, Backends = [new() { Host = "127.0.0.1", Port = listeners.Two.Port }] };
        await proxy.CreateProxyConfigurationAsync(handed);
        // StartProxyListenerAsync adds the configuration's routing to a port already served.
        await proxy.StartProxyListenerAsync(handed);
        Assert.Equal("two HTTP/1.1 /", (await Get(port, "handed.proxy.test")).Body);
        await proxy.StopProxyListenerAsync(handed);
        // Stopping removes the routing, although the configuration is still stored.
        Assert.Equal(HttpStatusCode.NotFound, (await Get(port, "handed.proxy.test")).Status);
        await proxy.DeleteProxyConfigurationAsync(handed.Id);
        // Deleting also removes the configuration from the repository.
        Assert.Null(await factory.Get<ProxyRepository>().GetByIdAsync(handed.Id));
    }

    [Fact]
    public async Task WebSocket_gRPC_and_HTTP2_requests_go_through_the_modern_protocol_handlers()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        using var socket = new ClientWebSocket();
        // The Host header on the upgrade request routes the WebSocket to App.
        socket.Options.SetRequestHeader("Host", "app.proxy.test");
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{listeners.App.ListenPort}/ws"), default);
        await socket.SendAsync("hi"u8.ToArray(), WebSocketMessageType.Text, true, default);
        var buffer = new byte[100];
        var received = await socket.ReceiveAsync(buffer, default);
        // Either backend may answer, depending on where App's round robin stands.
        Assert.Matches("^(one|two): hi$", Encoding.UTF8.GetString(buffer, 0, received.Count));

        using var http2 = Client(version: HttpVersion.Version20);
        Assert.Equal("tls HTTP/2 /h2", (await Get(listeners.Secure.ListenPort, "secure.proxy.test", "/h2", scheme: "https", client: http2)).Body);
        // grpc-encoding identity marks the call as uncompressed.
        using var call = new HttpRequestMessage(HttpMethod.Post, $"https://127.0.0.1:{listeners.Secure.ListenPort}/echo.Echo/Say")
        {
            Version = HttpVersion.Version20,
            Headers = { { "Host", "secure.proxy.test" }, { "grpc-encoding", "identity" } },
            Content = new ByteArrayContent([0, 0, 0, 0, 1, 42]) { Headers = { ContentType = new MediaTypeHeaderValue("application/grpc") } }
        };
        using var answer = await http2.SendAsync(call);
        Assert.Equal([0, 0, 0, 0, 1, 42], await answer.Content.ReadAsByteArrayAsync());
        Assert.Equal("application/grpc", answer.Content.Headers.ContentType!.MediaType);
        // The grpc-status trailer survives the proxy on a call whose body had a Content-Length.
        Assert.Equal(["0"], answer.TrailingHeaders.GetValues("grpc-status"));
    }

    [Fact]
    public async Task Backends_are_chosen_by_weight_then_the_default_backend_and_none_answers_service_unavailable()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        var proxy = factory.Get<ProxyService>();
        var port = listeners.App.ListenPort;
        // A local helper builds a backend pointing at One, with the given enabled flag and weight.
        ProxyBackend One(bool enabled = true, int weight = 1) => new() { Host = "127.0.0.1", Port = listeners.One.Port, Enabled = enabled, Weight = weight };
        var weighted = new ProxyConfiguration { Domain = "weighted.proxy.test", ListenPort = port, LoadBalancingStrategy = LoadBalancingStrategy.Weighted,
            Backends = [One(weight: 2), new() { Host = "127.0.0.1", Port = listeners.Two.Port }] };
        var fallback = new ProxyConfiguration { Domain = "default.proxy.test", ListenPort = port, Backends = [One(enabled: false)],
            DefaultBackend = new() { Host = "127.0.0.1", Port = listeners.Two.Port } };
        var none = new ProxyConfiguration { Domain = "none.proxy.test", ListenPort = port };
        // These configurations are only started, not stored, and they share App's port, told apart
        // by Host.
        foreach (var configuration in new[] { weighted, fallback, none }) await proxy.StartProxyListenerAsync(configuration);

        var answers = new List<string>();
        // Only the backend's name, the body's first three characters, is kept.
        for (var i = 0; i < 4; i++) answers.Add((await Get(port, "weighted.proxy.test")).Body[..3]);
        // With One weighted 2, four requests give one, one, two, one.
        Assert.Equal(["one", "one", "two", "one"], answers);
        // The only backend is disabled, so the DefaultBackend, Two, answers.
        Assert.Equal("two HTTP/1.1 /", (await Get(port, "default.proxy.test")).Body);
        // With neither backends nor a default, the answer is 503. The JSON form is asked for so
        // that its error field can be checked.
        var (status, body) = await Get(port, "none.proxy.test", accept: "application/json");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
        Assert.Equal("Service Unavailable", JsonDocument.Parse(body).RootElement.GetProperty("error").GetString());

        foreach (var configuration in new[] { weighted, fallback, none }) await proxy.DeleteProxyConfigurationAsync(configuration.Id);
    }

    [Fact]
    public async Task An_unhandled_exception_gives_a_browser_the_500_page_and_an_api_client_json()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        var proxy = factory.Get<ProxyService>();
        // "not a host" is not a valid host, so forwarding throws. The client gets 500 instead of
        // the 502 that Down's unreachable backend gives.
        var broken = new ProxyConfiguration { Domain = "broken.proxy.test", ListenPort = listeners.App.ListenPort, Backends = [new() { Host = "not a host", Port = 80 }] };
        await proxy.StartProxyListenerAsync(broken);

        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{broken.ListenPort}/") { Headers = { Host = broken.Domain, Accept = { new("text/html") } } };
        using var response = await Client().SendAsync(request);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The error type is also sent in the X-Error-Type header.
        Assert.Equal("InternalError", response.Headers.GetValues("X-Error-Type").Single());
        Assert.Contains("<div class=\"error-title\">Internal Server Error</div>", await response.Content.ReadAsStringAsync());

        var (status, body) = await Get(broken.ListenPort, broken.Domain, accept: "application/json");
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal("InternalError", JsonDocument.Parse(body).RootElement.GetProperty("error").GetString());
        await proxy.DeleteProxyConfigurationAsync(broken.Id);
    }

    /// <summary>The answer an error extension writes for a browser (an HTML page) or an API client (JSON).</summary>
    private async Task<(int Status, string Body)> Answer(Func<HttpContext, Task> handle, bool browser)
    {
        // The response body is a MemoryStream so that the output can be read back, and
        // RequestServices gives the extensions the program's services.
        var context = new DefaultHttpContext { RequestServices = factory.Services, Response = { Body = new MemoryStream() } };
        // This is the only input that chooses between the HTML page and JSON.
        context.Request.Headers.Accept = browser ? "text/html" : "application/json";
        await handle(context);
        return (context.Response.StatusCode, Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
    }

    [Fact]
    public async Task Error_extensions_answer_a_browser_with_the_template_page_and_an_api_client_with_json()
    {
        // A custom error keeps its own status code, title and description in the page.
        var custom = await Answer(c => c.HandleCustomErrorAsync(418, "Teapot", "Short and stout"), browser: true);
        Assert.Equal(418, custom.Status);
        Assert.Contains("<div class=\"error-title\">Teapot</div>", custom.Body);
        Assert.Contains("<div class=\"error-description\">Short and stout</div>", custom.Body);
        var customJson = JsonDocument.Parse((await Answer(c => c.HandleCustomErrorAsync(418, "Teapot", "Short and stout"), browser: false)).Body).RootElement;
        // The JSON form carries the title as error and the code as statusCode.
        Assert.Equal(("Teapot", 418), (customJson.GetProperty("error").GetString(), customJson.GetProperty("statusCode").GetInt32()));

        var missing = await Answer(c => c.HandleServiceNotAvailableErrorAsync("metrics service"), browser: true);
        // A missing service answers 404, and the page names the service in its text.
        Assert.Equal(404, missing.Status);
        Assert.Contains("The metrics service is running", missing.Body);
        Assert.Equal("Service Not Available", JsonDocument.Parse((await Answer(c => c.HandleServiceNotAvailableErrorAsync("metrics service"), browser: false)).Body)
            .RootElement.GetProperty("error").GetString());

        var protectedPort = await Answer(c => c.HandleProtectedPortErrorAsync("management"), browser: true);
        // A protected port answers 403 and shows the name passed in inside a paragraph.
        Assert.Equal(403, protectedPort.Status);
        Assert.Contains("<div class=\"error-title\">Protected Service</div>", protectedPort.Body);
        Assert.Contains("<p>management</p>", protectedPort.Body);
        // Without an argument, the JSON answer keeps the same 403.
        Assert.Equal(403, (await Answer(c => c.HandleProtectedPortErrorAsync(), browser: false)).Status);

        var geo = await Answer(c => c.HandleErrorAsync(ErrorType.GeoBlocked), browser: true);
        // GeoBlocked maps to 451.
        Assert.Equal(451, geo.Status);
        Assert.Contains("Unavailable For Legal Reasons", geo.Body);

        // The custom errors example on a served response: its first page only.
        var builder = WebApplication.CreateSlimBuilder();
        // An in-memory TestServer runs the usage example as an ordinary request pipeline.
        builder.WebHost.UseTestServer();
        await using var app = builder.Build();
        app.Run(c => { c.RequestServices = factory.Services; return new ErrorPageUsageExample(NullLogger<ErrorPageUsageExample>.Instance).HandleCustomErrorsExample(c); });
        await app.StartAsync();
        using var example = await app.GetTestClient().GetAsync("/");
        Assert.Equal(451, (int)example.StatusCode);
        // The served example writes only its first error page: 451, with no teapot page after it.
        Assert.DoesNotContain("teapot", await example.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Tls_options_for_a_domain_come_from_the_stored_certificate_and_its_key_and_are_cached_until_cleared()
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Proxy Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The basic constraints mark this certificate as a CA, so it can sign the leaf below.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
        using var key = RSA.Create(2048);
        // The leaf for tls.proxy.test is signed by the CA and valid from a day ago for ten days.
        // The byte array is its serial number.
        using var leaf = new CertificateRequest("CN=tls.proxy.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).Create(ca, now.AddDays(-1), now.AddDays(10), [1, 2, 3]);
        var row = new Certificate
        {
            CommonName = "tls.proxy.test", ExpiresAt = leaf.NotAfter.ToUniversalTime(),
            CertificateData = leaf.ExportCertificatePem() + "\n" + ca.ExportCertificatePem(), PrivateKeyData = key.ExportRSAPrivateKeyPem()
        };
        await factory.Get<CertificateRepository>().CreateAsync(row);

        var tls = factory.Get<ProxyTlsService>();
        var configuration = new ProxyConfiguration { Domain = "tls.proxy.test", ListenPort = 1, TlsConfig = new() { EnableTlsTermination = true, CertificateId = row.Id, MinimumTlsVersion = TlsVersion.TLS13 } };
        var options = await tls.GetSslOptionsAsync(configuration);
        var served = (X509Certificate2)options.ServerCertificate!;
        // The served certificate is the leaf and carries a private key, so the key was loaded from
        // the row and joined to it.
        Assert.Equal((leaf.Thumbprint, true), (served.Thumbprint, served.HasPrivateKey));
        // MinimumTlsVersion TLS13 enables only TLS 1.3.
        Assert.Equal(SslProtocols.Tls13, options.EnabledSslProtocols);
        // A second call returns the cached options object itself.
        Assert.Same(options, await tls.GetSslOptionsAsync(configuration));
        // The certificate for the domain is the same instance that sits in the cached options.
        Assert.Same(served, await tls.GetCertificateForDomainAsync("tls.proxy.test", configuration.TlsConfig));

        tls.ClearCertificateCache("tls.proxy.test");
        // Clearing the domain's cache makes the next call build new options.
        Assert.NotSame(options, await tls.GetSslOptionsAsync(configuration));
        tls.ClearAllCaches();
        // After ClearAllCaches, both counts in the cache statistics are 0.
        Assert.Equal((0, 0), tls.GetCacheStatistics());

        // No TLS termination, or no certificate by id, in the machine's store or issued (auto-generation is off): no options.
        Assert.Null(await tls.GetSslOptionsAsync(new ProxyConfiguration { Domain = "plain.proxy.test" }));
        // A fresh random id matches no stored certificate, so no options are returned.
        Assert.Null(await tls.GetSslOptionsAsync(new ProxyConfiguration { Domain = "none.proxy.test", TlsConfig = new() { EnableTlsTermination = true, CertificateId = DbObjectId.NewId() } }));

        // A stored key that does not load (an EC key): no certificate by id, nor from the domain's row when auto-generating.
        using var ecKey = ECDsa.Create();
        using var ec = new CertificateRequest("CN=ec.proxy.test", ecKey, HashAlgorithmName.SHA256).CreateSelfSigned(now.AddDays(-1), now.AddDays(60));
        var ecRow = new Certificate { CommonName = "ec.proxy.test", ExpiresAt = ec.NotAfter.ToUniversalTime(), CertificateData = ec.ExportCertificatePem(), PrivateKeyData = ecKey.ExportECPrivateKeyPem() };
        await factory.Get<CertificateRepository>().CreateAsync(ecRow);
        // The EC key does not load, so the lookup by id yields no options.
        Assert.Null(await tls.GetSslOptionsAsync(new ProxyConfiguration { Domain = "ec.proxy.test", TlsConfig = new() { EnableTlsTermination = true, CertificateId = ecRow.Id } }));
        // A separate instance is built with AutoGenerate on; everything else is the program's own.
        var generating = new ProxyTlsService(NullLogger<ProxyTlsService>.Instance,
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["TorroZo:Kortex:Certificates:AutoGenerate"] = "true" }).Build(),
            factory.Get<CertificateRepository>(), factory.Get<CertificateManagementService>());
        // Even with auto-generation on, the domain's row with the EC key gives no certificate.
        Assert.Null(await generating.GetCertificateForDomainAsync("ec.proxy.test", new()));
    }
}
