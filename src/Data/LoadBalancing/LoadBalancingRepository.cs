using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.LoadBalancing;

namespace TorroZo.Data.Repositories.Kortex.LoadBalancing;

/// <summary>Load-balancer configurations, one row each; target health is written into its configuration's row.</summary>
public class LoadBalancingRepository(IConfiguration configuration)
    : SqliteRepository<LoadBalancingConfiguration>(configuration, "load_balancing_configurations")
{
    // Health updates rewrite a whole row, so they take turns to keep concurrent target updates.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public async Task<List<LoadBalancingConfiguration>> GetActiveConfigurationsAsync()
        => (await FindAllAsync()).Where(c => c.Status == EntityStatus.Active).ToList();

    public async Task<LoadBalancingConfiguration?> GetByZoneIdAsync(DbObjectId zoneId)
        => (await FindAllAsync()).FirstOrDefault(c => c.ZoneId == zoneId);

    public async Task<LoadBalancingConfiguration?> GetByDomainAsync(string domain)
        => (await FindAllAsync()).FirstOrDefault(c => c.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));

    public Task SaveAsync(LoadBalancingConfiguration configuration) => UpsertAsync(configuration.Id, configuration);

    /// <summary>Sets a target's status; a response time above 0 is averaged into its last average.</summary>
    public async Task UpdateTargetHealthAsync(DbObjectId targetId, HealthStatus status, int responseTimeMs = 0)
    {
        await _writeLock.WaitAsync();
        try
        {
            foreach (var configuration in await FindAllAsync())
            {
                var target = configuration.Targets.FirstOrDefault(t => t.Id == targetId);
                if (target is null) continue;
                target.HealthStatus = status;
                if (responseTimeMs > 0)
                {
                    var average = target.ResponseTime.AverageMs;
                    target.ResponseTime.AverageMs = average > 0 ? (average + responseTimeMs) / 2 : responseTimeMs;
                }
                await UpsertAsync(configuration.Id, configuration);
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
