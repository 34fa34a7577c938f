namespace TorroZo.Services.Kortex.GeoLocation;

/// <summary>
/// Configuration for geographic analytics and traffic monitoring
/// </summary>
public class GeographicAnalyticsConfig
{
    /// <summary>
    /// Enable geographic traffic analytics
    /// </summary>
    public bool EnableAnalytics { get; set; } = true;

    /// <summary>
    /// Enable periodic cleanup of old analytics data
    /// </summary>
    public bool EnablePeriodicCleanup { get; set; } = true;

    /// <summary>
    /// How long to retain geographic analytics data
    /// </summary>
    public TimeSpan DataRetentionPeriod { get; set; } = TimeSpan.FromDays(30);

    /// <summary>
    /// Interval between cleanup operations
    /// </summary>
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>
    /// Threshold for considering a country as "high traffic"
    /// </summary>
    public long HighTrafficThreshold { get; set; } = 1000;

    /// <summary>
    /// Multiplier for detecting traffic anomalies
    /// </summary>
    public double AnomalyThresholdMultiplier { get; set; } = 3.0;
}

/// <summary>
/// Geographic traffic metrics for a country
/// </summary>
public class GeographicMetrics
{
    public string Country { get; set; } = string.Empty;
    /// <summary>
    /// Lifetime total since first sighting; nothing resets it.
    /// </summary>
    public long RequestCount { get; set; }
    /// <summary>
    /// Initialised at construction; the service never sets it explicitly, so the first sighting is
    /// when the metrics object was created.
    /// </summary>
    public DateTime FirstRequestTime { get; set; } = DateTime.UtcNow;
    public DateTime LastRequestTime { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Comprehensive geographic traffic analytics summary
/// </summary>
public class GeographicTrafficSummary
{
    public TimeSpan TimeWindow { get; set; }
    public DateTime GeneratedAt { get; set; }
    public long TotalRequests { get; set; }
    public int UniqueCountries { get; set; }
    public List<CountryTrafficData> TopCountries { get; set; } = new();
}

/// <summary>
/// Traffic data for a specific country
/// </summary>
public class CountryTrafficData
{
    public string Country { get; set; } = string.Empty;
    public long RequestCount { get; set; }
    /// <summary>
    /// Share of the summary's total, 0 to 100; only top ten are listed, so listed values may sum
    /// below 100.
    /// </summary>
    public double Percentage { get; set; }
}

/// <summary>
/// Detailed analytics for a specific country
/// </summary>
public class CountryAnalytics
{
    public string Country { get; set; } = string.Empty;
    public long TotalRequests { get; set; }
    public DateTime FirstRequestTime { get; set; }
    public DateTime LastRequestTime { get; set; }
    /// <summary>
    /// Lifetime count divided by hours since first sighting, with at least one hour assumed.
    /// </summary>
    public double AverageRequestsPerHour { get; set; }
    /// <summary>
    /// True only when the lifetime count strictly exceeds HighTrafficThreshold.
    /// </summary>
    public bool IsHighTrafficCountry { get; set; }
}

/// <summary>
/// Geographic traffic anomaly
/// </summary>
public class GeographicAnomaly
{
    public AnomalyType Type { get; set; }
    public string Country { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public AnomalySeverity Severity { get; set; }
    public DateTime DetectedAt { get; set; }
}

/// <summary>
/// Geographic analytics dashboard data
/// </summary>
public class GeographicDashboard
{
    public DateTime GeneratedAt { get; set; }
    public GeographicTrafficSummary Last24Hours { get; set; } = new();
    public GeographicTrafficSummary LastHour { get; set; } = new();
    /// <summary>
    /// Countries whose last request falls within the hour before GeneratedAt.
    /// </summary>
    public int ActiveCountries { get; set; }
    /// <summary>
    /// Counts every key ever recorded, including "Unknown", since country entries are never
    /// removed.
    /// </summary>
    public int TotalCountriesEverSeen { get; set; }
    public List<GeographicAnomaly> RecentAnomalies { get; set; } = new();
}

/// <summary>
/// Geographic analytics export data
/// </summary>
public class GeographicAnalyticsExport
{
    public DateTime ExportDate { get; set; }
    public DateRange DateRange { get; set; } = new();
    public List<ExportedCountryMetric> CountryMetrics { get; set; } = new();
    public ExportSummary Summary { get; set; } = new();
}

/// <summary>
/// Date range for analytics export
/// </summary>
public class DateRange
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
}

/// <summary>
/// Exported metric for a specific country
/// </summary>
public class ExportedCountryMetric
{
    public string Country { get; set; } = string.Empty;
    public long RequestCount { get; set; }
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
}

/// <summary>
/// Export summary statistics
/// </summary>
public class ExportSummary
{
    public long TotalRequests { get; set; }
    public int UniqueCountries { get; set; }
    /// <summary>
    /// Computed as To minus From; negative if From is later than To.
    /// </summary>
    public TimeSpan TimeSpan { get; set; }
}
