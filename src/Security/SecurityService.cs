/*
 * Decides whether each HTTP request is allowed by resolving the client address and then running
 * three checks in order: a blocked-address list from the repository, a per-address one-minute
 * sliding request count, and country or continent block lists from configuration. InitializeAsync
 * loads repository rules and blocked addresses into in-process dictionaries, but the request
 * checks never consult the initialized flag. Blocked-address and geo verdicts are memoised in
 * concurrent dictionaries, and a timer trims them and the request history every five minutes.
 * Blocking and unblocking write to the repository first and then evict both caches, so the next
 * check re-reads the repository.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Core.Infrastructure;
using TorroZo.Services;
using TorroZo.Services.Kortex.GeoLocation;
using System.Collections.Concurrent;
using System.Net;

namespace TorroZo.Services.Kortex.Security;

public class SecurityService : IOEliteService
{
  private readonly SecurityRepository _securityRepository;
  private readonly IMemoryCache _cache;
  private readonly ILogger<SecurityService> _logger;
  private readonly IConfiguration _configuration;
  private readonly GeoLocationService _geoLocationService;

  // Security state tracking
  private readonly ConcurrentDictionary<string, bool> _ipBlacklistCache = new();
  /// <summary>
  /// Request timestamps per client address. The lists inside are plain List instances, so every
  /// read or write of them happens under _rateLimitLock.
  /// </summary>
  private readonly ConcurrentDictionary<IPAddress, RateLimitInfo> _rateLimitCache = new();
  /// <summary>
  /// Geo verdicts keyed by address text. False results caused by an unknown location or an error
  /// are stored too, and each entry stays until PerformCleanup removes it.
  /// </summary>
  private readonly ConcurrentDictionary<string, bool> _geoBlockCache = new();
  /// <summary>
  /// Keyed by rule Id text and filled only by LoadSecurityRulesAsync; TryAdd keeps the first rule
  /// when an Id repeats.
  /// </summary>
  private readonly ConcurrentDictionary<string, SecurityRule> _securityRules = new();
  /// <summary>
  /// Kept in a field so the timer stays referenced. It fires first five minutes after construction,
  /// then every five minutes on a thread-pool thread, so PerformCleanup runs alongside request
  /// checks.
  /// </summary>
  private readonly Timer _cleanupTimer;
  /// <summary>
  /// Serialises IsRateLimitExceededAsync and CleanupRateLimitCache, which both mutate the same
  /// timestamp lists.
  /// </summary>
  private readonly object _rateLimitLock = new();
  /// <summary>
  /// Set only after all five loaders return. Each loader logs and swallows its own exceptions, so a
  /// failing repository still leaves the service marked initialized.
  /// </summary>
  private bool _isInitialized;

  public SecurityService(
    SecurityRepository securityRepository,
    IMemoryCache cache,
    ILogger<SecurityService> logger,
    IConfiguration configuration,
    GeoLocationService geoLocationService)
  {
    _securityRepository = securityRepository;
    _cache = cache;
    _logger = logger;
    _configuration = configuration;
    _geoLocationService = geoLocationService;

    // Setup cleanup timer for expired cache entries
    _cleanupTimer = new Timer(PerformCleanup, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
  }

  public async Task InitializeAsync()
  {
    if (_isInitialized)
    {
      _logger.LogInformation("Security service already initialized, skipping");
      return;
    }

    _logger.LogInformation("Initializing Security service...");

    try
    {
      // Only the first two loaders fill state (_securityRules and _ipBlacklistCache); the other
      // three read configuration and log it.
      await LoadSecurityRulesAsync();
      await LoadIpRulesAsync();
      await LoadRateLimitingRulesAsync();
      await InitializeDdosDetectionAsync();
      await LoadGeographicBlockingRulesAsync();

      _isInitialized = true;
      _logger.LogInformation("Security service initialized successfully with {RuleCount} security rules",
        _securityRules.Count);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to initialize Security service");
      throw;
    }
  }

  /// <summary>
  /// Check if an HTTP request should be allowed based on security rules
  /// </summary>
  public async Task<bool> IsRequestAllowedAsync(HttpContext context)
  {
    // The checks short-circuit. A blocked address returns before rate limiting and adds no
    // timestamp, while a request rejected for rate limit has already recorded its timestamp.
    var clientIp = GetClientIpAddress(context);

    // Check IP blocking
    if (await IsIpBlockedAsync(clientIp))
    {
      _logger.LogWarning("Blocked request from blacklisted IP {ClientIP}", clientIp);
      return false;
    }

    // Check rate limiting
    if (await IsRateLimitExceededAsync(clientIp, context.Request.Path))
    {
      _logger.LogWarning("Rate limit exceeded for IP {ClientIP}", clientIp);
      return false;
    }

    // Check geographic blocking
    if (await IsGeographicallyBlockedAsync(clientIp))
    {
      _logger.LogWarning("Blocked request from geographically restricted IP {ClientIP}", clientIp);
      return false;
    }

    return true;
  }

  internal IPAddress GetClientIpAddress(HttpContext context)
  {
    // The connection's address (an IPv4 client on a dual-stack port arrives IPv4-mapped; none: the in-memory
    // test server, taken as loopback). Forwarding headers count only from a known proxy, a loopback peer.
    var remoteIp = context.Connection.RemoteIpAddress;
    var connectionIp = remoteIp is { IsIPv4MappedToIPv6: true } ? remoteIp.MapToIPv4() : remoteIp ?? IPAddress.Loopback;
    // Any non-loopback peer is returned as is, and the forwarding headers are ignored.
    if (!IPAddress.IsLoopback(connectionIp))
    {
      return connectionIp;
    }

    // Check for forwarded IP first (for load balancers, CDNs)
    var forwardedFor = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
    if (!string.IsNullOrEmpty(forwardedFor))
    {
      var ipStrings = forwardedFor.Split(',', StringSplitOptions.RemoveEmptyEntries);
      if (ipStrings.Length > 0 && IPAddress.TryParse(ipStrings[0].Trim(), out var forwardedIp))
      {
        return forwardedIp;
      }
    }

    // Check real IP header
    var realIp = context.Request.Headers["X-Real-IP"].FirstOrDefault();
    // Reached only when X-Forwarded-For is absent or its first entry is unparsable; otherwise the
    // loopback connection address is returned.
    if (!string.IsNullOrEmpty(realIp) && IPAddress.TryParse(realIp, out var realIpAddress))
    {
      return realIpAddress;
    }

    // Fallback to connection IP
    return connectionIp;
  }

  /// <summary>
  /// A dictionary hit answers without the repository. A miss queries it, stores the verdict in the
  /// dictionary, and sets a five-minute IMemoryCache key that PerformCleanup uses as the expiry
  /// marker for the dictionary entry.
  /// </summary>
  private async Task<bool> IsIpBlockedAsync(IPAddress ipAddress)
  {
    var ipString = ipAddress.ToString();

    // Check cache first
    if (_ipBlacklistCache.TryGetValue(ipString, out var isBlocked))
    {
      return isBlocked;
    }

    try
    {
      // Check database for IP rules
      var isBlockedInDb = await _securityRepository.IsIpBlockedAsync(ipString);
      // If a concurrent request stored a verdict first, that one is kept and this call still
      // returns its own result.
      _ipBlacklistCache.TryAdd(ipString, isBlockedInDb);

      // Cache for future requests
      _cache.Set($"ip_blocked_{ipString}", isBlockedInDb, TimeSpan.FromMinutes(5));

      _logger.LogTrace("IP {IP} blocked status: {IsBlocked}", ipString, isBlockedInDb);
      return isBlockedInDb;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error checking IP blacklist for {IP}", ipString);
      // Errors are not cached, so the next request for this address queries the repository again.
      return false; // Fail open on errors
    }
  }

  private async Task<bool> IsRateLimitExceededAsync(IPAddress ipAddress, string path)
  {
    // Read on every call, so a configuration change applies to the next request. A value of 0
    // marks every request as exceeded.
    var defaultRateLimit = _configuration.GetValue("TorroZo:Kortex:Security:DefaultRateLimit", 100); // requests per minute

    lock (_rateLimitLock)
    {
      if (!_rateLimitCache.TryGetValue(ipAddress, out var rateLimitInfo))
      {
        rateLimitInfo = new RateLimitInfo();
        _rateLimitCache[ipAddress] = rateLimitInfo;
      }

      var now = DateTime.UtcNow;

      // Clean old requests (sliding window)
      rateLimitInfo.Requests.RemoveAll(r => now - r > TimeSpan.FromMinutes(1));

      // Add current request
      rateLimitInfo.Requests.Add(now);

      // Check if limit exceeded
      if (rateLimitInfo.Requests.Count > defaultRateLimit)
      {
        // Rejected requests stay in the window, so a client that keeps sending stays over the
        // limit until its rate drops below the threshold.
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// The lists are read on each cache miss, but verdicts are cached per address, so a list change
  /// reaches an address already seen only after PerformCleanup removes its entry.
  /// </summary>
  private async Task<bool> IsGeographicallyBlockedAsync(IPAddress ipAddress)
  {
    var ipString = ipAddress.ToString();

    // Check cache first
    if (_geoBlockCache.TryGetValue(ipString, out var isBlocked))
    {
      return isBlocked;
    }

    try
    {
      var location = await _geoLocationService.GetLocationAsync(ipAddress);
      // An unknown location is cached as not blocked.
      if (location == null)
      {
        _logger.LogTrace("Could not determine location for IP {IP}, allowing request", ipString);
        _geoBlockCache.TryAdd(ipString, false);
        return false;
      }

      // Check blocked countries
      var blockedCountries = _configuration.GetSection("TorroZo:Kortex:Security:BlockedCountries")
                             .Get<string[]>() ?? Array.Empty<string>();

      var blockedRegions = _configuration.GetSection("TorroZo:Kortex:Security:BlockedRegions")
                           .Get<string[]>() ?? Array.Empty<string>();

      // Country is matched against BlockedCountries and Continent against BlockedRegions, both
      // ignoring case; an absent list blocks nothing.
      var countryBlocked = blockedCountries.Any(country =>
        string.Equals(country, location.Country, StringComparison.OrdinalIgnoreCase));

      var regionBlocked = blockedRegions.Any(region =>
        string.Equals(region, location.Continent, StringComparison.OrdinalIgnoreCase));

      var finalBlockedStatus = countryBlocked || regionBlocked;

      // Cache result
      _geoBlockCache.TryAdd(ipString, finalBlockedStatus);

      if (finalBlockedStatus)
      {
        _logger.LogInformation("Blocked IP {IP} from {Country}/{Continent} due to geographic restrictions",
          ipString, location.Country, location.Continent);
      }

      return finalBlockedStatus;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error checking geographic blocking for IP {IP}", ipString);
      _geoBlockCache.TryAdd(ipString, false);
      return false; // Fail open on errors
    }
  }

  /// <summary>
  /// If the repository call throws, neither cache is touched. A null address skips the dictionary
  /// removal because ConcurrentDictionary rejects null keys.
  /// </summary>
  public async Task BlockIpAddressAsync(string ipAddress, string reason, TimeSpan? duration = null)
  {
    await _securityRepository.BlockIpAddressAsync(ipAddress, reason, duration);
    _cache.Remove($"ip_blocked_{ipAddress}");
    if (ipAddress != null)
    {
      _ipBlacklistCache.TryRemove(ipAddress, out _);
    }
    _logger.LogInformation("Blocked IP address {IP} for reason: {Reason}", ipAddress, reason);
  }

  public async Task UnblockIpAddressAsync(string ipAddress)
  {
    await _securityRepository.UnblockIpAddressAsync(ipAddress);
    _cache.Remove($"ip_blocked_{ipAddress}");
    if (ipAddress != null)
    {
      _ipBlacklistCache.TryRemove(ipAddress, out _);
    }
    _logger.LogInformation("Unblocked IP address {IP}", ipAddress);
  }

  public async Task<List<string>> GetBlockedIpAddressesAsync()
  {
    return await _securityRepository.GetBlockedIpAddressesAsync();
  }

  /// <summary>
  /// The lock is held for the whole sweep, so request checks wait until it finishes. An address is
  /// dropped only when it has no timestamp in the last five minutes, which is wider than the
  /// one-minute rate window.
  /// </summary>
  public void CleanupRateLimitCache()
  {
    lock (_rateLimitLock)
    {
      var now = DateTime.UtcNow;
      var expiredIps = new List<IPAddress>();

      foreach (var kvp in _rateLimitCache)
      {
        kvp.Value.Requests.RemoveAll(r => now - r > TimeSpan.FromMinutes(5));

        if (!kvp.Value.Requests.Any())
        {
          expiredIps.Add(kvp.Key);
        }
      }

      foreach (var ip in expiredIps)
      {
        _rateLimitCache.TryRemove(ip, out _);
      }
    }
  }

  /// <summary>
  /// On failure the dictionary keeps whatever it already held; nothing else is loaded in its place.
  /// </summary>
  private async Task LoadSecurityRulesAsync()
  {
    try
    {
      var rules = await _securityRepository.GetSecurityRulesAsync();

      foreach (var rule in rules)
      {
        _securityRules.TryAdd(rule.Id.ToString(), rule);
      }

      _logger.LogDebug("Loaded {Count} security rules from repository", rules.Count);
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Failed to load security rules from repository, using defaults");
    }
  }

  /// <summary>
  /// These entries get no IMemoryCache marker, so the first PerformCleanup removes them and later
  /// checks re-read the repository.
  /// </summary>
  private async Task LoadIpRulesAsync()
  {
    try
    {
      var blockedIps = await _securityRepository.GetBlockedIpAddressesAsync();
      foreach (var ip in blockedIps)
      {
        _ipBlacklistCache.TryAdd(ip, true);
      }

      _logger.LogDebug("Loaded {Count} blocked IP addresses", blockedIps.Count);
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Failed to load IP rules from repository");
    }
  }

  /// <summary>
  /// Only logs the values; the limit actually applied is read again per request in
  /// IsRateLimitExceededAsync.
  /// </summary>
  private async Task LoadRateLimitingRulesAsync()
  {
    try
    {
      var config = _configuration.GetSection("TorroZo:Kortex:Security");
      var rateLimit = config.GetValue<int>("DefaultRateLimit", 100);
      var blockDurationMinutes = config.GetValue<int>("BlockDurationMinutes", 5);

      _logger.LogDebug("Rate limiting configured: {RateLimit} requests, {BlockDuration}min block",
        rateLimit, blockDurationMinutes);

      await Task.CompletedTask;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Failed to load rate limiting configuration");
    }
  }

  /// <summary>
  /// Logs the EnableDdosProtection flag and changes no state.
  /// </summary>
  private async Task InitializeDdosDetectionAsync()
  {
    try
    {
      var config = _configuration.GetSection("TorroZo:Kortex:Security");
      var ddosProtectionEnabled = config.GetValue<bool>("EnableDdosProtection", true);

      if (ddosProtectionEnabled)
      {
        _logger.LogDebug("DDoS protection enabled");
      }
      else
      {
        _logger.LogDebug("DDoS protection disabled");
      }

      await Task.CompletedTask;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Failed to initialize DDoS detection");
    }
  }

  /// <summary>
  /// Logs the list sizes only; the lists used for blocking are read in
  /// IsGeographicallyBlockedAsync.
  /// </summary>
  private async Task LoadGeographicBlockingRulesAsync()
  {
    try
    {
      var config = _configuration.GetSection("TorroZo:Kortex:Security");
      var geoBlockEnabled = config.GetValue<bool>("EnableGeoBlocking", false);

      if (geoBlockEnabled)
      {
        var blockedCountries = config.GetSection("BlockedCountries").Get<string[]>() ?? Array.Empty<string>();
        var blockedRegions = config.GetSection("BlockedRegions").Get<string[]>() ?? Array.Empty<string>();

        _logger.LogDebug("Geographic blocking enabled: {Countries} countries, {Regions} regions blocked",
          blockedCountries.Length, blockedRegions.Length);
      }
      else
      {
        _logger.LogDebug("Geographic blocking disabled");
      }

      await Task.CompletedTask;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Failed to load geographic blocking rules");
    }
  }

  /// <summary>
  /// Runs on the timer thread. An exception escaping a timer callback would go unhandled, so every
  /// error is caught and logged here.
  /// </summary>
  private void PerformCleanup(object? state)
  {
    try
    {
      var now = DateTime.UtcNow;
      var ipCleaned = 0;
      var geoCleaned = 0;

      // Clean expired IP blacklist cache entries
      var expiredIpKeys = _ipBlacklistCache.Keys
        .Where(key => !_cache.TryGetValue($"ip_blocked_{key}", out _))
        .ToList();

      // Keys were snapshotted with ToList first, so removal does not disturb the enumeration. An
      // entry added by a request after the snapshot survives until the next cycle.
      foreach (var key in expiredIpKeys)
      {
        if (_ipBlacklistCache.TryRemove(key, out _))
        {
          ipCleaned++;
        }
      }

      // Clean expired geo blocking cache entries
      var expiredGeoKeys = _geoBlockCache.Keys
        .Where(key => !_cache.TryGetValue($"geo_blocked_{key}", out _))
        .Take(100) // Limit cleanup per cycle
        .ToList();

      // The Take(100) cap spreads large sweeps out: 250 geo entries without markers take three
      // cycles (100, 100, 50) to clear.
      foreach (var key in expiredGeoKeys)
      {
        if (_geoBlockCache.TryRemove(key, out _))
        {
          geoCleaned++;
        }
      }

      // Clean rate limiting cache
      CleanupRateLimitCache();

      // The rate-limit sweep is not counted, so cycles that only trim timestamps log nothing.
      if (ipCleaned > 0 || geoCleaned > 0)
      {
        _logger.LogTrace("Security cache cleanup: {IpCleaned} IP entries, {GeoCleaned} geo entries",
          ipCleaned, geoCleaned);
      }
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Error during security cache cleanup");
    }
  }
}

/// <summary>
/// Rate limit tracking information
/// </summary>
public class RateLimitInfo
{
  /// <summary>
  /// UTC timestamps in arrival order, pruned by age in IsRateLimitExceededAsync and
  /// CleanupRateLimitCache.
  /// </summary>
  public List<DateTime> Requests { get; set; } = new();
}
