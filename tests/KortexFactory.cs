using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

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
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(Settings));
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}

[CollectionDefinition(Name)]
public class ProgramCollection : ICollectionFixture<KortexFactory>
{
    public const string Name = "program";
}
