using Microsoft.Extensions.ObjectPool;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TorroZo.Services;
using TorroZo.Services.Kortex.Metrics;
using TorroZo.Services.Kortex.Performance;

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

var app = builder.Build();

// Each IOEliteService is initialized once before the program serves; a hosted one is
// initialized by its own StartAsync when the host starts it.
foreach (var service in app.Services.GetServices<IOEliteService>().Where(s => s is not IHostedService))
{
    await service.InitializeAsync();
}

app.Run();

public partial class Program { }

internal static class ServiceRegistration
{
    /// <summary>A singleton that is also handed out as an IOEliteService for the start-up loop.</summary>
    public static IServiceCollection AddOEliteService<T>(this IServiceCollection services) where T : class, IOEliteService
    {
        services.AddSingleton<T>();
        return services.AddSingleton<IOEliteService>(sp => sp.GetRequiredService<T>());
    }

    /// <summary>One instance: the singleton others inject and the hosted service the host runs.</summary>
    public static IServiceCollection AddHostedSingleton<T>(this IServiceCollection services) where T : class, IHostedService
    {
        services.AddSingleton<T>();
        return services.AddHostedService(sp => sp.GetRequiredService<T>());
    }

    public static IServiceCollection AddHostedOEliteService<T>(this IServiceCollection services) where T : class, IOEliteService, IHostedService
        => services.AddOEliteService<T>().AddHostedService(sp => sp.GetRequiredService<T>());
}
