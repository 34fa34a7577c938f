using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Cdn;

namespace TorroZo.Services.Kortex.Cdn;

/// <summary>
/// The CDN facade: configurations by domain from the store, content from the local cache, the S3
/// endpoints or the origin, and endpoint configurations sent by the platform. S3 endpoints come from
/// the setting TorroZo:Kortex:Cdn:S3Endpoints and are loaded (and health-checked) on each refresh.
/// </summary>
public class CdnService(
    CdnRepository cdnRepository,
    S3Service s3Service,
    CdnContentReplicationService replicationService,
    CdnEdgeHealthMonitorService edgeHealthMonitorService,
    IConfiguration configuration,
    HttpClient httpClient,
    ILogger<CdnService> logger) : ICdnService
{
    private static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromHours(1);
    private readonly ConcurrentDictionary<string, CdnConfiguration> _configurations = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string Url, byte[] Content, DateTime ExpiresAt)> _cache = new();

    public async Task InitializeAsync()
    {
        await RefreshConfigurationAsync();
        logger.LogInformation("CDN service initialized with {Count} configurations", _configurations.Count);
    }

    public async Task<CdnConfiguration> GetCdnConfigurationAsync(string domain)
        => _configurations.GetValueOrDefault(domain) ?? await cdnRepository.GetByDomainAsync(domain)
           ?? throw new KeyNotFoundException($"No CDN configuration for {domain}");

    /// <summary>
    /// From the cache, else the healthy S3 endpoints in their order, else the origin; content fetched from
    /// the origin is cached and queued for replication to the regions of its domain.
    /// </summary>
    public async Task<CdnContentResult> GetContentAsync(string url, string? cacheKey = null)
    {
        cacheKey ??= url;
        var result = new CdnContentResult { Url = url, Content = await GetCachedContentAsync(url, cacheKey), Source = "cache" };
        if (result.Content != null) return result;

        var (config, source) = Source(url);
        foreach (var endpoint in s3Service.GetHealthyEndpoints())
        {
            if ((result.Content = await s3Service.FetchContentAsync(endpoint, ContentId(source))) != null)
            {
                result.Source = "s3";
                break;
            }
        }
        if (result.Content == null)
        {
            using var response = await httpClient.GetAsync(source);
            if (!response.IsSuccessStatusCode) return new CdnContentResult { Url = url };
            result.Content = await response.Content.ReadAsByteArrayAsync();
            result.Source = "origin";
            var regions = config?.Geographic?.EdgeServers?.Select(s => s.Region).Distinct().ToList();
            if (regions?.Count > 0) await replicationService.ReplicateContentAsync(source, config!.Domain, regions);
        }
        await CacheContentAsync(url, cacheKey, result.Content);
        return result;
    }

    /// <summary>Reloads the configurations, the S3 endpoints from settings and the edge servers the health monitor checks.</summary>
    public async Task RefreshConfigurationAsync()
    {
        var configurations = await cdnRepository.GetAllAsync();
        _configurations.Clear();
        foreach (var config in configurations) _configurations[config.Domain] = config;
        await s3Service.LoadEndpointsAsync(configuration.GetSection("TorroZo:Kortex:Cdn:S3Endpoints").Get<List<S3Endpoint>>() ?? new());
        await edgeHealthMonitorService.InitializeAsync();
    }

    /// <summary>Drops the cached entries whose key or URL matches the pattern (* matches anything) and their S3 copies.</summary>
    public async Task InvalidateCacheAsync(string pattern)
    {
        var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$");
        var urls = new HashSet<string>();
        if (!pattern.Contains('*')) urls.Add(pattern);
        foreach (var (key, entry) in _cache)
        {
            if ((regex.IsMatch(key) || regex.IsMatch(entry.Url)) && _cache.TryRemove(key, out _)) urls.Add(entry.Url);
        }
        foreach (var url in urls.Where(u => Uri.IsWellFormedUriString(u, UriKind.Absolute)))
        {
            await s3Service.InvalidateCacheAsync(ContentId(Source(url).Url));
        }
        logger.LogInformation("Invalidated CDN cache for {Pattern}: {Count} URLs", pattern, urls.Count);
    }

    public Task<byte[]?> GetCachedContentAsync(string url, string cacheKey)
    {
        if (_cache.TryGetValue(cacheKey, out var entry) && entry.ExpiresAt > DateTime.UtcNow) return Task.FromResult<byte[]?>(entry.Content);
        _cache.TryRemove(cacheKey, out _);
        return Task.FromResult<byte[]?>(null);
    }

    public Task CacheContentAsync(string url, string cacheKey, byte[] content, TimeSpan? ttl = null)
    {
        _cache[cacheKey] = (url, content, DateTime.UtcNow + (ttl ?? DefaultCacheTtl));
        return Task.CompletedTask;
    }

    /// <summary>Stores an endpoint (its domain) and its origin; the edge servers of a stored one stay.</summary>
    public async Task UpdateEndpointConfigurationAsync(Configuration.CdnConfiguration config)
    {
        var id = (DbObjectId)config.Id;
        var stored = await cdnRepository.GetByIdAsync(id) ?? new CdnConfiguration { Id = id };
        stored.Domain = config.Endpoint;
        stored.Origin = config.Origin;
        await cdnRepository.SaveAsync(stored);
        logger.LogInformation("Stored CDN endpoint configuration {Id} for {Domain}", config.Id, config.Endpoint);
    }

    public async Task RemoveEndpointConfigurationAsync(string entityId)
    {
        var removed = await cdnRepository.DeleteAsync((DbObjectId)entityId);
        logger.LogInformation("Removed CDN endpoint configuration {Id}: {Removed}", entityId, removed);
    }

    /// <summary>The configuration of a URL's host, and where its content comes from: the configuration's origin, else the URL.</summary>
    private (CdnConfiguration? Config, string Url) Source(string url)
    {
        var uri = new Uri(url);
        var config = _configurations.GetValueOrDefault(uri.Authority);
        return (config, string.IsNullOrEmpty(config?.Origin) ? url : config.Origin.TrimEnd('/') + uri.PathAndQuery);
    }

    /// <summary>The key content is kept under in S3, as replication writes it: the SHA-256 of its URL in hex.</summary>
    private static string ContentId(string url) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
}
