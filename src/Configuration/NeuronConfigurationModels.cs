/*
 * Plain settings holders for DNS, CDN and load-balancing entries; strings default to empty and
 * collections to empty instances, so a freshly constructed object has no null members.
 */
namespace TorroZo.Services.Kortex.Configuration;

/// <summary>
/// DNS configuration settings
/// </summary>
public class DnsConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string Zone { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Open-ended values go in this string-keyed dictionary; since its values are typed object,
    /// readers must check each value's runtime type.
    /// </summary>
    public Dictionary<string, object> Properties { get; set; } = new();
}

/// <summary>
/// CDN configuration settings
/// </summary>
public class CdnConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public Dictionary<string, object> Settings { get; set; } = new();
}

/// <summary>
/// Load balancing configuration settings
/// </summary>
public class LoadBalancingConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public List<string> Targets { get; set; } = new();
    public Dictionary<string, object> Parameters { get; set; } = new();
}
