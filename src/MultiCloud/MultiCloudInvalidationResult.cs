namespace TorroZo.Services.Kortex.MultiCloud;
using Common.Kortex;

/// <summary>
///     Multi-cloud invalidation result
/// </summary>
public class MultiCloudInvalidationResult
{
    /// <summary>
    ///     Distribution ID
    /// </summary>
    public string DistributionId { get; set; } = string.Empty;

    /// <summary>
    ///     Invalidated paths
    /// </summary>
    public List<string> ContentPaths { get; set; } = new();

    /// <summary>
    ///     Request timestamp
    /// </summary>
    public DateTime RequestedAt { get; set; }

    /// <summary>
    ///     Results per provider
    /// </summary>
    public Dictionary<CloudProvider, CloudInvalidationResult> ProviderResults { get; set; } = new();
}

/// <summary>
///     Cloud provider specific invalidation result
/// </summary>
public class CloudInvalidationResult
{
    /// <summary>
    ///     Whether invalidation was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    ///     Cloud provider
    /// </summary>
    public CloudProvider Provider { get; set; }

    /// <summary>
    ///     Provider's invalidation ID
    /// </summary>
    public string? InvalidationId { get; set; }

    /// <summary>
    ///     Invalidated paths
    /// </summary>
    public List<string> ContentPaths { get; set; } = new();

    /// <summary>
    ///     Error message if failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
