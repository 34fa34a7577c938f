using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Services;
using TorroZo.Services.Kortex;
using TorroZo.Services.Kortex.GeoLocation;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Dns;
using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;

namespace TorroZo.Services.Kortex.Cdn;



/// <summary>
/// Geographic failover service for CDN high availability
/// Handles automatic failover to healthy servers in nearby regions with SLA < 5 seconds
/// </summary>
public class CdnGeographicFailoverService: IOEliteService
{
    private readonly CdnRepository _cdnRepository;
    private readonly DnsRepository _dnsRepository;
    private readonly GeoLocationService _geoLocationService;
    private readonly ILogger<CdnGeographicFailoverService> _logger;
    
    // Failover decision cache for high-performance routing
    private readonly ConcurrentDictionary<string, GeographicFailoverDecision> _failoverDecisions = new();
    
    // Regional distance/preference matrix
    private readonly Dictionary<string, Dictionary<string, int>> _regionalDistanceMatrix;
    
    // Configuration constants
    private readonly TimeSpan _failoverSla = TimeSpan.FromSeconds(5); // < 5 second SLA
    private readonly int _minHealthyServersPerRegion = 1; // Minimum for failover consideration
    private readonly double _healthThresholdPercentage = 0.7; // 70% healthy minimum

    public CdnGeographicFailoverService(
        CdnRepository cdnRepository,
        DnsRepository dnsRepository,
        GeoLocationService geoLocationService,
        ILogger<CdnGeographicFailoverService> logger)
    {
        _cdnRepository = cdnRepository;
        _dnsRepository = dnsRepository;
        _geoLocationService = geoLocationService;
        _logger = logger;
        _regionalDistanceMatrix = InitializeRegionalDistanceMatrix();
    }

    /// <summary>
    /// Initialize the geographic failover service
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing CDN Geographic Failover service...");
        
        // Load existing failover configurations from database
        await LoadExistingFailoverConfigurationsAsync();
        
        _logger.LogInformation("CDN Geographic Failover service initialized successfully");
    }

    /// <summary>
    /// Make geographic failover decision for client request
    /// Optimized for < 5 second SLA routing decisions
    /// </summary>
    public async Task<GeographicFailoverDecision> MakeFailoverDecisionAsync(
        string clientIp, 
        string domain, 
        Dictionary<string, CdnEdgeServerStatus> edgeServerStatuses)
    {
        var decisionKey = GenerateDecisionKey(clientIp, domain);
        
        try
        {
            // Get client geographic location
            var clientLocation = await _geoLocationService.GetLocationAsync(System.Net.IPAddress.Parse(clientIp));
            // A missing location maps to "unknown". No configured region matches that name, so
            // such clients always go through failover selection.
            var clientRegion = clientLocation?.Region ?? "unknown";
            
            // Get CDN configuration for failover analysis
            var cdnConfig = await _cdnRepository.GetByDomainAsync(domain);
            if (cdnConfig == null)
            {
                return CreateFailureDecision(decisionKey, "CDN configuration not found");
            }
            
            // Analyze regional health status
            var regionHealthAnalysis = AnalyzeRegionalHealth(edgeServerStatuses, cdnConfig);
            
            // Check if primary region is healthy
            var primaryRegionHealth = regionHealthAnalysis.FirstOrDefault(r => r.Region == clientRegion);
            GeographicFailoverDecision decision;
            if (primaryRegionHealth?.IsHealthy == true)
            {
                // Primary region healthy - no failover needed
                decision = CreateSuccessDecision(
                    decisionKey, 
                    clientRegion, 
                    primaryRegionHealth.HealthyServers,
                    FailoverReason.None,
                    "Primary region healthy");
            }
            else
            {
                // Primary region unhealthy - find best failover region
                var optimalFailoverRegion = SelectBestFailoverRegion(clientRegion, regionHealthAnalysis);
                
                if (optimalFailoverRegion != null)
                {
                    // If the client region has no configured servers, the reason is RegionDown. If
                    // it has servers but is under the thresholds, the reason is
                    // TooManyUnhealthyServers. An unknown client region also yields RegionDown.
                    var failoverReason = primaryRegionHealth == null 
                        ? FailoverReason.RegionDown 
                        : FailoverReason.TooManyUnhealthyServers;
                    
                    decision = CreateSuccessDecision(
                        decisionKey,
                        optimalFailoverRegion.Region,
                        optimalFailoverRegion.HealthyServers,
                        failoverReason,
                        $"Failover from {clientRegion} to {optimalFailoverRegion.Region}");
                }
                else
                {
                    // No healthy regions available
                    decision = CreateFailureDecision(decisionKey, "No healthy regions available");
                }
            }
            
            // Cache decision for future requests from same client
            _failoverDecisions.AddOrUpdate(decisionKey, decision, (_, _) => decision);
            // Decisions past the statistics' five-minute window are dropped here, as a client that
            // never asks again would otherwise keep its entry for good.
            foreach (var stale in _failoverDecisions.Where(d => DateTime.UtcNow - d.Value.DecisionMadeAt >= TimeSpan.FromMinutes(5)))
            {
                _failoverDecisions.TryRemove(stale.Key, out _);
            }
            
            LogFailoverDecision(decision, clientIp, domain, clientRegion);
            
            return decision;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error making failover decision for client {ClientIp} and domain {Domain}", 
                clientIp, domain);
            return CreateFailureDecision(decisionKey, $"Failover decision error: {ex.Message}");
        }
    }

    /// <summary>
    /// Analyze health status across all regions
    /// </summary>
    private List<RegionalHealthStatus> AnalyzeRegionalHealth(
        Dictionary<string, CdnEdgeServerStatus> edgeServerStatuses,
        CdnConfiguration cdnConfig)
    {
        var regionalHealth = new List<RegionalHealthStatus>();
        
        // Without configured edge servers no region is analysed, so the caller gets a failure
        // decision.
        if (cdnConfig.Geographic?.EdgeServers == null)
        {
            return regionalHealth;
        }
        
        // Group edge servers by region
        var serversByRegion = cdnConfig.Geographic.EdgeServers
            .GroupBy(e => e.Region);
        
        foreach (var regionGroup in serversByRegion)
        {
            var region = regionGroup.Key;
            var regionServers = regionGroup.ToList();
            var healthyServers = new List<CdnEdgeServer>();
            var unhealthyCount = 0;
            
            // Check health of each edge server in region
            foreach (var server in regionServers)
            {
                // This key must be built the same way as the keys in edgeServerStatuses. If a
                // server's id differs, no status is found and the server is counted unhealthy.
                var serverId = GenerateEdgeServerId(cdnConfig.Domain, server.Region, server.Host);
                
                if (edgeServerStatuses.TryGetValue(serverId, out var status))
                {
                    // A server that is healthy but has failover active is still counted as
                    // unhealthy, so it never serves as a failover target.
                    if (status.HealthStatus == HealthStatus.Healthy && !status.IsFailoverActive)
                    {
                        healthyServers.Add(server);
                    }
                    else
                    {
                        unhealthyCount++;
                    }
                }
                else
                {
                    // No status information - assume unhealthy
                    unhealthyCount++;
                }
            }
            
            var totalServers = regionServers.Count;
            var healthPercentage = totalServers > 0 ? (double)healthyServers.Count / totalServers : 0;
            // A region is healthy only if both rules hold. For example, 2 of 3 healthy servers
            // gives 0.667, below 0.7, so it fails. 7 of 10 gives 0.7 and passes. A region with
            // zero servers gets 0 and never passes.
            var isHealthy = healthyServers.Count >= _minHealthyServersPerRegion && 
                           healthPercentage >= _healthThresholdPercentage;
            
            regionalHealth.Add(new RegionalHealthStatus
            {
                Region = region,
                IsHealthy = isHealthy,
                HealthyServers = healthyServers,
                UnhealthyCount = unhealthyCount,
                HealthPercentage = healthPercentage,
                TotalServers = totalServers
            });
        }
        
        // Sorting by health percentage decides ties later: SelectBestFailoverRegion keeps the
        // first region at the lowest distance, so between equally distant regions the healthier
        // one wins. Changing this order changes which region is picked on a tie.
        return regionalHealth.OrderByDescending(r => r.HealthPercentage).ToList();
    }

    /// <summary>
    /// Select best failover region based on geographic proximity and health
    /// </summary>
    private RegionalHealthStatus SelectBestFailoverRegion(
        string clientRegion, 
        List<RegionalHealthStatus> regionHealthAnalysis)
    {
        // Filter out unhealthy regions
        var healthyRegions = regionHealthAnalysis
            .Where(r => r.IsHealthy)
            .ToList();
        
        if (!healthyRegions.Any())
        {
            _logger.LogWarning("No healthy regions available for failover from {ClientRegion}", clientRegion);
            return null;
        }
        
        // Calculate geographic distance/priority for each healthy region
        RegionalHealthStatus bestRegion = null;
        var lowestDistance = int.MaxValue;
        
        foreach (var region in healthyRegions)
        {
            var distance = GetRegionalDistance(clientRegion, region.Region);
            
            // The strict less-than keeps the first region seen at the lowest distance.
            if (distance < lowestDistance)
            {
                lowestDistance = distance;
                bestRegion = region;
            }
        }
        
        if (bestRegion != null)
        {
            _logger.LogInformation(
                "Selected failover region {FailoverRegion} for client in {ClientRegion} (distance: {Distance}, health: {HealthPercentage:P})",
                bestRegion.Region, clientRegion, lowestDistance, bestRegion.HealthPercentage);
        }
        
        return bestRegion;
    }

    /// <summary>
    /// Get geographic distance between regions
    /// </summary>
    private int GetRegionalDistance(string fromRegion, string toRegion)
    {
        // A region compared with itself is always 0, even when it is not in the matrix.
        if (fromRegion == toRegion)
            return 0;
        
        if (_regionalDistanceMatrix.TryGetValue(fromRegion, out var distances) &&
            distances.TryGetValue(toRegion, out var distance))
        {
            return distance;
        }
        
        // Default distance for unknown regions
        return 1000;
    }

    /// <summary>
    /// Initialize regional distance matrix for failover preferences
    /// </summary>
    private Dictionary<string, Dictionary<string, int>> InitializeRegionalDistanceMatrix()
    {
        // Built once, in the constructor, and only read after that.
        var matrix = new Dictionary<string, Dictionary<string, int>>();
        
        // AWS regions with proximity-based failover preferences
        var regions = new[] { "us-east-1", "us-west-1", "us-west-2", "eu-west-1", "eu-central-1", 
                             "ap-southeast-1", "ap-northeast-1", "ap-south-1", "ca-central-1", 
                             "sa-east-1", "af-south-1", "me-south-1" };
        
        foreach (var region in regions)
        {
            matrix[region] = new Dictionary<string, int>();
            
            foreach (var otherRegion in regions)
            {
                if (region == otherRegion)
                {
                    matrix[region][otherRegion] = 0; // Same region
                }
                else
                {
                    // Calculate distance based on continental proximity
                    var distance = CalculateRegionDistance(region, otherRegion);
                    matrix[region][otherRegion] = distance;
                }
            }
        }
        
        return matrix;
    }

    /// <summary>
    /// Calculate distance between regions (simplified model)
    /// </summary>
    private int CalculateRegionDistance(string fromRegion, string toRegion)
    {
        // Simplified regional proximity matrix (lower number = closer)
        var regionGroups = new Dictionary<string, string>
        {
            // North America
            ["us-east-1"] = "na", ["us-west-1"] = "na", ["us-west-2"] = "na", ["ca-central-1"] = "na",
            
            // Europe
            ["eu-west-1"] = "eu", ["eu-central-1"] = "eu",
            
            // Asia Pacific
            ["ap-southeast-1"] = "ap", ["ap-northeast-1"] = "ap", ["ap-south-1"] = "ap",
            
            // South America
            ["sa-east-1"] = "sa",
            
            // Africa
            ["af-south-1"] = "af",
            
            // Middle East
            ["me-south-1"] = "me"
        };
        
        // Two regions both missing from the map share the "unknown" group and would get 100. This
        // path is only reached for names listed in the matrix, so it does not arise there.
        var fromGroup = regionGroups.GetValueOrDefault(fromRegion, "unknown");
        var toGroup = regionGroups.GetValueOrDefault(toRegion, "unknown");
        
        // Same continent/group = low distance
        if (fromGroup == toGroup)
            return 100;
        
        // Different continent = high distance
        return 500;
    }

    /// <summary>
    /// Create successful failover decision
    /// </summary>
    private GeographicFailoverDecision CreateSuccessDecision(
        string decisionKey,
        string selectedRegion,
        List<CdnEdgeServer> servers,
        FailoverReason reason,
        string description)
    {
        return new GeographicFailoverDecision
        {
            DecisionKey = decisionKey,
            IsSuccessful = true,
            SelectedRegion = selectedRegion,
            SelectedServers = servers,
            FailoverReason = reason,
            DecisionMadeAt = DateTime.UtcNow,
            Description = description,
            ResponseTimeMs = 0
        };
    }

    /// <summary>
    /// Create failure decision
    /// </summary>
    private GeographicFailoverDecision CreateFailureDecision(string decisionKey, string errorMessage)
    {
        return new GeographicFailoverDecision
        {
            DecisionKey = decisionKey,
            IsSuccessful = false,
            SelectedRegion = string.Empty,
            SelectedServers = new List<CdnEdgeServer>(),
            FailoverReason = FailoverReason.NoHealthyRegions,
            DecisionMadeAt = DateTime.UtcNow,
            Description = errorMessage,
            ResponseTimeMs = 0
        };
    }

    /// <summary>
    /// Generate decision cache key
    /// </summary>
    private string GenerateDecisionKey(string clientIp, string domain)
    {
        return $"{domain}_{clientIp}".Replace(".", "_").Replace(":", "_");
    }

    /// <summary>
    /// Generate consistent edge server ID
    /// </summary>
    private string GenerateEdgeServerId(string domain, string region, string host)
    {
        return $"{domain}_{region}_{host}".Replace(".", "_").Replace(":", "_");
    }

    /// <summary>
    /// Log failover decision details
    /// </summary>
    private void LogFailoverDecision(GeographicFailoverDecision decision, string clientIp, string domain, string clientRegion)
    {
        if (decision.IsSuccessful)
        {
            if (decision.FailoverReason == FailoverReason.None)
            {
                _logger.LogDebug("Routing client {ClientIp} for domain {Domain} to primary region {Region}",
                    clientIp, domain, decision.SelectedRegion);
            }
            else
            {
                _logger.LogWarning("Failover routing: client {ClientIp} for domain {Domain} from {ClientRegion} to {SelectedRegion} due to {Reason}. Servers available: {ServerCount}",
                    clientIp, domain, clientRegion, decision.SelectedRegion, decision.FailoverReason,
                    decision.SelectedServers.Count);
            }
        }
        else
        {
            _logger.LogError("Failed to route client {ClientIp} for domain {Domain}: {Description}",
                clientIp, domain, decision.Description);
        }
    }

    /// <summary>
    /// Load existing failover configurations from database
    /// </summary>
    private async Task LoadExistingFailoverConfigurationsAsync()
    {
        try
        {
            // Load CDN configurations to understand existing failover setup
            var cdnConfigurations = await _cdnRepository.GetAllAsync();
            
            _logger.LogInformation("Loaded {Count} CDN configurations for failover analysis", cdnConfigurations.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading existing failover configurations");
        }
    }

    /// <summary>
    /// Get cached failover decision for performance optimization
    /// </summary>
    public GeographicFailoverDecision GetCachedDecision(string clientIp, string domain)
    {
        var decisionKey = GenerateDecisionKey(clientIp, domain);
        
        if (_failoverDecisions.TryGetValue(decisionKey, out var decision))
        {
            // Check if decision is still valid (within 30 seconds)
            if (DateTime.UtcNow - decision.DecisionMadeAt < TimeSpan.FromSeconds(30))
            {
                return decision;
            }
            else
            {
                // Remove expired decision
                _failoverDecisions.TryRemove(decisionKey, out _);
            }
        }
        
        return null;
    }

    /// <summary>
    /// Clear failover decision cache
    /// </summary>
    public void ClearDecisionCache()
    {
        _failoverDecisions.Clear();
        _logger.LogInformation("Cleared failover decision cache");
    }

    /// <summary>
    /// Get failover statistics for monitoring
    /// </summary>
    public FailoverStatistics GetFailoverStatistics()
    {
        var decisions = _failoverDecisions.Values.ToList();
        // Statistics cover only decisions made in the last 5 minutes. Entries older than the
        // 30-second cache window can still count if they were never read again; older ones are
        // dropped when the next decision is made.
        var recentDecisions = decisions.Where(d => DateTime.UtcNow - d.DecisionMadeAt < TimeSpan.FromMinutes(5)).ToList();
        
        return new FailoverStatistics
        {
            TotalDecisions = decisions.Count,
            RecentDecisions = recentDecisions.Count,
            SuccessfulDecisions = recentDecisions.Count(d => d.IsSuccessful),
            FailoverActivations = recentDecisions.Count(d => d.FailoverReason != FailoverReason.None),
            AverageResponseTime = recentDecisions.Any() ? recentDecisions.Average(d => d.ResponseTimeMs) : 0
        };
    }
}

/// <summary>
/// Regional health status information
/// </summary>
public class RegionalHealthStatus
{
    public string Region { get; set; } = string.Empty;
    public bool IsHealthy { get; set; }
    public List<CdnEdgeServer> HealthyServers { get; set; } = new();
    public int UnhealthyCount { get; set; }
    public double HealthPercentage { get; set; }
    public int TotalServers { get; set; }
}

/// <summary>
/// Geographic failover decision result
/// </summary>
public class GeographicFailoverDecision
{
    public string DecisionKey { get; set; } = string.Empty;
    public bool IsSuccessful { get; set; }
    public string SelectedRegion { get; set; } = string.Empty;
    public List<CdnEdgeServer> SelectedServers { get; set; } = new();
    public FailoverReason FailoverReason { get; set; }
    public DateTime DecisionMadeAt { get; set; }
    public string Description { get; set; } = string.Empty;
    public int ResponseTimeMs { get; set; }
}

/// <summary>
/// Failover statistics for monitoring
/// </summary>
public class FailoverStatistics
{
    public int TotalDecisions { get; set; }
    public int RecentDecisions { get; set; }
    public int SuccessfulDecisions { get; set; }
    public int FailoverActivations { get; set; }
    public double AverageResponseTime { get; set; }
}
