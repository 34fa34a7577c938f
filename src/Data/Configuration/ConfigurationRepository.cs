/*
 * Stores configuration sets as SQLite rows keyed by Id and finds them by the name, environment and
 * application in the stored JSON. A lookup by name treats a null environment or application as a
 * value to match, while listing treats null as no filter.
 */
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Data.Repositories.Kortex.Configuration;

/// <summary>Configuration sets, one per name, environment and application (null matching null).</summary>
public class ConfigurationRepository(IConfiguration configuration)
    : SqliteRepository<ConfigurationSet>(configuration, "configuration_sets")
{
    /// <summary>
    /// IS makes NULL equal NULL. For example, name "db" with no environment matches only a set
    /// whose Environment is null or absent, never a "prod" set.
    /// </summary>
    public async Task<ConfigurationSet?> GetConfigurationSetByNameAsync(string name, string? environment = null, string? application = null)
        => (await QueryAsync(
            "json_extract(data, '$.Name') = $name AND json_extract(data, '$.Environment') IS $environment AND json_extract(data, '$.Application') IS $application",
            ("$name", name), ("$environment", environment), ("$application", application))).FirstOrDefault();

    /// <summary>All sets, narrowed to an environment and/or application when one is given.</summary>
    public Task<List<ConfigurationSet>> GetAllConfigurationSetsAsync(string? environment = null, string? application = null)
        => QueryAsync(
            "($environment IS NULL OR json_extract(data, '$.Environment') = $environment) AND ($application IS NULL OR json_extract(data, '$.Application') = $application)",
            ("$environment", environment), ("$application", application));

    /// <summary>
    /// Create and Update both upsert by Id, so creating with an Id that already exists replaces
    /// that set.
    /// </summary>
    public Task CreateConfigurationSetAsync(ConfigurationSet configurationSet) => UpsertAsync(configurationSet.Id, configurationSet);

    public Task UpdateConfigurationSetAsync(ConfigurationSet configurationSet) => UpsertAsync(configurationSet.Id, configurationSet);

    public async Task DeleteConfigurationSetAsync(string name, string? environment = null, string? application = null)
    {
        var configurationSet = await GetConfigurationSetByNameAsync(name, environment, application);
        // No exact match leaves the store unchanged. When several sets match, only the first one
        // found is removed.
        if (configurationSet != null) await RemoveAsync(configurationSet.Id);
    }
}
