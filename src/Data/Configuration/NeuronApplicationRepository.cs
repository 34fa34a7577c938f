/*
 * Stores neuron applications as SQLite rows keyed by NeuronId, with a lookup by client ID and a
 * helper that stamps the last access time.
 */
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Data.Repositories.Kortex.Configuration;

/// <summary>Neuron applications, keyed by neuron ID.</summary>
public class NeuronApplicationRepository(IConfiguration configuration)
    : SqliteRepository<NeuronApplication>(configuration, "neuron_applications")
{
    public Task<NeuronApplication?> GetNeuronAsync(string neuronId) => FindAsync(neuronId);

    /// <summary>The first neuron registered with the client ID.</summary>
    public async Task<NeuronApplication?> GetNeuronByClientIdAsync(string clientId)
        => (await QueryAsync("json_extract(data, '$.ClientId') = $clientId ORDER BY rowid", ("$clientId", clientId))).FirstOrDefault();

    /// <summary>
    /// Keyed by NeuronId, so saving a neuron whose ID already exists replaces the stored one.
    /// </summary>
    public Task SaveNeuronAsync(NeuronApplication neuron) => UpsertAsync(neuron.NeuronId, neuron);

    public async Task UpdateLastAccessedAsync(string neuronId)
    {
        var neuron = await GetNeuronAsync(neuronId);
        // An unknown ID is ignored and no row is created.
        if (neuron == null) return;
        // The whole record is read, stamped and written back under the ID it was read by.
        neuron.LastAccessedAt = DateTime.UtcNow;
        await UpsertAsync(neuronId, neuron);
    }
}
