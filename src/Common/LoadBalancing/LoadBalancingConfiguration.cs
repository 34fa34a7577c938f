/*
 * Holds the data of a load balancer. A configuration owns its targets and a default health check.
 * Each target may carry its own check, a location, metadata, and its last measured health and
 * response time. Only defaults are set here.
 */
using TorroZo.Common.Kortex.Dns;

namespace TorroZo.Common.Kortex.LoadBalancing;

/// <summary>A load balancer of one domain: its targets and how they are health-checked.</summary>
public class LoadBalancingConfiguration
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
    public DbObjectId ZoneId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public EntityStatus Status { get; set; } = EntityStatus.Active;
    public List<LoadBalancingTarget> Targets { get; set; } = new();
    public HealthCheckConfiguration HealthCheck { get; set; } = new();
}

/// <summary>A backend of a load balancer, with its last health check result.</summary>
public class LoadBalancingTarget
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0, the same default that ProxyBackend.Weight has.
    /// </summary>
    public int Weight { get; set; } = 1;
    public GeographicLocation? Location { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    /// <summary>
    /// Null unless the target has its own check, whereas the configuration's HealthCheck is
    /// non-null from construction.
    /// </summary>
    public HealthCheckConfiguration? HealthCheck { get; set; }
    /// <summary>
    /// Defaults to Unknown, the enum's zero value, until a check result is stored.
    /// </summary>
    public HealthStatus HealthStatus { get; set; }
    /// <summary>
    /// Created up front, so AverageMs reads 0 before any measurement instead of failing on a null.
    /// </summary>
    public TargetResponseTime ResponseTime { get; set; } = new();
}

/// <summary>Measured health-check response times of a target.</summary>
public class TargetResponseTime
{
    public double AverageMs { get; set; }
}

public class HealthCheckConfiguration
{
    /// <summary>
    /// A new configuration is an enabled HTTP check every 30 seconds with a 5-second timeout. Both
    /// the HTTP and the TCP settings objects exist whatever Type is.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public HealthCheckType Type { get; set; } = HealthCheckType.Http;
    public int IntervalSeconds { get; set; } = 30;
    public int TimeoutSeconds { get; set; } = 5;
    public HttpHealthCheckConfig HttpConfig { get; set; } = new();
    public TcpHealthCheckConfig TcpConfig { get; set; } = new();
}

public class HttpHealthCheckConfig
{
    public string Path { get; set; } = "/";
    /// <summary>
    /// By default only status 200 is listed.
    /// </summary>
    public List<int> ExpectedStatusCodes { get; set; } = new() { 200 };
    /// <summary>
    /// Null means no body pattern is set.
    /// </summary>
    public string? ExpectedBodyPattern { get; set; }
}

public class TcpHealthCheckConfig
{
    /// <summary>
    /// Null means no data is set to send.
    /// </summary>
    public string? SendData { get; set; }
    public string? ExpectedResponse { get; set; }
}

public enum HealthCheckType
{
    Http,
    Https,
    Tcp
}
