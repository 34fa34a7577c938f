namespace TorroZo.Common.Kortex.Dns;

/// <summary>Health of a load-balancing target or edge server; Unknown until first checked.</summary>
public enum HealthStatus
{
    Unknown,
    Healthy,
    Unhealthy
}
