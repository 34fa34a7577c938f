using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Proxy;

namespace TorroZo.Data.Repositories.Core.Infrastructure
{
    /// <summary>Proxy configurations (table proxy_configurations); a configuration is active while its Status is Active.</summary>
    public class ProxyRepository(IConfiguration configuration)
        : SqliteRepository<ProxyConfiguration>(configuration, "proxy_configurations")
    {
        public async Task<List<ProxyConfiguration>> GetActiveConfigurationsAsync()
            => (await FindAllAsync()).Where(c => c.Status == EntityStatus.Active).ToList();

        public Task<List<ProxyConfiguration>> GetAllAsync() => FindAllAsync();

        public Task<ProxyConfiguration?> GetByIdAsync(DbObjectId id) => FindAsync(id);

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
