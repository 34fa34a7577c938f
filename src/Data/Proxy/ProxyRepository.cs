using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Proxy;

namespace TorroZo.Data.Repositories.Core.Infrastructure
{
    /// <summary>Proxy configurations (table proxy_configurations); a configuration is active while its Status is Active, pending until the handler applies it.</summary>
    public class ProxyRepository(IConfiguration configuration)
        : SqliteRepository<ProxyConfiguration>(configuration, "proxy_configurations")
    {
        public async Task<List<ProxyConfiguration>> GetActiveConfigurationsAsync()
            => (await FindAllAsync()).Where(c => c.Status == EntityStatus.Active).ToList();

        public Task<List<ProxyConfiguration>> GetAllAsync() => FindAllAsync();

        public Task<ProxyConfiguration?> GetByIdAsync(DbObjectId id) => FindAsync(id);

        /// <summary>The configurations stored as Pending: written to the store, not yet applied (polling applies them).</summary>
        public async Task<IEnumerable<ProxyConfiguration>> GetPendingUpdatesAsync()
            => await QueryAsync("json_extract(data, '$.Status') = $status", ("$status", nameof(EntityStatus.Pending)));

        public Task SaveAsync(ProxyConfiguration configuration) => UpsertAsync(configuration.Id, configuration);

        public Task<bool> DeleteAsync(DbObjectId id) => RemoveAsync(id);
    }
}

namespace TorroZo.Data.Repositories.Kortex.Proxy
{
    /// <summary>The same store of proxy configurations, as the raw-protocol code and the bootstrap read it.</summary>
    public class ProxyConfigurationRepository(IConfiguration configuration)
        : TorroZo.Data.Repositories.Core.Infrastructure.ProxyRepository(configuration)
    {
        public async Task<IEnumerable<ProxyConfiguration>> GetConfigurationsByPortAsync(int port)
            => (await GetActiveConfigurationsAsync()).Where(c => c.ListenPort == port);
    }
}
