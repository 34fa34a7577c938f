namespace TorroZo.Common.Kortex.Cdn;

/// <summary>An S3-compatible storage endpoint (base URL and bucket) of a region, read from settings.</summary>
public class S3Endpoint
{
    public string Name { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string Bucket { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    /// <summary>Lower comes first among endpoints of equal health.</summary>
    public int Priority { get; set; }
    public long ConnectionSpeedMs { get; set; }
    public S3EndpointHealth HealthStatus { get; set; }
    public DateTime LastHealthCheck { get; set; }
}

/// <summary>Endpoints are ordered by this value, so Healthy is the lowest.</summary>
public enum S3EndpointHealth
{
    Healthy,
    Unhealthy,
    Dead
}
