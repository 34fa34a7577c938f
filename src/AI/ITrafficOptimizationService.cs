/*
 * Declares the contract for routing and caching advice. A caller initializes the service, asks for
 * a routing pick among given edge servers or a cache plan for a content path, feeds back observed
 * traffic points and reads aggregate statistics. The three enums label the kind of optimization,
 * the cache priority and the cache strategy.
 */
using TorroZo.Common.Kortex.Cdn;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorroZo.Services.Kortex.AI;

/// <summary>
/// Service providing optimized routing and caching recommendations
/// </summary>
public interface ITrafficOptimizationService : IOEliteService
{
    Task InitializeAsync();
    Task<RoutingRecommendation> GetOptimizedRoutingAsync(TrafficRequest request, List<CdnEdgeServer> availableServers);
    Task<CachingRecommendation> GetOptimizedCachingAsync(string contentPath, Dictionary<string, object> contentMetadata);
    Task RecordTrafficDataAsync(TrafficDataPoint dataPoint);
    OptimizationStatistics GetStatistics();
}

public enum OptimizationType
{
    Standard,
    Geographic,
    Performance,
    Predictive,
    Adaptive,
    Fallback
}

public enum CachePriority
{
    Low,
    Normal,
    High,
    Critical
}

public enum CacheStrategy
{
    Aggressive,
    Standard,
    Conservative,
    NoCache
}
