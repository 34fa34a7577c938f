/*
 * Answers DNS queries from zones and records held by a repository, with two cache layers in front
 * of it. Zones are kept in a lock-guarded dictionary keyed by lower-cased name. Record lists are
 * kept in IMemoryCache for five minutes each. A query finds its zone first, by exact name and then
 * by parent suffixes, and then the records for that zone, name and type. When a zone has a
 * load-balancing configuration, the records are narrowed before being mapped into a response.
 * InitializeAsync fills the zone dictionary; the refresh and admin methods reload it, and a full
 * refresh also expires every cached record list at once.
 */
using System.Net;
using TorroZo.Common.Kortex.Dns;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.LoadBalancing;

namespace TorroZo.Services.Kortex.Dns;

public class DnsService :
    IOEliteService,
    IDnsZoneResolver
{
    private readonly DnsRepository _dnsRepository;
    private readonly LoadBalancingService _loadBalancingService;
    private readonly IMemoryCache _cache;
    private readonly  ILogger<DnsService> _logger;
    /// <summary>
    /// Zone map keyed by lower-cased zone name. Every read and write goes through _cacheLock,
    /// because a plain Dictionary is not safe for concurrent use.
    /// </summary>
    private readonly Dictionary<string, Zone> _zoneCache = new();
    private readonly object _cacheLock = new();
    // Cancelled on refresh, which drops every cached record list at once.
    private CancellationTokenSource _recordCacheReset = new();

    public DnsService(
        DnsRepository dnsRepository,
        LoadBalancingService loadBalancingService,
        IMemoryCache cache,
        ILogger<DnsService> logger)
    {
        _dnsRepository = dnsRepository;
        _loadBalancingService = loadBalancingService;
        _cache = cache;
        _logger = logger;
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing DNS service...");
        await LoadZonesIntoCache().ConfigureAwait(false);
        _logger.LogInformation("DNS service initialized successfully");
    }

    /// <summary>
    /// The repository is awaited outside the lock, so the lock covers only the clear-and-refill.
    /// Readers therefore see either the old map or the complete new one. Zones whose names differ
    /// only in case collapse into one entry, and the last one loaded wins.
    /// </summary>
    private async Task LoadZonesIntoCache()
    {
        var zones = await _dnsRepository.GetActiveZonesAsync().ConfigureAwait(false);

        lock (_cacheLock)
        {
            _zoneCache.Clear();
            foreach (var zone in zones)
            {
                _zoneCache[zone.Name.ToLowerInvariant()] = zone;
                _logger.LogDebug("Loaded zone {ZoneName} into cache", zone.Name);
            }
        }

        _logger.LogInformation("Loaded {ZoneCount} zones into cache", zones.Count);
    }

    /// <summary>
    /// Any exception from lookup or load balancing is logged and turned into a ServFail response,
    /// so callers receive a response object instead of an exception.
    /// </summary>
    public async Task<DnsQueryResponse> ProcessDnsQueryAsync(DnsQuery query, IPAddress clientIp)
    {
        try
        {
            _logger.LogDebug("Processing DNS query for {Name} type {Type} from {ClientIP}",
                query.Name, query.Type, clientIp);

            // Find the zone for this query
            var zone = await FindZoneForQueryAsync(query.Name).ConfigureAwait(false);
            // No zone found at all gives an authoritative NXDOMAIN answer.
            if (zone == null)
            {
                return CreateNxDomainResponse(query);
            }

            // Find matching records
            var records = await FindRecordsAsync(zone.Id, query.Name, query.Type).ConfigureAwait(false);
            // The zone exists but has no records of this name and type, so the answer is NoError
            // with an empty record list and the zone's default TTL.
            if (records.Count == 0)
            {
                return CreateNoDataResponse(query, zone);
            }

            // Apply load balancing if the zone configures it; without a configuration all records answer
            if (records.Count > 1 && zone.LoadBalancing != null)
            {
                // Only reached with two or more records, so the helpers below can index into the
                // list without an empty check.
                records = await ApplyLoadBalancingAsync(records, clientIp, zone.LoadBalancing).ConfigureAwait(false);
            }

            // Create response
            return CreateSuccessResponse(query, records, zone);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing DNS query for {Name}", query.Name);
            return CreateServerFailureResponse(query);
        }
    }

    /// <summary>
    /// The exact name and its parent suffixes are matched against the in-memory map. On a miss the
    /// repository is asked only for the full normalized name, not for its parents.
    /// </summary>
    private async Task<Zone?> FindZoneForQueryAsync(string queryName)
    {
        // Normalize the query name
        var normalizedName = queryName.ToLowerInvariant().TrimEnd('.');

        lock (_cacheLock)
        {
            // Check cache first
            if (_zoneCache.TryGetValue(normalizedName, out var exactZone))
            {
                return exactZone;
            }

            // Check parent zones
            var parts = normalizedName.Split('.');
            for (var i = 1; i < parts.Length; i++)
            {
                var parentName = string.Join(".", parts.Skip(i));
                if (_zoneCache.TryGetValue(parentName, out var parentZone))
                {
                    return parentZone;
                }
            }
        }

        // If not in cache, check database
        return await _dnsRepository.GetZoneByNameAsync(normalizedName).ConfigureAwait(false);
    }

    private async Task<List<DnsRecord>> FindRecordsAsync(DbObjectId zoneId, string name, DnsRecordType type)
    {
        // The key is built from the name exactly as it was queried. "Example.com." and
        // "example.com" therefore get separate cache entries, even though both read the same
        // normalized name from the repository.
        var cacheKey = $"dns_record_{zoneId}_{name}_{type}";

        // Check cache first
        if (_cache.TryGetValue(cacheKey, out List<DnsRecord>? cachedRecords) &&
            cachedRecords != null)
        {
            return cachedRecords;
        }

        // Query database
        var normalizedName = NormalizeRecordName(name);
        // Empty results are cached as well, so NODATA answers are also served from cache until
        // expiry.
        var records = await _dnsRepository.GetRecordsAsync(zoneId, normalizedName, type).ConfigureAwait(false);

        // Cache for 5 minutes (default)
        _cache.Set(cacheKey, records, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5) }
            .AddExpirationToken(new Microsoft.Extensions.Primitives.CancellationChangeToken(_recordCacheReset.Token)));

        return records;
    }

    private string NormalizeRecordName(string name)
    {
        return name.ToLowerInvariant().TrimEnd('.');
    }

    /// <summary>
    /// The load-balancing targets of all records are flattened and handed to the load-balancing
    /// service. If there are no targets, or the service selects none, the records fall back to the
    /// local strategy. Otherwise only the first selected target is used, and every record whose
    /// Value equals its Host is kept, so records sharing that value all survive.
    /// </summary>
    private async Task<List<DnsRecord>> ApplyLoadBalancingAsync(
        List<DnsRecord> records,
        IPAddress clientIp,
        LoadBalancingConfig? config)
    {
        if (config == null)
        {
            return ApplySimpleLoadBalancing(records, LoadBalancingStrategy.RoundRobin, clientIp);
        }

        // Convert DNS records to load balancing targets
        var targets = records.SelectMany(r => r.LoadBalancingTargets).ToList();

        if (!targets.Any())
        {
            return ApplySimpleLoadBalancing(records, config.Strategy, clientIp);
        }

        var selectedTargets = await _loadBalancingService.SelectTargetsAsync(
            targets, clientIp, config.Strategy).ConfigureAwait(false);

        if (!selectedTargets.Any())
        {
            return ApplySimpleLoadBalancing(records, config.Strategy, clientIp);
        }

        // Map back to DNS records
        var selectedTarget = selectedTargets.First();
        return records.Where(r => r.Value == selectedTarget.Host).ToList();
    }

    /// <summary>
    /// RoundRobin and Weighted return a single record. HealthBased may return several. Any other
    /// strategy returns the first record.
    /// </summary>
    private List<DnsRecord> ApplySimpleLoadBalancing(
        List<DnsRecord> records,
        LoadBalancingStrategy strategy,
        IPAddress clientIp)
    {
        switch (strategy)
        {
            case LoadBalancingStrategy.RoundRobin:
                return new List<DnsRecord> { GetRoundRobinRecord(records) };

            case LoadBalancingStrategy.Weighted:
                return GetWeightedRecord(records, clientIp);

            case LoadBalancingStrategy.HealthBased:
                return GetHealthyRecords(records);

            default:
                return records.Take(1).ToList();
        }
    }

    private DnsRecord GetRoundRobinRecord(List<DnsRecord> records)
    {
        // Simple round-robin based on current time
        var index = (Environment.TickCount & int.MaxValue) % records.Count;
        return records[index];
    }

    /// <summary>
    /// The client address hash picks a point in the cumulative weights, so one address keeps
    /// getting the same record while the list and weights are unchanged. Example: weights 1 and 3
    /// give a total of 4. A hash of 2 fails 2 &lt; 1, then passes 2 &lt; 4, so the second record is
    /// returned.
    /// </summary>
    private List<DnsRecord> GetWeightedRecord(List<DnsRecord> records, IPAddress clientIp)
    {
        var totalWeight = records.Sum(r => r.Weight);
        // With all weights at zero the modulo would divide by zero, so the first record is
        // returned instead.
        if (totalWeight == 0)
        {
            return records.Take(1).ToList();
        }

        // Use client IP for deterministic weighting
        var hash = Math.Abs(clientIp.GetHashCode()) % totalWeight;
        var current = 0;

        foreach (var record in records)
        {
            current += record.Weight;
            if (hash < current)
            {
                return new List<DnsRecord> { record };
            }
        }

        return records.Take(1).ToList();
    }

    /// <summary>
    /// Keeps records that have at least one Healthy target. If none qualify, the full list is
    /// returned, so the answer is never emptied by health status.
    /// </summary>
    private List<DnsRecord> GetHealthyRecords(List<DnsRecord> records)
    {
        var healthyRecords = records.Where(r =>
            r.LoadBalancingTargets.Any(t => t.HealthStatus == HealthStatus.Healthy)).ToList();

        return healthyRecords.Any() ? healthyRecords : records;
    }

    /// <summary>
    /// Each stored record is mapped to a response record. The response TTL comes from the first
    /// record and uses the zone default only when the list is empty.
    /// </summary>
    private DnsQueryResponse CreateSuccessResponse(DnsQuery query, List<DnsRecord> records, Zone zone)
    {
        return new DnsQueryResponse
        {
            Id = query.Id,
            Name = query.Name,
            Type = query.Type,
            Records = records.Select(r => new DnsResponseRecord
            {
                Name = r.Name,
                Type = r.Type,
                Value = r.Value,
                Ttl = r.Ttl,
                Priority = r.Priority
            }).ToList(),
            ResponseCode = DnsResponseCode.NoError,
            IsAuthoritative = true,
            Ttl = records.FirstOrDefault()?.Ttl ?? zone.DefaultTtl
        };
    }

    /// <summary>
    /// NXDOMAIN carries a fixed 3600-second TTL, independent of any zone, because no zone was
    /// found.
    /// </summary>
    private DnsQueryResponse CreateNxDomainResponse(DnsQuery query)
    {
        return new DnsQueryResponse
        {
            Id = query.Id,
            Name = query.Name,
            Type = query.Type,
            Records = [],
            ResponseCode = DnsResponseCode.NxDomain,
            IsAuthoritative = true,
            Ttl = 3600
        };
    }

    private DnsQueryResponse CreateNoDataResponse(DnsQuery query, Zone zone)
    {
        return new DnsQueryResponse
        {
            Id = query.Id,
            Name = query.Name,
            Type = query.Type,
            Records = [],
            ResponseCode = DnsResponseCode.NoError,
            IsAuthoritative = true,
            Ttl = zone.DefaultTtl
        };
    }

    /// <summary>
    /// Failure answers are marked non-authoritative with a TTL of 0.
    /// </summary>
    private DnsQueryResponse CreateServerFailureResponse(DnsQuery query)
    {
        return new DnsQueryResponse
        {
            Id = query.Id,
            Name = query.Name,
            Type = query.Type,
            Records = [],
            ResponseCode = DnsResponseCode.ServFail,
            IsAuthoritative = false,
            Ttl = 0
        };
    }

    #region Admin API Support Methods

    /// <summary>
    /// Zones are reloaded first. Interlocked.Exchange then installs a fresh token source, so new
    /// record entries attach to it, and the returned old source is cancelled. That expires every
    /// record list cached before the swap.
    /// </summary>
    public async Task RefreshZoneCacheAsync()
    {
        await LoadZonesIntoCache().ConfigureAwait(false);
        Interlocked.Exchange(ref _recordCacheReset, new()).Cancel();
    }

    public async Task RefreshConfigurationAsync()
    {
        _logger.LogInformation("Refreshing DNS configuration from database...");
        await RefreshZoneCacheAsync();
        _logger.LogInformation("DNS configuration refresh completed");
    }

    public async Task<Zone?> GetZoneAsync(string zoneName)
    {
        return await _dnsRepository.GetZoneByNameAsync(zoneName);
    }

    /// <summary>
    /// Only the zone map is reloaded here. Cached record lists stay until their five minutes run
    /// out.
    /// </summary>
    public async Task AddOrUpdateZoneAsync(Zone zone)
    {
        await _dnsRepository.SaveZoneAsync(zone);
        await LoadZonesIntoCache().ConfigureAwait(false);
    }

    public async Task<List<Zone>> GetAllZonesAsync()
    {
        return await _dnsRepository.GetActiveZonesAsync();
    }

    public async Task<List<DnsRecord>> GetZoneRecordsAsync(DbObjectId zoneId)
    {
        return await _dnsRepository.GetZoneRecordsAsync(zoneId);
    }

    public async Task<List<Zone>> GetActiveZonesAsync()
    {
        return await _dnsRepository.GetActiveZonesAsync();
    }

    /// <summary>
    /// Reads straight from the repository, bypassing both the record cache and name normalization.
    /// </summary>
    public async Task<List<DnsRecord>> GetRecordsForDomainAsync(DbObjectId zoneId, string domainName, DnsRecordType recordType)
    {
        return await _dnsRepository.GetRecordsAsync(zoneId, domainName, recordType);
    }

    #endregion

    #region Dynamic Configuration Management

    /// <summary>
    /// The configuration is used only in log messages. Any change triggers a full reload of zones
    /// and record cache. Errors are logged and rethrown to the caller.
    /// </summary>
    public async Task UpdateZoneConfigurationAsync(DnsConfiguration config)
    {
        try
        {
            _logger.LogInformation("Updating DNS zone configuration for {Zone}", config.Zone);

            await RefreshConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating DNS zone configuration for {Zone}", config.Zone);
            throw;
        }
    }

    /// <summary>
    /// Same full reload as an update. The entity id appears only in the logs.
    /// </summary>
    public async Task RemoveZoneConfigurationAsync(string entityId)
    {
        try
        {
            _logger.LogInformation("Removing DNS zone configuration for entity {EntityId}", entityId);

            await RefreshConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing DNS zone configuration for {EntityId}", entityId);
            throw;
        }
    }

    #endregion
}
