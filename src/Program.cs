using Microsoft.Extensions.ObjectPool;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TorroZo.Services;
using TorroZo.Services.Kortex.Metrics;
using TorroZo.Services.Kortex.MultiCloud;
using TorroZo.Services.Kortex.Performance;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Data.Repositories.Kortex.Configuration;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.GeoLocation;
using TorroZo.Services.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;
using TorroZo.Services.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Authentication;
using TorroZo.Services.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Services.Kortex.Security;
using TorroZo.Data.Repositories.Core.Infrastructure;
using TorroZo.Services.Kortex.Bootstrap;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;
using TorroZo.Services.Kortex.Proxy;
using TorroZo.Services.Kortex.Proxy.ErrorPages;
using TorroZo.Services.Kortex.Proxy.Security;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

services.AddMemoryCache();
services.AddHttpClient();
services.TryAddSingleton<ObjectPoolProvider, DefaultObjectPoolProvider>();

// Metrics
services.AddOEliteService<MetricsService>();
services.AddHostedOEliteService<PrometheusMetricsService>();
services.AddOEliteService<GrafanaDashboardService>();

// Performance
services.AddOEliteService<ConnectionPoolingService>();
services.AddOEliteService<ObjectPoolingService>();
services.AddOEliteService<ContentOptimizationService>();
services.AddHostedSingleton<UnifiedBackgroundTaskService>();

// Configuration
services.AddSingleton<ConfigurationRepository>();
services.AddSingleton<ConfigurationManagementRepository>();
services.AddSingleton<NeuronApplicationRepository>();
services.AddOEliteService<ConfigurationService>();
services.AddSingleton<ConfigurationManagementService>();
services.AddHttpClient<ConfigurationClientService>();
services.AddHttpClient(nameof(AuthenticatedConfigurationClientService));
services.AddSingleton(sp => ActivatorUtilities.CreateInstance<AuthenticatedConfigurationClientService>(sp,
    sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(AuthenticatedConfigurationClientService))));
// MultiCloud
services.AddOEliteService<MultiCloudCdnService>();
services.AddOEliteService<MultiCloudOrchestrationService>();
// GeoLocation, LoadBalancing, Health
services.Configure<GeoLocationConfig>(builder.Configuration.GetSection("TorroZo:Kortex:GeoLocation"));
services.Configure<GeographicAnalyticsConfig>(builder.Configuration.GetSection("TorroZo:Kortex:GeographicAnalytics"));
services.Configure<GeographicSecurityConfig>(builder.Configuration.GetSection("TorroZo:Kortex:GeographicSecurity"));
services.AddSingleton<GeoLocationService>();
services.AddOEliteService<GeographicAnalyticsService>();
services.AddOEliteService<GeographicSecurityService>();
services.AddSingleton<LoadBalancingRepository>();
services.AddOEliteService<LoadBalancingService>();
services.AddOEliteService<TorroZo.Services.Kortex.Health.HealthCheckService>();
services.AddSingleton<ITrafficPredictionEngine>(sp => new TrafficPredictionEngine(
    sp.GetRequiredService<ILogger<TrafficPredictionEngine>>(), sp.GetRequiredService<IConfiguration>()));
// Dns
services.AddSingleton<DnsRepository>();
services.AddOEliteService<DnsService>();
services.AddSingleton<IDnsZoneResolver>(sp => sp.GetRequiredService<DnsService>());
services.AddSingleton<DnsForwarderService>();
// AI: one TrafficOptimizationService, also handed out as ITrafficOptimizationService
services.AddOEliteService<TorroZo.Services.Kortex.AI.TrafficOptimizationService>();
services.AddSingleton<TorroZo.Services.Kortex.AI.ITrafficOptimizationService>(sp =>
    sp.GetRequiredService<TorroZo.Services.Kortex.AI.TrafficOptimizationService>());
// Authentication
services.AddSingleton<OeCore>();
services.AddSingleton<AuthenticationRepository>();
services.AddOEliteService<AuthenticationService>();
services.AddDistributedMemoryCache();
services.AddHttpClient("NexusProxy");
services.AddOEliteService<NexusProxyService>();
services.AddHttpClient(nameof(TorroZoAuthenticationService));
services.AddSingleton<TorroZoAuthenticationService>();
services.AddSingleton<AuthenticatedHttpClientService>();
// Cdn (each service that takes an HttpClient gets its own from the factory; CdnService loads the S3 endpoints at start)
services.AddTransient(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient());
services.AddSingleton<CdnRepository>();
services.AddOEliteService<S3Service>();
services.AddOEliteService<CdnContentReplicationService>();
services.AddOEliteService<CdnEdgeHealthMonitorService>();
services.AddOEliteService<CdnFailoverSlaMonitorService>();
services.AddOEliteService<CdnGeographicFailoverService>();
services.AddOEliteService<CdnFailoverTestService>();
services.AddOEliteService<CdnService>();
// Certificates
services.AddSingleton<CertificateRepository>();
services.AddHttpClient(nameof(AcmeClientService));
services.AddSingleton(sp => ActivatorUtilities.CreateInstance<AcmeClientService>(sp,
    sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(AcmeClientService))));
services.AddOEliteService<CertificateManagementService>();
services.AddHostedSingleton<CertificateRenewalBackgroundService>();
services.AddOEliteService<DnsChallengeService>();
services.AddHostedSingleton<UnifiedCertificateManagementService>();
// Monitoring
services.AddOEliteService<TorroZo.Services.Kortex.Monitoring.OpenTelemetryService>();
services.AddOEliteService<TorroZo.Services.Kortex.Monitoring.HealthCheckService>();
// EdgeComputing: the runtimes take a plain logger, so they are made here and initialized after the build
services.AddSingleton(sp => new TorroZo.Services.Kortex.EdgeComputing.CSharpRuntime(
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<TorroZo.Services.Kortex.EdgeComputing.CSharpRuntime>()));
services.AddSingleton(sp => new TorroZo.Services.Kortex.EdgeComputing.JavaScriptRuntime(
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<TorroZo.Services.Kortex.EdgeComputing.JavaScriptRuntime>()));
// Request protection: the request gate's services, the bot challenges, and one ThreatIntelligenceService that is
// the singleton, the IThreatIntelligenceService and the hosted service (it is not IDisposable: nothing is disposed twice)
services.AddSingleton<SecurityRepository>();
services.AddOEliteService<SecurityService>();
services.AddOEliteService<RateLimitingService>();
services.AddOEliteService<ChallengeResponseService>();
services.AddHostedOEliteService<ThreatIntelligenceService>();
services.AddSingleton<IThreatIntelligenceService>(sp => sp.GetRequiredService<ThreatIntelligenceService>());
services.AddSingleton<SecurityErrorHandler>();
// Bootstrap: the bootstrap credential check, the configuration sets per stage, and one staging service that the
// stage gate injects and the host runs (it probes the Core API health URL)
services.AddSingleton<BootstrapAuthenticationService>();
services.AddSingleton<ConfigurationScopeService>();
services.AddHostedSingleton<ConfigurationStagingService>();
// Bootstrap: the first-run seeding of the configs/*-init.json files (run once below, before anything loads the store)
services.AddSingleton<TorroZo.Data.Repositories.Kortex.Proxy.ProxyConfigurationRepository>();
services.AddSingleton<BootstrapInitializationService>();
// Proxy: Kestrel's listeners come from DynamicKestrelService (core ports from torrozo:neurons:kortex, proxy
// configurations' ports from the store), set after the build below; the reverse proxy is a middleware with its own HTTP client.
services.Configure<KortexConfiguration>(builder.Configuration.GetSection("TorroZo:neurons:kortex"));
services.AddSingleton<ProxyRepository>();
services.AddOEliteService<PortConflictDetectionService>();
services.AddHostedOEliteService<DynamicPortManager>();
services.AddOEliteService<ProxyTlsService>();
services.AddHostedOEliteService<DynamicKestrelService>();
services.AddOEliteService<ModernProtocolService>();
services.AddHttpClient(nameof(ProxyService)).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });
services.AddSingleton<ProxyService>();
services.AddErrorPageServices();
// Mail and raw-protocol proxying: raw TCP proxy ports (DynamicKestrelService) feed the coordinator, which relays
// SMTP and IMAP through their services and the other protocols through the converter to the HTTP backends
// (ProxyConfigurationRepository is registered with the Bootstrap block above).
services.AddOEliteService<ProtocolConverterService>();
services.AddSingleton<TorroZo.Services.Kortex.Protocols.SmtpProtocolService>();
services.AddSingleton<TorroZo.Services.Kortex.Protocols.ImapProtocolService>();
services.AddOEliteService<TorroZo.Services.Kortex.Protocols.ProtocolCoordinationService>();
// MessageQueue: the broker client when TorroZo:Kortex:RabbitMQ names a host (without it the handler polls the store),
// and one ConfigurationUpdateMessageHandler: the singleton that SendConfigurationUpdateAsync is called on and the hosted service that reads.
if (NamesBrokerHost(builder.Configuration)) services.AddSingleton<TorroZo.Rest>();
services.AddHostedSingleton<TorroZo.Services.Kortex.MessageQueue.ConfigurationUpdateMessageHandler>();

var app = builder.Build();

// Proxy: error pages for unhandled exceptions first, then WebSockets; the reverse proxy follows the request gate below.
app.UseErrorPageMiddleware();
app.UseWebSockets();

// Bootstrap: on an empty store the init files' proxies, load balancers, zones with their records, CDN configurations
// and certificate requests are saved, before DNS, load balancing, the CDN and the proxy load their data.
await app.Services.GetRequiredService<BootstrapInitializationService>().InitializeAsync();

// Certificates: the ACME account is set up at start, before the renewal loops run, when the ACME server
// answers; else on the first request (the service logs why).
try { await app.Services.GetRequiredService<AcmeClientService>().InitializeAsync(); } catch (Exception) { }

// Each IOEliteService is initialized once before the program serves; a hosted one is
// initialized by its own StartAsync when the host starts it.
foreach (var type in app.Services.GetRequiredService<OEliteServiceTypes>())
{
    var service = (IOEliteService)app.Services.GetRequiredService(type);
    if (service is not IHostedService) await service.InitializeAsync();
}

// Configuration: the default neurons, and the endpoint ConfigurationClientService posts to
await app.Services.GetRequiredService<ConfigurationManagementService>().InitializeDefaultNeuronsAsync();
app.MapPost("/api/configuration/get", (ConfigurationRequest request, ConfigurationManagementService management)
    => management.GetConfigurationAsync(request));
// LoadBalancing: the prediction engine is not an IOEliteService, so it is initialized here, once.
await app.Services.GetRequiredService<ITrafficPredictionEngine>().InitializeAsync();
// Request protection: every request passes the security gate (block list, per-minute limit, geographic block),
// then the rate limiter (token buckets per client and per domain and path, DDoS detection), ahead of the rest; a
// refused request gets SecurityErrorHandler's page (the gate's bool does not tell its cases apart: the block-list page);
// the bot challenge pages post their answer to /challenge/verify.
app.Use(async (context, next) =>
{
    var security = context.RequestServices.GetRequiredService<SecurityService>();
    if (!await security.IsRequestAllowedAsync(context))
    {
        await context.RequestServices.GetRequiredService<SecurityErrorHandler>()
            .HandleIpBlacklistedAsync(context, security.GetClientIpAddress(context).ToString());
        return;
    }
    var rateLimit = await context.RequestServices.GetRequiredService<RateLimitingService>()
        .CheckRateLimitAsync(security.GetClientIpAddress(context), context.Request.Host.Host, context.Request.Path);
    if (!rateLimit.IsAllowed)
    {
        await context.RequestServices.GetRequiredService<SecurityErrorHandler>()
            .HandleRateLimitExceededAsync(context, security.GetClientIpAddress(context).ToString());
        return;
    }
    await next(context);
});
// Proxy: a request on a proxy configuration's port for its domain is forwarded to its backends.
app.UseMiddleware<ProxyService>();
app.MapPost("/challenge/verify", async (HttpContext context, SecurityService security, ChallengeResponseService challenges) =>
{
    var form = await context.Request.ReadFormAsync();
    return await challenges.VerifyChallengeAsync(security.GetClientIpAddress(context).ToString(),
        form["challengeId"].ToString(), form["response"].ToString()) ? Results.Ok() : Results.StatusCode(StatusCodes.Status403Forbidden);
});
// Bootstrap: management paths only on the management port, then the stage gate of configuration paths (bootstrap
// credentials until the Core API answers), both ahead of the JWT gate, which leaves the three paths below to them.
app.UseMiddleware<PortBasedSecurityMiddleware>();
app.UseMiddleware<BootstrapConfigurationMiddleware>();
static string? RequestedScope(HttpRequest request) => request.Headers["X-Config-Scope"].FirstOrDefault()
    ?? request.Query["scope"].FirstOrDefault() ?? request.RouteValues["scope"]?.ToString();
app.MapGet("/api/config/bootstrap/{scope?}", (HttpRequest request, ConfigurationScopeService scopes, ConfigurationStagingService staging)
    => scopes.GetConfigurationForScope(RequestedScope(request) ?? "", staging.CurrentStage) is { } set ? Results.Json(set) : Results.NotFound());
app.MapGet("/api/config/scopes", (ConfigurationScopeService scopes, ConfigurationStagingService staging)
    => scopes.GetAvailableScopes(staging.CurrentStage));
app.MapGet("/api/config/stage", (ConfigurationStagingService staging) => staging.GetStatus());
// Authentication: the JWT gate of management hosts (the conditional middleware around the JWT one, both
// ahead of the same next step), and the token endpoints the program's clients call, proxied to the sign-in service.
app.Use(next => ActivatorUtilities.CreateInstance<ConditionalJwtMiddleware>(app.Services, next,
    ActivatorUtilities.CreateInstance<JwtValidationMiddleware>(app.Services, next)).InvokeAsync);
static async Task<Dictionary<string, string>> SignInForm(HttpRequest request)
    => (await request.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
static IResult SignInAnswer(NexusAuthResponse answer) => answer.StatusCode > 0
    ? Results.Content(answer.Body, answer.ContentType ?? "application/json", statusCode: answer.StatusCode)
    : Results.Json(new { error = answer.ErrorCode, error_description = answer.ErrorDescription }, statusCode: StatusCodes.Status503ServiceUnavailable);
app.MapPost("/auth/token", async (HttpRequest request, NexusProxyService nexus)
    => SignInAnswer(await nexus.ProxyTokenRequestAsync(await SignInForm(request))));
app.MapPost("/auth/refresh", async (HttpRequest request, NexusProxyService nexus)
    => SignInAnswer(await nexus.ProxyRefreshTokenAsync(await SignInForm(request))));
app.MapPost("/auth/validate-token", async (Dictionary<string, string> body, NexusProxyService nexus)
    => await nexus.ValidateJwtTokenAsync(body.GetValueOrDefault("jwt") ?? "") is { } result ? Results.Json(result) : Results.StatusCode(StatusCodes.Status503ServiceUnavailable));
// Certificates: the certificate store's host loop does not initialize it, so it is initialized here, once.
await app.Services.GetRequiredService<UnifiedCertificateManagementService>().InitializeAsync();
// Monitoring: the health payload at /health on the management port (the program's own URL)
app.MapGet("/health", (TorroZo.Services.Kortex.Monitoring.HealthCheckService health) => health.GetHealthCheckApiResponseAsync());
// EdgeComputing: the runtimes are not IOEliteServices, so they are initialized here, once.
await app.Services.GetRequiredService<TorroZo.Services.Kortex.EdgeComputing.CSharpRuntime>().InitializeAsync();
await app.Services.GetRequiredService<TorroZo.Services.Kortex.EdgeComputing.JavaScriptRuntime>().InitializeAsync();
// Proxy: Kestrel's options exist once the app is built; the listeners are added to them here, after the port set
// and the core ports are resolved, before the host starts Kestrel. The core HTTPS ports present the store's
// certificates of kortex-core and kortex-management under the base domain, which the store makes (over ACME
// when enabled, else self-signed) when it has none.
await app.Services.GetRequiredService<DynamicPortManager>().InitializeAsync();
var kestrel = app.Services.GetRequiredService<DynamicKestrelService>();
await kestrel.InitializeAsync();
foreach (var core in new[] { "kortex-core", "kortex-management" })
{
    var certificates = app.Services.GetRequiredService<UnifiedCertificateManagementService>();
    var domain = $"{core}.{app.Configuration["TorroZo:Kortex:BaseDomain"] ?? "kortex.local"}";
    if (await certificates.GetCertificateAsync(domain) is null) await certificates.RequestCertificateAsync(domain);
}
kestrel.ConfigureKestrelOptions(app.Services.GetRequiredService<IOptions<KestrelServerOptions>>().Value);

app.Run();

public partial class Program
{
    /// <summary>Whether TorroZo:Kortex:RabbitMQ names a broker host: an empty one (a setting switched off) names none.</summary>
    public static bool NamesBrokerHost(IConfiguration configuration) => !string.IsNullOrEmpty(configuration["TorroZo:Kortex:RabbitMQ:Host"]);
}

/// <summary>The IOEliteService types registered, in order, for the start-up loop.</summary>
internal class OEliteServiceTypes : List<Type> { }

/// <summary>
/// Hands a singleton to the host as a hosted service. The adapter is not disposable, so the container
/// disposes the singleton once, through its own registration.
/// </summary>
internal class HostedInstance<T>(T service) : IHostedService where T : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => service.StartAsync(cancellationToken);
    public Task StopAsync(CancellationToken cancellationToken) => service.StopAsync(cancellationToken);
}

internal static class ServiceRegistration
{
    /// <summary>A singleton that the start-up loop initializes.</summary>
    public static IServiceCollection AddOEliteService<T>(this IServiceCollection services) where T : class, IOEliteService
    {
        var types = (OEliteServiceTypes?)services.FirstOrDefault(d => d.ServiceType == typeof(OEliteServiceTypes))?.ImplementationInstance;
        if (types is null) services.AddSingleton(types = new OEliteServiceTypes());
        types.Add(typeof(T));
        return services.AddSingleton<T>();
    }

    /// <summary>One instance: the singleton others inject and the hosted service the host runs.</summary>
    public static IServiceCollection AddHostedSingleton<T>(this IServiceCollection services) where T : class, IHostedService
    {
        services.AddSingleton<T>();
        return services.AddHostedService(sp => new HostedInstance<T>(sp.GetRequiredService<T>()));
    }

    public static IServiceCollection AddHostedOEliteService<T>(this IServiceCollection services) where T : class, IOEliteService, IHostedService
    {
        services.AddOEliteService<T>();
        return services.AddHostedService(sp => new HostedInstance<T>(sp.GetRequiredService<T>()));
    }
}
