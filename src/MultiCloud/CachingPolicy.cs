namespace TorroZo.Services.Kortex.MultiCloud;

/// <summary>
/// Caching policy configuration for CDN distributions
/// </summary>
public class CachingPolicy
{
    /// <summary>
    /// Default TTL for cached content
    /// </summary>
    public TimeSpan DefaultTtl { get; set; } = TimeSpan.FromHours(24);
    
    /// <summary>
    /// Maximum TTL for cached content
    /// </summary>
    public TimeSpan MaxTtl { get; set; } = TimeSpan.FromDays(365);
    
    /// <summary>
    /// Path-specific caching rules
    /// </summary>
    public Dictionary<string, TimeSpan> PathTtls { get; set; } = new();
}
