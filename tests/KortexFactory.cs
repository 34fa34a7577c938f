using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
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
        // The proxy tests serve the program's pipeline on real listeners too.
        builder.ConfigureServices(services => services.AddSingleton<Microsoft.AspNetCore.Hosting.IStartupFilter, Proxy.PipelineCapture>());
        // The CDN failover test fetches content from the tests' own HTTPS server: its certificate is trusted.
        builder.ConfigureServices(services => services.ConfigureHttpClientDefaults(http => http.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors)
                => errors == System.Net.Security.SslPolicyErrors.None || certificate?.Thumbprint == Cdn.TlsContentServer.Certificate.Thumbprint
        })));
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
