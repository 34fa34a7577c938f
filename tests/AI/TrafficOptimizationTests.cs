/*
 * Exercises the traffic optimization service inside the shared KortexFactory host. Recorded
 * traffic points feed routing, caching and statistics, and background loops are given time to turn
 * them into rules and retrained models. The service is shared, so counts are checked as lower
 * bounds and waits poll with LiveHttpServer.Until. The last two tests call OptimizationRule and
 * CacheOptimizationEngine directly to pin down rule matching, rule application and the cache
 * priority thresholds.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Services.Kortex.AI;

namespace TorroZo.Services.Kortex.Tests.AI;

/// <summary>
/// Joins the xUnit collection that shares one KortexFactory, so this class shares the running
/// program, its data and its logs with the other classes of that collection, and does not run in
/// parallel with them.
/// </summary>
[Collection(ProgramCollection.Name)]
public class TrafficOptimizationTests(KortexFactory factory)
{
    /// <summary>
    /// Resolved from the host on each use; data recorded by earlier tests of the collection stays
    /// in the service.
    /// </summary>
    private ITrafficOptimizationService Service => factory.Get<ITrafficOptimizationService>();

    /// <summary>
    /// One recorded request with a fixed response time of 80 and load of 60. A null country leaves
    /// GeographicLocation null.
    /// </summary>
    private static TrafficDataPoint Point(string path, string? country, DateTime? at = null, string host = "edge.test", bool success = true, string type = "") => new()
    {
        Timestamp = at ?? DateTime.UtcNow, ServerHost = host, Path = path, ResponseTime = 80, Success = success, ActualLoad = 60,
        Features = new() { RequestPath = path, ContentType = type, GeographicLocation = country is null ? null : new() { Country = country } }
    };

    [Fact]
    public async Task Routing_prefers_the_least_loaded_server_in_the_clients_region()
    {
        // Two Berlin servers, with 300 and 100 connections, and one California server. The two
        // client addresses are expected to resolve to these two regions.
        CdnEdgeServer busyBerlin = new() { Host = "a", Region = "Berlin", CurrentConnections = 300 };
        CdnEdgeServer california = new() { Host = "b", Region = "California" };
        CdnEdgeServer berlin = new() { Host = "c", Region = "Berlin", CurrentConnections = 100 };
        async Task<CdnEdgeServer?> Route(string client) => (await Service.GetOptimizedRoutingAsync(
            new TrafficRequest { ClientIp = IPAddress.Parse(client), Path = "/", UserAgent = "Mozilla/5.0 Firefox" },
            [busyBerlin, california, berlin])).RecommendedServer;

        Assert.Same(berlin, await Route("192.0.2.10"));
        Assert.Same(california, await Route("198.51.100.10"));
    }

    [Fact]
    public async Task Caching_follows_the_contents_share_of_traffic_and_its_countries()
    {
        // 200 points for one path: 140 from DE (70%), 50 from FR (25%) and 10 from US (5%). The
        // expected regions are DE and FR, leaving out US with the smallest share.
        for (var i = 0; i < 200; i++)
            await Service.RecordTrafficDataAsync(Point("/ai/cached.css", i < 140 ? "DE" : i < 190 ? "FR" : "US"));
        var changed = DateTime.UtcNow.AddHours(-10);

        var hot = await Service.GetOptimizedCachingAsync("/ai/cached.css", new() { ["size"] = 2048, ["type"] = "text/css", ["lastModified"] = changed });
        Assert.True(hot.ShouldCache);
        Assert.Equal(["DE", "FR"], hot.RecommendedRegions);
        Assert.True(hot.CachePriority >= CachePriority.Normal);
        Assert.True(hot.TimeToLive >= TimeSpan.FromHours(1));

        // 50L << 20 is 52,428,800 bytes (50 MiB), for a path that was never recorded.
        var unseenLarge = await Service.GetOptimizedCachingAsync("/ai/never.iso", new() { ["size"] = 50L << 20, ["lastModified"] = changed });
        Assert.False(unseenLarge.ShouldCache);
        Assert.Empty(unseenLarge.RecommendedRegions);
    }

    [Fact]
    public async Task Recorded_traffic_is_queued_and_counted_per_server()
    {
        // Lower bounds rather than exact counts, because the shared service may also be counting
        // points from other tests and from its own loops.
        var before = Service.GetStatistics();
        await Service.RecordTrafficDataAsync(Point("/ai/intake", "DE", host: "intake.test"));
        await Service.RecordTrafficDataAsync(Point("/ai/intake", "DE", host: "intake.test", success: false));

        var after = Service.GetStatistics();
        Assert.True(after.TotalDataPoints >= before.TotalDataPoints + 2);
        Assert.True(after.PerformanceMetrics >= before.PerformanceMetrics + 1);
    }

    [Fact]
    public async Task Loops_learn_rules_from_recorded_traffic_and_retrain_the_models()
    {
        // All 150 points carry the same hour and FR, so that hour and country dominate the
        // recorded data.
        var hour = DateTime.UtcNow.AddHours(-12);
        for (var i = 0; i < 150; i++)
            await Service.RecordTrafficDataAsync(Point("/ai/loop.js", "FR", hour, type: "application/javascript"));

        // The geographic concentration of the recorded hour becomes a rule that routing applies to French clients.
        await LiveHttpServer.Until(async () => (await Service.GetOptimizedRoutingAsync(new TrafficRequest { ClientIp = IPAddress.Parse("203.0.113.5") },
            [new CdnEdgeServer { Host = "x", Region = "Ile-de-France" }])) is { OptimizationType: OptimizationType.Geographic } routed
            && routed.Reasoning.Contains("rule GeoConcentration_FR"), 10);
        // Retraining (every minute here) learns the recorded content type as one of the most accessed.
        await LiveHttpServer.Until(() => Task.FromResult(KortexFactory.Logs.Messages.Any(m =>
            m.StartsWith("Cache optimization engine retrained") && m.Contains("application/javascript"))), 75);
    }

    [Fact]
    public async Task Statistics_report_points_rules_metrics_and_model_accuracy()
    {
        // A point without a country, followed by a wait until the learning loop has produced at
        // least one rule.
        await Service.RecordTrafficDataAsync(Point("/ai/stats", null));
        await LiveHttpServer.Until(() => Task.FromResult(Service.GetStatistics().LearnedRules > 0), 10);

        var statistics = Service.GetStatistics();
        Assert.True(statistics.TotalDataPoints >= 100); // the baseline loaded at start
        Assert.True(statistics.PerformanceMetrics > 0);
        // Assert.Equal on the key collection checks their order as well as their names.
        Assert.Equal(["TrafficPrediction", "CacheOptimization", "RoutingOptimization", "ResourceAllocation"], statistics.ModelAccuracy.Keys);
        Assert.All(statistics.ModelAccuracy.Values, accuracy => Assert.InRange(accuracy, 0, 0.95));
    }

    [Fact]
    public async Task Rules_apply_to_their_hour_and_country_and_adjust_the_recommendation()
    {
        var hourRule = new OptimizationRule { Id = "HighTraffic_5", Type = "HighTrafficHour", Confidence = 0.9, Conditions = { ["timeOfDay"] = 5 }, Actions = { ["increaseServerWeight"] = 1.5 } };
        var countryRule = new OptimizationRule { Type = "GeographicConcentration", Conditions = { ["primaryRegion"] = "DE" } };
        var unknownRule = new OptimizationRule { Type = "GeographicConcentration", Conditions = { ["primaryRegion"] = "Unknown" } };
        RequestFeatures At(int hour, string? country) => new() { TimeOfDay = hour, GeographicLocation = country is null ? null : new GeographicLocation { Country = country } };

        Assert.True(hourRule.IsApplicable(At(5, "FR")));
        Assert.False(hourRule.IsApplicable(At(6, "FR")));
        Assert.True(countryRule.IsApplicable(At(0, "DE")));
        Assert.False(countryRule.IsApplicable(At(0, "FR")));
        // A request without a location is expected to match a rule whose primary region is
        // "Unknown".
        Assert.True(unknownRule.IsApplicable(At(0, null)));

        var server = new CdnEdgeServer();
        // Applying the rule keeps the server, raises confidence from 0.5 to 0.7, marks the result
        // Predictive and appends the rule id and action to the reasoning.
        var applied = await hourRule.ApplyAsync(new RoutingRecommendation { RecommendedServer = server, Confidence = 0.5, Reasoning = "base" }, At(5, null));
        Assert.Same(server, applied.RecommendedServer);
        Assert.Equal(0.7, applied.Confidence, 3);
        Assert.Equal(OptimizationType.Predictive, applied.OptimizationType);
        Assert.Equal("base; rule HighTraffic_5: increaseServerWeight=1.5", applied.Reasoning);
    }

    [Fact]
    public async Task Cache_decision_ranks_content_by_its_share_against_the_learned_average()
    {
        // A private engine with a null logger and empty configuration, so its averages start from
        // their defaults and do not depend on the program's data.
        var engine = new CacheOptimizationEngine(NullLogger.Instance, new ConfigurationBuilder().Build());
        var changed = DateTime.UtcNow.AddHours(-10).ToString("O"); // a tenth of 10 h: one hour fresh
        Task<CachingRecommendation> Decide(double share, string type = "text/plain", long size = 1000, Dictionary<string, double>? countries = null)
            => engine.GetCachingRecommendationAsync(new() { AccessFrequency = share, ContentType = type, ContentSize = size, LastModified = changed, GeographicDistribution = countries ?? new() });

        // Before retraining the average share is 1%.
        var aggressive = await Decide(0.05, countries: new() { ["US"] = 0.05, ["DE"] = 0.6, ["FR"] = 0.35 });
        // A share of 0.05 against the default average of 0.01 is five times average; it is
        // expected to be cached with High priority and a 2 h TTL.
        Assert.Equal((true, CachePriority.High, 2.0), (aggressive.ShouldCache, aggressive.CachePriority, Math.Round(aggressive.TimeToLive.TotalHours, 2)));
        Assert.Equal(["DE", "FR"], aggressive.RecommendedRegions);
        var standard = await Decide(0.01);
        Assert.Equal((CachePriority.Normal, 1.0, "global"), (standard.CachePriority, Math.Round(standard.TimeToLive.TotalHours, 2), standard.RecommendedRegions.Single()));
        // 0.001 is a tenth of average: still cached, with Low priority and half an hour.
        var conservative = await Decide(0.001);
        Assert.Equal((true, CachePriority.Low, 0.5), (conservative.ShouldCache, conservative.CachePriority, Math.Round(conservative.TimeToLive.TotalHours, 2)));
        // The same low share at 20L << 20 = 20,971,520 bytes is expected not to be cached and to
        // have a zero TTL.
        var none = await Decide(0.001, size: 20L << 20);
        Assert.Equal((false, TimeSpan.Zero), (none.ShouldCache, none.TimeToLive));

        // Three accesses of a CSS file, one of an image: an average share of one half per key.
        await engine.RetrainAsync([
            new() { CacheKey = "/a", ContentType = "text/css", AccessCount = 3 },
            new() { CacheKey = "/b", ContentType = "image/png", AccessCount = 1 }]);
        // After retraining, CSS at the learned average is expected High. An unseen type gets
        // Normal at the average and Low at a tenth of it.
        Assert.Equal(CachePriority.High, (await Decide(0.5, "text/css")).CachePriority);
        Assert.Equal(CachePriority.Normal, (await Decide(0.5, "video/mp4")).CachePriority);
        Assert.Equal(CachePriority.Low, (await Decide(0.05, "video/mp4")).CachePriority);
    }
}
