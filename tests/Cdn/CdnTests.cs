/*
 * Tests the CDN services of the shared program against live local servers: LiveHttpServer origins
 * and edges, the moto S3 endpoints listed in the settings, and a TLS content server. Configure
 * saves a configuration and refreshes CdnService, so the edge health monitor starts checking the
 * new servers. Replication, failover decisions and SLA metrics are then read back from their
 * services. Many counts are checked as lower bounds because these services keep state that every
 * test in the collection adds to.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Services.Kortex.Cdn;
using TorroZo.Services.Kortex.Configuration;
using CdnConfiguration = TorroZo.Common.Kortex.Cdn.CdnConfiguration;

namespace TorroZo.Services.Kortex.Tests.Cdn;

[Collection(ProgramCollection.Name)]
public class CdnTests(KortexFactory factory)
{
    /// <summary>
    /// Lower-case hex of the SHA-256 of the URL's UTF-8 bytes, always 64 characters; it is the key
    /// under which content is found in S3, as the fetches below show.
    /// </summary>
    private static string ContentId(string url) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();

    private static CdnEdgeServer Edge(string region, int port, string host = "127.0.0.1") => new() { Host = host, Port = port, Region = region };

    /// <summary>Stores a configuration and refreshes the CDN service, so the edge health monitor checks its servers.</summary>
    private async Task<CdnConfiguration> Configure(string domain, params CdnEdgeServer[] servers)
    {
        var config = new CdnConfiguration { Domain = domain, Geographic = new() { EdgeServers = [.. servers] } };
        await factory.Get<CdnRepository>().SaveAsync(config);
        await factory.Get<CdnService>().RefreshConfigurationAsync();
        return config;
    }

    [Fact]
    public async Task S3_endpoints_from_settings_are_ordered_by_health_then_priority_and_hold_content()
    {
        var s3 = factory.Get<S3Service>();
        // Healthy endpoints come first, then lower priority numbers: no-bucket (0) comes before
        // main (1), though listed after it. The 404 endpoint is Unhealthy and the closed port
        // Dead, and both follow.
        Assert.Equal(["no-bucket", "main", "unhealthy", "dead"], s3.GetAllEndpoints().Select(e => e.Name));
        Assert.Equal([S3EndpointHealth.Healthy, S3EndpointHealth.Healthy, S3EndpointHealth.Unhealthy, S3EndpointHealth.Dead],
            s3.GetAllEndpoints().Select(e => e.HealthStatus));
        var main = s3.GetHealthyEndpoints().Single(e => e.Name == "main");

        Assert.True(await s3.StoreContentAsync(main, "job1", "stored"u8.ToArray()));
        // GetHealthyEndpoints()[0] is no-bucket, whose bucket does not exist, so the store reports
        // false instead of throwing.
        Assert.False(await s3.StoreContentAsync(s3.GetHealthyEndpoints()[0], "job1", "stored"u8.ToArray()));
        Assert.Equal("stored"u8.ToArray(), await s3.FetchContentAsync(main, "job1"));
        // Cache invalidation removes the object from S3 as well, so the later fetch returns null;
        // deleting on the dead endpoint reports false.
        await s3.InvalidateCacheAsync("job1");
        Assert.Null(await s3.FetchContentAsync(main, "job1"));
        Assert.False(await s3.DeleteContentAsync(s3.GetAllEndpoints().Last(), "job1"));
    }

    [Fact]
    public async Task Content_is_replicated_to_each_regions_s3_endpoints_or_edge_servers()
    {
        var replication = factory.Get<CdnContentReplicationService>();
        using var server = new LiveHttpServer();
        // Both regions point at one server. s3-region is the region of the healthy S3 endpoints,
        // so its copy goes to S3, while edge-region has no S3 endpoint and uses its edge servers.
        await Configure("replicate.test", Edge("s3-region", server.Port), Edge("edge-region", server.Port));
        var urgent = $"http://127.0.0.1:{server.Port}/urgent.txt";

        // High priority replicates before returning, which lets the health check run straight
        // away.
        Assert.True(await replication.ReplicateContentAsync(urgent, "replicate.test", ["s3-region", "edge-region"], ReplicationPriority.High));

        var health = await replication.CheckContentHealthAsync(urgent);
        Assert.True(health.IsHealthy);
        Assert.Equal(["s3-region", "edge-region"], health.HealthyRegions);
        var main = factory.Get<S3Service>().GetHealthyEndpoints().Single(e => e.Name == "main");
        // The "ok" body of the LiveHttpServer is stored in main under the URL's content id.
        Assert.Equal("ok"u8.ToArray(), await factory.Get<S3Service>().FetchContentAsync(main, ContentId(urgent)));
    }

    /// <summary>Both timers tick once a minute from the program's start, so one wait covers both.</summary>
    [Fact]
    public async Task Queued_replication_jobs_run_and_the_sla_report_is_logged_on_their_minute_timers()
    {
        var replication = factory.Get<CdnContentReplicationService>();
        using var server = new LiveHttpServer();
        await Configure("queued.test", Edge("s3-region", server.Port), Edge("edge-region", server.Port));
        var queued = $"http://127.0.0.1:{server.Port}/queued.txt";
        // A failover event gives the SLA report something to report, and the report count is taken
        // first so that only a new report satisfies the wait.
        await factory.Get<CdnFailoverSlaMonitorService>().RecordFailoverEventAsync("report.test", "eu", "us", "192.0.2.1", TimeSpan.FromSeconds(1), true);
        var reports = KortexFactory.Logs.Messages.Count(m => m.StartsWith("SLA REPORT"));

        // Default priority queues the job instead of running it, so only the queue's timer can
        // make the content healthy.
        Assert.True(await replication.ReplicateContentAsync(queued, "queued.test", ["s3-region", "edge-region"]));
        Assert.True(replication.GetReplicationStatistics().QueuedReplicationJobs >= 1);

        // Up to 70 s, longer than the one-minute period of both timers.
        await LiveHttpServer.Until(async () => (await replication.CheckContentHealthAsync(queued)).IsHealthy
            && KortexFactory.Logs.Messages.Count(m => m.StartsWith("SLA REPORT")) > reports, 70);
        var statistics = replication.GetReplicationStatistics();
        Assert.True(statistics.HealthyContentItems >= 1 && statistics.TotalRegionsReplicatedTo >= 2);
    }

    /// <summary>Six jobs for five slots: the sixth waits while the next sweep runs, and still runs once.</summary>
    [Fact]
    public async Task A_queued_job_waiting_for_a_slot_is_not_taken_again_by_the_next_sweep()
    {
        var replication = factory.Get<CdnContentReplicationService>();
        using var server = new LiveHttpServer();
        var before = KortexFactory.Logs.Messages.Count;
        // unconfigured.test has no configuration, so each of the six jobs fails with a logged
        // message; six jobs exceed the five slots.
        for (var i = 0; i < 6; i++)
            await replication.ReplicateContentAsync($"http://127.0.0.1:{server.Port}/slot{i}.txt", "unconfigured.test", ["edge-region"]);

        // The private sweep is invoked twice at once through reflection, so the two sweeps
        // overlap.
        var sweep = typeof(CdnContentReplicationService).GetMethod("ProcessReplicationQueueAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await Task.WhenAll((Task)sweep.Invoke(replication, null)!, (Task)sweep.Invoke(replication, null)!);

        var failed = KortexFactory.Logs.Messages.Skip(before).Where(m => m.EndsWith("failed: CDN configuration not found")).ToList();
        Assert.True(failed.Count >= 6);
        // Every failure message is distinct, so no job ran twice.
        Assert.Equal(failed.Distinct().Count(), failed.Count);
    }

    [Fact]
    public async Task A_failed_store_is_no_replica_and_content_needs_two_replicas_while_critical_jobs_run_at_once()
    {
        var replication = factory.Get<CdnContentReplicationService>();
        using var server = new LiveHttpServer();
        // The only S3 endpoint of no-bucket-region lacks its bucket, so the store there fails and
        // that region gets no replica.
        await Configure("minimum.test", Edge("no-bucket-region", server.Port), Edge("edge-region", server.Port));
        var url = $"http://127.0.0.1:{server.Port}/minimum.txt";

        // Critical priority runs at once, so health can be checked without waiting.
        await replication.ReplicateContentAsync(url, "minimum.test", ["no-bucket-region", "edge-region"], ReplicationPriority.Critical);

        var health = await replication.CheckContentHealthAsync(url);
        // One healthy region is fewer than the two replicas required, so the content is not
        // healthy.
        Assert.False(health.IsHealthy);
        Assert.Equal(["edge-region"], health.HealthyRegions);
        Assert.Equal(["no-bucket-region"], health.UnhealthyRegions);
    }

    [Fact]
    public async Task Edge_servers_are_checked_and_a_region_under_half_healthy_fails_over_in_the_settings_store()
    {
        var monitor = factory.Get<CdnEdgeHealthMonitorService>();
        using var server = new LiveHttpServer();
        var closed = LiveHttpServer.FreePort();
        // monitor-down has only a closed port, while monitor-half has one open server and one
        // closed one on 127.0.0.2.
        await Configure("monitor.test", Edge("monitor-up", server.Port), Edge("monitor-down", closed),
            Edge("monitor-half", server.Port), Edge("monitor-half", closed, "127.0.0.2"));

        var settings = factory.Get<ConfigurationService>();
        // Waits up to 25 s for the failover record that the monitor writes as JSON, naming the
        // failed and the healthy region, under the system.dns.failover settings.
        await LiveHttpServer.Until(async () =>
            (await settings.GetConfigurationValueAsync("system.dns.failover", "monitor.test.lastFailover"))?.Contains("\"FailedRegion\":\"monitor-down\",\"HealthyRegion\":\"monitor-up\"") == true, 25);
        Assert.Contains(KortexFactory.Logs.Messages, m => m.StartsWith("Region monitor-down has only 0/1 healthy servers"));
        // One healthy server of two is exactly half, which is not under half, so monitor-half is
        // not reported.
        Assert.DoesNotContain(KortexFactory.Logs.Messages, m => m.StartsWith("Region monitor-half has only 1/2"));

        var statuses = monitor.GetEdgeServerStatuses().Values.Where(s => s.Domain == "monitor.test").ToList();
        // The two healthy servers are monitor-up and the open server of monitor-half.
        Assert.Equal(2, statuses.Count(s => s.HealthStatus == HealthStatus.Healthy));
        var up = monitor.GetEdgeServersByHealth(HealthStatus.Healthy).Single(s => s.Region == "monitor-up");
        // A forced failover marks the server's status as failover-active even though it is
        // healthy.
        await monitor.ForceFailoverAsync(up.ServerId);
        Assert.True(monitor.GetEdgeServerStatuses()[up.ServerId].IsFailoverActive);
    }

    [Fact]
    public async Task The_client_region_is_kept_while_seventy_percent_healthy_else_a_healthy_region_is_chosen()
    {
        var failover = factory.Get<CdnGeographicFailoverService>();
        // Health here comes from Statuses rather than from probes, so the hosts only serve to tell
        // the servers apart.
        await Configure("geo.test", Edge("California", 1, "127.0.1.1"), Edge("California", 1, "127.0.1.2"), Edge("California", 1, "127.0.1.3"), Edge("Berlin", 1, "127.0.1.4"));
        var known = factory.Get<CdnEdgeHealthMonitorService>().GetEdgeServerStatuses().Values.Where(s => s.Domain == "geo.test").ToList();
        // Copies every known server as Healthy unless its host is named as unhealthy.
        Dictionary<string, CdnEdgeServerStatus> Statuses(params string[] unhealthy) => known.ToDictionary(s => s.ServerId, s => new CdnEdgeServerStatus
        {
            ServerId = s.ServerId, Region = s.Region, Host = s.Host,
            HealthStatus = unhealthy.Contains(s.Host) ? HealthStatus.Unhealthy : HealthStatus.Healthy
        });
        // Clears decisions cached by earlier runs, so none of the calls below is answered from the
        // cache.
        failover.ClearDecisionCache();

        // With all three California servers healthy the client stays there and gets all three.
        // With one down, 2 of 3 is about 67%, below 70%, so the client moves to Berlin.
        var kept = await failover.MakeFailoverDecisionAsync("198.51.100.7", "geo.test", Statuses());
        Assert.Equal(("California", FailoverReason.None, 3), (kept.SelectedRegion, kept.FailoverReason, kept.SelectedServers.Count));
        var moved = await failover.MakeFailoverDecisionAsync("198.51.100.7", "geo.test", Statuses("127.0.1.3"));
        Assert.Equal(("Berlin", FailoverReason.TooManyUnhealthyServers), (moved.SelectedRegion, moved.FailoverReason));
        var unknown = await failover.MakeFailoverDecisionAsync("203.0.113.7", "geo.test", Statuses());
        Assert.Equal(("California", FailoverReason.RegionDown), (unknown.SelectedRegion, unknown.FailoverReason));
        // With every server unhealthy no region can be chosen and the decision is unsuccessful.
        var none = await failover.MakeFailoverDecisionAsync("192.0.2.7", "geo.test", Statuses("127.0.1.1", "127.0.1.2", "127.0.1.3", "127.0.1.4"));
        Assert.False(none.IsSuccessful);

        // The second decision for this client and domain replaced the first in the cache.
        Assert.Same(moved, failover.GetCachedDecision("198.51.100.7", "geo.test"));
        var statistics = failover.GetFailoverStatistics();
        Assert.Equal((3, 2, 3), (statistics.TotalDecisions, statistics.SuccessfulDecisions, statistics.FailoverActivations));
        moved.DecisionMadeAt = DateTime.UtcNow.AddMinutes(-5);
        await failover.MakeFailoverDecisionAsync("198.51.100.8", "geo.test", Statuses());
        Assert.Equal(3, failover.GetFailoverStatistics().TotalDecisions);
        failover.ClearDecisionCache();
        Assert.Null(failover.GetCachedDecision("198.51.100.7", "geo.test"));
    }

    [Fact]
    public async Task Failover_events_are_measured_against_the_five_second_sla_per_path()
    {
        var sla = factory.Get<CdnFailoverSlaMonitorService>();
        // Four events on the eu to us path and one on eu to ap.
        await sla.RecordFailoverEventAsync("sla.test", "eu", "us", "192.0.2.1", TimeSpan.FromMilliseconds(800), true);
        await sla.RecordFailoverEventAsync("sla.test", "eu", "us", "192.0.2.1", TimeSpan.FromSeconds(4), true);
        await sla.RecordFailoverEventAsync("sla.test", "eu", "us", "192.0.2.1", TimeSpan.FromSeconds(6), true);
        await sla.RecordFailoverEventAsync("sla.test", "eu", "us", "192.0.2.1", TimeSpan.FromMilliseconds(100), false, "refused");
        await sla.RecordFailoverEventAsync("sla.test", "eu", "ap", "192.0.2.1", TimeSpan.FromSeconds(1), true);

        var path = sla.GetDomainMetrics("sla.test").Single(m => m.ToRegion == "us");
        // Of the four eu to us events three succeeded: 800 ms and 4 s are within 5 s, 6 s is a
        // violation, and the failed event counts as neither.
        Assert.Equal((4, 3, 1, 2, 1), (path.TotalFailovers, path.SuccessfulFailovers, path.FailedFailovers, path.SlaCompliantFailovers, path.SlaViolations));
        // Response bands: 800 ms is excellent, 4 s acceptable and 6 s poor, with none good; the
        // failed event is in no band.
        Assert.Equal((1, 0, 1, 1), (path.ExcellentResponseCount, path.GoodResponseCount, path.AcceptableResponseCount, path.PoorResponseCount));
        // 2 compliant of 4 events is 50%, so failed events stay in the denominator.
        Assert.Equal(50, path.SlaComplianceRate);
        // The average covers the successful events only: (800 + 4000 + 6000) / 3 = 3600 ms.
        Assert.Equal(3600, path.AverageResponseTimeMs);
        Assert.False(sla.GetRecentFailoverEvents().Single(e => e.Domain == "sla.test" && !e.IsSuccessful).IsSlaCompliant);
        // The single 1 s success on eu to ap gives 100%.
        Assert.Equal(100, sla.GetDomainMetrics("sla.test").Single(m => m.ToRegion == "ap").SlaComplianceRate);
        Assert.Equal(5, sla.GetRecentFailoverEvents().Count(e => e.Domain == "sla.test"));
        Assert.Contains(KortexFactory.Logs.Messages, m => m.StartsWith("SLA VIOLATION: Failover from eu to us for domain sla.test took 6000ms"));
        // At least two, because other tests record paths of their own.
        Assert.True(sla.GetCurrentSlaMetrics().TotalFailoverPaths >= 2);
    }

    [Fact]
    public async Task The_failover_sla_test_runs_its_phases_against_the_live_monitors_and_reports()
    {
        // The content server's domain includes its port, and both edge regions point at one
        // LiveHttpServer.
        await using var content = new TlsContentServer();
        using var edge = new LiveHttpServer();
        await Configure(content.Domain, Edge("California", edge.Port), Edge("Berlin", edge.Port));
        var monitor = factory.Get<CdnEdgeHealthMonitorService>();
        // The test phases start only once the monitor has found both edge servers healthy.
        await LiveHttpServer.Until(() => Task.FromResult(monitor.GetEdgeServerStatuses().Values
            .Count(s => s.Domain == content.Domain && s.HealthStatus == HealthStatus.Healthy) == 2), 25);
        var test = factory.Get<CdnFailoverTestService>();

        Assert.True(await test.ValidateFailoverSlaAsync(content.Domain, "198.51.100.7"));
        var report = await test.ExecuteFailoverSlaTestAsync(content.Domain, ["198.51.100.7"]);

        Assert.Null(report.ErrorMessage);
        // Ten baseline and 25 load requests come from the single client, and with both regions
        // healthy the baseline and recovery phases stay in California.
        Assert.Equal(10, report.BaselineResults.Count);
        Assert.All(report.BaselineResults, r => Assert.True(r.IsSuccessful && r.ContentDelivered && r.SelectedRegion == "California"));
        Assert.NotEmpty(report.FailureScenarioResults);
        Assert.Equal(25, report.LoadTestResults.Count);
        Assert.All(report.RecoveryResults, r => Assert.True(r.IsSuccessful && r.SelectedRegion == "California"));
        // TotalTests is the sum of all four phases.
        Assert.Equal(report.BaselineResults.Count + report.FailureScenarioResults.Count + 25 + report.RecoveryResults.Count, report.TotalTests);
        Assert.Equal(100, report.OverallSlaCompliance);
        Assert.NotEmpty(report.Recommendations);
        // The SLA monitor holds one event more than the report's tests, the extra one coming from
        // the ValidateFailoverSlaAsync call above.
        Assert.Equal(report.TotalTests + 1, factory.Get<CdnFailoverSlaMonitorService>().GetDomainMetrics(content.Domain).Sum(m => m.TotalFailovers));
    }

    [Fact]
    public async Task The_cdn_service_serves_configured_endpoints_from_cache_s3_or_origin_and_invalidates()
    {
        var cdn = factory.Get<CdnService>();
        using var origin = new LiveHttpServer();
        var id = DbObjectId.NewId();
        // The configuration is saved under domain old.test. Updating with the same id sets
        // endpoint cdn.test and the origin, after which a lookup by cdn.test finds that id.
        await factory.Get<CdnRepository>().SaveAsync(new() { Id = id, Domain = "old.test", Geographic = new() { EdgeServers = [Edge("edge-region", origin.Port)] } });
        await cdn.UpdateEndpointConfigurationAsync(new() { Id = id, Endpoint = "cdn.test", Origin = $"http://127.0.0.1:{origin.Port}/files" });
        await cdn.RefreshConfigurationAsync();
        Assert.Equal(id, (await cdn.GetCdnConfigurationAsync("cdn.test")).Id);

        var s3 = factory.Get<S3Service>();
        var main = s3.GetHealthyEndpoints().Single(e => e.Name == "main");
        // b.txt is put in S3 under its origin URL's content id, so it is served from S3, while
        // a.txt is not in S3 and comes from the origin.
        await s3.StoreContentAsync(main, ContentId($"http://127.0.0.1:{origin.Port}/files/b.txt"), "from s3"u8.ToArray());
        async Task<(string?, string?)> Get(string path)
        {
            var result = await cdn.GetContentAsync($"http://cdn.test/{path}");
            return (result.Source, result.Content is null ? null : Encoding.UTF8.GetString(result.Content));
        }
        // The first a.txt fetch goes to the origin and the second hits the cache; the origin fetch
        // also starts replication to the configured edge-region.
        Assert.Equal(("origin", "ok"), await Get("a.txt"));
        Assert.Equal(("cache", "ok"), await Get("a.txt"));
        Assert.Contains($"Starting content replication for http://127.0.0.1:{origin.Port}/files/a.txt to regions: edge-region", KortexFactory.Logs.Messages);
        Assert.Equal(("s3", "from s3"), await Get("b.txt"));

        // The wildcard clears every cached URL of cdn.test and the S3 copy too, which is why b.txt
        // now comes from the origin.
        await cdn.InvalidateCacheAsync("http://cdn.test/*");
        Assert.Equal(("origin", "ok"), await Get("a.txt"));
        Assert.Equal(("origin", "ok"), await Get("b.txt"));

        // After removal and a refresh, a lookup by cdn.test throws KeyNotFoundException.
        await cdn.RemoveEndpointConfigurationAsync(id);
        await cdn.RefreshConfigurationAsync();
        await Assert.ThrowsAsync<KeyNotFoundException>(() => cdn.GetCdnConfigurationAsync("cdn.test"));
    }
}
