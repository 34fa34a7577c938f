using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Bootstrap;

/// <summary>
/// Configuration set used for bootstrap phase before external configuration is available
/// </summary>
public class BootstrapConfigurationSet
{
    /// <summary>
    /// Configuration scope identifier
    /// </summary>
    public string Scope { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable description
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Key-value pairs of configuration settings
    /// </summary>
    public Dictionary<string, object> ConfigurationEntries { get; set; } = new();

    /// <summary>
    /// Timestamp when this bootstrap config was last updated
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Whether this configuration is currently active
    /// </summary>
    public bool IsActive { get; set; } = true;
}
