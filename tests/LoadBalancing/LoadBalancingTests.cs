/*
 * Covers the load-balancing service, its stored configurations and the traffic prediction engine.
 * Some tests save through the repository, call RefreshConfigurationAsync, and then poll until the
 * background health checks have written statuses both to the store and to the service's own
 * targets. Others call SelectTargetsAsync directly on hand-built targets to pin down which target
 * each strategy chooses. The prediction tests feed performance samples, some from many threads at
 * once, and wait for the training loop, which the program runs once a minute, so one test lasts
 * over a minute.
 */
using System.Net;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;
using TorroZo.Services.Kortex.LoadBalancing;

namespace TorroZo.Services.Kortex.Tests.LoadBalancing;

[Collection(ProgramCollection.Name)]
public class LoadBalancingTests(KortexFactory factory)
{
    /// <summary>
    /// Builds a target with a given health, weight, average response time and location, leaving its
    /// port at the default.
    /// </summary>
    private static LoadBalancingTarget Target(string host, HealthStatus status, int weight = 1, double ms = 0, string? country = null, string? continent = null)
        => new() { Host = host, HealthStatus = status, Weight = weight, ResponseTime = { AverageMs = ms }, Location = new() { Country = country, Continent = continent } };

    [Fact]
    public async Task Stored_configuration_is_health_checked_on_its_interval_and_written_back()
    {
        var repository = factory.Get<LoadBalancingRepository>();
        var service = factory.Get<LoadBalancingService>();
        using var server = new LiveHttpServer();
        var check = new HealthCheckConfiguration { IntervalSeconds = 1, TimeoutSeconds = 1, HttpConfig = { Path = "/health" } };
        var config = new LoadBalancingConfiguration
        {
            Domain = "interval.test",
            HealthCheck = check,
            Targets = { new() { Host = "127.0.0.1", Port = server.Port, HealthCheck = check }, new() { Host = "127.0.0.1", Port = LiveHttpServer.FreePort(), HealthCheck = check } }
        };
        await repository.SaveAsync(config);
        // The refresh loads the saved domain into the service, whose targets Statuses compares
        // alongside the stored ones.
        await service.RefreshConfigurationAsync();

        async Task<bool> Statuses(HealthStatus live, HealthStatus closed)
        {
            var stored = (await repository.GetByDomainAsync("interval.test"))!.Targets.Select(t => t.HealthStatus);
            var held = (await service.GetTargetsForDomainAsync("interval.test"))!.Select(t => t.HealthStatus);
            // Targets keep their order, the live server first and the closed port second, in both
            // sources.
            return stored.SequenceEqual([live, closed]) && held.SequenceEqual([live, closed]);
        }
        await LiveHttpServer.Until(() => Statuses(HealthStatus.Healthy, HealthStatus.Unhealthy), 10);
        // Closing the listener turns the first target Unhealthy on its next one-second check.
        server.Dispose();
        await LiveHttpServer.Until(() => Statuses(HealthStatus.Unhealthy, HealthStatus.Unhealthy), 10);
    }

    [Fact]
    public async Task A_refresh_takes_an_edit_that_keeps_the_targets_and_their_checks()
    {
        var repository = factory.Get<LoadBalancingRepository>();
        var service = factory.Get<LoadBalancingService>();
        var config = new LoadBalancingConfiguration { Domain = "weights.test", Targets = { new() { Host = "127.0.0.1", Port = LiveHttpServer.FreePort(), Weight = 1 } } };
        await repository.SaveAsync(config);
        await service.RefreshConfigurationAsync();
        // Only the weight changes, with the target and its check kept, and after the refresh the
        // service reports 5.
        config.Targets[0].Weight = 5;
        await repository.SaveAsync(config);
        await service.RefreshConfigurationAsync();

        Assert.Equal(5, (await service.GetTargetsForDomainAsync("weights.test"))!.Single().Weight);
    }

    [Fact]
    public async Task A_load_balanced_operation_that_hangs_ends_at_its_timeout()
    {
        var service = factory.Get<LoadBalancingService>();
        var hanging = new TaskCompletionSource<string?>();
        // One always-healthy target whose operation never completes, so the 100 ms timeout with a
        // single retry must end the call with null; the 10-second WaitAsync fails the test if it
        // hangs instead.
        var result = service.ExecuteWithLoadBalancingAsync(new List<string> { "target" }, _ => true, _ => 1, _ => 0, _ => hanging.Task,
            LoadBalancingStrategy.RoundRobin, maxRetries: 1, timeout: TimeSpan.FromMilliseconds(100));
        Assert.Null(await result.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Each_strategy_picks_among_the_healthy_targets()
    {
        var service = factory.Get<LoadBalancingService>();
        // down has the highest weight and the fastest response, but it is unhealthy, so no
        // strategy may return it.
        var down = Target("down", HealthStatus.Unhealthy, weight: 100, ms: 1, "DE", "EU");
        var us = Target("us", HealthStatus.Healthy, weight: 1, ms: 50, "US", "NA");
        var fr = Target("fr", HealthStatus.Healthy, weight: 0, ms: 20, "FR", "EU");
        List<LoadBalancingTarget> targets = [down, us, fr];
        async Task<LoadBalancingTarget> Pick(LoadBalancingStrategy strategy, string client = "192.0.2.40")
            => (await service.SelectTargetsAsync(targets, IPAddress.Parse(client), strategy)).Single();

        for (var i = 0; i < 20; i++) Assert.NotSame(down, await Pick(LoadBalancingStrategy.RoundRobin));
        // fr has weight 0, so weighted round robin picks us.
        Assert.Same(us, await Pick(LoadBalancingStrategy.WeightedRoundRobin));
        // The German client gets fr, the only healthy target in Europe, and the US client gets us
        // even though fr is faster.
        Assert.Same(fr, await Pick(LoadBalancingStrategy.Geographic));
        Assert.Same(us, await Pick(LoadBalancingStrategy.Geographic, "198.51.100.40"));
        // Healthy picks fr at 20 ms over us at 50 ms, and below, with none healthy, fast at 10 ms
        // over slow at 90 ms: the lower average response time wins.
        Assert.Same(fr, await Pick(LoadBalancingStrategy.Healthy));
    }

    [Fact]
    public async Task With_no_healthy_target_every_target_is_a_candidate()
    {
        var service = factory.Get<LoadBalancingService>();
        var slow = Target("slow", HealthStatus.Unhealthy, ms: 90);
        var fast = Target("fast", HealthStatus.Unknown, ms: 10);
        Assert.Same(fast, (await service.SelectTargetsAsync([slow, fast], IPAddress.Loopback, LoadBalancingStrategy.Healthy)).Single());
        // An empty list gives an empty result, not an exception.
        Assert.Empty(await service.SelectTargetsAsync([], IPAddress.Loopback, LoadBalancingStrategy.RoundRobin));
    }

    [Fact]
    public async Task Targets_of_a_stored_domain_are_selected_by_health()
    {
        var service = factory.Get<LoadBalancingService>();
        // The domain is stored as Inactive, yet its targets are still returned.
        await factory.Get<LoadBalancingRepository>().SaveAsync(new LoadBalancingConfiguration
        {
            Domain = "select.test",
            Status = EntityStatus.Inactive,
            Targets = { Target("down.test", HealthStatus.Unhealthy), Target("up.test", HealthStatus.Healthy) }
        });

        // The upper-case domain finds the lower-case one, so the lookup ignores case.
        var targets = (await service.GetTargetsForDomainAsync("SELECT.test"))!.ToList();
        Assert.Equal(2, targets.Count);
        Assert.Equal("up.test", (await service.SelectTargetsAsync(targets, IPAddress.Loopback, LoadBalancingStrategy.RoundRobin)).Single().Host);
        // An unknown domain gives null rather than an empty list.
        Assert.Null(await service.GetTargetsForDomainAsync("none.test"));
    }

    [Fact]
    public async Task Prediction_uses_fed_performance_and_the_training_loop_trains_the_models()
    {
        var engine = factory.Get<ITrafficPredictionEngine>();
        var fresh = new CdnEdgeServer { Host = "fresh.test", Region = "eu-west", Weight = 10 };
        var known = new CdnEdgeServer { Host = "known.test", Region = "eu-west", Weight = 10 };
        // Five 40 ms samples without errors give known.test a history, while fresh.test has none.
        for (var i = 0; i < 5; i++) engine.UpdateServerPerformance("known.test", 40, wasError: false);

        var prediction = await engine.PredictOptimalServerAsync([fresh, known], IPAddress.Parse("192.0.2.50"));
        Assert.Same(known, prediction.RecommendedServer);
        Assert.Contains("History", prediction.Reasoning);
        // The lower bound is 0.36, so the prediction must be more than a bare guess.
        Assert.InRange(prediction.Confidence, 0.36, 1);
        Assert.True(engine.GetStatistics().ServersWithHistory >= 1);

        // Over 1000 points are kept (up to MaxTrainingDataPoints, 10000) past the 30 s clean-up of the training data.
        for (var i = 0; i < 1001; i++) await engine.PredictOptimalServerAsync([fresh], IPAddress.Loopback);
        // Started before the wait, so the 31 seconds overlap the wait for training.
        var cleanUp = Task.Delay(TimeSpan.FromSeconds(31));
        // The training loop runs once a minute, so PatternAnalysis confidence may take up to the
        // 90-second limit to rise above 0.
        await LiveHttpServer.Until(() => Task.FromResult(engine.GetStatistics().ModelConfidence["PatternAnalysis"] > 0), 90);
        await cleanUp;
        // The points must outlast the clean-up that runs once these 31 seconds have passed.
        Assert.True(engine.GetStatistics().TrainingDataPoints > 1000);
    }

    [Fact]
    public async Task Performance_fed_on_several_threads_is_all_counted()
    {
        var engine = factory.Get<ITrafficPredictionEngine>();
        // 100000 samples, with every fourth one (i % 4 == 0) an error: 25000 errors, a rate of
        // 0.25.
        Parallel.For(0, 100000, i => engine.UpdateServerPerformance("busy.test", 100, wasError: i % 4 == 0));

        var prediction = await engine.PredictOptimalServerAsync([new CdnEdgeServer { Host = "busy.test", Region = "eu-west", Weight = 10 }], IPAddress.Loopback);
        // 100 ms and a quarter of errors: 0.8 * 0.7 + (1 - 2 * 0.25) * 0.3
        Assert.Contains($"History: {0.71:P1}", prediction.Reasoning);
    }

    [Fact]
    public void The_load_model_trains_on_a_server_with_exactly_one_day_of_points()
    {
        var model = new LoadPredictionModel();
        var start = DateTime.UtcNow.AddHours(-24);
        // 24 hourly points over the last day for one server, with response times from 100 to 123
        // ms; training must give a confidence between 0.01 and 1.
        model.Train(Enumerable.Range(0, 24).Select(i => new TrafficDataPoint { ServerHost = "day.test", Timestamp = start.AddHours(i), ResponseTime = 100 + i }).ToArray());
        Assert.InRange(model.GetConfidence(), 0.01, 1);
    }
}
