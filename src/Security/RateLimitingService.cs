/*
 * Decides whether a request from a client IP to a domain and endpoint may go ahead, using three
 * per-key stores held in concurrent dictionaries: a window of recent request times per IP for
 * flood detection, a token bucket per IP, and a token bucket per domain and endpoint pair.
 * CheckRateLimitAsync runs them in that order and returns the first refusal, so the earlier stages
 * have already counted a request that a later stage refuses. Limits are read from configuration
 * once, in the constructor. A cleanup task registered with the background service drops idle
 * entries every five minutes. TokenBucket and SlidingWindow lock internally, so one shared
 * instance can serve concurrent callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Services.Kortex.Performance;

namespace TorroZo.Services.Kortex.Security;

/// <summary>
/// Advanced rate limiting service with per-IP and per-domain limits
/// </summary>
public class RateLimitingService : IOEliteService
{
    private readonly ILogger<RateLimitingService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Keyed by the client IP's string form. Each bucket keeps the limits it was created with,
    /// because GetOrAdd only runs its factory for a new key.
    /// </summary>
    private readonly ConcurrentDictionary<string, TokenBucket> _ipRateLimits = new();
    /// <summary>
    /// Keyed by domain and endpoint joined with an underscore, and shared by every client IP that
    /// hits that pair.
    /// </summary>
    private readonly ConcurrentDictionary<string, TokenBucket> _domainRateLimits = new();
    /// <summary>
    /// Per-IP timestamps of recent requests plus any block end time. An entry here can outlive the
    /// token buckets, because cleanup keeps a blocked entry until its block ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, SlidingWindow> _ddosDetection = new();
    /// <summary>
    /// Read once in the constructor, so later configuration changes don't reach it.
    /// </summary>
    private readonly RateLimitConfig _config;
    private readonly UnifiedBackgroundTaskService _backgroundTaskService;

    public RateLimitingService(
        ILogger<RateLimitingService> logger,
        IConfiguration configuration,
        UnifiedBackgroundTaskService backgroundTaskService)
    {
        _logger = logger;
        _configuration = configuration;
        _backgroundTaskService = backgroundTaskService;
        // This has to come after _configuration is assigned, because loading reads from it.
        _config = LoadRateLimitConfiguration();

        // Register cleanup task with the unified background task service
        _backgroundTaskService.RegisterCleanupTask(
            "rate_limiting_cleanup",
            CleanupExpiredEntriesAsync,
            TimeSpan.FromMinutes(5)); // Every 5 minutes
    }

    /// <summary>
    /// Only logs the loaded limits. The checks don't depend on it, so they work whether or not it
    /// has been called.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Rate Limiting service with configuration:");
        _logger.LogInformation("- Requests per minute: {RequestsPerMinute}", _config.RequestsPerMinute);
        _logger.LogInformation("- Burst capacity: {BurstCapacity}", _config.BurstCapacity);
        _logger.LogInformation("- DDoS threshold: {DDoSThreshold}", _config.DDoSThreshold);
        _logger.LogInformation("- Window size: {WindowSize}s", _config.WindowSizeSeconds);
    }

    /// <summary>
    /// Check rate limits for incoming request
    /// </summary>
    public async Task<RateLimitResult> CheckRateLimitAsync(IPAddress clientIp, string domain,
                                                           string endpoint = "")
    {
        // A null clientIp throws here, before the try block, so that case reaches the caller
        // instead of failing open.
        var clientKey = clientIp.ToString();
        // An empty endpoint still adds the underscore: domain "a" with no endpoint is keyed "a_",
        // and "a" with endpoint "/b" is keyed "a_/b".
        var domainKey = $"{domain}_{endpoint}";

        try
        {
            // Check DDoS pattern first
            var ddosCheck = await CheckDDoSPatternAsync(clientKey);
            // The flood check counts this request before anything else, so requests later refused
            // by the buckets, and requests made while blocked, still add to the client's window.
            if (ddosCheck.IsBlocked)
            {
                _logger.LogWarning("DDoS pattern detected for IP {ClientIp} - blocking request", clientIp);
                return ddosCheck;
            }

            // Apply adaptive rate limiting based on server load
            var effectiveRequestsPerMinute = _config.RequestsPerMinute;
            var effectiveBurstCapacity = _config.BurstCapacity;

            if (_config.AdaptiveRateLimiting)
            {
                // The adjusted limits only take effect for buckets created now. An existing bucket
                // for this IP keeps the capacity and refill rate it was built with.
                var serverLoad = GetServerLoad();
                effectiveRequestsPerMinute = CalculateAdaptiveLimit(_config.RequestsPerMinute, serverLoad);
                effectiveBurstCapacity = CalculateAdaptiveLimit(_config.BurstCapacity, serverLoad);

                if (serverLoad > 0.6) // Log when significant load
                {
                    _logger.LogDebug(
                        "Adaptive rate limiting active. Server load: {ServerLoad:F2}, Adjusted limits: {RequestsPerMinute}/{BurstCapacity}",
                        serverLoad, effectiveRequestsPerMinute, effectiveBurstCapacity);
                }
            }

            // Check IP-based rate limit
            var ipRateLimit = await CheckTokenBucketAsync(clientKey, _ipRateLimits,
                                                          effectiveRequestsPerMinute,
                                                          effectiveBurstCapacity);
            // Returning here skips the domain bucket, so no domain token is spent. The reverse
            // doesn't hold: a domain refusal below comes after this IP's token was already taken.
            if (!ipRateLimit.IsAllowed)
            {
                _logger.LogWarning("IP rate limit exceeded for {ClientIp}", clientIp);
                return ipRateLimit;
            }

            // Check domain-specific rate limit
            var domainRateLimit = await CheckTokenBucketAsync(
                domainKey,
                _domainRateLimits,
                _config.DomainRequestsPerMinute,
                _config.DomainBurstCapacity);
            if (!domainRateLimit.IsAllowed)
            {
                _logger.LogWarning("Domain rate limit exceeded for {Domain} from {ClientIp}", domain, clientIp);
                return domainRateLimit;
            }

            // Record successful request for DDoS detection
            await RecordRequestAsync(clientKey);

            // The remaining count and reset time come from the IP bucket only, not from the domain
            // bucket.
            return new() { IsAllowed = true, RemainingRequests = ipRateLimit.RemainingRequests
                                                , ResetTimeUtc
                                                    = ipRateLimit.ResetTimeUtc
                                                , RetryAfterSeconds = 0 };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking rate limit for IP {ClientIp}", clientIp);
            // Fail open - allow request if rate limiting fails
            return new() { IsAllowed = true };
        }
    }

    /// <summary>
    /// Takes one token from the key's bucket, creating a full bucket with the given limits if none
    /// exists. The reset time is one minute after the bucket's last refill, because refills only
    /// happen once a full minute has passed. If the last refill was 17.3 seconds ago,
    /// RetryAfterSeconds is 42, after 42.7 is truncated.
    /// </summary>
    private async Task<RateLimitResult> CheckTokenBucketAsync(string key,
                                                              ConcurrentDictionary<string, TokenBucket> storage,
                                                              int requestsPerMinute, int burstCapacity)
    {
        var bucket = storage.GetOrAdd(key, _ => new(requestsPerMinute, burstCapacity));
        var now = DateTime.UtcNow;

        var isAllowed = bucket.TryConsume(now, 1);

        var nextReset = bucket.LastRefillTime.AddMinutes(1);

        return new() { IsAllowed = isAllowed, RemainingRequests = bucket.CurrentTokens, ResetTimeUtc = nextReset
                                              , RetryAfterSeconds = isAllowed
                                                  ? 0
                                                  : (int)(nextReset - now).TotalSeconds };
    }

    /// <summary>
    /// Adds the request to the IP's window, then blocks when the count within WindowSizeSeconds
    /// exceeds DDoSThreshold. Each further request over the threshold sets BlockedUntil again from
    /// the current time, so a client that keeps sending stays blocked.
    /// </summary>
    private async Task<RateLimitResult> CheckDDoSPatternAsync(string clientKey)
    {
        var window = _ddosDetection.GetOrAdd(clientKey, _ => new(_config.WindowSizeSeconds));
        var now = DateTime.UtcNow;

        window.AddRequest(now);
        var requestCount = window.GetRequestCount(now);

        // The comparison is strict: with a threshold of 1000, the 1000th request in a window
        // passes and the 1001st blocks.
        if (requestCount > _config.DDoSThreshold)
        {
            // Emergency mode for extremely high request counts from a single IP
            if (_config.EmergencyMode.Enabled && requestCount > _config.EmergencyMode.TriggerThreshold)
            {
                // The emergency check sits inside the threshold check, so it applies only once
                // DDoSThreshold is also exceeded. With the defaults, more than 10000 requests in
                // the window give a 24-hour block.
                var emergencyBlockUntil = now.AddHours(_config.EmergencyMode.BlockDurationHours);
                window.BlockedUntil = emergencyBlockUntil;

                _logger.LogCritical(
                    "Emergency DDoS mode activated for {ClientKey}. Requests: {RequestCount}, Threshold: {Threshold}",
                    clientKey, requestCount, _config.EmergencyMode.TriggerThreshold);

                return new() { IsAllowed = false
                             , IsBlocked = true
                             , RemainingRequests = 0
                             , ResetTimeUtc
                                 = emergencyBlockUntil
                             , RetryAfterSeconds = (int)(emergencyBlockUntil - now).TotalSeconds
                             , BlockReason
                                 = "Emergency DDoS protection activated" };
            }

            // Progressive blocking duration based on severity
            var baseBlockMinutes = _config.DDoSBlockMinutes;
            int blockMinutes;

            if (_config.ProgressiveBlocking)
            {
                // With a threshold of 1000 and a base of 60 minutes: 1500 requests give 1.5 and a
                // 60-minute block, 2500 give 2.5 and 120 minutes, and 3000 or more give 240
                // minutes. A zero threshold makes this division infinite for any positive count,
                // which falls into the 4x arm.
                var severityMultiplier = (double)requestCount / _config.DDoSThreshold;
                blockMinutes = severityMultiplier switch
                {
                    >= 3.0 => baseBlockMinutes * 4, // 4x for severe attacks
                    >= 2.0 => baseBlockMinutes * 2, // 2x for moderate attacks
                    _ => baseBlockMinutes // Standard block time
                };
            }
            else
            {
                blockMinutes = baseBlockMinutes;
            }

            var blockUntil = now.AddMinutes(blockMinutes);
            window.BlockedUntil = blockUntil;

            _logger.LogWarning(
                "DDoS pattern detected for {ClientKey}. Requests: {RequestCount}, Block duration: {BlockMinutes} minutes",
                clientKey, requestCount, blockMinutes);

            return new() { IsAllowed = false
                         , IsBlocked = true
                         , RemainingRequests = 0
                         , ResetTimeUtc = blockUntil
                         , RetryAfterSeconds
                             = (int)(blockUntil - now).TotalSeconds
                         , BlockReason
                             = _config.ProgressiveBlocking
                                   ? $"DDoS pattern detected (severity: {requestCount}/{_config.DDoSThreshold})"
                                   : "DDoS pattern detected" };
        }

        // A client stays blocked until its block ends, even once its count is back under the threshold.
        if (window.BlockedUntil > now)
        {
            // RetryAfterSeconds is truncated, so less than one second left gives 0.
            return new() { IsAllowed = false
                         , IsBlocked = true
                         , RemainingRequests = 0
                         , ResetTimeUtc = window.BlockedUntil
                         , RetryAfterSeconds = (int)(window.BlockedUntil - now).TotalSeconds
                         , BlockReason = "DDoS pattern detected" };
        }

        // An allowed result leaves the other fields at their defaults, including a ResetTimeUtc of
        // DateTime.MinValue.
        return new() { IsAllowed = true };
    }

    /// <summary>
    /// Only writes a debug log entry and stores nothing; the window already counted this request in
    /// CheckDDoSPatternAsync.
    /// </summary>
    private async Task RecordRequestAsync(string clientKey)
    {
        _logger.LogDebug("Request allowed for client {ClientKey}", clientKey);
    }

    /// <summary>
    /// Async cleanup method for use with the background task service
    /// </summary>
    private Task CleanupExpiredEntriesAsync(System.Threading.CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // The sweep runs every 5 minutes and removes entries idle for more than 10, so an idle
        // entry lasts between 10 and about 15 minutes.
        var expiredThreshold = now.AddMinutes(-10); // Remove entries older than 10 minutes

        // Cleanup token buckets that haven't been used recently
        CleanupTokenBuckets(_ipRateLimits, expiredThreshold);
        CleanupTokenBuckets(_domainRateLimits, expiredThreshold);

        // Cleanup sliding windows
        CleanupSlidingWindows(_ddosDetection, expiredThreshold);

        _logger.LogDebug(
            "Rate limiting cleanup completed. Active IP limits: {IpCount}, Domain limits: {DomainCount}, DDoS windows: {WindowCount}",
            _ipRateLimits.Count, _domainRateLimits.Count, _ddosDetection.Count);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Timer callback
    /// </summary>
    private void CleanupExpiredEntries(object? state)
    {
        _ = CleanupExpiredEntriesAsync(CancellationToken.None);
    }

    private void CleanupTokenBuckets(ConcurrentDictionary<string, TokenBucket> storage, DateTime expiredThreshold)
    {
        // Buckets are aged by LastRefillTime, which only moves when a consume finds that a minute
        // has passed. A removed bucket comes back full on the next request for its key. The keys
        // are collected into a list first, so removals don't run while the query is still walking
        // the dictionary.
        var expiredKeys = storage.Where(kvp => kvp.Value.LastRefillTime < expiredThreshold)
                                 .Select(kvp => kvp.Key)
                                 .ToList();

        foreach (var key in expiredKeys)
        {
            storage.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Removes windows that are idle past the threshold and whose block, if any, has ended. A
    /// window that was never blocked has BlockedUntil at DateTime.MinValue, so only the idle test
    /// applies to it.
    /// </summary>
    private void CleanupSlidingWindows(ConcurrentDictionary<string, SlidingWindow> storage, DateTime expiredThreshold)
    {
        // Windows are aged by the last request, not by refill time, so an active client keeps its
        // window even if the window holds no recent requests; a blocked client keeps it until its block ends.
        var expiredKeys = storage.Where(kvp => kvp.Value.LastRequestTime < expiredThreshold && kvp.Value.BlockedUntil < DateTime.UtcNow)
                                 .Select(kvp => kvp.Key)
                                 .ToList();

        foreach (var key in expiredKeys)
        {
            storage.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Each setting takes the first key it finds, in this order: the DDoS protection section where
    /// one applies, then the rate limit section, then a flat TorroZo:Kortex:RateLimit key, then a
    /// built-in default. BurstCapacity is read from BurstAllowance in the section, and
    /// DomainBurstCapacity has only the flat key.
    /// </summary>
    private RateLimitConfig LoadRateLimitConfiguration()
    {
        var rateLimitSection = _configuration.GetSection("Kortex:Security:RateLimit");
        var ddosSection = _configuration.GetSection("Kortex:Security:DDoSProtection");
            
        return new RateLimitConfig
        {
            RequestsPerMinute = rateLimitSection.GetValue("RequestsPerMinute", 
                _configuration.GetValue("TorroZo:Kortex:RateLimit:RequestsPerMinute", 100)),
            BurstCapacity = rateLimitSection.GetValue("BurstAllowance", 
                _configuration.GetValue("TorroZo:Kortex:RateLimit:BurstCapacity", 200)),
            DomainRequestsPerMinute = rateLimitSection.GetValue("DomainRequestsPerMinute", 
                _configuration.GetValue("TorroZo:Kortex:RateLimit:DomainRequestsPerMinute", 1000)),
            DomainBurstCapacity = _configuration.GetValue("TorroZo:Kortex:RateLimit:DomainBurstCapacity", 2000),
            DDoSThreshold = ddosSection.GetValue("DetectionThreshold", 
                rateLimitSection.GetValue("DDoSThreshold", 
                    _configuration.GetValue("TorroZo:Kortex:RateLimit:DDoSThreshold", 1000))),
            DDoSBlockMinutes = ddosSection.GetValue("BlockDurationMinutes", 
                rateLimitSection.GetValue("DDoSBlockMinutes", 
                    _configuration.GetValue("TorroZo:Kortex:RateLimit:DDoSBlockMinutes", 60))),
            WindowSizeSeconds = ddosSection.GetValue("WindowSizeSeconds", 
                _configuration.GetValue("TorroZo:Kortex:RateLimit:WindowSizeSeconds", 60)),
            ProgressiveBlocking = ddosSection.GetValue("ProgressiveBlocking", true),
            AutoScaleThreshold = ddosSection.GetValue("AutoScaleThreshold", false),
            AdaptiveRateLimiting = rateLimitSection.GetValue("AdaptiveRateLimiting", false),
            EmergencyMode = new()
            {
                Enabled = ddosSection.GetValue("EmergencyMode:Enabled", true),
                TriggerThreshold = ddosSection.GetValue("EmergencyMode:TriggerThreshold", 10000),
                BlockDurationHours = ddosSection.GetValue("EmergencyMode:BlockDurationHours", 24),
                RestrictToEssentialOnly = ddosSection.GetValue("EmergencyMode:RestrictToEssentialOnly", true)
            }
        };
    }

    /// <summary>
    /// Get current server load from the memory load the garbage collector last saw
    /// </summary>
    private double GetServerLoad()
    {
        try
        {
            // The memory in use at the last collection against the level the collector treats as
            // high load; for example 63% of memory in use against a 90% threshold gives 0.7.
            var memoryInfo = GC.GetGCMemoryInfo();
            // A zero threshold, as reported when no collection has yet happened, counts as no
            // load.
            return memoryInfo.HighMemoryLoadThresholdBytes > 0
                ? Math.Min(1.0, (double)memoryInfo.MemoryLoadBytes / memoryInfo.HighMemoryLoadThresholdBytes)
                : 0;
        }
        catch
        {
            return 0.5; // Default moderate load
        }
    }

    /// <summary>
    /// Calculate adaptive rate limits based on server load
    /// </summary>
    private int CalculateAdaptiveLimit(int baseLimit, double serverLoad)
    {
        // The bands are strict: a load of exactly 0.8 falls in the 70% band. For a base of 100,
        // load 0.7 gives 70 and load 0.85 gives 30. Casting to int truncates, so a base of 1 under
        // any reduction becomes 0, and a bucket created with that capacity refuses every request.
        if (!_config.AutoScaleThreshold)
        {
            // Simple load-based threshold reduction
            return serverLoad switch
            {
                > 0.8 => (int)(baseLimit * 0.3), // Heavy load: 30% of normal limits
                > 0.6 => (int)(baseLimit * 0.7), // Moderate load: 70% of normal limits
                > 0.4 => (int)(baseLimit * 0.9), // Light load: 90% of normal limits
                _ => baseLimit // Normal load: 100% of normal limits
            };
        }
        else
        {
            // Auto-scaling based on inverse load relationship
            var scaleFactor = Math.Max(0.1, 1.0 - serverLoad);
            // Load 0.7 gives a factor of 0.3, so 100 becomes 30. The 0.1 floor applies from load
            // 0.9 up, so 100 never drops below 10.
            return (int)(baseLimit * scaleFactor);
        }
    }
    
    public void Dispose()
    {
        _backgroundTaskService.UnregisterTask("cleanup_rate_limiting_cleanup");
    }
}

/// <summary>
/// Token bucket implementation for rate limiting
/// </summary>
public class TokenBucket
{
    private readonly int _capacity;
    private readonly int _refillRate;
    /// <summary>
    /// Starts at capacity, so a new key can spend a full burst at once.
    /// </summary>
    public int CurrentTokens { get; private set; }
    public DateTime LastRefillTime { get; private set; }
    private readonly object _lock = new();

    public TokenBucket(int refillRatePerMinute, int capacity)
    {
        _refillRate = refillRatePerMinute;
        _capacity = capacity;
        CurrentTokens = capacity;
        LastRefillTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Refill and take happen under one lock, so two threads can't both spend the last token. A
    /// request for more tokens than the bucket holds takes none.
    /// </summary>
    public bool TryConsume(DateTime now, int tokens = 1)
    {
        lock (_lock)
        {
            RefillTokens(now);

            if (CurrentTokens >= tokens)
            {
                CurrentTokens -= tokens;
                return true;
            }

            return false;
        }
    }

    private void RefillTokens(DateTime now)
    {
        // Under one minute nothing is added and LastRefillTime stays put, so elapsed time keeps
        // building until a refill counts all of it. At a rate of 100, a consume 1.5 minutes after
        // the last refill adds 150 tokens, capped at capacity.
        var timePassed = now - LastRefillTime;

        if (timePassed.TotalMinutes >= 1)
        {
            var tokensToAdd = (int)(timePassed.TotalMinutes * _refillRate);
            CurrentTokens = Math.Min(_capacity, CurrentTokens + tokensToAdd);
            LastRefillTime = now;
        }
    }
}

/// <summary>
/// Sliding window for DDoS pattern detection
/// </summary>
public class SlidingWindow
{
    private readonly int _windowSizeSeconds;
    /// <summary>
    /// Holds one timestamp per request, in the order they were added, which is why expiry only
    /// looks at the front. Memory grows with the number of requests in the window.
    /// </summary>
    private readonly Queue<DateTime> _requests;
    public DateTime LastRequestTime { get; private set; }
    /// <summary>The end of the client's DDoS block, if any.</summary>
    public DateTime BlockedUntil { get; set; }
    private readonly object _lock = new();

    public SlidingWindow(int windowSizeSeconds)
    {
        _windowSizeSeconds = windowSizeSeconds;
        _requests = new();
        LastRequestTime = DateTime.UtcNow;
    }

    public void AddRequest(DateTime timestamp)
    {
        lock (_lock)
        {
            _requests.Enqueue(timestamp);
            LastRequestTime = timestamp;
            RemoveExpiredRequests(timestamp);
        }
    }

    public int GetRequestCount(DateTime now)
    {
        lock (_lock)
        {
            RemoveExpiredRequests(now);
            return _requests.Count;
        }
    }

    private void RemoveExpiredRequests(DateTime now)
    {
        // A timestamp exactly at the window start is kept. With 60 seconds, a request 60.5 seconds
        // old is dropped and one exactly 60 seconds old still counts.
        var windowStart = now.AddSeconds(-_windowSizeSeconds);

        while (_requests.Count > 0 && _requests.Peek() < windowStart)
        {
            _requests.Dequeue();
        }
    }
}

/// <summary>
/// Rate limit configuration
/// </summary>
public class RateLimitConfig
{
    public int RequestsPerMinute { get; set; }
    public int BurstCapacity { get; set; }
    public int DomainRequestsPerMinute { get; set; }
    public int DomainBurstCapacity { get; set; }
    public int DDoSThreshold { get; set; }
    public int DDoSBlockMinutes { get; set; }
    public int WindowSizeSeconds { get; set; }
    /// <summary>
    /// Chooses between the fixed load bands and inverse scaling in CalculateAdaptiveLimit. It is
    /// only read when AdaptiveRateLimiting is on.
    /// </summary>
    public bool AutoScaleThreshold { get; set; }
    public bool AdaptiveRateLimiting { get; set; }
    public bool ProgressiveBlocking { get; set; } = true;
    public EmergencyModeConfig EmergencyMode { get; set; } = new();
}

public class EmergencyModeConfig
{
    /// <summary>
    /// These defaults match the fallbacks in LoadRateLimitConfiguration, which sets every field.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public int TriggerThreshold { get; set; } = 10000;
    public int BlockDurationHours { get; set; } = 24;
    public bool RestrictToEssentialOnly { get; set; } = true;
}

/// <summary>
/// Rate limit check result
/// </summary>
public class RateLimitResult
{
    /// <summary>
    /// IsBlocked marks a block from the flood window; a token bucket refusal sets IsAllowed to
    /// false but leaves IsBlocked false.
    /// </summary>
    public bool IsAllowed { get; set; }
    public bool IsBlocked { get; set; }
    public int RemainingRequests { get; set; }
    public DateTime ResetTimeUtc { get; set; }
    public int RetryAfterSeconds { get; set; }
    public string BlockReason { get; set; } = string.Empty;
}
