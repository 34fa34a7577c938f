/*
 * Keeps CDN distributions on up to four provider clients and answers URL, invalidation and
 * analytics requests across them. Creating a distribution runs every enabled provider's create
 * call at once and keeps the distribution if at least one succeeds. URL lookup keeps only
 * providers marked healthy by a background monitor, scores them from recorded metrics plus a fixed
 * per-provider bonus, and builds an https URL from the winner's domain name. Invalidation and
 * analytics run against every provider held by a distribution and merge the per-provider results.
 * Three concurrent dictionaries hold all state in memory: distributions keyed by generated id, and
 * health and metrics keyed by provider enum name, which the monitor writes and selection reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Services.Kortex;
using TorroZo.Services.Kortex.Edge;

namespace TorroZo.Services.Kortex.MultiCloud;

/// <summary>
/// Enterprise Multi-Cloud CDN Service
/// Supports AWS CloudFront, Azure CDN, Google Cloud CDN, and Cloudflare
/// </summary>
public class MultiCloudCdnService : IOEliteService
{
    private readonly ILogger<MultiCloudCdnService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// One client per provider, each built in the constructor from the same logger and
    /// configuration and later chosen by switching on the CloudProvider value.
    /// </summary>
    private readonly AwsCdnClient _awsCdnClient;
    private readonly AzureCdnClient _azureCdnClient;
    private readonly GoogleCloudCdnClient _googleCdnClient;
    private readonly CloudflareCdnClient _cloudflareCdnClient;
    
    // Multi-cloud configuration
    private readonly bool _enableFailover;
    private readonly bool _enableLoadBalancing;
    /// <summary>
    /// Delay between health-check rounds once a round finishes; a round that throws waits one
    /// minute instead.
    /// </summary>
    private readonly TimeSpan _healthCheckInterval;
    private readonly int _maxRetryAttempts;
    
    // Provider distribution tracking
    private readonly ConcurrentDictionary<string, MultiCloudDistribution> _distributions = new();
    /// <summary>
    /// Keyed by the provider's enum name, such as "AWS"; a provider with no entry yet counts as
    /// unhealthy in GetHealthyProvidersAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, CloudProviderHealth> _providerHealth = new();
    /// <summary>
    /// Written only when a health check returns non-null metrics, so the last reported metrics stay
    /// in place after a failed or metric-less check.
    /// </summary>
    private readonly ConcurrentDictionary<string, CloudProviderMetrics> _providerMetrics = new();

    /// <summary>
    /// Only reads configuration and builds the clients; no client is contacted until
    /// InitializeAsync.
    /// </summary>
    public MultiCloudCdnService(
        ILogger<MultiCloudCdnService> logger,
        IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
        
        // Load multi-cloud configuration
        _enableFailover = configuration.GetValue<bool>("TorroZo:Kortex:MultiCloud:EnableFailover", true);
        // Both flags default to true when the key is missing.
        _enableLoadBalancing = configuration.GetValue<bool>("TorroZo:Kortex:MultiCloud:EnableLoadBalancing", true);
        // The setting is in whole minutes, so a value of 5 gives a five-minute pause between
        // rounds.
        _healthCheckInterval = TimeSpan.FromMinutes(configuration.GetValue<int>("TorroZo:Kortex:MultiCloud:HealthCheckIntervalMinutes", 5));
        _maxRetryAttempts = configuration.GetValue<int>("TorroZo:Kortex:MultiCloud:MaxRetryAttempts", 3);
        
        // Initialize cloud provider clients
        _awsCdnClient = new AwsCdnClient(logger, configuration);
        _azureCdnClient = new AzureCdnClient(logger, configuration);
        _googleCdnClient = new GoogleCloudCdnClient(logger, configuration);
        _cloudflareCdnClient = new CloudflareCdnClient(logger, configuration);
    }

    /// <summary>
    /// Initialize multi-cloud CDN service
    /// </summary>
    public async Task InitializeAsync()
    {
        // Clients start one after another in this order, so if one throws, the ones after it are
        // not initialized and the health monitor is never started.
        _logger.LogInformation("Initializing Multi-Cloud CDN service...");
        
        // Initialize all cloud provider clients
        await _awsCdnClient.InitializeAsync();
        await _azureCdnClient.InitializeAsync();
        await _googleCdnClient.InitializeAsync();
        await _cloudflareCdnClient.InitializeAsync();
        
        // Load existing distributions
        await LoadExistingDistributionsAsync();
        
        // Start health monitoring
        _ = Task.Run(StartHealthMonitoringAsync);
        
        // The monitor loop was started without being awaited, so no health data may exist yet;
        // until the first round records a healthy provider, lookups fall back to every provider.
        _logger.LogInformation("Multi-Cloud CDN service initialized successfully");
        _logger.LogInformation("Failover enabled: {FailoverEnabled}, Load balancing enabled: {LoadBalancingEnabled}",
            _enableFailover, _enableLoadBalancing);
    }

    /// <summary>
    /// Create a multi-cloud distribution
    /// </summary>
    public async Task<MultiCloudDistribution> CreateDistributionAsync(
        string distributionName,
        MultiCloudDistributionConfig config)
    {
        // The id is a new GUID string, so two calls with the same name create two separate
        // distributions.
        try
        {
            _logger.LogInformation("Creating multi-cloud distribution {DistributionName}", distributionName);
            
            var distribution = new MultiCloudDistribution
            {
                Id = Guid.NewGuid().ToString(),
                Name = distributionName,
                Config = config,
                CreatedAt = DateTime.UtcNow,
                Status = DistributionStatus.Creating
            };
            
            // Create distributions on each enabled provider
            var tasks = new List<Task<CloudDistributionResult>>();
            
            // Each task starts as soon as it is added, so all provider calls run concurrently; an
            // empty provider list finishes at once and leaves the status Failed.
            foreach (var provider in config.EnabledProviders)
            {
                tasks.Add(CreateProviderDistributionAsync(provider, distribution));
            }
            
            var results = await Task.WhenAll(tasks);
            
            // Process results
            foreach (var result in results)
            {
                // Failures are logged and dropped, so ProviderDistributions holds only providers
                // whose create call returned; if a provider is listed twice, the later result
                // overwrites the earlier.
                if (result.Success)
                {
                    distribution.ProviderDistributions[result.Provider] = result.Distribution;
                    _logger.LogInformation("Successfully created distribution on {Provider}: {DistributionId}",
                        result.Provider, result.Distribution.Id);
                }
                else
                {
                    _logger.LogError("Failed to create distribution on {Provider}: {Error}",
                        result.Provider, result.ErrorMessage);
                }
            }
            
            // Update distribution status
            distribution.Status = distribution.ProviderDistributions.Any() 
                ? DistributionStatus.Active 
                : DistributionStatus.Failed;
            
            // Stored even when Failed, so later calls find it; with no providers, URL lookup
            // reports that no healthy providers are available.
            _distributions[distribution.Id] = distribution;
            
            _logger.LogInformation("Multi-cloud distribution {DistributionName} created with {ProviderCount} providers",
                distributionName, distribution.ProviderDistributions.Count);
            
            return distribution;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating multi-cloud distribution {DistributionName}", distributionName);
            // Rethrowing with a bare throw keeps the original stack trace after logging.
            throw;
        }
    }

    /// <summary>
    /// Get the optimal URL for content delivery
    /// </summary>
    public async Task<ContentDeliveryResult> GetOptimalCdnUrlAsync(
        string distributionId,
        string contentPath,
        IPAddress clientIp = null,
        string region = null)
    {
        // Failures here come back as a result with Success false and a message rather than as an
        // exception.
        try
        {
            if (!_distributions.TryGetValue(distributionId, out var distribution))
            {
                return new ContentDeliveryResult
                {
                    Success = false,
                    ErrorMessage = $"Distribution {distributionId} not found"
                };
            }
            
            // Get healthy providers
            var healthyProviders = await GetHealthyProvidersAsync(distribution);
            
            // Empty only when the distribution holds no provider distributions, because
            // GetHealthyProvidersAsync falls back to every provider when none is healthy.
            if (!healthyProviders.Any())
            {
                return new ContentDeliveryResult
                {
                    Success = false,
                    ErrorMessage = "No healthy CDN providers available"
                };
            }
            
            // Select optimal provider based on strategy
            var selectedProvider = await SelectOptimalProviderAsync(
                healthyProviders, clientIp, region, contentPath);
            
            // Generate CDN URL for the selected provider
            var cdnUrl = await GenerateCdnUrlAsync(distribution, selectedProvider, contentPath);
            
            // The response time is the selected provider's last recorded average, or 100 when no
            // metrics exist; the region is passed through unchanged.
            return new ContentDeliveryResult
            {
                Success = true,
                CdnUrl = cdnUrl,
                SelectedProvider = selectedProvider,
                Region = region,
                ResponseTime = await GetProviderResponseTimeAsync(selectedProvider, region)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting optimal CDN URL for {DistributionId}/{ContentPath}",
                distributionId, contentPath);
            
            return new ContentDeliveryResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Invalidate content across all providers
    /// </summary>
    /// <exception cref="ArgumentException">The distribution is not known.</exception>
    public async Task<MultiCloudInvalidationResult> InvalidateContentAsync(
        string distributionId,
        List<string> contentPaths)
    {
        // An unknown id throws ArgumentException, which the catch below logs and rethrows to the
        // caller.
        try
        {
            if (!_distributions.TryGetValue(distributionId, out var distribution))
            {
                throw new ArgumentException($"Distribution {distributionId} not found");
            }
            
            _logger.LogInformation("Invalidating content across {ProviderCount} providers for distribution {DistributionId}",
                distribution.ProviderDistributions.Count, distributionId);
            
            var invalidationTasks = new List<Task<CloudInvalidationResult>>();
            
            foreach (var (provider, providerDistribution) in distribution.ProviderDistributions)
            {
                // Each provider's failure becomes a result with Success false instead of an
                // exception, so WhenAll returns an entry for every provider.
                invalidationTasks.Add(InvalidateProviderContentAsync(provider, providerDistribution, contentPaths));
            }
            
            var results = await Task.WhenAll(invalidationTasks);
            
            // Keys stay unique because each provider appears once among the distribution's
            // dictionary keys.
            var multiCloudResult = new MultiCloudInvalidationResult
            {
                DistributionId = distributionId,
                ContentPaths = contentPaths,
                ProviderResults = results.ToDictionary(r => r.Provider, r => r),
                RequestedAt = DateTime.UtcNow
            };
            
            // Shown as successes over total, for example 3/4 when one provider's invalidation
            // threw.
            _logger.LogInformation("Content invalidation completed for {DistributionId}: {SuccessCount}/{TotalCount} providers succeeded",
                distributionId, results.Count(r => r.Success), results.Length);
            
            return multiCloudResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error invalidating content for distribution {DistributionId}", distributionId);
            throw;
        }
    }

    /// <summary>
    /// Get aggregated analytics across all providers
    /// </summary>
    /// <exception cref="ArgumentException">The distribution is not known.</exception>
    public async Task<MultiCloudAnalytics> GetDistributionAnalyticsAsync(
        string distributionId,
        DateTime startDate,
        DateTime endDate)
    {
        try
        {
            if (!_distributions.TryGetValue(distributionId, out var distribution))
            {
                throw new ArgumentException($"Distribution {distributionId} not found");
            }
            
            var analyticsTasks = new List<Task<CloudAnalyticsResult>>();
            
            foreach (var (provider, providerDistribution) in distribution.ProviderDistributions)
            {
                analyticsTasks.Add(GetProviderAnalyticsAsync(provider, providerDistribution, startDate, endDate));
            }
            
            // A provider whose analytics call failed returns a new empty CloudAnalytics, so its
            // default values still count in the sums and carry equal weight in the averages.
            var results = await Task.WhenAll(analyticsTasks);
            
            // The two averages are plain means over providers, not weighted by request count; a
            // provider serving few requests moves the error rate as much as a busy one.
            return new MultiCloudAnalytics
            {
                DistributionId = distributionId,
                StartDate = startDate,
                EndDate = endDate,
                ProviderAnalytics = results.ToDictionary(r => r.Provider, r => r.Analytics),
                TotalRequests = results.Sum(r => r.Analytics.Requests),
                TotalBandwidth = results.Sum(r => r.Analytics.BandwidthBytes),
                AverageResponseTime = results.Average(r => r.Analytics.AverageResponseTimeMs),
                ErrorRate = results.Average(r => r.Analytics.ErrorRate)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting analytics for distribution {DistributionId}", distributionId);
            throw;
        }
    }

    /// <summary>
    /// Every provider receives the same shared Config; an unknown enum value throws
    /// NotSupportedException, which the catch turns into a failed result like any client error.
    /// </summary>
    private async Task<CloudDistributionResult> CreateProviderDistributionAsync(
        CloudProvider provider,
        MultiCloudDistribution distribution)
    {
        try
        {
            CloudDistribution providerDistribution;
            
            switch (provider)
            {
                case CloudProvider.AWS:
                    providerDistribution = await _awsCdnClient.CreateDistributionAsync(distribution.Config);
                    break;
                    
                case CloudProvider.Azure:
                    providerDistribution = await _azureCdnClient.CreateDistributionAsync(distribution.Config);
                    break;
                    
                case CloudProvider.GoogleCloud:
                    providerDistribution = await _googleCdnClient.CreateDistributionAsync(distribution.Config);
                    break;
                    
                case CloudProvider.Cloudflare:
                    providerDistribution = await _cloudflareCdnClient.CreateDistributionAsync(distribution.Config);
                    break;
                    
                default:
                    throw new NotSupportedException($"Provider {provider} not supported");
            }
            
            return new CloudDistributionResult
            {
                Success = true,
                Provider = provider,
                Distribution = providerDistribution
            };
        }
        catch (Exception ex)
        {
            return new CloudDistributionResult
            {
                Success = false,
                Provider = provider,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Example: a distribution on AWS and Azure with only Azure recorded healthy returns [Azure];
    /// if neither is healthy or neither has been checked yet, it returns both.
    /// </summary>
    private async Task<List<CloudProvider>> GetHealthyProvidersAsync(MultiCloudDistribution distribution)
    {
        var healthyProviders = new List<CloudProvider>();
        
        foreach (var provider in distribution.ProviderDistributions.Keys)
        {
            if (_providerHealth.TryGetValue(provider.ToString(), out var health) && health.IsHealthy)
            {
                healthyProviders.Add(provider);
            }
        }
        
        // If no healthy providers, include all as fallback
        if (!healthyProviders.Any())
        {
            healthyProviders.AddRange(distribution.ProviderDistributions.Keys);
        }
        
        return healthyProviders;
    }

    /// <summary>
    /// Returns the first listed provider when only one is available or load balancing is off; that
    /// order follows the distribution's dictionary key order.
    /// </summary>
    private async Task<CloudProvider> SelectOptimalProviderAsync(
        List<CloudProvider> availableProviders,
        IPAddress clientIp,
        string region,
        string contentPath)
    {
        // The score calculation is skipped here, so a lone provider is chosen even if its score
        // would clamp to 0.
        if (availableProviders.Count == 1)
        {
            return availableProviders.First();
        }
        
        if (!_enableLoadBalancing)
        {
            return availableProviders.First();
        }
        
        // Calculate scores for each provider based on multiple factors
        var providerScores = new Dictionary<CloudProvider, double>();
        
        // Scores are computed one provider at a time; OrderByDescending is stable, so on a tie the
        // provider earlier in the list wins.
        foreach (var provider in availableProviders)
        {
            var score = await CalculateProviderScoreAsync(provider, clientIp, region, contentPath);
            providerScores[provider] = score;
        }
        
        // Return provider with highest score
        return providerScores.OrderByDescending(kvp => kvp.Value).First().Key;
    }

    /// <summary>
    /// Example: metrics of 200 ms, error rate 0.05 and cache hit rate 0.9 give 100 − 20 − 0.5 + 18
    /// = 97.5; with a client IP and region, Cloudflare then adds 12 for 109.5.
    /// </summary>
    private async Task<double> CalculateProviderScoreAsync(
        CloudProvider provider,
        IPAddress clientIp,
        string region,
        string contentPath)
    {
        // Base score from provider performance
        var score = 100.0;
        
        // Adjust based on recent performance
        if (_providerMetrics.TryGetValue(provider.ToString(), out var metrics))
        {
            // Each millisecond costs 0.1 point, so 100 ms of average response time cancels the
            // full 100-point base on its own.
            score -= metrics.AverageResponseTimeMs * 0.1; // Penalize slower responses
            score -= metrics.ErrorRate * 10; // Penalize high error rates
            score += metrics.CacheHitRate * 20; // Reward high cache hit rates
        }
        
        // Geographic proximity bonus (if IP and region available)
        if (clientIp != null && region != null)
        {
            var geoScore = await CalculateGeographicProximityScore(provider, clientIp, region);
            score += geoScore;
        }
        
        // Negative totals clamp to 0, for example 1200 ms with no other terms gives 100 − 120 =
        // −20, scored as 0; there is no upper bound.
        return Math.Max(0, score);
    }

    /// <summary>
    /// Returns a constant per provider without using the IP or region, and completes synchronously.
    /// </summary>
    private async Task<double> CalculateGeographicProximityScore(
        CloudProvider provider,
        IPAddress clientIp,
        string region)
    {
        // Fixed bonus per provider
        return provider switch
        {
            CloudProvider.AWS => 10.0,
            CloudProvider.Azure => 8.0,
            CloudProvider.GoogleCloud => 7.0,
            CloudProvider.Cloudflare => 12.0,
            _ => 5.0
        };
    }

    /// <summary>
    /// The indexer finds the provider because it comes from this distribution's keys; every branch
    /// builds the same https URL, and a contentPath starting with a slash yields a double slash.
    /// </summary>
    private async Task<string> GenerateCdnUrlAsync(
        MultiCloudDistribution distribution,
        CloudProvider provider,
        string contentPath)
    {
        var providerDistribution = distribution.ProviderDistributions[provider];
        
        // Generate provider-specific CDN URL
        return provider switch
        {
            CloudProvider.AWS => $"https://{providerDistribution.DomainName}/{contentPath}",
            CloudProvider.Azure => $"https://{providerDistribution.DomainName}/{contentPath}",
            CloudProvider.GoogleCloud => $"https://{providerDistribution.DomainName}/{contentPath}",
            CloudProvider.Cloudflare => $"https://{providerDistribution.DomainName}/{contentPath}",
            _ => throw new NotSupportedException($"Provider {provider} not supported")
        };
    }

    /// <summary>
    /// The region argument does not change the result; only the provider's last recorded average is
    /// used.
    /// </summary>
    private async Task<double> GetProviderResponseTimeAsync(CloudProvider provider, string region)
    {
        if (_providerMetrics.TryGetValue(provider.ToString(), out var metrics))
        {
            return metrics.AverageResponseTimeMs;
        }
        
        return 100.0; // Default assumption
    }

    /// <summary>
    /// AWS is addressed by the string stored under "distributionId" in ProviderSpecificData, the
    /// others by the distribution's Id; a missing key or a failed cast throws and becomes a failed
    /// result.
    /// </summary>
    private async Task<CloudInvalidationResult> InvalidateProviderContentAsync(
        CloudProvider provider,
        CloudDistribution distribution,
        List<string> contentPaths)
    {
        try
        {
            string invalidationId;
            
            switch (provider)
            {
                case CloudProvider.AWS:
                    invalidationId = await _awsCdnClient.InvalidateContentAsync((string)distribution.ProviderSpecificData["distributionId"], contentPaths);
                    break;
                    
                case CloudProvider.Azure:
                    invalidationId = await _azureCdnClient.InvalidateContentAsync(distribution.Id, contentPaths);
                    break;
                    
                case CloudProvider.GoogleCloud:
                    invalidationId = await _googleCdnClient.InvalidateContentAsync(distribution.Id, contentPaths);
                    break;
                    
                case CloudProvider.Cloudflare:
                    invalidationId = await _cloudflareCdnClient.InvalidateContentAsync(distribution.Id, contentPaths);
                    break;
                    
                default:
                    throw new NotSupportedException($"Provider {provider} not supported");
            }
            
            return new CloudInvalidationResult
            {
                Success = true,
                Provider = provider,
                InvalidationId = invalidationId,
                ContentPaths = contentPaths
            };
        }
        catch (Exception ex)
        {
            return new CloudInvalidationResult
            {
                Success = false,
                Provider = provider,
                ErrorMessage = ex.Message,
                ContentPaths = contentPaths
            };
        }
    }

    /// <summary>
    /// Uses the same per-provider id selection as invalidation; any exception yields Success false
    /// with an empty CloudAnalytics so the aggregation in GetDistributionAnalyticsAsync still has a
    /// value to read.
    /// </summary>
    private async Task<CloudAnalyticsResult> GetProviderAnalyticsAsync(
        CloudProvider provider,
        CloudDistribution distribution,
        DateTime startDate,
        DateTime endDate)
    {
        try
        {
            CloudAnalytics analytics;
            
            switch (provider)
            {
                case CloudProvider.AWS:
                    analytics = await _awsCdnClient.GetAnalyticsAsync((string)distribution.ProviderSpecificData["distributionId"], startDate, endDate);
                    break;
                    
                case CloudProvider.Azure:
                    analytics = await _azureCdnClient.GetAnalyticsAsync(distribution.Id, startDate, endDate);
                    break;
                    
                case CloudProvider.GoogleCloud:
                    analytics = await _googleCdnClient.GetAnalyticsAsync(distribution.Id, startDate, endDate);
                    break;
                    
                case CloudProvider.Cloudflare:
                    analytics = await _cloudflareCdnClient.GetAnalyticsAsync(distribution.Id, startDate, endDate);
                    break;
                    
                default:
                    throw new NotSupportedException($"Provider {provider} not supported");
            }
            
            return new CloudAnalyticsResult
            {
                Success = true,
                Provider = provider,
                Analytics = analytics
            };
        }
        catch (Exception ex)
        {
            return new CloudAnalyticsResult
            {
                Success = false,
                Provider = provider,
                ErrorMessage = ex.Message,
                Analytics = new CloudAnalytics()
            };
        }
    }

    /// <summary>
    /// Logs and awaits an already completed task, so it returns without adding anything to
    /// _distributions.
    /// </summary>
    private async Task LoadExistingDistributionsAsync()
    {
        _logger.LogInformation("Loading existing multi-cloud distributions...");
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs for the life of the process: one health round, then the configured delay; exceptions
    /// that escape a round are logged and followed by a one-minute wait before the next try.
    /// </summary>
    private async Task StartHealthMonitoringAsync()
    {
        while (true)
        {
            try
            {
                await CheckProviderHealthAsync();
                await Task.Delay(_healthCheckInterval);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during health monitoring");
                await Task.Delay(TimeSpan.FromMinutes(1)); // Retry after 1 minute on error
            }
        }
    }

    /// <summary>
    /// All four providers are checked concurrently each round, whether or not any distribution uses
    /// them, so each round writes a health entry for each of the four.
    /// </summary>
    private async Task CheckProviderHealthAsync()
    {
        var healthChecks = new List<Task>
        {
            CheckProviderHealthAsync(CloudProvider.AWS, _awsCdnClient),
            CheckProviderHealthAsync(CloudProvider.Azure, _azureCdnClient),
            CheckProviderHealthAsync(CloudProvider.GoogleCloud, _googleCdnClient),
            CheckProviderHealthAsync(CloudProvider.Cloudflare, _cloudflareCdnClient)
        };
        
        await Task.WhenAll(healthChecks);
    }

    /// <summary>
    /// The client is typed dynamic, so CheckHealthAsync and the fields read from its result are
    /// resolved at runtime; any failure, including a missing member, lands in the catch.
    /// </summary>
    private async Task CheckProviderHealthAsync(CloudProvider provider, dynamic client)
    {
        try
        {
            var health = await client.CheckHealthAsync();
            _providerHealth[provider.ToString()] = new CloudProviderHealth
            {
                Provider = provider,
                IsHealthy = health.IsHealthy,
                ResponseTime = health.ResponseTime,
                LastChecked = DateTime.UtcNow,
                ErrorMessage = health.ErrorMessage
            };
            
            // Update metrics if available
            if (health.Metrics != null)
            {
                // Replaced only when metrics are present, so a health result without them leaves
                // the previous metrics used for scoring.
                _providerMetrics[provider.ToString()] = health.Metrics;
            }
        }
        catch (Exception ex)
        {
            // A failed check records the provider unhealthy with zero response time and leaves its
            // metrics untouched, so GetHealthyProvidersAsync excludes it unless every provider is
            // unhealthy.
            _providerHealth[provider.ToString()] = new CloudProviderHealth
            {
                Provider = provider,
                IsHealthy = false,
                ResponseTime = TimeSpan.Zero,
                LastChecked = DateTime.UtcNow,
                ErrorMessage = ex.Message
            };
        }
    }
}
