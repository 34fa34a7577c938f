using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.AI;

/// <summary>
/// Decides whether, how long and where to cache content. Its share of the recorded traffic is compared with
/// the average share per cache key learned at retraining: content at twice the average (or at the average,
/// when of one of the most accessed content types) is cached aggressively, at the average as standard,
/// below it conservatively, and not at all when it is also large. The time to live is a tenth of the time
/// since the last change (the heuristic freshness HTTP caches use), scaled by the strategy; the regions
/// are the countries that hold at least a tenth of the content's requests.
/// </summary>
public class CacheOptimizationEngine
{
    private const double DefaultAverageShare = 0.01; // until the first retraining
    private const long LargeContentBytes = 10 * 1024 * 1024;
    private const double RegionShare = 0.1;

    private readonly ILogger _logger;
    private volatile CachePatternAnalysis _pattern = new();

    public CacheOptimizationEngine(ILogger logger, IConfiguration configuration)
    {
        _logger = logger;
    }

    public Task InitializeAsync()
    {
        _logger.LogInformation("Cache optimization engine initialized");
        return Task.CompletedTask;
    }

    public Task<CachingRecommendation> GetCachingRecommendationAsync(CacheOptimizationFeatures features)
    {
        var pattern = _pattern;
        var average = pattern.AverageAccessFrequency > 0 ? pattern.AverageAccessFrequency : DefaultAverageShare;
        var topType = pattern.TopContentTypes.Contains(features.ContentType, StringComparer.OrdinalIgnoreCase);
        var size = ToBytes(features.ContentSize);
        var strategy = features.AccessFrequency >= 2 * average || (topType && features.AccessFrequency >= average) ? CacheStrategy.Aggressive
            : features.AccessFrequency >= average ? CacheStrategy.Standard
            : size > LargeContentBytes ? CacheStrategy.NoCache
            : CacheStrategy.Conservative;

        var age = DateTime.UtcNow - ToUtc(features.LastModified);
        var freshness = Math.Clamp(age.TotalSeconds / 10, 60, TimeSpan.FromDays(1).TotalSeconds);
        var factor = strategy switch { CacheStrategy.Aggressive => 2.0, CacheStrategy.Standard => 1.0, CacheStrategy.Conservative => 0.5, _ => 0 };
        var regions = features.GeographicDistribution.Where(r => r.Value >= RegionShare)
            .OrderByDescending(r => r.Value).Select(r => r.Key).ToList();
        if (regions.Count == 0) regions.Add("global");

        return Task.FromResult(new CachingRecommendation
        {
            ShouldCache = strategy != CacheStrategy.NoCache,
            TimeToLive = TimeSpan.FromSeconds(freshness * factor),
            RecommendedRegions = strategy == CacheStrategy.NoCache ? new() : regions,
            CachePriority = strategy switch
            {
                CacheStrategy.Aggressive => CachePriority.High,
                CacheStrategy.Standard => CachePriority.Normal,
                _ => CachePriority.Low
            },
            Reasoning = $"{strategy}: {features.AccessFrequency:P1} of requests against an average of {average:P1} per key, " +
                        $"{size} bytes, changed {age:d\\.hh\\:mm} ago"
        });
    }

    /// <summary>Learns the average access share per cache key, the busiest hour and the top content types.</summary>
    public Task RetrainAsync(List<CacheAccessData> trainingData)
    {
        var total = trainingData.Sum(d => d.AccessCount);
        if (total <= 0) return Task.CompletedTask;
        var pattern = new CachePatternAnalysis
        {
            AverageAccessFrequency = trainingData.GroupBy(d => d.CacheKey).Average(g => g.Sum(d => d.AccessCount)) / total,
            PeakAccessHour = trainingData.GroupBy(d => d.AccessTime.Hour).MaxBy(g => g.Sum(d => d.AccessCount))!.Key,
            TopContentTypes = trainingData.Where(d => d.ContentType != "")
                .GroupBy(d => d.ContentType, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Sum(d => d.AccessCount)).Take(3).Select(g => g.Key).ToList()
        };
        _pattern = pattern;
        _logger.LogInformation("Cache optimization engine retrained on {Count} accesses: average share {Average:P1} per key, peak hour {Hour}, top content types {Types}",
            total, pattern.AverageAccessFrequency, pattern.PeakAccessHour, string.Join(",", pattern.TopContentTypes));
        return Task.CompletedTask;
    }

    private static long ToBytes(object? value) =>
        double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var bytes) ? (long)bytes : 0;

    private static DateTime ToUtc(object? value) => value switch
    {
        DateTime time => time.ToUniversalTime(),
        DateTimeOffset time => time.UtcDateTime,
        _ => DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) ? time : DateTime.UtcNow
    };

    public void Dispose()
    {
        _pattern = new();
    }
}
