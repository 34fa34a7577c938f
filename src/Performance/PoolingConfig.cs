/*
 * Settings and reporting types for the pooling service: PoolingConfig is filled once from
 * configuration and shared by every pool and HTTP client, and the other classes carry counters and
 * snapshots out to callers.
 */
namespace TorroZo.Services.Kortex.Performance;

public class PoolingConfig
{
    // Connection Pool Settings
    public int MaxPoolSize { get; set; }
    /// <summary>
    /// Pool maintenance tops the total of active plus idle connections up to this value.
    /// </summary>
    public int MinPoolSize { get; set; }
    public int ConnectionTimeoutSeconds { get; set; }
    public int IdleTimeoutMinutes { get; set; }
    public int PoolCleanupIntervalSeconds { get; set; }
    
    // HTTP Client Settings
    public int MaxHttpConnectionsPerServer { get; set; }
    /// <summary>
    /// Also serves as the maximum age of pooled TCP connections, measured from when they were
    /// opened.
    /// </summary>
    public int HttpConnectionLifetimeMinutes { get; set; }
    public int HttpConnectionIdleTimeoutMinutes { get; set; }
    public int HttpRequestTimeoutSeconds { get; set; }
    
    // Pre-warming
    public bool PreWarmConnections { get; set; }
    public List<PreWarmTarget> PreWarmTargets { get; set; } = new();
}

public class PreWarmTarget
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// Applies when a configured target omits its count.
    /// </summary>
    public int PreWarmCount { get; set; } = 5;
}

/// <summary>
/// The counter fields are raised under a lock on the instance; the four totals and
/// LastMetricsCollection are overwritten by the metrics tick each minute.
/// </summary>
public class ConnectionPoolStatistics
{
    public int TotalPools { get; set; }
    public int TotalActiveConnections { get; set; }
    public int TotalIdleConnections { get; set; }
    public int TotalHttpClients { get; set; }
    
    public long ConnectionsAcquired { get; set; }
    public long ConnectionsReturned { get; set; }
    public long ConnectionsRejected { get; set; }
    public long ConnectionErrors { get; set; }
    
    public long TcpConnectionsCreated { get; set; }
    public long HttpClientsCreated { get; set; }
    public long HttpClientsDisposed { get; set; }
    
    public DateTime LastMetricsCollection { get; set; }
}

public class ConnectionPoolInfo
{
    public string PoolKey { get; set; } = string.Empty;
    public int ActiveConnections { get; set; }
    public int IdleConnections { get; set; }
    public int TotalConnections { get; set; }
    public int MaxPoolSize { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivity { get; set; }
}
