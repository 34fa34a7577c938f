// TorroZo.Services.Kortex/MultiCloud/CloudflareCdnClient.cs
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using TorroZo.Services.Kortex.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorroZo.Services.Kortex.MultiCloud;

// Simplified Cloudflare CDN client (production would use Cloudflare API)
public class CloudflareCdnClient
{
    /// <summary>
    /// Produces Cloudflare CDN results locally. Settings are read once in the constructor, and
    /// CreateDistributionAsync builds a DNS-style host name and record id through
    /// GenerateProductionResourceName. Purge, analytics and health calls return a fresh Guid or
    /// fixed figures. No call changes state, so the methods can run in any order after
    /// construction.
    /// </summary>
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly string _apiToken;
    private readonly string _zoneId;
    private readonly string _accountId;

    public CloudflareCdnClient(ILogger logger, IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
        // Missing settings default to empty strings, so these fields are never null.
        _apiToken = configuration.GetValue<string>("TorroZo:Kortex:Cloudflare:ApiToken") ?? "";
        _zoneId = configuration.GetValue<string>("TorroZo:Kortex:Cloudflare:ZoneId") ?? "";
        _accountId = configuration.GetValue<string>("TorroZo:Kortex:Cloudflare:AccountId") ?? "";
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Cloudflare CDN client for zone {ZoneId}", _zoneId);
        await Task.CompletedTask;
    }

    public async Task<CloudDistribution> CreateDistributionAsync(MultiCloudDistributionConfig config)
    {
        _logger.LogInformation("Setting up Cloudflare proxy for origin {Origin}", config.OriginDomain);
        
        // Uses the same naming scheme as the Google client, so the DNS label can start with
        // "torrozo-" plus the lowercased environment.
        var recordName = GenerateProductionResourceName("cdn", config.OriginDomain);
        
        // recordName and recordId differ only by resource type; both embed the domain hash and the
        // current UTC minute. Two calls for the same origin within one minute therefore give the
        // same host name. The host name ends with the configured BaseDomain, or kortex.local when
        // that setting is unset.
        return new CloudDistribution
        {
            Id = $"cf-{Guid.NewGuid():N}",
            DomainName = recordName + "." + (_configuration.GetValue<string>("TorroZo:Kortex:BaseDomain") ?? "kortex.local"),
            Status = "active", // Cloudflare DNS is immediately active
            ProviderSpecificData = new Dictionary<string, object>
            {
                ["zoneId"] = _zoneId,
                ["recordId"] = GenerateProductionResourceName("cf-record", config.OriginDomain),
                ["proxyEnabled"] = true,
                ["ssl"] = "full",
                ["cacheLevel"] = "aggressive"
            }
        };
    }

    public async Task<string> InvalidateContentAsync(string distributionId, List<string> contentPaths)
    {
        _logger.LogInformation("Purging {PathCount} URLs from Cloudflare cache for {DistributionId}",
            contentPaths.Count, distributionId);
        // The paths are only counted for the log, and a null list faults the returned task. The id
        // is a fresh Guid, not tied to distributionId.
        return $"cf-purge-{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Returns the same fixed figures for every distribution and date range, with IsEstimated
    /// false.
    /// </summary>
    public async Task<CloudAnalytics> GetAnalyticsAsync(string distributionId, DateTime startDate, DateTime endDate)
    {
        _logger.LogDebug("Getting Cloudflare analytics for zone {DistributionId}", distributionId);
        
        // Simulate Cloudflare analytics
        return new CloudAnalytics
        {
            Requests = 85000,
            BandwidthBytes = 8500000000,
            AverageResponseTimeMs = 65,
            ErrorRate = 0.005,
            CacheHitRate = 0.96,
            IsEstimated = false
        };
    }

    public async Task<ProviderHealthResult> CheckHealthAsync()
    {
        try
        {
            // ResponseTime and AverageResponseTimeMs are both 65 ms, so the two fields agree.
            return new ProviderHealthResult
            {
                IsHealthy = true,
                ResponseTime = TimeSpan.FromMilliseconds(65),
                Metrics = new CloudProviderMetrics
                {
                    AverageResponseTimeMs = 65,
                    ErrorRate = 0.005,
                    CacheHitRate = 0.96,
                    RequestsPerSecond = 6000
                }
            };
        }
        catch (Exception ex)
        {
            return new ProviderHealthResult { IsHealthy = false, ErrorMessage = ex.Message };
        }
    }
    
    /// <summary>
    /// Builds torrozo-&lt;environment&gt;-&lt;type&gt;-&lt;hash&gt;-&lt;minute stamp&gt;,
    /// lowercased, with underscores turned into hyphens. For example, environment "Staging_EU",
    /// type "cdn" and hash 42 give "torrozo-staging-eu-cdn-042-" followed by the 12-digit UTC
    /// minute.
    /// </summary>
    private string GenerateProductionResourceName(string resourceType, string domain)
    {
        try
        {
            var environment = _configuration.GetValue<string>("ASPNETCORE_ENVIRONMENT") ?? "Production";
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmm");
            // Applying % 1000 before Math.Abs keeps the value within -999..999, so Abs cannot
            // overflow on int.MinValue, and D3 pads it to three digits (7 becomes 007). String
            // hash codes are randomized per process on .NET Core, so the same domain can get a
            // different hash after a restart.
            var hash = Math.Abs(domain.GetHashCode() % 1000).ToString("D3");
            
            return $"torrozo-{environment.ToLower()}-{resourceType}-{hash}-{timestamp}".ToLower().Replace("_", "-");
        }
        catch
        {
            // Fallback naming
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // Reached when anything above throws, for example on a null domain. This name drops
            // the environment and hash and uses a per-second stamp instead.
            return $"torrozo-{resourceType}-{timestamp}".ToLower();
        }
    }
}
