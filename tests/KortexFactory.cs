using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Services.Kortex.Configuration;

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
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(Settings));
        // ConfigurationClientService posts to the program itself: here, the in-memory server.
        builder.ConfigureServices(services => services.AddHttpClient<ConfigurationClientService>()
            .ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler()));
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}

[CollectionDefinition(Name)]
public class ProgramCollection : ICollectionFixture<KortexFactory>
{
    public const string Name = "program";
}
