// TrafficOptimizationService builds and returns GeographicLocation, the program's one location model
// (TorroZo.Common.Kortex.Dns), while importing only TorroZo.Common.Kortex.Cdn: this alias supplies the name.
global using GeographicLocation = TorroZo.Common.Kortex.Dns.GeographicLocation;

using System.Net;
using TorroZo.Common.Kortex.Cdn;

namespace TorroZo.Services.Kortex.AI;

/// <summary>A request to route: who asks for what.</summary>
public class TrafficRequest
{
    public IPAddress ClientIp { get; set; } = IPAddress.None;
    public string? UserAgent { get; set; }
    public string Path { get; set; } = string.Empty;
    public string Method { get; set; } = "GET";
    public string ContentType { get; set; } = string.Empty;
    public long? ContentLength { get; set; }
}

/// <summary>What the models learn from and predict on: one request's features.</summary>
public class RequestFeatures
{
    public string ClientIp { get; set; } = string.Empty;
    public string? UserAgent { get; set; }
    public string RequestPath { get; set; } = string.Empty;
    public string RequestMethod { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long? RequestSize { get; set; }
    public DateTime Timestamp { get; set; }
    public GeographicLocation? GeographicLocation { get; set; }
    public string DeviceType { get; set; } = string.Empty;
    public string NetworkType { get; set; } = string.Empty;
    public int TimeOfDay { get; set; }
    public int DayOfWeek { get; set; }
    public bool IsWeekend { get; set; }
    public List<string> PreviousRequests { get; set; } = new();
    public double CurrentLoad { get; set; }
    public double CacheHitRate { get; set; }
    public double RecentErrorRate { get; set; }
    public long ContentSize { get; set; }

    /// <summary>The client's region, as the feature extraction sets it: in its geographic location.</summary>
    public string GeographicRegion => GeographicLocation?.Region ?? string.Empty;
}

/// <summary>One observed request or one collected sample of the node's traffic.</summary>
public class TrafficDataPoint
{
    public DateTime Timestamp { get; set; }
    public string ServerHost { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public double ResponseTime { get; set; }
    public bool Success { get; set; }
    public long BytesTransferred { get; set; }
    public double ActualLoad { get; set; }
    public double RequestsPerSecond { get; set; }
    public double AverageResponseTime { get; set; }
    public double ErrorRate { get; set; }
    public double ThroughputMbps { get; set; }
    public int ConcurrentConnections { get; set; }
    public RequestFeatures Features { get; set; } = new();
}

public class RoutingRecommendation
{
    public CdnEdgeServer? RecommendedServer { get; set; }
    public double Confidence { get; set; }
    public string Reasoning { get; set; } = string.Empty;
    public OptimizationType OptimizationType { get; set; }
}

public class CachingRecommendation
{
    public bool ShouldCache { get; set; }
    public TimeSpan TimeToLive { get; set; }
    public List<string> RecommendedRegions { get; set; } = new();
    public CachePriority CachePriority { get; set; }
    public string Reasoning { get; set; } = string.Empty;
}

/// <summary>What the cache engine decides on. Size and last modification come from caller metadata as given.</summary>
public class CacheOptimizationFeatures
{
    public string ContentPath { get; set; } = string.Empty;
    public object? ContentSize { get; set; }
    public string ContentType { get; set; } = string.Empty;
    public double AccessFrequency { get; set; }
    public Dictionary<string, double> GeographicDistribution { get; set; } = new();
    public object? LastModified { get; set; }
}

public class PerformanceMetrics
{
    public int TotalRequests { get; set; }
    public double AverageResponseTime { get; set; }
    public double ThroughputMbps { get; set; }
    public double ErrorRate { get; set; }
    public DateTime LastUpdated { get; set; }
}

public class OptimizationStatistics
{
    public int TotalDataPoints { get; set; }
    public int LearnedRules { get; set; }
    public int PerformanceMetrics { get; set; }
    public DateTime LastOptimization { get; set; }
    public Dictionary<string, double> ModelAccuracy { get; set; } = new();
}

/// <summary>A pattern found in the recorded traffic.</summary>
public class TrafficPattern
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public double ImpactScore { get; set; }
    public double Confidence { get; set; }
    public Dictionary<string, object> Parameters { get; set; } = new();
}

public class OptimizationRecommendation
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public double ImpactScore { get; set; }
    public double Confidence { get; set; }
    public Dictionary<string, object> Parameters { get; set; } = new();
}

/// <summary>
/// A rule learned from a traffic pattern: it applies to requests that meet its conditions (the hour of a
/// high-traffic period, the country of a geographic concentration) and adjusts a routing recommendation.
/// </summary>
public class OptimizationRule
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public Dictionary<string, object> Conditions { get; set; } = new();
    public Dictionary<string, object> Actions { get; set; } = new();
    public double Confidence { get; set; }
    public DateTime CreatedAt { get; set; }

    public bool IsApplicable(RequestFeatures features)
    {
        if (Conditions.TryGetValue("timeOfDay", out var hour) && Convert.ToInt32(hour) != features.TimeOfDay)
            return false;
        if (Conditions.TryGetValue("primaryRegion", out var region) &&
            !string.Equals(region.ToString(), features.GeographicLocation?.Country ?? "Unknown", StringComparison.OrdinalIgnoreCase))
            return false;
        return Conditions.Count > 0;
    }

    /// <summary>A new recommendation for the same server: the rule's kind, its actions in the reasoning,
    /// and the mean of both confidences.</summary>
    public Task<RoutingRecommendation> ApplyAsync(RoutingRecommendation recommendation, RequestFeatures features)
    {
        var actions = string.Join(", ", Actions.Select(a => $"{a.Key}={a.Value}"));
        return Task.FromResult(new RoutingRecommendation
        {
            RecommendedServer = recommendation.RecommendedServer,
            Confidence = (recommendation.Confidence + Confidence) / 2,
            Reasoning = $"{recommendation.Reasoning}; rule {Id}: {actions}",
            OptimizationType = Type switch
            {
                "HighTrafficHour" => OptimizationType.Predictive,
                "GeographicConcentration" => OptimizationType.Geographic,
                _ => OptimizationType.Adaptive
            }
        });
    }
}
