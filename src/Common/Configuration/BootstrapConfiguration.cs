using System.Text.Json.Serialization;

namespace TorroZo.Common.Kortex.Configuration;

/// <summary>Bootstrap access (Kortex:Bootstrap): who may read configuration before the Core API is up.</summary>
public class BootstrapConfiguration
{
    public bool EnableBootstrapMode { get; set; }
    /// <summary>Client addresses allowed, each exact or in CIDR notation.</summary>
    public string[] WhitelistedIPs { get; set; } = [];
    public string SharedSecret { get; set; } = string.Empty;
    public string[] AllowedConfigurationScopes { get; set; } = [];
}

/// <summary>Where configuration comes from: bootstrap credentials before the Core API answers, then the live path.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ConfigurationStage>))]
public enum ConfigurationStage
{
    Bootstrap,
    Live
}

/// <summary>When the stage changes (Kortex:StageTransition).</summary>
public class StageTransitionConfiguration
{
    public string CoreApiHealthEndpoint { get; set; } = string.Empty;
    public int HealthCheckIntervalSeconds { get; set; } = 30;
    public double FallbackToBootstrapAfterMinutes { get; set; } = 5;
}
