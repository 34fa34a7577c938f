/*
 * Tests the multi-cloud CDN and orchestration services, checked where possible against the
 * CloudFront and CloudWatch SDK clients. Create builds a distribution for chosen providers.
 * RecordAws writes CloudFront metrics to CloudWatch, which the services then read for scoring,
 * analytics and orchestration. WaitFor gives the orchestration loop time to act. Distributions get
 * new ids each time, and status figures are compared with a reading taken first, because the
 * services are shared across tests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using Amazon.CloudFront;
using Amazon.CloudFront.Model;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using TorroZo.Services.Kortex.MultiCloud;

namespace TorroZo.Services.Kortex.Tests.MultiCloud;

[Collection(ProgramCollection.Name)]
public class MultiCloudTests(KortexFactory factory)
{
    /// <summary>
    /// The client address passed to routing and URL selection.
    /// </summary>
    private static readonly IPAddress Client = IPAddress.Parse("127.0.0.1");
    private MultiCloudCdnService Cdn => factory.Get<MultiCloudCdnService>();
    private MultiCloudOrchestrationService Orchestration => factory.Get<MultiCloudOrchestrationService>();

    [Fact]
    public async Task Creating_a_distribution_provisions_it_on_every_enabled_provider_and_keeps_it()
    {
        // All four providers are enabled, so all four must report a provider distribution.
        var distribution = await Cdn.CreateDistributionAsync("site", new MultiCloudDistributionConfig
        {
            OriginDomain = "origin.kortex.local", OriginPort = 8443,
            EnabledProviders = [CloudProvider.AWS, CloudProvider.Azure, CloudProvider.GoogleCloud, CloudProvider.Cloudflare],
        });

        Assert.Equal(DistributionStatus.Active, distribution.Status);
        Assert.Equal(4, distribution.ProviderDistributions.Count);
        var aws = distribution.ProviderDistributions[CloudProvider.AWS];
        // A separate CloudFront client with empty credentials and a default config reads back what
        // the service created.
        var listed = await new AmazonCloudFrontClient("", "", new()).ListDistributionsAsync(new ListDistributionsRequest());
        // The AWS distribution is found by the id kept in ProviderSpecificData, and its domain
        // must match the one the service recorded.
        Assert.Contains(listed.DistributionList.Items, d => d.Id == (string)aws.ProviderSpecificData["distributionId"] && d.DomainName == aws.DomainName);
        var origin = (await new AmazonCloudFrontClient("", "", new()).GetDistributionConfigAsync(new GetDistributionConfigRequest { Id = (string)aws.ProviderSpecificData["distributionId"] }))
            .DistributionConfig.Origins.Items[0].CustomOriginConfig;
        // The origin keeps OriginPort 8443 and allows HTTPS only.
        Assert.Equal((OriginProtocolPolicy.HttpsOnly, 8443), (origin.OriginProtocolPolicy, origin.HTTPSPort));
        Assert.True((await Cdn.GetOptimalCdnUrlAsync(distribution.Id, "index.html")).Success);
    }

    [Fact]
    public async Task Optimal_url_goes_to_the_provider_scored_best_on_health_metrics()
    {
        // Without metrics Azure's proximity bonus (8) beats Google's (7); Google's measured metrics
        // (75 ms, 0.6% errors, 94% cache hits) outweigh it.
        var distribution = await Create(CloudProvider.Azure, CloudProvider.GoogleCloud);
        var google = distribution.ProviderDistributions[CloudProvider.GoogleCloud];

        // The path is added to the chosen provider's domain, and the region is eu-west-1.
        var result = await Cdn.GetOptimalCdnUrlAsync(distribution.Id, "img/logo.png", Client, "eu-west-1");

        Assert.True(result.Success);
        Assert.Equal(CloudProvider.GoogleCloud, result.SelectedProvider);
        Assert.Equal($"https://{google.DomainName}/img/logo.png", result.CdnUrl);
        // An unknown distribution gives an unsuccessful result, while invalidation throws instead.
        Assert.False((await Cdn.GetOptimalCdnUrlAsync("no-such-distribution", "a")).Success);
    }

    [Fact]
    public async Task Invalidation_reaches_each_provider_with_its_own_distribution_id()
    {
        var distribution = await Create(CloudProvider.AWS, CloudProvider.Cloudflare);

        var result = await Cdn.InvalidateContentAsync(distribution.Id, ["/css/site.css", "/js/app.js"]);

        Assert.All(result.ProviderResults.Values, r => Assert.True(r.Success));
        Assert.Matches("^I[0-9A-F]{13}$", result.ProviderResults[CloudProvider.AWS].InvalidationId);
        Assert.StartsWith("cf-purge-", result.ProviderResults[CloudProvider.Cloudflare].InvalidationId);
        // Invalidating an unknown distribution throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Cdn.InvalidateContentAsync("no-such-distribution", ["/a"]));
    }

    [Fact]
    public async Task Analytics_add_up_the_providers_figures_for_the_period()
    {
        var distribution = await Create(CloudProvider.AWS, CloudProvider.Cloudflare);
        var awsId = (string)distribution.ProviderDistributions[CloudProvider.AWS].ProviderSpecificData["distributionId"];
        // Two Requests data points for this distribution, 120 and 30, add up to 150.
        await RecordAws("Requests", 120, awsId);
        await RecordAws("Requests", 30, awsId);

        var analytics = await Cdn.GetDistributionAnalyticsAsync(distribution.Id, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));

        var aws = analytics.ProviderAnalytics[CloudProvider.AWS];
        Assert.Equal(150, aws.Requests);
        // Bandwidth is checked as 1024 bytes for each of the 150 requests.
        Assert.Equal(150 * 1024, aws.BandwidthBytes);
        // No ResponseTime was recorded for this distribution, so its average is 0. IsEstimated is
        // false because the figures come from recorded metrics.
        Assert.Equal(0, aws.AverageResponseTimeMs);
        Assert.False(aws.IsEstimated);
        // With only two providers, the total is the 150 AWS requests plus 85000 from Cloudflare.
        Assert.Equal(150 + 85000, analytics.TotalRequests);
        // The error rate is the mean of the two providers' rates, 0.0075, compared to six decimal
        // places.
        Assert.Equal((0.01 + 0.005) / 2, analytics.ErrorRate, 6);
    }

    [Fact]
    public async Task Health_loop_records_each_providers_response_time()
    {
        // A provider with no recorded health reports the flat 100 ms default.
        var expected = new Dictionary<CloudProvider, double> { [CloudProvider.Azure] = 0, [CloudProvider.GoogleCloud] = 75, [CloudProvider.Cloudflare] = 65 };
        // Each provider gets a distribution of its own, so the selected URL's response time is
        // that provider's alone.
        foreach (var (provider, milliseconds) in expected)
        {
            var distribution = await Create(provider);
            Assert.Equal(milliseconds, (await Cdn.GetOptimalCdnUrlAsync(distribution.Id, "a")).ResponseTime);
        }
        var aws = await Create(CloudProvider.AWS);
        // The AWS response time is only checked to fall between 0 and 99.
        Assert.InRange((await Cdn.GetOptimalCdnUrlAsync(aws.Id, "a")).ResponseTime, 0, 99);
    }

    [Fact]
    public async Task Orchestration_configures_routes_fails_over_and_reports()
    {
        var distribution = await Create(CloudProvider.GoogleCloud, CloudProvider.Cloudflare);
        var before = await Orchestration.GetOrchestrationStatusAsync();
        // Weighted traffic and a Google-to-Cloudflare failover are set for this distribution.
        await Orchestration.ConfigureTrafficDistributionAsync(distribution.Id, new TrafficDistributionStrategy { Type = DistributionType.Weighted });
        await Orchestration.ConfigureFailoverAsync(distribution.Id, new FailoverConfiguration { PrimaryProvider = CloudProvider.GoogleCloud, FallbackProvider = CloudProvider.Cloudflare });

        // AWS's CloudWatch response time of one second leaves Cloudflare the best performer.
        await RecordAws("ResponseTime", 1000);
        var routing = await Orchestration.GetIntelligentRoutingAsync(distribution.Id, Client, "Mozilla/5.0 (Mobile)", "de-DE,de;q=0.9");
        Assert.True(routing.Success);
        Assert.Equal(CloudProvider.Cloudflare, routing.RecommendedProvider);
        // The estimate is Cloudflare's 65 ms, the same figure the health test expects.
        Assert.Equal(65, routing.EstimatedResponseTime);
        // The request context takes Mobile from the user agent and the first Accept-Language tag,
        // de-DE.
        Assert.Equal(("Mobile", "de-DE"), (routing.RequestContext!.DeviceType, routing.RequestContext.Language));
        Assert.StartsWith($"https://{distribution.ProviderDistributions[CloudProvider.Cloudflare].DomainName}/", routing.CdnUrl);

        // A manual failover from Google to Cloudflare must succeed and be marked complete.
        var failover = await Orchestration.TriggerFailoverAsync(distribution.Id, CloudProvider.GoogleCloud, CloudProvider.Cloudflare, "maintenance");
        Assert.True(failover.Success);
        Assert.True(failover.IsManual);
        Assert.NotNull(failover.CompletedAt);

        var status = await Orchestration.GetOrchestrationStatusAsync();
        // Status figures are compared with the reading taken before this test, so other tests'
        // distributions do not matter.
        Assert.Equal(before.ManagedDistributions + 1, status.ManagedDistributions);
        Assert.Equal(before.ActiveFailoverConfigurations + 1, status.ActiveFailoverConfigurations);
        Assert.InRange(status.OverallHealthScore, 0.5, 1.0);
    }

    [Fact]
    public async Task Orchestration_loop_fails_over_only_past_the_error_threshold_and_weights_providers_by_performance()
    {
        // The id has no created distribution behind it; the loop works from the configured
        // strategy and failover alone.
        var id = $"orchestrated-{Guid.NewGuid():N}";
        var strategy = new TrafficDistributionStrategy { Type = DistributionType.Intelligent };
        await Orchestration.ConfigureTrafficDistributionAsync(id, strategy);
        var failover = new FailoverConfiguration { PrimaryProvider = CloudProvider.AWS, FallbackProvider = CloudProvider.Cloudflare };
        await Orchestration.ConfigureFailoverAsync(id, failover);

        // 5% errors make AWS unhealthy but stay under the 10% threshold.
        await RecordAws("4xxErrorRate", 5);
        // The loop fills the weights of this strategy object in place. The wait ends when all four
        // providers have a weight.
        await WaitFor(() => strategy.ProviderWeights.Count == 4);
        var weights = strategy.ProviderWeights;
        Assert.True(weights[CloudProvider.AWS] < weights[CloudProvider.Azure]);
        Assert.True(weights[CloudProvider.Azure] < weights[CloudProvider.Cloudflare]);
        // The weights add up to about 100; rounding is allowed for.
        Assert.InRange(weights.Values.Sum(), 98, 102);
        // No failover line for this id shows the 5% rate stayed under the threshold.
        Assert.DoesNotContain(KortexFactory.Logs.Messages, m => m.Contains($"unhealthy for {id}"));

        // With 25% more the average is 15%: the next cycle fails over to the fallback, which then
        // serves as primary under the failover strategy, so later cycles do not fail over again.
        await RecordAws("4xxErrorRate", 25);
        await WaitFor(() => failover.PrimaryProvider == CloudProvider.Cloudflare);
        // After the failover, primary and fallback have traded places.
        Assert.Equal(CloudProvider.AWS, failover.FallbackProvider);
        Assert.Contains(KortexFactory.Logs.Messages, m => m.Contains($"Primary provider AWS is unhealthy for {id}"));
        Assert.Contains(KortexFactory.Logs.Messages, m => m.Contains($"strategy PrimaryFallback for {id}"));
        // The strategy used under failover is read through reflection from the service's private
        // dictionary. The local strategy object is not the one checked here; the stored entry for
        // this id is.
        var strategies = (ConcurrentDictionary<string, TrafficDistributionStrategy>)typeof(MultiCloudOrchestrationService)
            .GetField("_distributionStrategies", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Orchestration)!;
        Assert.Equal((DistributionType.PrimaryFallback, CloudProvider.Cloudflare), (strategies[id].Type, strategies[id].PrimaryProvider));
    }

    /// <summary>
    /// The distribution uses the fixed origin and only the given providers.
    /// </summary>
    private Task<MultiCloudDistribution> Create(params CloudProvider[] providers) =>
        Cdn.CreateDistributionAsync("site", new MultiCloudDistributionConfig { OriginDomain = "origin.kortex.local", EnabledProviders = [.. providers] });

    /// <summary>Records a metric as CloudFront does: a distribution's with its id and Region=Global.</summary>
    private static Task RecordAws(string metric, double value, string? distributionId = null) =>
        new AmazonCloudWatchClient("kortex-local", "kortex-local", Amazon.RegionEndpoint.USEast1).PutMetricDataAsync(new PutMetricDataRequest
        {
            Namespace = "AWS/CloudFront",
            MetricData = [new MetricDatum
            {
                MetricName = metric,
                Value = value,
                Dimensions = distributionId is null ? [] : [new Dimension { Name = "DistributionId", Value = distributionId }, new Dimension { Name = "Region", Value = "Global" }],
            }],
        });

    private static async Task WaitFor(Func<bool> condition)
    {
        // The condition is checked up to 150 times, one second apart. The final Assert reports a
        // timeout as a failure instead of returning quietly.
        for (var waited = 0; !condition() && waited < 150; waited++) await Task.Delay(1000);
        Assert.True(condition());
    }
}
