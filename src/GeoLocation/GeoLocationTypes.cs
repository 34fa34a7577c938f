/*
 * Declares severity, anomaly, risk and traffic-handling enums. The severity and risk values rise
 * with seriousness, so numeric comparisons order them.
 */
namespace TorroZo.Services.Kortex.GeoLocation;

public enum AnomalySeverity
{
    Low,
    Medium,
    High,
    Critical
}

public enum AnomalyType
{
    TrafficSpike,
    NewCountry,
    UnusualPattern,
    SuspiciousActivity
}

public enum RiskLevel
{
    None,
    Low,
    Medium,
    High,
    Critical
}

public enum SuspiciousTrafficMode
{
    Allow,
    Challenge,
    Block,
    RateLimit
}
