/*
 * Counts requests per country in memory and turns those counts into traffic summaries, per-country
 * figures, anomaly lists, a dashboard and exports. RecordRequestAsync resolves each IP address to
 * a country through GeoLocationService and updates two shared dictionaries: a running per-country
 * total and a set of per-hour keys for each country and IP address. All reporting methods read
 * those dictionaries live, with no snapshot, so they can be called while requests are still being
 * recorded. InitializeAsync starts a background loop that prunes only the per-hour keys.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Services.Kortex;

namespace TorroZo.Services.Kortex.GeoLocation;

/// <summary>
/// Service for tracking and analyzing geographic traffic patterns, anomalies, and analytics
/// </summary>
public class GeographicAnalyticsService : IOEliteService
{
    private readonly GeoLocationService _geoLocationService;
    private readonly IMemoryCache _cache;
    private readonly ILogger<GeographicAnalyticsService> _logger;
    private readonly GeographicAnalyticsConfig _config;
    
    // In-memory analytics storage
    private readonly ConcurrentDictionary<string, GeographicMetrics> _countryMetrics = new();
    /// <summary>
    /// Maps country_IP_yyyyMMddHH keys to the time of the first request in that hour. TryAdd keeps
    /// only that first entry: five requests from one IP in the 14:00 hour leave one entry. Counts
    /// taken from this map are therefore distinct IP-hours, not requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _recentRequests = new();

    public GeographicAnalyticsService(
        GeoLocationService geoLocationService,
        IMemoryCache cache,
        ILogger<GeographicAnalyticsService> logger,
        IOptions<GeographicAnalyticsConfig> config)
    {
        _geoLocationService = geoLocationService;
        _cache = cache;
        _logger = logger;
        _config = config.Value;
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Geographic Analytics service...");
        
        if (_config.EnablePeriodicCleanup)
        {
            // Fire-and-forget. Each call starts another endless loop, so this method should run
            // once per instance.
            _ = Task.Run(PeriodicCleanupAsync);
        }

        _logger.LogInformation("Geographic Analytics service initialized successfully");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Record a geographic request for analytics
    /// </summary>
    public async Task RecordRequestAsync(System.Net.IPAddress ipAddress, string? userAgent = null, string? endpoint = null)
    {
        if (!_config.EnableAnalytics)
            return;

        try
        {
            // Any exception, including one from the lookup, is logged by the catch below and is
            // not rethrown, so recording never fails the caller.
            var geoData = await _geoLocationService.GetLocationAsync(ipAddress);
            var country = geoData?.Country ?? "Unknown";
            
            // Update country metrics
            _countryMetrics.AddOrUpdate(country, 
                new GeographicMetrics { Country = country, RequestCount = 1, LastRequestTime = DateTime.UtcNow },
                (key, existing) => {
                    // Requests of one country may be recorded on several threads at once.
                    lock (existing)
                    {
                        existing.RequestCount++;
                        existing.LastRequestTime = DateTime.UtcNow;
                    }
                    return existing;
                });

            // Track recent requests for rate analysis
            var requestKey = $"{country}_{ipAddress}_{DateTime.UtcNow:yyyyMMddHH}";
            _recentRequests.TryAdd(requestKey, DateTime.UtcNow);

            _logger.LogDebug("Recorded geographic request from {Country} ({IPAddress})", country, ipAddress);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording geographic analytics for IP {IPAddress}", ipAddress);
        }
    }

    /// <summary>
    /// Get comprehensive geographic traffic summary
    /// </summary>
    public async Task<GeographicTrafficSummary> GetTrafficSummaryAsync(TimeSpan? timeWindow = null)
    {
        var window = timeWindow ?? TimeSpan.FromHours(24);
        var cutoffTime = DateTime.UtcNow - window;
        
        // Filter metrics by time window
        var relevantMetrics = _countryMetrics.Values
            .Where(m => m.LastRequestTime >= cutoffTime)
            .ToList();

        return new GeographicTrafficSummary
        {
            TimeWindow = window,
            GeneratedAt = DateTime.UtcNow,
            TotalRequests = relevantMetrics.Sum(m => m.RequestCount),
            UniqueCountries = relevantMetrics.Count,
            TopCountries = relevantMetrics
                .OrderByDescending(m => m.RequestCount)
                .Take(10)
                .Select(m => new CountryTrafficData
                {
                    Country = m.Country,
                    RequestCount = m.RequestCount,
                    Percentage = relevantMetrics.Sum(x => x.RequestCount) > 0 ? 
                        (double)m.RequestCount / relevantMetrics.Sum(x => x.RequestCount) * 100 : 0
                })
                .ToList()
        };
    }

    /// <summary>
    /// Get analytics for a specific country
    /// </summary>
    public async Task<CountryAnalytics?> GetCountryAnalyticsAsync(string countryCode)
    {
        // The lookup is exact and case-sensitive, and uses the same country string that recording
        // stored.
        if (!_countryMetrics.TryGetValue(countryCode, out var metrics))
        {
            return null;
        }

        return new CountryAnalytics
        {
            Country = countryCode,
            TotalRequests = metrics.RequestCount,
            FirstRequestTime = metrics.FirstRequestTime,
            LastRequestTime = metrics.LastRequestTime,
            AverageRequestsPerHour = CalculateAverageRequestsPerHour(metrics),
            IsHighTrafficCountry = metrics.RequestCount > _config.HighTrafficThreshold
        };
    }

    /// <summary>
    /// Detect unusual geographic patterns or anomalies
    /// </summary>
    public async Task<List<GeographicAnomaly>> DetectAnomaliesAsync()
    {
        var anomalies = new List<GeographicAnomaly>();
        var oneHourAgo = DateTime.UtcNow - TimeSpan.FromHours(1);
        
        // Check for geographic distribution anomalies
        foreach (var (country, metrics) in _countryMetrics)
        {
            // Countries with no request in the last hour are skipped for spike checks.
            if (metrics.LastRequestTime < oneHourAgo)
                continue;
                
            // Detect traffic spikes from specific countries
            var recentCount = CountRecentRequests(country, TimeSpan.FromMinutes(15));
            // Example: 400 requests over 10 hours give 40 per hour, or 10 per 15 minutes. With the
            // default multiplier of 3, a spike needs more than 30 recent IP-hour entries, and more
            // than 50 makes it High.
            var averageRate = CalculateAverageRequestsPerHour(metrics) / 4; // per 15 minutes
            
            if (recentCount > averageRate * _config.AnomalyThresholdMultiplier)
            {
                anomalies.Add(new GeographicAnomaly
                {
                    Type = AnomalyType.TrafficSpike,
                    Country = country,
                    Description = $"Traffic spike detected: {recentCount} requests in 15 minutes (average: {averageRate:F1})",
                    Severity = recentCount > averageRate * 5 ? AnomalySeverity.High : AnomalySeverity.Medium,
                    DetectedAt = DateTime.UtcNow
                });
            }
        }

        // Check for new countries with high traffic
        var newCountries = _countryMetrics.Values
            .Where(m => m.FirstRequestTime > DateTime.UtcNow - TimeSpan.FromHours(1))
            .ToList();
            
        // Independent of the spike loop, so a country first seen within the hour can produce both
        // a TrafficSpike and a NewCountry entry.
        foreach (var newCountry in newCountries)
        {
            anomalies.Add(new GeographicAnomaly
            {
                Type = AnomalyType.NewCountry,
                Country = newCountry.Country,
                Description = $"First request detected from {newCountry.Country}",
                Severity = AnomalySeverity.Low,
                DetectedAt = DateTime.UtcNow
            });
        }

        return anomalies;
    }

    /// <summary>
    /// Get geographic analytics dashboard data
    /// </summary>
    public async Task<GeographicDashboard> GetDashboardDataAsync()
    {
        var now = DateTime.UtcNow;
        var lastHour = now - TimeSpan.FromHours(1);

        // The two summaries and the anomaly list each read the clock and the dictionaries on their
        // own. The parts may therefore differ slightly from each other and from ActiveCountries,
        // which uses the captured now.
        return new GeographicDashboard
        {
            GeneratedAt = now,
            Last24Hours = await GetTrafficSummaryAsync(TimeSpan.FromHours(24)),
            LastHour = await GetTrafficSummaryAsync(TimeSpan.FromHours(1)),
            ActiveCountries = _countryMetrics.Values.Count(m => m.LastRequestTime >= lastHour),
            TotalCountriesEverSeen = _countryMetrics.Count,
            RecentAnomalies = await DetectAnomaliesAsync()
        };
    }

    /// <summary>
    /// Export geographic analytics data
    /// </summary>
    public async Task<GeographicAnalyticsExport> ExportAnalyticsAsync(DateTime from, DateTime to)
    {
        // An overlap test: a country qualifies if its first-to-last span touches the range. Counts
        // are whole totals, not clipped to the range.
        var relevantMetrics = _countryMetrics.Values
            .Where(m => m.LastRequestTime >= from && m.FirstRequestTime <= to)
            .ToList();

        return new GeographicAnalyticsExport
        {
            ExportDate = DateTime.UtcNow,
            DateRange = new DateRange { From = from, To = to },
            CountryMetrics = relevantMetrics.Select(m => new ExportedCountryMetric
            {
                Country = m.Country,
                RequestCount = m.RequestCount,
                FirstSeen = m.FirstRequestTime,
                LastSeen = m.LastRequestTime
            }).ToList(),
            Summary = new ExportSummary
            {
                TotalRequests = relevantMetrics.Sum(m => m.RequestCount),
                UniqueCountries = relevantMetrics.Count,
                TimeSpan = to - from
            }
        };
    }

    #region Private Methods

    private double CalculateAverageRequestsPerHour(GeographicMetrics metrics)
    {
        var timeSpan = DateTime.UtcNow - metrics.FirstRequestTime;
        // Clamped to at least one hour, so young data is not inflated. For example, 30 requests in
        // 20 minutes give 30 per hour, not 90.
        var hours = Math.Max(1, timeSpan.TotalHours);
        return metrics.RequestCount / hours;
    }

    private long CountRecentRequests(string country, TimeSpan window)
    {
        var cutoff = DateTime.UtcNow - window;
        // The trailing underscore keeps a country from matching one whose name merely begins with
        // it. This scans the whole map once per call, and DetectAnomalies calls it once per active
        // country.
        return _recentRequests.Count(kvp => kvp.Value >= cutoff && kvp.Key.StartsWith(country + "_"));
    }

    private async Task PeriodicCleanupAsync()
    {
        // No exit condition. The delay comes first, so the first prune happens one CleanupInterval
        // after start.
        while (true)
        {
            try
            {
                await Task.Delay(_config.CleanupInterval);
                
                // With the default 30-day retention, entries far older than the 15-minute spike
                // window stay in the map until then.
                var cutoff = DateTime.UtcNow - _config.DataRetentionPeriod;
                
                // Clean old request tracking data
                var keysToRemove = _recentRequests
                    .Where(kvp => kvp.Value < cutoff)
                    .Select(kvp => kvp.Key)
                    .ToList();
                    
                foreach (var key in keysToRemove)
                {
                    _recentRequests.TryRemove(key, out _);
                }

                _logger.LogDebug("Cleaned up {Count} old request tracking entries", keysToRemove.Count);
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop continues with the next interval.
                _logger.LogError(ex, "Error during geographic analytics cleanup");
            }
        }
    }

    #endregion
}
