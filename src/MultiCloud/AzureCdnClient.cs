// TorroZo.Services.Kortex/MultiCloud/AzureCdnClient.cs
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using TorroZo.Services.Kortex.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorroZo.Services.Kortex.MultiCloud;

// Simplified Azure CDN client (production would use Azure SDK or REST API)
public class AzureCdnClient
{
    /// <summary>
    /// Builds Azure CDN results locally from configuration and fresh Guids, with no network call.
    /// The constructor reads the Azure settings once, and each public method logs its inputs and
    /// returns a new object. All fields are readonly and set in the constructor, so InitializeAsync
    /// and the other calls share no changing state and can run in any order.
    /// </summary>
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly string _subscriptionId;
    private readonly string _tenantId;
    private readonly string _clientId;
    private readonly string _clientSecret;

    public AzureCdnClient(ILogger logger, IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
        // Each missing setting becomes an empty string rather than null, so later reads of these
        // fields never see null.
        _subscriptionId = configuration.GetValue<string>("TorroZo:Kortex:Azure:SubscriptionId") ?? "";
        _tenantId = configuration.GetValue<string>("TorroZo:Kortex:Azure:TenantId") ?? "";
        _clientId = configuration.GetValue<string>("TorroZo:Kortex:Azure:ClientId") ?? "";
        _clientSecret = configuration.GetValue<string>("TorroZo:Kortex:Azure:ClientSecret") ?? "";
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Azure CDN client for subscription {SubscriptionId}", _subscriptionId);
        await Task.CompletedTask;
    }

    public async Task<CloudDistribution> CreateDistributionAsync(MultiCloudDistributionConfig config)
    {
        _logger.LogInformation("Creating Azure CDN profile and endpoint for origin {Origin}", config.OriginDomain);
        // Id, DomainName and endpointName each use their own Guid, so the host name cannot be
        // derived from the Id. The endpoint name keeps only the first 8 hex characters of its
        // Guid. profileName carries only the UTC day, so every distribution created on the same
        // day gets the same profile name.
        return new CloudDistribution
        {
            Id = $"azure-{Guid.NewGuid():N}",
            DomainName = $"{Guid.NewGuid():N}.azureedge.net",
            Status = "Creating",
            ProviderSpecificData = new Dictionary<string, object>
            {
                ["profileName"] = $"cdn-profile-{DateTime.UtcNow:yyyyMMdd}",
                ["endpointName"] = $"cdn-endpoint-{Guid.NewGuid().ToString("N")[..8]}",
                ["resourceGroup"] = "torrozo-kortex-rg",
                ["location"] = "Global"
            }
        };
    }

    public async Task<string> InvalidateContentAsync(string distributionId, List<string> contentPaths)
    {
        // The paths are only counted for this log entry, and a null list faults the returned task.
        // The purge id is a fresh Guid unrelated to distributionId.
        _logger.LogInformation("Purging {PathCount} paths on Azure CDN endpoint {DistributionId}",
            contentPaths.Count, distributionId);
        // Simulate Azure purge API call
        await Task.CompletedTask;
        return $"azure-purge-{Guid.NewGuid():N}";
    }

    public async Task<CloudAnalytics> GetAnalyticsAsync(string distributionId, DateTime startDate, DateTime endDate)
    {
        _logger.LogDebug("Getting Azure CDN analytics for endpoint {DistributionId}", distributionId);
        
        // The normal path and the catch return identical all-zero metrics with IsEstimated set.
        // Callers therefore cannot tell a failure from an empty result by the values alone.
        try
        {
            _logger.LogInformation("Azure CDN analytics integration not configured - returning empty metrics");
            
            // Return empty metrics when analytics are not available
            return new CloudAnalytics
            {
                Requests = 0, // No data available without proper integration
                BandwidthBytes = 0,
                AverageResponseTimeMs = 0.0,
                ErrorRate = 0.0,
                CacheHitRate = 0.0,
                IsEstimated = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Azure CDN analytics");
            
            return new CloudAnalytics
            {
                Requests = 0,
                BandwidthBytes = 0,
                AverageResponseTimeMs = 0.0,
                ErrorRate = 0.0,
                CacheHitRate = 0.0,
                IsEstimated = true
            };
        }
    }

    public async Task<ProviderHealthResult> CheckHealthAsync()
    {
        try
        {
            // The stopwatch stops right after it starts, so ResponseTime is near zero and the int
            // cast of ElapsedMilliseconds is normally 0.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Simulate Azure CDN health check
            timer.Stop();
            
            return new ProviderHealthResult
            {
                IsHealthy = true,
                ResponseTime = timer.Elapsed,
                Metrics = new CloudProviderMetrics
                {
                    AverageResponseTimeMs = (int)timer.ElapsedMilliseconds,
                    ErrorRate = 0.0,
                    CacheHitRate = 0.0,
                    RequestsPerSecond = 0
                }
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes an unhealthy result that carries only the message, with
            // Metrics left null.
            return new ProviderHealthResult { IsHealthy = false, ErrorMessage = ex.Message };
        }
    }
}
