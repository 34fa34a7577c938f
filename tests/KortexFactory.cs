using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Services.Kortex.Bootstrap;
using TorroZo.Services.Kortex.Configuration;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Tests;

/// <summary>
/// Starts the program once for all tests (its metrics server holds a fixed port), with the store in
/// a temporary file.
/// </summary>
public class KortexFactory : WebApplicationFactory<Program>
{
    public static readonly string DataFolder = Directory.CreateTempSubdirectory("kortex-tests").FullName;

    public static readonly Dictionary<string, string?> Settings = new()
    {
        ["ConnectionStrings:Database"] = $"Data Source={Path.Combine(DataFolder, "store.db")}",
        ["TorroZo:Kortex:ConnectionPooling:MaxPoolSize"] = "2",
        ["TorroZo:Kortex:ConnectionPooling:ConnectionTimeoutSeconds"] = "1",
        ["torrozo:OpenIddict:Endpoints:Token"] = "/local/token",
        ["TorroZo:Kortex:Orchestration:OrchestrationIntervalMinutes"] = "1",
        // GeoLocation: the stand-in database; a short clean-up loop; access rules for the stand-in countries
        ["TorroZo:Kortex:GeoLocation:DatabasePath"] = Path.Combine(AppContext.BaseDirectory, "GeoLite2-City.mmdb"),
        ["TorroZo:Kortex:GeographicAnalytics:CleanupInterval"] = "00:00:01",
        ["TorroZo:Kortex:GeographicAnalytics:DataRetentionPeriod"] = "00:00:03",
        ["TorroZo:Kortex:GeographicSecurity:BlockedCountries:0"] = "FR",
        ["TorroZo:Kortex:GeographicSecurity:HighRiskCountries:0"] = "JP",
        ["TorroZo:Kortex:GeographicSecurity:AdminAllowedCountries:0"] = "DE",
        ["TorroZo:Kortex:GeographicSecurity:SuspiciousTrafficMode"] = "Challenge",
        // LoadBalancing: the prediction models train every minute
        ["TorroZo:Kortex:AI:ModelUpdateIntervalMinutes"] = "1",
        // AI: traffic optimisation every second, retraining every minute
        ["TorroZo:Kortex:AI:OptimizationIntervalSeconds"] = "1",
        ["TorroZo:Kortex:AI:ModelRetrainingIntervalMinutes"] = "1",
        // Authentication: the JWT signing key file
        ["TorroZo:Kortex:JWT:KeyFilePath"] = Path.Combine(DataFolder, "jwt-signing.key"),
        // Request protection: clients from France and from Asia are refused
        ["TorroZo:Kortex:Security:BlockedCountries:0"] = "FR",
        ["TorroZo:Kortex:Security:BlockedRegions:0"] = "AS",
        // Bootstrap: the Core API health URL is a server of the tests, probed every second; 3 s without an answer falls back
        ["Kortex:StageTransition:CoreApiHealthEndpoint"] = $"http://127.0.0.1:{Bootstrap.BootstrapTests.CoreApi.Port}/health",
        ["Kortex:StageTransition:HealthCheckIntervalSeconds"] = "1",
        ["Kortex:StageTransition:FallbackToBootstrapAfterMinutes"] = "0.05",
        // Proxy: the core ports on free ports, a busy one moved on
        ["TorroZo:neurons:kortex:enablePortConflictDetection"] = "true",
        ["TorroZo:neurons:kortex:autoIncrementOnConflict"] = "true",
        ["TorroZo:neurons:kortex:corePorts:http"] = LiveHttpServer.FreePort().ToString(),
        ["TorroZo:neurons:kortex:corePorts:https"] = LiveHttpServer.FreePort().ToString(),
        ["TorroZo:neurons:kortex:corePorts:dns"] = LiveHttpServer.FreePort().ToString(),
        ["TorroZo:neurons:kortex:corePorts:managementHttp"] = LiveHttpServer.FreePort().ToString(),
        ["TorroZo:neurons:kortex:corePorts:managementHttps"] = LiveHttpServer.FreePort().ToString(),
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Security.ThreatFeed.Serve();
        builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(Settings).AddInMemoryCollection(Cdn.MotoServer.Settings()));
        // ConfigurationClientService posts to the program itself: here, the in-memory server.
        builder.ConfigureServices(services => services.AddHttpClient<ConfigurationClientService>()
            .ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler()));
        // So do the clients that get a token from the program's token endpoint.
        builder.ConfigureServices(services => services.AddHttpClient(nameof(AuthenticatedConfigurationClientService))
            .ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler()));
        builder.ConfigureServices(services => services.AddHttpClient(nameof(TorroZo.Common.Kortex.Configuration.TorroZoAuthenticationService))
            .ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler()));
        builder.ConfigureLogging(logging => logging.AddProvider(Logs));
        // The in-memory server stands for the program's own URL, the management port: a request that sets no local
        // port arrives there.
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, ManagementPortFilter>());
        // The proxy tests serve the program's pipeline on real listeners too.
        builder.ConfigureServices(services => services.AddSingleton<Microsoft.AspNetCore.Hosting.IStartupFilter, Proxy.PipelineCapture>());
        // The CDN failover test fetches content from the tests' own HTTPS server: its certificate is trusted.
        builder.ConfigureServices(services => services.ConfigureHttpClientDefaults(http => http.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors)
                => errors == System.Net.Security.SslPolicyErrors.None || certificate?.Thumbprint == Cdn.TlsContentServer.Certificate.Thumbprint
        })));
    }

    /// <summary>Returns once the Core API health URL has answered (the Live stage), where configuration paths pass freely.</summary>
    protected override IHost CreateHost(IHostBuilder builder)
    {
        var host = base.CreateHost(builder);
        var staging = host.Services.GetRequiredService<ConfigurationStagingService>();
        for (var i = 0; i < 100 && staging.CurrentStage != ConfigurationStage.Live; i++) Thread.Sleep(100);
        return host;
    }

    private class ManagementPortFilter(IConfiguration configuration) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextStep) =>
            {
                if (context.Connection.LocalPort == 0)
                    context.Connection.LocalPort = configuration.GetValue<int>("torrozo:neurons:kortex:corePorts:managementHttp");
                return nextStep(context);
            });
            next(app);
        };
    }

    /// <summary>Every message the program logs, for jobs whose only result is a log line.</summary>
    public static readonly LogCapture Logs = new();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}

[CollectionDefinition(Name)]
public class ProgramCollection : ICollectionFixture<KortexFactory>
{
    public const string Name = "program";
}

public class LogCapture : ILoggerProvider, ILogger
{
    public System.Collections.Concurrent.ConcurrentQueue<string> Messages { get; } = new();

    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Messages.Enqueue(formatter(state, exception));
    public void Dispose() { }
}
