/*
 * Declares the CDN service contract. Callers can fetch configuration per domain, fetch or cache
 * content by URL and cache key, invalidate by pattern, and update or remove endpoint
 * configurations. The enums cover failover reasons and replication jobs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Services.Kortex.Authentication;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.Analytics;

namespace TorroZo.Services.Kortex.Cdn;

public interface ICdnService : IOEliteService
{
    Task InitializeAsync();
    Task<TorroZo.Common.Kortex.Cdn.CdnConfiguration> GetCdnConfigurationAsync(string domain);
    Task<TorroZo.Common.Kortex.Cdn.CdnContentResult> GetContentAsync(string url, string? cacheKey = null);
    Task RefreshConfigurationAsync();
    Task InvalidateCacheAsync(string pattern);
    Task<byte[]?> GetCachedContentAsync(string url, string cacheKey);
    Task CacheContentAsync(string url, string cacheKey, byte[] content, TimeSpan? ttl = null);
    Task UpdateEndpointConfigurationAsync(CdnConfiguration config);
    Task RemoveEndpointConfigurationAsync(string entityId);
}

public enum FailoverReason
{
    None,
    RegionUnhealthy,
    RegionNotAvailable,
    PerformanceDegradation,
    NoHealthyRegions,
    /// <summary>
    /// RegionDown and TooManyUnhealthyServers are aliases holding the same values as
    /// RegionNotAvailable and RegionUnhealthy, so equality checks and switch cases cannot tell the
    /// paired names apart.
    /// </summary>
    RegionDown = RegionNotAvailable,
    TooManyUnhealthyServers = RegionUnhealthy
}

public enum ReplicationJobStatus
{
    Queued,
    InProgress,
    Completed,
    Failed
}

public enum ReplicationPriority
{
    Low,
    Normal,
    High,
    Critical
}
