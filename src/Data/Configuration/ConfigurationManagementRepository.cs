/*
 * Keeps one configuration per neuron and environment under the key "neuronId:environment" and
 * raises its version on each save.
 */
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Data.Repositories.Kortex.Configuration;

/// <summary>Neuron configurations, one per neuron and environment.</summary>
public class ConfigurationManagementRepository(IConfiguration configuration)
    : SqliteRepository<NeuronConfiguration>(configuration, "neuron_configurations")
{
    public Task<NeuronConfiguration?> GetConfigurationAsync(string neuronId, string environment)
        => FindAsync($"{neuronId}:{environment}");

    /// <summary>Saves the configuration as the next version of its neuron and environment.</summary>
    public async Task<NeuronConfiguration> SaveConfigurationAsync(NeuronConfiguration neuronConfiguration)
    {
        var stored = await GetConfigurationAsync(neuronConfiguration.NeuronId, neuronConfiguration.Environment);
        // With nothing stored the version becomes 1, and a stored version 3 gives 4. Any Version
        // the caller set is overwritten.
        neuronConfiguration.Version = (stored?.Version ?? 0) + 1;
        // Written under the same key it was read from, so that key's row carries the newest
        // version.
        await UpsertAsync($"{neuronConfiguration.NeuronId}:{neuronConfiguration.Environment}", neuronConfiguration);
        return neuronConfiguration;
    }
}
