using TorroZo.Common.Kortex.Dns;
using System;

namespace TorroZo.Services.Kortex.GeoLocation;

/// <summary>
/// Configuration for geographic location service
/// </summary>
public class GeoLocationConfig
{
    /// <summary>
    /// Path to MaxMind GeoLite2 city database file
    /// </summary>
    public string DatabasePath { get; set; } = "/data/GeoLite2-City.mmdb";

    /// <summary>
    /// Enable geographic caching for performance
    /// </summary>
    public bool EnableCaching { get; set; } = true;

    /// <summary>
    /// Geographic data cache duration
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Enable fallback lookups when the MaxMind database is unavailable
    /// </summary>
    public bool EnableFallback { get; set; } = true;
}

/// <summary>
/// Geographic location lookup result with metadata
/// </summary>
public class GeoLocationResult
{
    /// <summary>
    /// IP address that was looked up
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// Geographic location information
    /// </summary>
    public GeographicLocation Location { get; set; }

    /// <summary>
    /// Whether this is a private network address
    /// </summary>
    public bool IsPrivateAddress { get; set; }

    /// <summary>
    /// Whether this is a loopback address
    /// </summary>
    public bool IsLoopbackAddress { get; set; }

    /// <summary>
    /// When this lookup was performed
    /// </summary>
    public DateTime LookupTimestamp { get; set; }

    /// <summary>
    /// Source of the geographic data
    /// </summary>
    public string DataSource { get; set; } = string.Empty;
}

/// <summary>
/// Geographic location service statistics
/// </summary>
public class GeoLocationStats
{
    /// <summary>
    /// Whether MaxMind database is enabled and loaded
    /// </summary>
    public bool IsMaxMindEnabled { get; set; }

    /// <summary>
    /// Path to the MaxMind database file being used
    /// </summary>
    public string DatabasePath { get; set; }

    /// <summary>
    /// Whether geographic caching is enabled
    /// </summary>
    public bool CacheEnabled { get; set; }

    /// <summary>
    /// Current status of the geographic service
    /// </summary>
    public string ServiceStatus { get; set; } = string.Empty;
}
