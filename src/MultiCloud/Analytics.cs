namespace TorroZo.Services.Kortex.MultiCloud;
using Common.Kortex;

/// <summary>
///     Multi-cloud analytics data
/// </summary>
public class MultiCloudAnalytics
{
    /// <summary>
    ///     Distribution ID
    /// </summary>
    public string DistributionId { get; set; } = string.Empty;

    /// <summary>
    ///     Start date of analytics period
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    ///     End date of analytics period
    /// </summary>
    public DateTime EndDate { get; set; }

    /// <summary>
    ///     Total requests across all providers
    /// </summary>
    public long TotalRequests { get; set; }

    /// <summary>
    ///     Total bandwidth in bytes
    /// </summary>
    public long TotalBandwidth { get; set; }

    /// <summary>
    ///     Average response time
    /// </summary>
    public double AverageResponseTime { get; set; }

    /// <summary>
    ///     Error rate percentage
    /// </summary>
    public double ErrorRate { get; set; }

    /// <summary>
    ///     Analytics data per provider
    /// </summary>
    public Dictionary<CloudProvider, CloudAnalytics> ProviderAnalytics { get; set; } = new();
}

/// <summary>
///     Cloud provider specific analytics result
/// </summary>
public class CloudAnalyticsResult
{
    /// <summary>
    ///     Whether analytics retrieval was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    ///     Cloud provider
    /// </summary>
    public CloudProvider Provider { get; set; }

    /// <summary>
    ///     Analytics data
    /// </summary>
    public CloudAnalytics Analytics { get; set; } = new();

    /// <summary>
    ///     Error message if failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
///     Cloud provider analytics data
/// </summary>
public class CloudAnalytics
{
    /// <summary>
    ///     Total requests
    /// </summary>
    public long Requests { get; set; }

    /// <summary>
    ///     Bandwidth used in bytes
    /// </summary>
    public long BandwidthBytes { get; set; }

    /// <summary>
    ///     Average response time in ms
    /// </summary>
    public double AverageResponseTimeMs { get; set; }

    /// <summary>
    ///     Error rate percentage
    /// </summary>
    public double ErrorRate { get; set; }

    /// <summary>
    ///     Cache hit rate percentage
    /// </summary>
    public double CacheHitRate { get; set; }

    /// <summary>
    ///     Whether metrics were estimated (vs actual)
    /// </summary>
    public bool IsEstimated { get; set; }
}

/// <summary>
///     Provider health status
/// </summary>
public class CloudProviderHealth
{
    /// <summary>
    ///     Cloud provider
    /// </summary>
    public CloudProvider Provider { get; set; }

    /// <summary>
    ///     Whether provider is healthy
    /// </summary>
    public bool IsHealthy { get; set; }

    /// <summary>
    ///     Response time from health check
    /// </summary>
    public TimeSpan ResponseTime { get; set; }

    /// <summary>
    ///     Last health check time
    /// </summary>
    public DateTime LastChecked { get; set; }

    /// <summary>
    ///     Error message if unhealthy
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
///     Provider performance metrics
/// </summary>
public class CloudProviderMetrics
{
    /// <summary>
    ///     Average response time
    /// </summary>
    public double AverageResponseTimeMs { get; set; }

    /// <summary>
    ///     Error rate percentage
    /// </summary>
    public double ErrorRate { get; set; }

    /// <summary>
    ///     Cache hit rate percentage
    /// </summary>
    public double CacheHitRate { get; set; }

    /// <summary>
    ///     Requests per second
    /// </summary>
    public long RequestsPerSecond { get; set; }
}
