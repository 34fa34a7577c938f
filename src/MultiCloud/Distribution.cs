namespace TorroZo.Services.Kortex.MultiCloud;
using Common.Kortex;

/// <summary>
///     Multi-cloud distribution configuration
/// </summary>
public class MultiCloudDistribution
{
    /// <summary>
    ///     Unique distribution ID
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    ///     Distribution name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    ///     Distribution status
    /// </summary>
    public DistributionStatus Status { get; set; }

    /// <summary>
    ///     Creation timestamp
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    ///     Last modification timestamp
    /// </summary>
    public DateTime? LastModified { get; set; }

    /// <summary>
    ///     Distribution configuration
    /// </summary>
    public MultiCloudDistributionConfig Config { get; set; } = new();

    /// <summary>
    ///     Distributions per provider
    /// </summary>
    public Dictionary<CloudProvider, CloudDistribution> ProviderDistributions { get; set; } = new();
}

/// <summary>
///     Multi-cloud distribution configuration
/// </summary>
public class MultiCloudDistributionConfig
{
    /// <summary>
    ///     Origin domain for content
    /// </summary>
    public string OriginDomain { get; set; } = string.Empty;

    /// <summary>
    ///     Origin port
    /// </summary>
    public int? OriginPort { get; set; }

    /// <summary>
    ///     Providers to distribute to
    /// </summary>
    public List<CloudProvider> EnabledProviders { get; set; } = new();

    /// <summary>
    ///     Whether to enable compression
    /// </summary>
    public bool EnableCompression { get; set; } = true;

    /// <summary>
    ///     Whether to enable HTTPS only
    /// </summary>
    public bool EnableHttps { get; set; } = true;

    /// <summary>
    ///     Caching policy
    /// </summary>
    public CachingPolicy CachingPolicy { get; set; } = new();

    /// <summary>
    ///     Custom headers to add
    /// </summary>
    public Dictionary<string, string> CustomHeaders { get; set; } = new();

    /// <summary>
    ///     Allowed HTTP methods
    /// </summary>
    public List<string> AllowedMethods { get; set; } = new() { "GET", "HEAD", "OPTIONS" };
}

/// <summary>
///     Cloud provider specific distribution
/// </summary>
public class CloudDistribution
{
    /// <summary>
    ///     Provider's distribution ID
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    ///     Distribution domain name
    /// </summary>
    public string DomainName { get; set; } = string.Empty;

    /// <summary>
    ///     Distribution status
    /// </summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>
    ///     Provider-specific configuration
    /// </summary>
    public Dictionary<string, object> ProviderSpecificData { get; set; } = new();
}

/// <summary>
///     Result of creating a cloud distribution
/// </summary>
public class CloudDistributionResult
{
    /// <summary>
    ///     Whether creation was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    ///     Cloud provider
    /// </summary>
    public CloudProvider Provider { get; set; }

    /// <summary>
    ///     Created distribution (if successful)
    /// </summary>
    public CloudDistribution? Distribution { get; set; }

    /// <summary>
    ///     Error message if creation failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
