using TorroZo.Common.Kortex.Dns;
using System;
using System.Net;
using MaxMind.GeoIP2;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TorroZo.Services.Kortex.GeoLocation;

/// <summary>
/// Looks addresses up in the MaxMind GeoLite2 City database. An address the database does not hold
/// (private ranges included) has no location. Without the database, lookups find nothing when
/// fallback is enabled, and the service fails to start when it is not.
/// </summary>
public class GeoLocationService
{
    private readonly GeoLocationConfig _config;
    private readonly IMemoryCache _cache;
    private readonly ILogger<GeoLocationService> _logger;
    private readonly DatabaseReader? _reader;

    public GeoLocationService(IOptions<GeoLocationConfig> config, IMemoryCache cache, ILogger<GeoLocationService> logger)
    {
        _config = config.Value;
        _cache = cache;
        _logger = logger;
        try
        {
            _reader = new DatabaseReader(_config.DatabasePath);
            _logger.LogInformation("GeoLocation database loaded from {Path}", _config.DatabasePath);
        }
        catch (Exception ex) when (_config.EnableFallback)
        {
            _logger.LogWarning(ex, "GeoLocation database {Path} unavailable; lookups fall back to no location", _config.DatabasePath);
        }
    }

    public Task<GeographicLocation?> GetLocationAsync(IPAddress ipAddress)
    {
        if (!_config.EnableCaching) return Task.FromResult(Lookup(ipAddress));
        return Task.FromResult(_cache.GetOrCreate($"geo_location_{ipAddress}", entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = _config.CacheDuration;
            return Lookup(ipAddress);
        }));
    }

    private GeographicLocation? Lookup(IPAddress ipAddress)
    {
        if (_reader is null || !_reader.TryCity(ipAddress, out var city)) return null;
        return new GeographicLocation
        {
            Country = city.Country.IsoCode,
            Region = city.MostSpecificSubdivision.Name,
            City = city.City.Name,
            Continent = city.Continent.Code
        };
    }
}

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
