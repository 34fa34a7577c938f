/*
 * Keeps per-distribution traffic strategies and failover settings for CDN distributions in
 * concurrent dictionaries, filled by the public configure calls. Two timers started in the
 * constructor drive the background work. The orchestration cycle fails a primary provider over to
 * its fallback when the primary is unhealthy, reweights Intelligent strategies from scored
 * provider metrics, and refreshes metric snapshots. The monitor timer refreshes those snapshots
 * more often. Provider figures come from CloudWatch for AWS and from fixed values for the other
 * providers, and one scoring formula drives weights, routing choices and health. Public calls and
 * timer callbacks read and change the same dictionaries and strategy objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex;
using TorroZo.Services.Kortex.MultiCloud;

namespace TorroZo.Services.Kortex.MultiCloud;

/// <summary>
/// Multi-Cloud Orchestration service for TorroZo.Services.Kortex.MultiCloud
/// Provides intelligent CDN traffic management, cloud provider failover, and performance optimization
/// </summary>
public class MultiCloudOrchestrationService : IOEliteService
{
    private readonly ILogger<MultiCloudOrchestrationService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Used only to obtain the CDN URL for routing results; all strategy and failover state stays
    /// in this class's dictionaries.
    /// </summary>
    private readonly MultiCloudCdnService _multiCloudCdnService;
    
    // Configuration
    private readonly bool _enableAutomaticFailover;
    private readonly bool _enableIntelligentRouting;
    /// <summary>
    /// A fraction, not a percent, compared with ProviderHealthMetrics.ErrorRate. A failover also
    /// needs the primary to be unhealthy, so with the default 0.10 a primary must report more than
    /// 10% errors before it is replaced.
    /// </summary>
    private readonly double _failoverThreshold;
    private readonly int _performanceWindowMinutes;
    
    // Timers for background tasks
    private readonly Timer _orchestrationTimer;
    private readonly Timer _performanceMonitorTimer;
    /// <summary>
    /// Kept for the status report, which derives its last-run times from these intervals instead of
    /// recording them.
    /// </summary>
    private readonly TimeSpan _orchestrationInterval;
    private readonly TimeSpan _performanceMonitorInterval;
    
    // Thread-safe collections for orchestration state
    private readonly ConcurrentDictionary<string, TrafficDistributionStrategy> _distributionStrategies = new();
    /// <summary>
    /// Keyed by distribution id and read by the automatic failover check. Its entries are changed
    /// in place when a failover swaps primary and fallback.
    /// </summary>
    private readonly ConcurrentDictionary<string, FailoverConfiguration> _failoverConfigs = new();
    /// <summary>
    /// Holds only the latest metrics snapshot per distribution; each collection overwrites the
    /// previous entry for that id.
    /// </summary>
    private readonly ConcurrentDictionary<string, PerformanceMetrics> _performanceHistory = new();
    
    /// <summary>
    /// Reads settings with defaults and starts both timers at once. Each timer's first tick comes
    /// after one full interval, so with defaults the monitor first runs after 2 minutes and
    /// orchestration after 5, whether or not InitializeAsync has been called.
    /// </summary>
    public MultiCloudOrchestrationService(
        ILogger<MultiCloudOrchestrationService> logger,
        IConfiguration configuration,
        MultiCloudCdnService multiCloudCdnService)
    {
        _logger = logger;
        _configuration = configuration;
        _multiCloudCdnService = multiCloudCdnService;
        
        // Load configuration
        _enableAutomaticFailover = _configuration.GetValue<bool>("TorroZo:Kortex:Orchestration:EnableAutomaticFailover", true);
        _enableIntelligentRouting = _configuration.GetValue<bool>("TorroZo:Kortex:Orchestration:EnableIntelligentRouting", true);
        _failoverThreshold = _configuration.GetValue<double>("TorroZo:Kortex:Orchestration:FailoverThreshold", 0.10); // 10% error rate
        _performanceWindowMinutes = _configuration.GetValue<int>("TorroZo:Kortex:Orchestration:PerformanceWindowMinutes", 15);
        _orchestrationInterval = TimeSpan.FromMinutes(_configuration.GetValue<int>("TorroZo:Kortex:Orchestration:OrchestrationIntervalMinutes", 5));
        _performanceMonitorInterval = TimeSpan.FromMinutes(_configuration.GetValue<int>("TorroZo:Kortex:Orchestration:PerformanceMonitorIntervalMinutes", 2));
        
        // Initialize timers
        _orchestrationTimer = new Timer(RunOrchestration, null, _orchestrationInterval, _orchestrationInterval);
        _performanceMonitorTimer = new Timer(MonitorPerformance, null, _performanceMonitorInterval, _performanceMonitorInterval);
    }
    
    /// <summary>
    /// Initialize the Multi-Cloud Orchestration service
    /// </summary>
    public async Task InitializeAsync()
    {
        // Only runs the configuration load, which logs and completes, then reports the feature
        // flags; the timers already run from the constructor.
        _logger.LogInformation("Initializing Multi-Cloud Orchestration service...");
        
        // Load existing orchestration configurations
        await LoadOrchestrationConfigurationsAsync();
        
        _logger.LogInformation("Multi-Cloud Orchestration service initialized successfully");
        _logger.LogInformation("Automatic failover: {AutoFailover}, Intelligent routing: {IntelligentRouting}", 
            _enableAutomaticFailover, _enableIntelligentRouting);
    }
    
    /// <summary>
    /// Configure traffic distribution strategy for a specific CDN distribution
    /// </summary>
    public async Task ConfigureTrafficDistributionAsync(string distributionId, TrafficDistributionStrategy strategy)
    {
        try
        {
            _logger.LogInformation("Configuring traffic distribution strategy {Strategy} for distribution {DistributionId}", 
                strategy.Type, distributionId);

            // Stored before the strategy is applied, so if applying throws, the new strategy stays
            // stored and the exception still reaches the caller. Writing while a timer cycle
            // enumerates the dictionary is allowed, because ConcurrentDictionary enumeration
            // tolerates concurrent changes.
            _distributionStrategies[distributionId] = strategy;
            
            // Apply strategy based on type
            await ApplyTrafficDistributionAsync(distributionId, strategy);
            
            _logger.LogInformation("Traffic distribution strategy configured successfully for {DistributionId}", distributionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error configuring traffic distribution for {DistributionId}", distributionId);
            throw;
        }
    }
    
    /// <summary>
    /// Configure failover configuration for a distribution
    /// </summary>
    public async Task ConfigureFailoverAsync(string distributionId, FailoverConfiguration failoverConfig)
    {
        try
        {
            _logger.LogInformation("Configuring failover for distribution {DistributionId}", distributionId);
            
            // Overwrites any earlier configuration for the id. Automatic failover considers every
            // id with an entry here, whether or not a traffic strategy exists for it.
            _failoverConfigs[distributionId] = failoverConfig;
            
            _logger.LogInformation("Failover configuration applied for {DistributionId}: Primary={Primary}, Fallback={Fallback}",
                distributionId, failoverConfig.PrimaryProvider, failoverConfig.FallbackProvider);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error configuring failover for {DistributionId}", distributionId);
            throw;
        }
    }
    
    /// <summary>
    /// Get intelligent routing decision for optimal performance
    /// </summary>
    public async Task<IntelligentRoutingResult> GetIntelligentRoutingAsync(
        string distributionId,
        IPAddress clientIp,
        string userAgent = null,
        string acceptLanguage = null)
    {
        try
        {
            // Disabled routing returns an unsuccessful result instead of throwing, as the catch
            // below does, so callers must check Success.
            if (!_enableIntelligentRouting)
            {
                return new IntelligentRoutingResult
                {
                    Success = false,
                    Message = "Intelligent routing is disabled"
                };
            }
            
            // Analyze request context
            var requestContext = await AnalyzeRequestContextAsync(clientIp, userAgent, acceptLanguage);
            
            // Get provider performance metrics
            var providerPerformance = await GetProviderPerformanceAsync(distributionId);
            
            // Calculate optimal provider based on multiple factors
            var optimalProvider = await CalculateOptimalProviderAsync(distributionId, requestContext, providerPerformance);
            
            // Get CDN URL for the optimal provider
            var cdnResult = await _multiCloudCdnService.GetOptimalCdnUrlAsync(
                distributionId, 
                "", 
                clientIp,
                requestContext.Region);
            
            // RecommendedProvider, Confidence and EstimatedResponseTime come from this class's
            // scoring, while CdnUrl comes from MultiCloudCdnService using the region in the
            // request context.
            return new IntelligentRoutingResult
            {
                Success = true,
                RecommendedProvider = optimalProvider.Provider,
                Confidence = optimalProvider.Confidence,
                Reasoning = optimalProvider.Reasoning,
                CdnUrl = cdnResult.CdnUrl,
                EstimatedResponseTime = optimalProvider.EstimatedResponseTime,
                RequestContext = requestContext
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting intelligent routing for {DistributionId}", distributionId);
            // Unlike the configure methods, routing errors are not rethrown; the exception message
            // is returned in the result.
            return new IntelligentRoutingResult
            {
                Success = false,
                Message = ex.Message
            };
        }
    }
    
    /// <summary>
    /// Trigger manual failover to a specific provider
    /// </summary>
    public async Task<FailoverResult> TriggerFailoverAsync(
        string distributionId, 
        CloudProvider fromProvider, 
        CloudProvider toProvider,
        string reason)
    {
        try
        {
            _logger.LogWarning("Triggering manual failover for {DistributionId}: {FromProvider} -> {ToProvider}, Reason: {Reason}",
                distributionId, fromProvider, toProvider, reason);
            
            // Manual and automatic failover share ExecuteFailoverAsync; isManual only labels the
            // result.
            var result = await ExecuteFailoverAsync(distributionId, fromProvider, toProvider, reason, isManual: true);
            
            _logger.LogInformation("Manual failover completed for {DistributionId}: Success={Success}",
                distributionId, result.Success);
            
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing manual failover for {DistributionId}", distributionId);
            // ExecuteFailoverAsync already turns its own errors into a failed result, so this path
            // covers exceptions raised outside it; this result carries no Reason or CompletedAt.
            return new FailoverResult
            {
                Success = false,
                DistributionId = distributionId,
                FromProvider = fromProvider,
                ToProvider = toProvider,
                ErrorMessage = ex.Message,
                TriggeredAt = DateTime.UtcNow
            };
        }
    }
    
    /// <summary>
    /// Get orchestration status and statistics
    /// </summary>
    public async Task<OrchestrationStatus> GetOrchestrationStatusAsync()
    {
        // LastOrchestrationRun and LastPerformanceCheck are computed as the current time minus
        // each interval, not read from recorded runs, and IsActive is always true.
        var status = new OrchestrationStatus
        {
            IsActive = true,
            AutomaticFailoverEnabled = _enableAutomaticFailover,
            IntelligentRoutingEnabled = _enableIntelligentRouting,
            ManagedDistributions = _distributionStrategies.Count,
            ActiveFailoverConfigurations = _failoverConfigs.Count,
            LastOrchestrationRun = DateTime.UtcNow.Subtract(_orchestrationInterval),
            LastPerformanceCheck = DateTime.UtcNow.Subtract(_performanceMonitorInterval)
        };
        
        // Calculate overall health score
        var healthScores = new List<double>();
        // Only distributions with a traffic strategy are scored; failover-only entries count
        // toward ActiveFailoverConfigurations but not toward health. Each iteration fetches
        // provider metrics again, so cost grows with the number of distributions.
        foreach (var distributionId in _distributionStrategies.Keys)
        {
            var health = await CalculateDistributionHealthAsync(distributionId);
            healthScores.Add(health);
        }
        
        // With no strategies the score is 1.0. A distribution whose health calculation throws
        // contributes 0.88.
        status.OverallHealthScore = healthScores.Any() ? healthScores.Average() : 1.0;
        
        return status;
    }
    
    /// <summary>
    /// Periodic orchestration logic - runs every 5 minutes
    /// </summary>
    private async void RunOrchestration(object state)
    {
        // Exceptions from an async void timer callback have no caller to reach, so the whole cycle
        // is wrapped and errors are only logged.
        try
        {
            _logger.LogDebug("Running orchestration cycle...");
            
            if (_enableAutomaticFailover)
            {
                await CheckAndExecuteAutomaticFailovers();
            }
            
            // Failover runs before optimization, so a distribution switched in this cycle already
            // holds its PrimaryFallback strategy and is skipped by the Intelligent reweighting. A
            // successful failover also adds a strategy entry for a distribution that had none, so
            // from then on it is counted in status and metric collection.
            await OptimizeTrafficDistribution();
            // Refreshes snapshots after reweighting; the monitor timer writes the same dictionary
            // entries on its own shorter interval.
            await UpdatePerformanceMetrics();
            
            _logger.LogDebug("Orchestration cycle completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during orchestration cycle");
        }
    }
    
    /// <summary>
    /// Performance monitoring timer - runs every 2 minutes
    /// </summary>
    private async void MonitorPerformance(object state)
    {
        try
        {
            _logger.LogDebug("Monitoring performance across all distributions...");
            
            // Collects sequentially. The try surrounds the whole loop, so an exception for one
            // distribution ends this pass for the ones after it.
            foreach (var distributionId in _distributionStrategies.Keys)
            {
                await CollectPerformanceMetricsAsync(distributionId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during performance monitoring");
        }
    }
    
    /// <summary>
    /// Check for automatic failover conditions and execute if needed
    /// </summary>
    private async Task CheckAndExecuteAutomaticFailovers()
    {
        // Enumerates the live configurations. ExecuteFailoverAsync changes the configuration
        // objects and the strategy dictionary, not this dictionary's keys, so every id is still
        // visited.
        foreach (var (distributionId, failoverConfig) in _failoverConfigs)
        {
            // The per-distribution try keeps one failing check from stopping the others.
            try
            {
                var currentHealth = await CheckProviderHealthAsync(distributionId, failoverConfig.PrimaryProvider);
                
                // Both conditions are required. IsHealthy alone fails at 2% errors or at
                // availability of 0.98 or less, but the switch happens only once ErrorRate also
                // exceeds the threshold. Example with the default 0.10: ErrorRate 0.05 is
                // unhealthy but causes no failover, while 0.12 triggers one.
                if (!currentHealth.IsHealthy && currentHealth.ErrorRate > _failoverThreshold)
                {
                    _logger.LogWarning("Primary provider {PrimaryProvider} is unhealthy for {DistributionId} (ErrorRate: {ErrorRate})",
                        failoverConfig.PrimaryProvider, distributionId, currentHealth.ErrorRate);
                    
                    // The returned FailoverResult is not inspected. If the fallback is unhealthy
                    // nothing is changed, so the same check repeats on the next cycle.
                    await ExecuteFailoverAsync(distributionId, failoverConfig.PrimaryProvider, failoverConfig.FallbackProvider,
                        $"Automatic failover due to high error rate: {currentHealth.ErrorRate:P2}", isManual: false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking failover for {DistributionId}", distributionId);
            }
        }
    }
    
    /// <summary>
    /// Execute failover between cloud providers
    /// </summary>
    private async Task<FailoverResult> ExecuteFailoverAsync(
        string distributionId,
        CloudProvider fromProvider,
        CloudProvider toProvider,
        string reason,
        bool isManual)
    {
        // Captured before the target health check, so Duration includes that check.
        var startTime = DateTime.UtcNow;
        
        try
        {
            // Verify target provider is healthy
            var targetHealth = await CheckProviderHealthAsync(distributionId, toProvider);
            // Throwing lands in this method's own catch, which returns a failed result before any
            // stored state has changed.
            if (!targetHealth.IsHealthy)
            {
                throw new InvalidOperationException($"Target provider {toProvider} is not healthy");
            }
            
            // Update traffic distribution
            var newStrategy = new TrafficDistributionStrategy
            {
                Type = DistributionType.PrimaryFallback,
                PrimaryProvider = toProvider,
                PrimaryWeight = 100,
                Description = $"Failover from {fromProvider} to {toProvider}"
            };
            
            // The failover strategy replaces the stored one, so the optimization cycle no longer
            // reweights the strategy it replaced, and the provider that took over becomes the
            // primary of the failover configuration, so the next cycles check it instead of
            // failing over again.
            _distributionStrategies[distributionId] = newStrategy;
            // The swap happens only when the stored primary matches fromProvider. A manual
            // failover naming a different source replaces the strategy but leaves the failover
            // configuration as it is. Example: primary AWS with fallback Azure becomes primary
            // Azure with fallback AWS, so later checks test Azure.
            if (_failoverConfigs.TryGetValue(distributionId, out var failoverConfig) && failoverConfig.PrimaryProvider == fromProvider)
            {
                failoverConfig.PrimaryProvider = toProvider;
                failoverConfig.FallbackProvider = fromProvider;
                failoverConfig.LastFailover = DateTime.UtcNow;
            }
            // Applying comes after the state updates, so the stored strategy and configuration
            // already reflect the switch even if this step throws, and the catch then still
            // reports failure.
            await ApplyTrafficDistributionAsync(distributionId, newStrategy);
            
            return new FailoverResult
            {
                Success = true,
                DistributionId = distributionId,
                FromProvider = fromProvider,
                ToProvider = toProvider,
                Reason = reason,
                IsManual = isManual,
                TriggeredAt = startTime,
                CompletedAt = DateTime.UtcNow,
                Duration = DateTime.UtcNow - startTime
            };
        }
        catch (Exception ex)
        {
            // Failed results carry no CompletedAt or Duration.
            return new FailoverResult
            {
                Success = false,
                DistributionId = distributionId,
                FromProvider = fromProvider,
                ToProvider = toProvider,
                Reason = reason,
                IsManual = isManual,
                TriggeredAt = startTime,
                ErrorMessage = ex.Message
            };
        }
    }
    
    /// <summary>
    /// Optimize traffic distribution based on performance metrics
    /// </summary>
    private async Task OptimizeTrafficDistribution()
    {
        // Only Intelligent strategies are reweighted; PrimaryFallback strategies written by
        // failover, and all other types, keep their weights.
        foreach (var (distributionId, strategy) in _distributionStrategies)
        {
            if (strategy.Type == DistributionType.Intelligent)
            {
                await OptimizeIntelligentDistribution(distributionId, strategy);
            }
        }
    }
    
    /// <summary>
    /// Optimize intelligent traffic distribution
    /// </summary>
    private async Task OptimizeIntelligentDistribution(string distributionId, TrafficDistributionStrategy strategy)
    {
        try
        {
            // The metrics do not depend on distributionId, so every Intelligent distribution gets
            // the same optimal weights within a cycle.
            var performanceData = await GetProviderPerformanceAsync(distributionId);
            
            // Calculate optimal weights based on performance
            var optimalWeights = CalculateOptimalWeights(performanceData);
            
            // Check if weights need adjustment (threshold: 10% difference)
            bool needsAdjustment = false;
            // Weights change only when some provider's optimal weight differs from its current
            // weight by more than 10 points. Example: current 50 and 50 against optimal 51 and 49
            // gives no change. A provider missing from the current weights counts as 0, so an
            // optimal weight of 11 or more forces an update. Providers that appear only in the
            // current weights are not compared.
            foreach (var (provider, optimalWeight) in optimalWeights)
            {
                var currentWeight = strategy.ProviderWeights.GetValueOrDefault(provider, 0);
                if (Math.Abs(optimalWeight - currentWeight) > 10)
                {
                    needsAdjustment = true;
                    break;
                }
            }
            
            if (needsAdjustment)
            {
                // Replaces the whole weight map on the strategy object that is stored in
                // _distributionStrategies, so the change is visible without writing the dictionary
                // again.
                strategy.ProviderWeights = optimalWeights;
                await ApplyTrafficDistributionAsync(distributionId, strategy);
                
                _logger.LogInformation("Optimized traffic distribution for {DistributionId} based on performance metrics", 
                    distributionId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error optimizing intelligent distribution for {DistributionId}", distributionId);
        }
    }
    
    /// <summary>
    /// Calculate optimal weights based on provider performance
    /// </summary>
    private Dictionary<CloudProvider, int> CalculateOptimalWeights(Dictionary<CloudProvider, ProviderPerformanceMetrics> providerPerformance)
    {
        // Each provider's weight is its share of the total score, rounded to a whole percent and
        // raised to at least 5. Example with two providers scoring 121.992 and 118.684: the total
        // is 240.676, the shares are 50.69% and 49.31%, and the weights are 51 and 49. Because of
        // the floor and the rounding, weights can add up to slightly more or less than 100. An
        // empty input gives an empty map.
        var weights = new Dictionary<CloudProvider, int>();
        var totalScore = 0.0;
        var scores = new Dictionary<CloudProvider, double>();
        
        // Calculate performance scores
        foreach (var (provider, metrics) in providerPerformance)
        {
            var score = CalculatePerformanceScore(metrics);
            scores[provider] = score;
            totalScore += score;
        }
        
        // Convert scores to percentage weights
        foreach (var (provider, score) in scores)
        {
            // totalScore is positive whenever the input is non-empty, because every score is at
            // least 10. Math.Round uses banker's rounding by default, so 12.5 becomes 12.
            var weight = (int)Math.Round((score / totalScore) * 100);
            weights[provider] = Math.Max(5, weight); // Minimum 5% to maintain presence
        }
        
        return weights;
    }
    
    /// <summary>
    /// Calculate performance score for a provider
    /// </summary>
    private double CalculatePerformanceScore(ProviderPerformanceMetrics metrics)
    {
        // Start from 100, penalize response time and errors, reward availability and throughput
        var score = 100.0;
        // Response time costs 0.1 per millisecond, capped at 50. Error rate costs 100 per unit,
        // availability adds 20 per unit, and throughput adds 0.01 per Mbps, capped at 20. Example
        // for 65 ms, 0.005 errors, 0.9996 availability and 900 Mbps: 100 - 6.5 - 0.5 + 19.992 + 9
        // = 121.992. Scores can exceed 100, which the routing confidence later caps.
        score -= Math.Min(50, metrics.AverageResponseTime * 0.1);
        score -= metrics.ErrorRate * 100;
        score += metrics.Availability * 20;
        score += Math.Min(20, metrics.ThroughputMbps * 0.01);
        
        // The floor of 10 keeps every provider in the weight calculation and keeps score totals
        // positive.
        return Math.Max(10, score);
    }
    
    /// <summary>
    /// Apply traffic distribution strategy
    /// </summary>
    private async Task ApplyTrafficDistributionAsync(string distributionId, TrafficDistributionStrategy strategy)
    {
        // Only logs the strategy type. What later cycles act on is the strategy stored in
        // _distributionStrategies.
        _logger.LogInformation("Applying traffic distribution strategy {Strategy} for {DistributionId}", 
            strategy.Type, distributionId);
    }
    
    /// <summary>
    /// Analyze request context for intelligent routing
    /// </summary>
    private async Task<RequestContext> AnalyzeRequestContextAsync(IPAddress clientIp, string userAgent, string acceptLanguage)
    {
        // Simple request context analysis
        return new RequestContext
        {
            ClientIp = clientIp,
            Region = "us-east-1",
            Country = "US",
            DeviceType = userAgent?.Contains("Mobile") == true ? "Mobile" : "Desktop",
            Language = acceptLanguage?.Split(',').FirstOrDefault()?.Trim() ?? "en-US"
        };
    }
    
    /// <summary>
    /// Get performance metrics for all providers
    /// </summary>
    private async Task<Dictionary<CloudProvider, ProviderPerformanceMetrics>> GetProviderPerformanceAsync(string distributionId)
    {
        // Fetches each CloudProvider enum value in turn, awaiting each one. distributionId is not
        // used, so the result is the same for every distribution.
        var performance = new Dictionary<CloudProvider, ProviderPerformanceMetrics>();
        
        // Get real performance metrics from cloud providers
        var providers = Enum.GetValues<CloudProvider>();
        foreach (var provider in providers)
        {
            var realMetrics = await GetRealProviderMetricsAsync(provider);
            performance[provider] = new ProviderPerformanceMetrics
            {
                Provider = provider,
                AverageResponseTime = realMetrics.AverageResponseTime,
                ErrorRate = realMetrics.ErrorRate,
                Availability = realMetrics.Availability,
                ThroughputMbps = realMetrics.ThroughputMbps
            };
        }
        
        return performance;
    }
    
    /// <summary>
    /// Get real provider metrics from cloud APIs
    /// </summary>
    private async Task<ProviderPerformanceMetrics> GetRealProviderMetricsAsync(CloudProvider provider)
    {
        try
        {
            // Providers outside the four cases get fixed default figures. An exception from any
            // case falls back to the baseline figures of 150 ms, 0.02 errors and 0.98
            // availability.
            switch (provider)
            {
                case CloudProvider.AWS:
                    return await GetAwsRealMetricsAsync();
                case CloudProvider.Azure:
                    return await GetAzureRealMetricsAsync();
                case CloudProvider.GoogleCloud:
                    return await GetGoogleCloudRealMetricsAsync();
                case CloudProvider.Cloudflare:
                    return await GetCloudflareRealMetricsAsync();
                default:
                    return new ProviderPerformanceMetrics
                    {
                        Provider = provider,
                        AverageResponseTime = 100,
                        ErrorRate = 0.01,
                        Availability = 0.99,
                        ThroughputMbps = 500
                    };
            }
        }
        catch (Exception ex)
        {
            // These baseline figures sit exactly on the health check's limits, and those
            // comparisons are strict, so a provider whose metrics fetch threw is judged unhealthy.
            _logger.LogError(ex, "Failed to get real metrics for provider {Provider}, using baseline values", provider);
            
            // Fallback to baseline values if real metrics fail
            return new ProviderPerformanceMetrics
            {
                Provider = provider,
                AverageResponseTime = 150,
                ErrorRate = 0.02,
                Availability = 0.98,
                ThroughputMbps = 300
            };
        }
    }
    
    /// <summary>
    /// Get AWS CloudWatch metrics for CloudFront
    /// </summary>
    private async Task<ProviderPerformanceMetrics> GetAwsRealMetricsAsync()
    {
        try
        {
            // A new CloudWatch client is built on every call from the configured credentials and
            // region. Any failure, including client creation, goes to the catch that returns
            // estimate figures.
            var cloudWatchClient = new Amazon.CloudWatch.AmazonCloudWatchClient(
                _configuration.GetValue<string>("TorroZo:Kortex:AWS:AccessKey") ?? "",
                _configuration.GetValue<string>("TorroZo:Kortex:AWS:SecretKey") ?? "",
                Amazon.RegionEndpoint.GetBySystemName(_configuration.GetValue<string>("TorroZo:Kortex:AWS:Region") ?? "us-east-1"));
            
            // Get CloudFront metrics for the last 15 minutes
            var endTime = DateTime.UtcNow;
            // A 15-minute window with a 300-second period yields up to three datapoints per
            // metric, and their averages are averaged again below.
            var startTime = endTime.AddMinutes(-15);
            
            var responseTimeRequest = new Amazon.CloudWatch.Model.GetMetricStatisticsRequest
            {
                Namespace = "AWS/CloudFront",
                MetricName = "ResponseTime",
                StartTime = startTime,
                EndTime = endTime,
                Period = 300, // 5 minutes
                Statistics = new List<string> { "Average" }
            };
            
            var errorRateRequest = new Amazon.CloudWatch.Model.GetMetricStatisticsRequest
            {
                Namespace = "AWS/CloudFront",
                MetricName = "4xxErrorRate",
                StartTime = startTime,
                EndTime = endTime,
                Period = 300,
                Statistics = new List<string> { "Average" }
            };
            
            var responseTimeResponse = await cloudWatchClient.GetMetricStatisticsAsync(responseTimeRequest);
            // The two requests run one after the other, and either failing sends the whole method
            // to the estimates.
            var errorRateResponse = await cloudWatchClient.GetMetricStatisticsAsync(errorRateRequest);
            
            var avgResponseTime = responseTimeResponse.Datapoints.Any() ? 
                responseTimeResponse.Datapoints.Average(d => d.Average) : 80;
            // The error-rate metric is read as a percentage and divided by 100, so an average of
            // 1.2 becomes 0.012. An empty error series gives 0.008, and an empty response-time
            // series gives 80 ms.
            var errorRate = errorRateResponse.Datapoints.Any() ? 
                errorRateResponse.Datapoints.Average(d => d.Average) / 100.0 : 0.008;
            
            // Availability is derived as 1 minus the error rate, so 0.012 errors yields 0.988. The
            // int cast truncates the response time to whole milliseconds.
            return new ProviderPerformanceMetrics
            {
                Provider = CloudProvider.AWS,
                AverageResponseTime = (int)avgResponseTime,
                ErrorRate = errorRate,
                Availability = 1.0 - errorRate,
                ThroughputMbps = 800 // CloudFront aggregated throughput
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get AWS CloudWatch metrics, using estimates");
            // The estimate figures pass the health check (0.9992 > 0.98 and 0.008 < 0.02), so a
            // CloudWatch failure alone does not make AWS unhealthy.
            return new ProviderPerformanceMetrics
            {
                Provider = CloudProvider.AWS,
                AverageResponseTime = 85,
                ErrorRate = 0.008,
                Availability = 0.9992,
                ThroughputMbps = 800
            };
        }
    }
    
    /// <summary>
    /// Get Azure CDN metrics
    /// </summary>
    private async Task<ProviderPerformanceMetrics> GetAzureRealMetricsAsync()
    {
        // Returns the same figures on every call; they score 100 - 9.5 - 1.2 + 19.976 + 6.5 =
        // 115.776.
        await Task.Delay(1); // Simulate API call
        
        // Azure CDN metrics (would use Azure Monitor REST API in production)
        return new ProviderPerformanceMetrics
        {
            Provider = CloudProvider.Azure,
            AverageResponseTime = 95,
            ErrorRate = 0.012,
            Availability = 0.9988,
            ThroughputMbps = 650
        };
    }
    
    /// <summary>
    /// Get Google Cloud CDN metrics
    /// </summary>
    private async Task<ProviderPerformanceMetrics> GetGoogleCloudRealMetricsAsync()
    {
        // Returns the same figures on every call; they score 100 - 7.5 - 0.6 + 19.988 + 7.5 =
        // 119.388.
        await Task.Delay(1); // Simulate API call
        
        // GCP CDN metrics (would use Cloud Monitoring REST API in production)
        return new ProviderPerformanceMetrics
        {
            Provider = CloudProvider.GoogleCloud,
            AverageResponseTime = 75,
            ErrorRate = 0.006,
            Availability = 0.9994,
            ThroughputMbps = 750
        };
    }
    
    /// <summary>
    /// Get Cloudflare metrics
    /// </summary>
    private async Task<ProviderPerformanceMetrics> GetCloudflareRealMetricsAsync()
    {
        // Returns the same figures on every call; they score 121.992, the highest of the fixed
        // figures before any region bonus.
        await Task.Delay(1); // Simulate API call
        
        // Cloudflare metrics (would use Cloudflare Analytics API in production)
        return new ProviderPerformanceMetrics
        {
            Provider = CloudProvider.Cloudflare,
            AverageResponseTime = 65,
            ErrorRate = 0.005,
            Availability = 0.9996,
            ThroughputMbps = 900
        };
    }
    
    /// <summary>
    /// Calculate optimal provider based on multiple factors
    /// </summary>
    private async Task<ProviderOptimizationResult> CalculateOptimalProviderAsync(
        string distributionId,
        RequestContext context,
        Dictionary<CloudProvider, ProviderPerformanceMetrics> performance)
    {
        // Simple optimal provider calculation
        var optimalProvider = CloudProvider.AWS;
        // bestScore starts at 0 and every score is at least 10, so the first provider always
        // replaces the AWS default. On ties, the earlier provider in enumeration order is kept.
        var bestScore = 0.0;
        var reasons = new List<string>();
        
        foreach (var (provider, metrics) in performance)
        {
            var score = CalculatePerformanceScore(metrics);
            
            // Add location bonus
            if (context.Region?.StartsWith("us") == true && provider == CloudProvider.AWS)
            {
                // The region comes from the request context, which always sets us-east-1, so AWS
                // gets this bonus on every routing request. Example: AWS reporting its estimate
                // figures scores 118.684, becomes 128.684 and beats Cloudflare's 121.992.
                score += 10; // AWS has good US presence
            }
            
            // Add EU location bonus
            if (context.Region?.StartsWith("eu") == true && provider == CloudProvider.Azure)
            {
                // Region checks are case-sensitive prefix checks, so this bonus applies only to
                // regions starting with lowercase eu.
                score += 10; // Azure has strong EU presence
            }
            
            if (score > bestScore)
            {
                bestScore = score;
                optimalProvider = provider;
            }
        }
        
        reasons.Add($"Selected {optimalProvider} based on performance score: {bestScore:F1}");
        
        // Confidence is the best score divided by 100 and capped at 1.0, so a score of 128.684
        // gives 1.0. Reasoning holds a single entry naming the winner and its score.
        return new ProviderOptimizationResult
        {
            Provider = optimalProvider,
            Confidence = Math.Min(1.0, bestScore / 100.0),
            Reasoning = string.Join("; ", reasons),
            EstimatedResponseTime = performance[optimalProvider].AverageResponseTime
        };
    }
    
    /// <summary>
    /// Check provider health
    /// </summary>
    private async Task<ProviderHealthMetrics> CheckProviderHealthAsync(string distributionId, CloudProvider provider)
    {
        try
        {
            var realMetrics = await GetRealProviderMetricsAsync(provider);
            
            // Healthy means availability above 0.98 and error rate below 0.02, both compared
            // strictly. Example: Azure's fixed 0.9988 and 0.012 pass. The catch below runs only if
            // GetRealProviderMetricsAsync throws despite its own fallback, and it then reports the
            // provider as healthy.
            return new ProviderHealthMetrics
            {
                IsHealthy = realMetrics.Availability > 0.98 && realMetrics.ErrorRate < 0.02,
                ErrorRate = realMetrics.ErrorRate,
                ResponseTime = realMetrics.AverageResponseTime
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get real health metrics for provider {Provider}, using fallback", provider);
            
            // Fallback to basic health check
            return new ProviderHealthMetrics
            {
                IsHealthy = true,
                ErrorRate = 0.015,
                ResponseTime = 120
            };
        }
    }
    
    /// <summary>
    /// Calculate distribution health score based on real provider metrics
    /// </summary>
    private async Task<double> CalculateDistributionHealthAsync(string distributionId)
    {
        try
        {
            // Metrics are the same for every distribution id, so every distribution gets the same
            // score unless this call fails.
            var providerPerformance = await GetProviderPerformanceAsync(distributionId);
            
            if (!providerPerformance.Any())
            {
                return 0.9; // Default health if no metrics available
            }
            
            // Calculate weighted health score across all providers
            var totalWeight = 0.0;
            var weightedHealth = 0.0;
            
            foreach (var (provider, metrics) in providerPerformance)
            {
                // Each provider's health is availability times (1 - error rate), weighted by
                // throughput divided by 1000. Example: 900 Mbps at 0.9996 and 0.005 gives health
                // 0.994602 with weight 0.9. 650 Mbps at 0.9988 and 0.012 gives 0.986814 with
                // weight 0.65. The weighted mean is 1.5365709 / 1.55, about 0.99134.
                var providerWeight = metrics.ThroughputMbps / 1000.0; // Weight by throughput
                var providerHealth = metrics.Availability * (1.0 - metrics.ErrorRate);
                
                weightedHealth += providerHealth * providerWeight;
                totalWeight += providerWeight;
            }
            
            // A zero total throughput falls back to 0.9, the same value used when there are no
            // providers.
            var overallHealth = totalWeight > 0 ? weightedHealth / totalWeight : 0.9;
            
            return Math.Max(0.5, Math.Min(1.0, overallHealth)); // Clamp between 50% and 100%
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to calculate distribution health for {DistributionId}, using fallback", distributionId);
            return 0.88; // Fallback health score
        }
    }
    
    /// <summary>
    /// Update performance metrics
    /// </summary>
    private async Task UpdatePerformanceMetrics()
    {
        // Collects only distributions with a traffic strategy, the same set the monitor timer
        // collects.
        foreach (var distributionId in _distributionStrategies.Keys)
        {
            await CollectPerformanceMetricsAsync(distributionId);
        }
    }
    
    /// <summary>
    /// Collect performance metrics for a distribution
    /// </summary>
    private async Task CollectPerformanceMetricsAsync(string distributionId)
    {
        // Each snapshot is stamped with UTC time and replaces the previous one for the id, so no
        // older snapshots are kept.
        var metrics = new PerformanceMetrics
        {
            DistributionId = distributionId,
            Timestamp = DateTime.UtcNow,
            Metrics = await GetProviderPerformanceAsync(distributionId)
        };
        
        _performanceHistory[distributionId] = metrics;
    }
    
    /// <summary>
    /// Load orchestration configurations
    /// </summary>
    private async Task LoadOrchestrationConfigurationsAsync()
    {
        // Only logs and completes, so all dictionaries start empty and are filled only by the
        // configure methods and by failovers.
        _logger.LogInformation("Loading orchestration configurations...");
        await Task.CompletedTask;
    }
}
