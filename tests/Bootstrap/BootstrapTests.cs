/*
 * Tests the bootstrap gate and the stage machine through the in-memory server of the shared
 * program factory. SendAsync builds each request by splitting off the query, copying headers and
 * setting the local port, and BodyAsync reads the JSON answer. The stage is driven by the static
 * CoreApi health server: serving 503 and forcing Bootstrap, as InBootstrapAsync does, puts the
 * program in Bootstrap, and restoring 200 lets it return to Live. Each test waits for Live before
 * it ends, so the next test in the collection starts Live.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Services.Kortex.Bootstrap;

namespace TorroZo.Services.Kortex.Tests.Bootstrap;

/// <summary>
/// The collection shares one program, and with it one stage, across these tests, which is why every
/// test that changes the stage restores Live before finishing.
/// </summary>
[Collection(ProgramCollection.Name)]
public class BootstrapTests(KortexFactory factory)
{
    /// <summary>The test program's Core API health URL (Kortex:StageTransition): 200 unless a test sets another status.</summary>
    public static readonly LiveHttpServer CoreApi = new();

    /// <summary>
    /// This is the secret the test program accepts, as the passing requests show; the refused cases
    /// send other values.
    /// </summary>
    private const string Secret = "kortex-local-bootstrap-secret";

    private ConfigurationStagingService Staging => factory.Get<ConfigurationStagingService>();

    /// <summary>
    /// The default port 0 is let through the management-port gate, as the stage requests in other
    /// tests show; only the management-port test passes a real port.
    /// </summary>
    private Task<HttpContext> SendAsync(string path, Dictionary<string, string>? headers = null, int port = 0)
        => factory.Server.SendAsync(c =>
        {
            // For "/api/config/bootstrap?scope=database-basic" the '?' is at index 21, giving path
            // "/api/config/bootstrap" and query string "?scope=database-basic"; QueryString needs
            // the leading '?', which path[query..] keeps.
            var query = path.IndexOf('?');
            c.Request.Path = query < 0 ? path : path[..query];
            if (query >= 0) c.Request.QueryString = new QueryString(path[query..]);
            foreach (var (name, value) in headers ?? []) c.Request.Headers[name] = value;
            c.Connection.LocalPort = port;
        });

    /// <summary>
    /// Parses the whole body as one JSON value; an empty body makes DeserializeAsync throw, so call
    /// it only on endpoints that answer with JSON.
    /// </summary>
    private static async Task<JsonElement> BodyAsync(HttpContext context)
        => await JsonSerializer.DeserializeAsync<JsonElement>(context.Response.Body);

    /// <summary>
    /// Polls CurrentStage instead of waiting for StageChanged, so it returns at once when the stage
    /// already matches.
    /// </summary>
    private Task UntilStage(ConfigurationStage stage, int seconds) => LiveHttpServer.Until(() => Task.FromResult(Staging.CurrentStage == stage), seconds);

    /// <summary>Runs the test in the Bootstrap stage (the Core API not answering), then lets the stage return to Live.</summary>
    private async Task InBootstrapAsync(Func<Task> test)
    {
        // The Core API must fail before the forced change: while it still serves 200, the health
        // checks bring the stage back to Live within seconds, as the end of the stage test shows.
        CoreApi.StatusCode = 503;
        await Task.Delay(100);
        Staging.ForceStageChange(ConfigurationStage.Bootstrap, "test");
        try
        {
            await test();
        }
        finally
        {
            // Restored in finally, so a failed assertion still lets the stage return to Live for
            // the next test.
            CoreApi.StatusCode = 200;
            await UntilStage(ConfigurationStage.Live, 10);
        }
    }

    /// <summary>
    /// A valid secret, an allowed scope and a whitelisted forwarded address pass; the results are
    /// left in HttpContext.Items. Here the scope comes from the query string, while in the later
    /// requests it comes from the path segment.
    /// </summary>
    [Fact]
    public Task Bootstrap_stage_passes_whitelisted_clients_with_the_secret_and_an_allowed_scope_and_refuses_the_rest() => InBootstrapAsync(async () =>
    {
        var context = await SendAsync("/api/config/bootstrap?scope=database-basic",
            new() { ["X-Bootstrap-Secret"] = Secret, ["X-Forwarded-For"] = "127.0.0.9" });
        Assert.Equal(200, context.Response.StatusCode);
        Assert.Equal("database-basic", (await BodyAsync(context)).GetProperty("scope").GetString());
        Assert.Equal(true, context.Items["IsBootstrapAuthenticated"]);
        Assert.Equal(ConfigurationStage.Bootstrap, context.Items["AuthenticationStage"]);
        Assert.Equal("database-basic", context.Items["RequestedScope"]);
        // The stage endpoint also accepts the secret as a bootstrap_secret query value, and the
        // IPv6 loopback ::1 is let through like 127.0.0.9.
        Assert.Equal(200, (await SendAsync($"/api/config/stage?bootstrap_secret={Secret}", new() { ["X-Forwarded-For"] = "::1" })).Response.StatusCode);
        // A direct IPv4 client on the dual-stack port arrives IPv4-mapped.
        var direct = await factory.Server.SendAsync(c =>
        {
            c.Request.Path = "/api/config/bootstrap/database-basic";
            c.Request.Headers["X-Bootstrap-Secret"] = Secret;
            c.Connection.RemoteIpAddress = IPAddress.Parse("::ffff:127.0.0.1");
        });
        Assert.Equal(200, direct.Response.StatusCode);
        // Forwarding headers count only from a loopback peer (a proxy): another peer naming a whitelisted address is refused.
        var forwarded = await factory.Server.SendAsync(c =>
        {
            c.Request.Path = "/api/config/bootstrap/database-basic";
            c.Request.Headers["X-Bootstrap-Secret"] = Secret;
            c.Request.Headers["X-Forwarded-For"] = "127.0.0.1";
            c.Connection.RemoteIpAddress = IPAddress.Parse("198.51.100.7");
        });
        Assert.Equal(403, forwarded.Response.StatusCode);

        // Every refusal has the same JSON shape: error code "bootstrap_auth_error" and stage
        // "bootstrap", with a status and message that depend on what failed.
        async Task Refused(int status, string message, Dictionary<string, string> headers)
        {
            var refused = await SendAsync("/api/config/bootstrap", headers);
            Assert.Equal(status, refused.Response.StatusCode);
            var body = await BodyAsync(refused);
            Assert.Equal("bootstrap_auth_error", body.GetProperty("error").GetString());
            Assert.Equal(message, body.GetProperty("message").GetString());
            Assert.Equal("bootstrap", body.GetProperty("stage").GetString());
        }
        // A missing secret gives 401, while a wrong secret, a non-whitelisted address or a
        // disallowed scope give 403. The scope can also arrive in an X-Config-Scope header, and
        // "all" is refused in Bootstrap.
        await Refused(401, "Missing bootstrap credentials", []);
        await Refused(403, "Bootstrap authentication failed", new() { ["X-Bootstrap-Secret"] = "wrong" });
        await Refused(403, "Bootstrap authentication failed", new() { ["X-Bootstrap-Secret"] = Secret, ["X-Forwarded-For"] = "198.51.100.7" });
        await Refused(403, "Scope not allowed in bootstrap mode", new() { ["X-Bootstrap-Secret"] = Secret, ["X-Config-Scope"] = "all" });
    });

    [Fact]
    public async Task Whitelist_matches_exact_addresses_and_cidr_ranges_of_either_family_and_needs_mode_and_secret()
    {
        // Builds the service outside the program with its own settings: the mode flag, secret "s",
        // one allowed scope and the whitelist as indexed array keys. ActivatorUtilities fills the
        // remaining constructor arguments from the program's services.
        BootstrapAuthenticationService Service(bool enabled, params string[] whitelist)
        {
            var settings = new Dictionary<string, string?>
            {
                ["Kortex:Bootstrap:EnableBootstrapMode"] = $"{enabled}", ["Kortex:Bootstrap:SharedSecret"] = "s",
                ["Kortex:Bootstrap:AllowedConfigurationScopes:0"] = "database-basic"
            };
            for (var i = 0; i < whitelist.Length; i++) settings[$"Kortex:Bootstrap:WhitelistedIPs:{i}"] = whitelist[i];
            return ActivatorUtilities.CreateInstance<BootstrapAuthenticationService>(factory.Services,
                new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        }
        // "bad/xx" cannot be parsed, yet the later checks still pass, so an unparsable entry does
        // not stop the other entries from matching.
        var service = Service(true, "bad/xx", "10.1.2.3", "192.0.2.0/25", "2001:db8::/32");
        Task<bool> Allowed(string ip, string? secret = "s") => service.ValidateBootstrapAccessAsync(IPAddress.Parse(ip), secret);

        Assert.True(await Allowed("10.1.2.3"));
        Assert.False(await Allowed("10.1.2.4"));
        Assert.True(await Allowed("192.0.2.127"));
        Assert.False(await Allowed("192.0.2.128"));
        // 2001:db8::/32 fixes the first two 16-bit groups, so any address starting 2001:db8
        // matches and 2001:db9::1 does not.
        Assert.True(await Allowed("2001:db8:ffff::1"));
        Assert.False(await Allowed("2001:db9::1"));
        // IPv4-mapped addresses match both a CIDR range and an exact IPv4 entry.
        Assert.True(await Allowed("::ffff:192.0.2.5"));
        Assert.True(await Allowed("::ffff:10.1.2.3"));
        // The secret comparison is case-sensitive, and a null secret is refused.
        Assert.False(await Allowed("10.1.2.3", "S"));
        Assert.False(await Allowed("10.1.2.3", null));
        // A disabled mode refuses even a whitelisted client with the right secret, and an empty
        // whitelist admits no one.
        Assert.False(await Service(false, "10.1.2.3").ValidateBootstrapAccessAsync(IPAddress.Parse("10.1.2.3"), "s"));
        Assert.False(await Service(true).ValidateBootstrapAccessAsync(IPAddress.Parse("10.1.2.3"), "s"));
        // Scope names are compared without case here, and the empty string is not an allowed
        // scope.
        Assert.True(service.IsScopeAllowed("DATABASE-BASIC"));
        Assert.False(service.IsScopeAllowed("logging-basic"));
        Assert.False(service.IsScopeAllowed(""));
    }

    [Fact]
    public async Task Stage_goes_back_to_bootstrap_after_the_fallback_time_without_an_answer_and_live_when_the_core_api_answers()
    {
        // Each StageChanged event is recorded as an (old, new) pair, and the final assertion
        // expects exactly four transitions, in order.
        var changes = new List<(ConfigurationStage Old, ConfigurationStage New)>();
        EventHandler<ConfigurationStageChangedEventArgs> record = (_, e) => changes.Add((e.OldStage, e.NewStage));
        Staging.StageChanged += record;
        try
        {
            var status = Staging.GetStatus();
            Assert.Equal(ConfigurationStage.Live, status.CurrentStage);
            Assert.Equal($"http://127.0.0.1:{CoreApi.Port}/health", status.CoreApiHealthEndpoint);
            // At the start a health check has succeeded within the last 3 seconds, against the
            // CoreApi URL set in the settings.
            Assert.True(status.TimeSinceLastHealthy < TimeSpan.FromSeconds(3));

            CoreApi.StatusCode = 503;
            // After 1.5 s of failures the stage is still Live, so it only changes after a longer
            // fallback time; the wait then allows up to 10 s more.
            await Task.Delay(1500);
            Assert.Equal(ConfigurationStage.Live, Staging.CurrentStage);
            await UntilStage(ConfigurationStage.Bootstrap, 10);
            // In Bootstrap the stage endpoint needs bootstrap credentials, so a plain request gets
            // 401.
            Assert.Equal(401, (await SendAsync("/api/config/stage")).Response.StatusCode);

            CoreApi.StatusCode = 200;
            await UntilStage(ConfigurationStage.Live, 5);
            var context = await SendAsync("/api/config/stage");
            Assert.Equal("Live", (await BodyAsync(context)).GetProperty("currentStage").GetString());

            // A forced change stamps BootstrapStartTime with the current UTC time, and because the
            // Core API answers 200 the next check returns the stage to Live.
            Staging.ForceStageChange(ConfigurationStage.Bootstrap, "test");
            Assert.True(DateTime.UtcNow - Staging.GetStatus().BootstrapStartTime < TimeSpan.FromSeconds(1));
            await UntilStage(ConfigurationStage.Live, 5);
            // Two rounds, the first through failures and the second forced, each give Live to
            // Bootstrap and then Bootstrap to Live.
            Assert.Equal([(ConfigurationStage.Live, ConfigurationStage.Bootstrap), (ConfigurationStage.Bootstrap, ConfigurationStage.Live),
                (ConfigurationStage.Live, ConfigurationStage.Bootstrap), (ConfigurationStage.Bootstrap, ConfigurationStage.Live)], changes);
        }
        finally
        {
            // Unsubscribes and restores the Core API even after a failure, so the handler does not
            // record later tests' changes.
            Staging.StageChanged -= record;
            CoreApi.StatusCode = 200;
            await UntilStage(ConfigurationStage.Live, 10);
        }
    }

    [Fact]
    public async Task Configuration_sets_and_scopes_follow_the_stage_at_the_mapped_paths()
    {
        // In Live and without credentials, the scope list includes "all", and the "all" set merges
        // entries of several scopes, such as the database pool size and the log level.
        var scopes = await BodyAsync(await SendAsync("/api/config/scopes"));
        Assert.Contains("all", scopes.EnumerateArray().Select(s => s.GetString()));
        var all = await BodyAsync(await SendAsync("/api/config/bootstrap/all"));
        Assert.Equal("all", all.GetProperty("scope").GetString());
        Assert.Equal(100, all.GetProperty("configurationEntries").GetProperty("Database:MaxPoolSize").GetInt32());
        Assert.Equal("Information", all.GetProperty("configurationEntries").GetProperty("Serilog:MinimumLevel").GetString());
        // An unknown scope name gives 404 rather than an empty set.
        Assert.Equal(404, (await SendAsync("/api/config/bootstrap/unknown")).Response.StatusCode);
        // The token secret handed out is the program's setting (unset here), not a value in code.
        var authentication = await BodyAsync(await SendAsync("/api/config/bootstrap/authentication-basic"));
        Assert.Equal("", authentication.GetProperty("configurationEntries").GetProperty("TorroZo:Auth:JwtSecret").GetString());

        // In Bootstrap the scope list is the five bootstrap scopes in this order, without "all".
        await InBootstrapAsync(async () =>
        {
            var secret = new Dictionary<string, string> { ["X-Bootstrap-Secret"] = Secret };
            scopes = await BodyAsync(await SendAsync("/api/config/scopes", secret));
            Assert.Equal(["core-api-essential", "database-basic", "authentication-basic", "loadbalancing-basic", "logging-basic"],
                scopes.EnumerateArray().Select(s => s.GetString()));
            var context = await SendAsync("/api/config/bootstrap/logging-basic", secret);
            Assert.Equal("logging-basic", context.Items["RequestedScope"]);
            Assert.Equal("Warning", (await BodyAsync(context)).GetProperty("configurationEntries").GetProperty("Logging:LogLevel:Microsoft").GetString());
            // The scope route is case-sensitive: "Logging-Basic" is not found, even with the
            // secret.
            Assert.Equal(404, (await SendAsync("/api/config/bootstrap/Logging-Basic", secret)).Response.StatusCode);
        });
    }

    [Fact]
    public async Task Management_paths_answer_on_the_management_port_only()
    {
        // The management port comes from the test program's settings, and 8080 is used as some
        // other port.
        var managementPort = int.Parse(KortexFactory.Settings["TorroZo:neurons:kortex:corePorts:managementHttp"]!);
        var context = await SendAsync("/api/config/stage", port: 8080);
        Assert.Equal(403, context.Response.StatusCode);
        var body = await BodyAsync(context);
        // The 403 body names both the port the request arrived on and the port it needs.
        Assert.Equal("access_forbidden", body.GetProperty("error").GetString());
        Assert.Equal(8080, body.GetProperty("currentPort").GetInt32());
        Assert.Equal(managementPort, body.GetProperty("requiredPort").GetInt32());
        Assert.Equal(200, (await SendAsync("/api/config/stage", port: managementPort)).Response.StatusCode);

        // Each of these counts as a management path, so the check is by prefix and ignores case:
        // "/bootstrapx" and "/api/configuration/get" are caught, and "/API/Config/Stage" differs
        // only in case.
        foreach (var path in new[] { "/api/admin/users", "/api/management", "/bootstrapx", "/API/Config/Stage", "/api/configuration/get" })
        {
            Assert.Equal(403, (await SendAsync(path, port: 8080)).Response.StatusCode);
        }
        // These miss every management prefix and reach routing, which has no endpoint for them:
        // "/api/confi" stops short of "/api/config", and "/x/bootstrap" does not start with
        // "/bootstrap".
        foreach (var path in new[] { "/api/confi", "/x/bootstrap", "/other" })
        {
            Assert.Equal(404, (await SendAsync(path, port: 8080)).Response.StatusCode);
        }
    }

    /// <summary>
    /// In Bootstrap the stage gate answers 401 for configuration paths in any case and for
    /// "bootstrap" anywhere in the path. So "/x/bootstrap/y" is gated here, while the port gate
    /// lets "/x/bootstrap" through to a 404.
    /// </summary>
    [Fact]
    public Task Stage_gate_covers_configuration_paths_and_any_bootstrap_path() => InBootstrapAsync(async () =>
    {
        foreach (var path in new[] { "/api/config/x", "/API/CONFIGURATION/get", "/x/bootstrap/y" })
        {
            Assert.Equal(401, (await SendAsync(path)).Response.StatusCode);
        }
        // "/api/conf" and "/other" fall outside the gate and are simply not found.
        foreach (var path in new[] { "/api/conf", "/other" })
        {
            Assert.Equal(404, (await SendAsync(path)).Response.StatusCode);
        }
    });
}
