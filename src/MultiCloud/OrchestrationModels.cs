/*
 * Plain data carriers for multi-cloud traffic orchestration: distribution weights, failover
 * settings, routing and failover outcomes, orchestrator status, request context and per-provider
 * metrics. They hold no logic; their only behaviour is property defaults, such as PrimaryWeight
 * starting at 100 and CreatedAt stamped in UTC at construction.
 */
namespace TorroZo.Services.Kortex.MultiCloud;

public class TrafficDistributionStrategy
{
    public DistributionType Type { get; set; }
    /// <summary>
    /// Starts at 100 while ProviderWeights starts empty.
    /// </summary>
    public int PrimaryWeight { get; set; } = 100;
    public Dictionary<CloudProvider, int> ProviderWeights { get; set; } = new();
    public CloudProvider PrimaryProvider { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime? LastModified { get; set; }
    /// <summary>
    /// Set to the UTC time when the object is constructed, not when it is stored.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class FailoverConfiguration
{
    public CloudProvider PrimaryProvider { get; set; }
    public CloudProvider FallbackProvider { get; set; }
    public double FailoverThreshold { get; set; } = 0.1; // 10% error rate
    /// <summary>
    /// Defaults to 30 minutes.
    /// </summary>
    public TimeSpan CooldownPeriod { get; set; } = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Non-nullable, so a configuration that has never failed over holds DateTime.MinValue.
    /// </summary>
    public DateTime LastFailover { get; set; }
    public bool AutoRecovery { get; set; } = true;
}

public class IntelligentRoutingResult
{
    public bool Success { get; set; }
    public CloudProvider RecommendedProvider { get; set; }
    public double Confidence { get; set; } // 0.0 to 1.0
    public string Reasoning { get; set; } = string.Empty;
    public string? CdnUrl { get; set; }
    public double EstimatedResponseTime { get; set; }
    public RequestContext? RequestContext { get; set; }
    public string? Message { get; set; }
}

public class FailoverResult
{
    public bool Success { get; set; }
    public string DistributionId { get; set; } = string.Empty;
    public CloudProvider FromProvider { get; set; }
    public CloudProvider ToProvider { get; set; }
    public bool IsManual { get; set; }
    public string Reason { get; set; } = string.Empty;
    public DateTime TriggeredAt { get; set; }
    /// <summary>
    /// Nullable, unlike TriggeredAt, so both this and Duration can stay unset.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public TimeSpan? Duration { get; set; }
    public string? ErrorMessage { get; set; }
}

public class OrchestrationStatus
{
    public bool IsActive { get; set; }
    public bool AutomaticFailoverEnabled { get; set; }
    public bool IntelligentRoutingEnabled { get; set; }
    public int ManagedDistributions { get; set; }
    public int ActiveFailoverConfigurations { get; set; }
    public double OverallHealthScore { get; set; } // 0.0 to 1.0
    public DateTime LastOrchestrationRun { get; set; }
    public DateTime LastPerformanceCheck { get; set; }
}

public class RequestContext
{
    /// <summary>
    /// Every context field is nullable, so any of them may be absent.
    /// </summary>
    public System.Net.IPAddress? ClientIp { get; set; }
    public string? Region { get; set; }
    public string? Country { get; set; }
    public string? DeviceType { get; set; }
    public string? Language { get; set; }
}

public class ProviderPerformanceMetrics
{
    public CloudProvider Provider { get; set; }
    public double AverageResponseTime { get; set; }
    public double ErrorRate { get; set; }
    public double Availability { get; set; }
    public double ThroughputMbps { get; set; }
}

public class ProviderOptimizationResult
{
    public CloudProvider Provider { get; set; }
    public double Confidence { get; set; }
    public string Reasoning { get; set; } = string.Empty;
    public double EstimatedResponseTime { get; set; }
}

public class ProviderHealthMetrics
{
    public bool IsHealthy { get; set; }
    public double ErrorRate { get; set; }
    public double ResponseTime { get; set; }
}

public class PerformanceMetrics
{
    public string DistributionId { get; set; } = string.Empty;
    /// <summary>
    /// Keyed by provider, so a snapshot holds at most one entry per provider.
    /// </summary>
    public Dictionary<CloudProvider, ProviderPerformanceMetrics> Metrics { get; set; } = new();
    public DateTime Timestamp { get; set; }
}
