/*
 * Stores CDN configurations as rows of the generic SQLite repository, keyed by Id, with lookups by
 * status and by domain.
 */
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Cdn;

namespace TorroZo.Data.Repositories.Kortex.Cdn;

/// <summary>CDN configurations (table cdn_configurations), one row per domain; domains match in any case.</summary>
public class CdnRepository(IConfiguration configuration)
    : SqliteRepository<CdnConfiguration>(configuration, "cdn_configurations")
{
    public Task<List<CdnConfiguration>> GetAllAsync() => FindAllAsync();

    /// <summary>
    /// Loads every row and filters by status in memory.
    /// </summary>
    public async Task<List<CdnConfiguration>> GetActiveConfigurationsAsync()
        => (await FindAllAsync()).Where(c => c.Status == EntityStatus.Active).ToList();

    public Task<CdnConfiguration?> GetByIdAsync(DbObjectId id) => FindAsync(id);

    /// <summary>
    /// SQLite's lower() folds only ASCII letters by default, so the match ignores ASCII case. When
    /// several rows match, the first one returned wins.
    /// </summary>
    public async Task<CdnConfiguration?> GetByDomainAsync(string domain)
        => (await QueryAsync("lower(json_extract(data, '$.Domain')) = lower($domain)", ("$domain", domain))).FirstOrDefault();

    public Task SaveAsync(CdnConfiguration configuration) => UpsertAsync(configuration.Id, configuration);

    public Task<bool> DeleteAsync(DbObjectId id) => RemoveAsync(id);
}
