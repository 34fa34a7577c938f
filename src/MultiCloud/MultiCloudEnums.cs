/*
 * Enums for cloud providers and for distribution state, type and optimization goal. This
 * OptimizationType has different members from the AI namespace's enum of the same name, so code
 * that imports both must qualify it.
 */
namespace TorroZo.Services.Kortex.MultiCloud;

/// <summary>
/// Supported cloud providers
/// </summary>
public enum CloudProvider
{
    AWS,
    Azure,
    GoogleCloud,
    Cloudflare
}

public enum DistributionStatus
{
    Creating,
    Active,
    Updating,
    Failed,
    Disabled
}

public enum DistributionType
{
    RoundRobin,
    Weighted,
    PrimaryFallback,
    Geographic,
    Intelligent,
    Custom
}

public enum OptimizationType
{
    Performance,
    Cost,
    Reliability,
    Geographic,
    Hybrid,
    Fallback
}
