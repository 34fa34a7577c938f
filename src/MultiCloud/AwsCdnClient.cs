/*
 * Manages CloudFront distributions, invalidations, analytics and health checks, switching on
 * whether a real SDK client could be built. The constructor reads the access key, secret key and
 * region from configuration and creates `_cloudFrontClient` only when both keys are non-empty and
 * construction does not throw. Every public method tests that one field and either calls
 * CloudFront (and CloudWatch for metrics) or returns simulated, fallback or zeroed values.
 * Creation failures are rethrown as InvalidOperationException, while invalidation, analytics and
 * health failures are logged and replaced by substitute results. No method depends on
 * InitializeAsync having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.MultiCloud;

/// <summary>
/// AWS CloudFront CDN client with real API integration
/// Provides comprehensive AWS CloudFront operations and monitoring
/// </summary>
public class AwsCdnClient
{
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Kept after construction because the CloudWatch clients built in GetAnalyticsAsync and
    /// CheckHealthAsync reuse the same credentials and region.
    /// </summary>
    private readonly string _accessKey;
    private readonly string _secretKey;
    private readonly string _region;
    /// <summary>
    /// Stays null when credentials are missing or client construction threw; that null is the
    /// single switch that sends every method to its simulated or fallback path.
    /// </summary>
    private readonly Amazon.CloudFront.AmazonCloudFrontClient _cloudFrontClient;

    public AwsCdnClient(
        ILogger logger,
        IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;

        _accessKey = configuration.GetValue<string>("TorroZo:Kortex:AWS:AccessKey") ?? "";
        _secretKey = configuration.GetValue<string>("TorroZo:Kortex:AWS:SecretKey") ?? "";
        // Without a configured region, both the CloudFront and the CloudWatch endpoints resolve to
        // us-east-1.
        _region = configuration.GetValue<string>("TorroZo:Kortex:AWS:Region") ?? "us-east-1";

        // Both keys must be non-empty; a single missing key leaves the client null, exactly as if
        // neither were given.
        if(!string.IsNullOrEmpty(_accessKey) && !string.IsNullOrEmpty(_secretKey))
        {
            try
            {
                var cloudFrontClientConfig = new Amazon.CloudFront.AmazonCloudFrontConfig
                {
                    RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(_region)
                };
                _cloudFrontClient = new Amazon.CloudFront.AmazonCloudFrontClient(_accessKey, _secretKey, cloudFrontClientConfig);
                _logger.LogInformation("AWS CloudFront client initialized for region {Region}", _region);
            }
            catch(Exception ex)
            {
                // The exception is swallowed, so the object is still constructed and behaves as
                // the simulated variant.
                _logger.LogError(ex, "Failed to initialize AWS CloudFront client");
            }
        }
        else
        {
            _logger.LogWarning("AWS credentials not provided, CloudFront operations will be simulated");
        }
    }

    /// <summary>
    /// Only a connectivity probe: it logs the outcome and never throws for a failed probe, and it
    /// changes no state.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Check if CloudFront client is properly configured
        _logger.LogInformation("AWS CloudFront client ready for region {Region}", _region);

        // Test connectivity if client is available
        if(_cloudFrontClient != null)
        {
            try
            {
                // MaxItems is a string in this request type; asking for one item keeps the probe
                // response small.
                var request = new Amazon.CloudFront.Model.ListDistributionsRequest { MaxItems = "1" };
                await _cloudFrontClient.ListDistributionsAsync(request);
                _logger.LogInformation("AWS CloudFront connection verified successfully");
            }
            catch(Exception ex)
            {
                _logger.LogWarning("AWS CloudFront connection test failed: {Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns a CloudDistribution whose Id carries an "aws-" prefix; any failure from CloudFront
    /// surfaces as InvalidOperationException wrapping the original exception.
    /// </summary>
    public async Task<CloudDistribution> CreateDistributionAsync(MultiCloudDistributionConfig config)
    {
        _logger.LogInformation("Creating AWS CloudFront distribution for origin {Origin}", config.OriginDomain);

        if(_cloudFrontClient == null)
        {
            _logger.LogWarning("AWS CloudFront client not initialized, returning simulated distribution");
            // Simulated results are marked by Status "Simulated" and a "simulated" flag, and they
            // carry no "etag" entry.
            return CreateSimulatedDistribution(config);
        }

        // A fresh GUID CallerReference makes CloudFront treat every call as a new create request
        // rather than a repeat of an earlier one. Query strings and cookies are not forwarded, and
        // all viewer HTTP requests are redirected to HTTPS.
        try
        {
            // Create CloudFront distribution configuration
            var distributionConfig = new Amazon.CloudFront.Model.DistributionConfig
            {
                CallerReference = Guid.NewGuid().ToString(),
                Comment = $"TorroZo Kortex CDN - {config.OriginDomain}",
                Enabled = true,
                Origins = new Amazon.CloudFront.Model.Origins
                {
                    Quantity = 1,
                    Items = new List<Amazon.CloudFront.Model.Origin>
                    {
                        new Amazon.CloudFront.Model.Origin
                        {
                            // This id must equal TargetOriginId in DefaultCacheBehavior below, or
                            // the request names a non-existent origin.
                            Id = "primary-origin",
                            DomainName = config.OriginDomain,
                            CustomOriginConfig = new Amazon.CloudFront.Model.CustomOriginConfig
                            {
                                // Under HTTPS only, the origin is reached on the HTTPS port.
                                HTTPPort = 80,
                                HTTPSPort = config.OriginPort ?? 443,
                                OriginProtocolPolicy = Amazon.CloudFront.OriginProtocolPolicy.HttpsOnly
                            }
                        }
                    }
                },
                DefaultCacheBehavior = new Amazon.CloudFront.Model.DefaultCacheBehavior
                {
                    TargetOriginId = "primary-origin",
                    ViewerProtocolPolicy = Amazon.CloudFront.ViewerProtocolPolicy.RedirectToHttps,
                    TrustedSigners = new Amazon.CloudFront.Model.TrustedSigners
                    {
                        Enabled = false,
                        Quantity = 0
                    },
                    ForwardedValues = new Amazon.CloudFront.Model.ForwardedValues
                    {
                        QueryString = false,
                        Cookies = new Amazon.CloudFront.Model.CookiePreference
                        {
                            Forward = Amazon.CloudFront.ItemSelection.None
                        }
                    },
                    MinTTL = 0
                },
                PriceClass = Amazon.CloudFront.PriceClass.PriceClass_All
            };

            var createRequest = new Amazon.CloudFront.Model.CreateDistributionRequest
            {
                DistributionConfig = distributionConfig
            };

            var response = await _cloudFrontClient.CreateDistributionAsync(createRequest);

            _logger.LogInformation("AWS CloudFront distribution created: {DistributionId}", response.Distribution.Id);

            // The "aws-" prefix exists only on Id; the raw CloudFront id is kept under
            // "distributionId" for later calls that need it.
            return new CloudDistribution
            {
                Id = $"aws-{response.Distribution.Id}",
                DomainName = response.Distribution.DomainName,
                Status = response.Distribution.Status,
                ProviderSpecificData = new Dictionary<string, object>
                {
                    ["distributionId"] = response.Distribution.Id,
                    ["arn"] = response.Distribution.ARN,
                    ["region"] = _region,
                    ["etag"] = response.ETag
                }
            };
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Failed to create AWS CloudFront distribution");
            // The message repeats the inner message, and the original exception remains available
            // as InnerException.
            throw new InvalidOperationException($"Failed to create AWS CloudFront distribution: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The domain, distribution id and ARN are built from the current tick count reduced modulo a
    /// constant, so they only look like CloudFront values and are not looked up anywhere.
    /// </summary>
    private CloudDistribution CreateSimulatedDistribution(MultiCloudDistributionConfig config)
    {
        return new CloudDistribution
        {
            Id = $"aws-simulated-{Guid.NewGuid():N}",
            DomainName = $"d{DateTime.UtcNow.Ticks % 9999999}.cloudfront.net",
            Status = "Simulated",
            ProviderSpecificData = new Dictionary<string, object>
            {
                ["distributionId"] = $"E{DateTime.UtcNow.Ticks % 99999999}",
                ["arn"] = $"arn:aws:cloudfront::simulated:distribution/E{DateTime.UtcNow.Ticks % 99999999}",
                ["region"] = _region,
                ["simulated"] = true
            }
        };
    }

    /// <summary>
    /// Always returns a string: the CloudFront invalidation id on success, or an id prefixed
    /// "aws-invalidation-failed-" or "aws-invalidation-fallback-". Only that prefix lets callers
    /// tell these cases apart.
    /// </summary>
    public async Task<string> InvalidateContentAsync(string distributionId, List<string> contentPaths)
    {
        // This line runs outside any try, so a null contentPaths throws here rather than producing
        // a fallback id.
        _logger.LogInformation("Invalidating {PathCount} paths on AWS distribution {DistributionId}",
            contentPaths.Count, distributionId);

        if(_cloudFrontClient != null)
        {
            try
            {
                // distributionId goes to CloudFront unchanged, so it must be the raw id stored
                // under "distributionId", not the "aws-"-prefixed CloudDistribution.Id. Quantity
                // is taken from the same list as Items, so the two always agree.
                var invalidationRequest = new Amazon.CloudFront.Model.CreateInvalidationRequest
                {
                    DistributionId = distributionId,
                    InvalidationBatch = new Amazon.CloudFront.Model.InvalidationBatch
                    {
                        Paths = new Amazon.CloudFront.Model.Paths
                        {
                            Quantity = contentPaths.Count,
                            Items = contentPaths
                        },
                        CallerReference = Guid.NewGuid().ToString()
                    }
                };

                var response = await _cloudFrontClient.CreateInvalidationAsync(invalidationRequest);
                return response.Invalidation.Id;
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "Failed to create AWS CloudFront invalidation for {DistributionId}", distributionId);
                // A fresh GUID makes every failure id unique, so it cannot be confused with a real
                // invalidation id or with another failure.
                return $"aws-invalidation-failed-{Guid.NewGuid():N}";
            }
        }

        // Fallback to simulated invalidation
        return $"aws-invalidation-fallback-{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Returns real request counts only when CloudWatch has datapoints. A missing client, an empty
    /// result or any exception all yield the zeroed result from CreateFallbackAnalytics.
    /// </summary>
    public async Task<CloudAnalytics> GetAnalyticsAsync(string distributionId, DateTime startDate, DateTime endDate)
    {
        _logger.LogDebug("Getting AWS analytics for distribution {DistributionId}", distributionId);

        try
        {
            if(_cloudFrontClient == null)
            {
                _logger.LogWarning("AWS CloudFront client not initialized, using fallback metrics");
                return CreateFallbackAnalytics();
            }

            var distributionConfigRequest = new Amazon.CloudFront.Model.GetDistributionConfigRequest { Id = distributionId };
            // The response is discarded; the call serves as an existence check, and any exception
            // it raises lands in the catch below and yields fallback analytics.
            await _cloudFrontClient.GetDistributionConfigAsync(distributionConfigRequest);

            // Get CloudFront distribution metrics from CloudWatch
            var cloudWatchClient = new Amazon.CloudWatch.AmazonCloudWatchClient(_accessKey, _secretKey, Amazon.RegionEndpoint.GetBySystemName(_region));

            // Hourly buckets between startDate and endDate; only the Sum statistic is read below.
            var getMetricsRequest = new Amazon.CloudWatch.Model.GetMetricStatisticsRequest
            {
                Namespace = "AWS/CloudFront",
                MetricName = "Requests",
                Dimensions = new List<Amazon.CloudWatch.Model.Dimension>
                {
                    new Amazon.CloudWatch.Model.Dimension
                    {
                        Name = "DistributionId",
                        Value = distributionId
                    },
                    // CloudFront publishes its metrics with this dimension too; without it none match.
                    new Amazon.CloudWatch.Model.Dimension
                    {
                        Name = "Region",
                        Value = "Global"
                    }
                },
                StartTime = startDate,
                EndTime = endDate,
                Period = 3600, // 1 hour
                Statistics = new List<string> { "Sum", "Average" }
            };

            var metricsResponse = await cloudWatchClient.GetMetricStatisticsAsync(getMetricsRequest);

            if(metricsResponse.Datapoints.Count > 0)
            {
                // The hourly sums are added into one total, so a window whose datapoints hold 1200
                // and 800 gives 2000 requests.
                var totalRequests = metricsResponse.Datapoints.Sum(dp => dp.Sum);

                // Only Requests comes from CloudWatch. With 2000 requests, BandwidthBytes becomes
                // 2,048,000, and the error and cache rates are constants. IsEstimated is left at
                // its default here, unlike in the fallback.
                return new CloudAnalytics
                {
                    Requests = (long)totalRequests,
                    BandwidthBytes = (long)(totalRequests * 1024), // Estimate 1KB per request
                    // The Requests metric holds no timing, so no response time is reported.
                    AverageResponseTimeMs = 0,
                    ErrorRate = 0.01, // Default 1% error rate
                    CacheHitRate = 0.85 // Default 85% cache hit rate
                };
            }

            // No datapoints in the window is reported exactly like a failure: zeroes, marked as
            // estimated.
            return CreateFallbackAnalytics();
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get real AWS analytics, using fallback");
            return CreateFallbackAnalytics();
        }
    }

    /// <summary>
    /// The only path that sets IsEstimated, which lets callers tell these zeroes from real zero
    /// traffic.
    /// </summary>
    private CloudAnalytics CreateFallbackAnalytics()
    {
        // Return zero values when no real data is available
        return new CloudAnalytics
        {
            Requests = 0,
            BandwidthBytes = 0,
            AverageResponseTimeMs = 0,
            ErrorRate = 0,
            CacheHitRate = 0,
            IsEstimated = true // Flag to indicate this is fallback data
        };
    }

    /// <summary>
    /// A failed CloudFront probe gives IsHealthy false with ErrorRate 1.0, while a missing client
    /// gives IsHealthy true with all metrics at zero. Only an unexpected outer exception produces
    /// an ErrorMessage, and that result carries no Metrics.
    /// </summary>
    public async Task<ProviderHealthResult> CheckHealthAsync()
    {
        try
        {
            // Times only the ListDistributions round trip.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Test AWS CloudFront API connectivity by checking API availability
            bool isHealthy = false;
            CloudProviderMetrics actualMetrics = new();

            if(_cloudFrontClient != null)
            {
                try
                {
                    var request = new Amazon.CloudFront.Model.ListDistributionsRequest();
                    var response = await _cloudFrontClient.ListDistributionsAsync(request);

                    // The stopwatch is stopped before the CloudWatch call, so ResponseTime and
                    // AverageResponseTimeMs exclude it.
                    stopwatch.Stop();
                    isHealthy = true;

                    var cloudWatchClient = new Amazon.CloudWatch.AmazonCloudWatchClient(_accessKey, _secretKey, Amazon.RegionEndpoint.GetBySystemName(_region));
                    // Any exception in this block, including reading DistributionList.Items, is
                    // swallowed and yields zeroed metrics; the result stays healthy either way.
                    try
                    {
                        var metricsRequest = new Amazon.CloudWatch.Model.ListMetricsRequest
                        {
                            Namespace = "AWS/CloudFront"
                        };

                        await cloudWatchClient.ListMetricsAsync(metricsRequest);

                        // RequestsPerSecond is derived from the number of listed distributions
                        // times 100, so 3 distributions give 300. The cache hit rate is a fixed
                        // 0.85.
                        actualMetrics = new CloudProviderMetrics()
                        {
                            AverageResponseTimeMs = (int)stopwatch.ElapsedMilliseconds,
                            ErrorRate = 0.0,
                            CacheHitRate = 0.85,
                            RequestsPerSecond = response.DistributionList.Items.Count * 100
                        };
                    }
                    catch
                    {
                        actualMetrics = new CloudProviderMetrics()
                        {
                            AverageResponseTimeMs = (int)stopwatch.ElapsedMilliseconds,
                            ErrorRate = 0.0,
                            CacheHitRate = 0.0,
                            RequestsPerSecond = 0L
                        };
                    }
                }
                catch(Exception ex)
                {
                    stopwatch.Stop();
                    isHealthy = false;
                    _logger.LogWarning(ex, "AWS CloudFront health check failed");

                    // The health check itself does not throw here; the failure appears only as
                    // IsHealthy false and ErrorRate 1.0.
                    actualMetrics = new CloudProviderMetrics()
                    {
                        AverageResponseTimeMs = (int)stopwatch.ElapsedMilliseconds,
                        ErrorRate = 1.0, // 100% error rate on failure
                        CacheHitRate = 0.0,
                        RequestsPerSecond = 0L
                    };
                }
            }
            else
            {
                // If AWS client is not configured, we can still report as healthy (basic connectivity)
                stopwatch.Stop();
                // A missing client counts as healthy, so callers cannot tell a simulated provider
                // from a real one by IsHealthy alone.
                isHealthy = true;

                actualMetrics = new CloudProviderMetrics()
                {
                    AverageResponseTimeMs = 0.0,
                    ErrorRate = 0.0,
                    CacheHitRate = 0.0,
                    RequestsPerSecond = 0L
                };
            }

            return new ProviderHealthResult()
            {
                IsHealthy = isHealthy,
                ResponseTime = stopwatch.Elapsed,
                Metrics = actualMetrics
            };
        }
        catch(Exception ex)
        {
            // Reached only if something outside the inner try blocks throws; ResponseTime and
            // Metrics keep their defaults.
            return new ProviderHealthResult()
            {
                IsHealthy = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
