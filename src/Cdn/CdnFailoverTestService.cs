/*
 * Runs an end-to-end failover test campaign for one domain and scores it against a five-second
 * response-time target. ExecuteFailoverSlaTestAsync drives a baseline phase, optional
 * forced-failure phases, a concurrent load phase and a recovery phase. Each phase calls
 * ExecuteSingleFailoverTestAsync repeatedly: it asks the geographic failover service for a
 * decision on the current edge-server statuses, requests test content over HTTP, times both steps
 * and reports the outcome to the SLA monitor. The failure phases force failovers on the domain's
 * servers in the health monitor, and recovery ends them, so the phases depend on their order.
 * AnalyzeTestResultsAsync then turns all phase results into totals, percentiles, speed bands and
 * recommendation text.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Cdn;

/// <summary>
/// CDN Failover SLA Test Service providing comprehensive testing and validation
/// of failover mechanisms with sub-5 second response time requirements
/// </summary>
public class CdnFailoverTestService : IOEliteService
{
    /// <summary>
    /// Shared health monitor: it supplies the edge-server statuses for every test, and the failure
    /// and recovery phases change those statuses through it.
    /// </summary>
    private readonly CdnEdgeHealthMonitorService _healthMonitorService;
    /// <summary>
    /// Makes the routing decision whose latency is measured as FailoverDecisionTimeMs in every
    /// single test.
    /// </summary>
    private readonly CdnGeographicFailoverService _failoverService;
    /// <summary>
    /// Receives one failover event per single test, so each test run here also feeds the monitor's
    /// own SLA figures.
    /// </summary>
    private readonly CdnFailoverSlaMonitorService _slaMonitorService;
    /// <summary>
    /// Used for the simulated content requests. Dispose also disposes it, so this service owns the
    /// client once it is injected.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<CdnFailoverTestService> _logger;
    
    // Test configuration
    private readonly TimeSpan _slaRequirement = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Only copied into the report as TestIterations. Each phase loops with its own fixed counts
    /// instead.
    /// </summary>
    private readonly int _testIterations = 50;
    private readonly TimeSpan _testTimeout = TimeSpan.FromSeconds(30);
    
    // Test results tracking
    private readonly ConcurrentBag<FailoverTestResult> _testResults = new();
    private readonly object _testLock = new();

    /// <summary>
    /// Stores the collaborators only. No state is built here, and InitializeAsync does nothing
    /// beyond logging.
    /// </summary>
    public CdnFailoverTestService(
        CdnEdgeHealthMonitorService healthMonitorService,
        CdnGeographicFailoverService failoverService,
        CdnFailoverSlaMonitorService slaMonitorService,
        HttpClient httpClient,
        ILogger<CdnFailoverTestService> logger)
    {
        _healthMonitorService = healthMonitorService;
        _failoverService = failoverService;
        _slaMonitorService = slaMonitorService;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Writes log lines only. ExecuteFailoverSlaTestAsync works whether or not this has been
    /// called.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing CDN Failover Test service...");
        _logger.LogInformation("SLA requirement: {SlaRequirement}ms", _slaRequirement.TotalMilliseconds);
        _logger.LogInformation("CDN Failover Test service initialized successfully");
    }

    /// <summary>
    /// Executes comprehensive failover SLA testing with real-world scenarios
    /// </summary>
    public async Task<FailoverSlaTestReport> ExecuteFailoverSlaTestAsync(
        string domain,
        List<string> testClientIps,
        bool simulateFailures = true)
    {
        // The client list is used as given. Later phases take only its first one to three entries,
        // so its order decides which clients see the failure and recovery scenarios.
        _logger.LogInformation(
            "Starting comprehensive failover SLA test for domain {Domain} with {ClientCount} test clients",
            domain,
            testClientIps.Count);

        // The report is created before the phases run so that the catch block below can still
        // return it with the start time and inputs filled in.
        var testReport = new FailoverSlaTestReport
        {
            Domain = domain,
            TestStartedAt = DateTime.UtcNow,
            SlaRequirement = _slaRequirement,
            TestClientIps = testClientIps,
            TestIterations = _testIterations
        };

        try
        {
            // Phase 1: Baseline performance testing
            _logger.LogInformation("Phase 1: Baseline performance testing");
            // The phases run in a fixed order. Baseline runs first, before any forced failovers.
            // Load runs after the failure phases, on the servers they forced down; recovery first
            // ends those forced failovers.
            var baselineResults = await ExecuteBaselineTestAsync(domain, testClientIps);
            // Each phase result is stored as soon as it finishes. If a later phase throws, the
            // report keeps the earlier lists.
            testReport.BaselineResults = baselineResults;

            // Phase 2: Simulated failure scenarios
            if (simulateFailures)
            {
                _logger.LogInformation("Phase 2: Simulated failure scenario testing");
                // When simulateFailures is false no servers are forced down, so the load and
                // recovery phases run against the health state as it already is.
                var failureResults = await ExecuteFailureScenarioTestsAsync(domain, testClientIps);
                testReport.FailureScenarioResults = failureResults;
            }

            // Phase 3: Load testing under failover conditions
            _logger.LogInformation("Phase 3: Load testing under failover conditions");
            var loadTestResults = await ExecuteLoadTestAsync(domain, testClientIps);
            testReport.LoadTestResults = loadTestResults;

            // Phase 4: Recovery testing
            _logger.LogInformation("Phase 4: Recovery scenario testing");
            var recoveryResults = await ExecuteRecoveryTestAsync(domain, testClientIps);
            testReport.RecoveryResults = recoveryResults;

            // Calculate comprehensive SLA report
            testReport.TestCompletedAt = DateTime.UtcNow;
            // Covers all phases, including the fixed delays they contain, so the duration is much
            // longer than the sum of response times.
            testReport.TotalTestDuration = testReport.TestCompletedAt - testReport.TestStartedAt;

            // Analyze results and generate recommendations
            await AnalyzeTestResultsAsync(testReport);

            _logger.LogInformation(
                "Failover SLA test completed for domain {Domain}. Overall SLA compliance: {SlaCompliance:F1}%",
                domain,
                testReport.OverallSlaCompliance);

            // A successful return always has analysis fields filled in, unless every phase
            // produced no results, in which case AnalyzeTestResultsAsync leaves them unset.
            return testReport;
        }
        catch (Exception ex)
        {
            // On failure the analysis step is skipped, so totals, percentiles and recommendations
            // stay at their defaults while ErrorMessage carries the cause.
            _logger.LogError(ex, "Error during failover SLA test for domain {Domain}", domain);
            testReport.TestCompletedAt = DateTime.UtcNow;
            testReport.ErrorMessage = ex.Message;
            return testReport;
        }
    }

    /// <summary>
    /// Executes baseline performance tests without failover
    /// </summary>
    private async Task<List<FailoverTestResult>> ExecuteBaselineTestAsync(string domain, List<string> testClientIps)
    {
        // Runs 10 tests per client one after another with a 100 ms pause. For example, 4 clients
        // give 40 results and at least 4 seconds of pauses.
        var results = new List<FailoverTestResult>();

        foreach (var clientIp in testClientIps)
        {
            for (int i = 0; i < 10; i++) // 10 iterations per client
            {
                var result = await ExecuteSingleFailoverTestAsync(domain, clientIp, "baseline", false);
                results.Add(result);
                
                // Small delay between tests
                await Task.Delay(100);
            }
        }

        // This percentage is only logged here. The report's overall compliance is computed later
        // from all phases together.
        var slaCompliance = (double)results.Count(r => r.MeetsSlaRequirement) / results.Count * 100;

        _logger.LogInformation(
            "Baseline test completed: {TotalTests} tests, {SlaCompliance:F1}% SLA compliance",
            results.Count, slaCompliance);

        return results;
    }

    /// <summary>
    /// Executes tests with simulated failure scenarios
    /// </summary>
    private async Task<List<FailoverTestResult>> ExecuteFailureScenarioTestsAsync(string domain, List<string> testClientIps)
    {
        // The three scenarios run one after another without restoring servers in between, so the
        // multi-region and cascading tests start with servers already forced down by the earlier
        // ones.
        var results = new List<FailoverTestResult>();

        // Test 1: Single region failure
        _logger.LogInformation("Testing single region failure scenario");
        var singleRegionResults = await ExecuteSingleRegionFailureTestAsync(domain, testClientIps);
        results.AddRange(singleRegionResults);

        // Test 2: Multiple region failure
        _logger.LogInformation("Testing multiple region failure scenario");
        var multiRegionResults = await ExecuteMultiRegionFailureTestAsync(domain, testClientIps);
        results.AddRange(multiRegionResults);

        // Test 3: Cascade failure
        _logger.LogInformation("Testing cascading failure scenario");
        var cascadeResults = await ExecuteCascadingFailureTestAsync(domain, testClientIps);
        results.AddRange(cascadeResults);

        return results;
    }

    /// <summary>
    /// Executes single region failure test
    /// </summary>
    private async Task<List<FailoverTestResult>> ExecuteSingleRegionFailureTestAsync(string domain, List<string> testClientIps)
    {
        var results = new List<FailoverTestResult>();
        // Only the tested domain's servers are forced down, never those of other domains.
        var edgeServers = _healthMonitorService.GetEdgeServerStatuses().Where(s => s.Value.Domain == domain).ToDictionary();
        
        // Regions are counted only among this domain's servers. Fewer than two leaves nowhere to
        // fail over to, so the test returns an empty list without forcing anything.
        var regions = edgeServers.Values.Select(s => s.Region).Distinct().ToList();
        if (regions.Count < 2)
        {
            _logger.LogWarning("Not enough regions available for single region failure test");
            return results;
        }

        // Simulate failure in the first available region
        var failedRegion = regions.First();
        // The failed region is the first distinct region in the status enumeration order, so which
        // region is chosen depends on the monitor's ordering.
        _logger.LogInformation("Simulating failure in region {Region}", failedRegion);

        // Force failover for all servers in the failed region
        var serversInRegion = edgeServers.Values.Where(s => s.Region == failedRegion).ToList();
        // Every server of that region is forced down, not just one, so the decision service must
        // route clients to another region.
        foreach (var server in serversInRegion)
        {
            await _healthMonitorService.ForceFailoverAsync(server.ServerId);
        }

        // Wait a moment for failover to take effect
        await Task.Delay(2000);

        // Test with a subset of clients
        foreach (var clientIp in testClientIps.Take(3)) // Test with 3 clients
        {
            // At most 3 clients × 5 iterations gives 15 results. Fewer clients than three shrink
            // this, for example 2 clients give 10.
            for (int i = 0; i < 5; i++) // 5 iterations per client
            {
                var result = await ExecuteSingleFailoverTestAsync(
                    domain, 
                    clientIp, 
                    $"single_region_failure_{failedRegion}", 
                    true);
                results.Add(result);
                
                await Task.Delay(200);
            }
        }

        _logger.LogInformation("Single region failure test completed with {Count} tests", results.Count);
        return results;
    }

    /// <summary>
    /// Executes multiple region failure test
    /// </summary>
    private async Task<List<FailoverTestResult>> ExecuteMultiRegionFailureTestAsync(string domain, List<string> testClientIps)
    {
        var results = new List<FailoverTestResult>();
        // Only the tested domain's servers are forced down, never those of other domains.
        var edgeServers = _healthMonitorService.GetEdgeServerStatuses().Where(s => s.Value.Domain == domain).ToDictionary();
        
        // Simulate failure in 2 regions
        var regionsToFail = edgeServers.Values.Select(s => s.Region).Distinct().Take(2).ToList();
        
        // Up to two regions are forced down with no minimum region check. A domain with exactly
        // two regions therefore has every server forced down, and a single-region domain loses its
        // only region.
        foreach (var region in regionsToFail)
        {
            var serversInRegion = edgeServers.Values.Where(s => s.Region == region).ToList();
            foreach (var server in serversInRegion)
            {
                await _healthMonitorService.ForceFailoverAsync(server.ServerId);
            }
        }

        // A longer pause than the single-region case because more servers change state at once.
        await Task.Delay(3000); // Wait for multiple failovers

        // Test with a subset of clients
        foreach (var clientIp in testClientIps.Take(2))
        {
            // At most 2 clients × 3 tests gives 6 results, all labelled with one scenario name.
            for (int i = 0; i < 3; i++)
            {
                var result = await ExecuteSingleFailoverTestAsync(
                    domain, 
                    clientIp, 
                    "multi_region_failure", 
                    true);
                results.Add(result);
                
                await Task.Delay(300);
            }
        }

        return results;
    }

    /// <summary>
    /// Executes cascading failure test
    /// </summary>
    private async Task<List<FailoverTestResult>> ExecuteCascadingFailureTestAsync(string domain, List<string> testClientIps)
    {
        var results = new List<FailoverTestResult>();
        // Only the tested domain's servers are forced down, never those of other domains.
        var edgeServers = _healthMonitorService.GetEdgeServerStatuses().Where(s => s.Value.Domain == domain).ToDictionary();
        // The wave slicing below takes servers in this list's order. Servers already forced down
        // by earlier scenarios can be picked again.
        var allServers = edgeServers.Values.ToList();
        
        // Simulate cascading failures with waves of failovers
        for (int wave = 0; wave < 3; wave++)
        {
            // Wave 0 takes servers 0–1, wave 1 takes 2–3 and wave 2 takes 4–5. With, say, 3
            // servers, wave 1 forces only one server and wave 2 forces none, yet a test still runs
            // after each wave.
            var serversToFail = allServers.Skip(wave * 2).Take(2).ToList(); // 2 servers per wave
            
            foreach (var server in serversToFail)
            {
                await _healthMonitorService.ForceFailoverAsync(server.ServerId);
                // The pause follows each forced server, so a full wave of two servers adds one
                // second before its test.
                await Task.Delay(500); // Delay between failures in wave
            }

            // Test after each wave
            foreach (var clientIp in testClientIps.Take(1))
            {
                // One test per wave from only the first client gives at most 3 results for this
                // scenario.
                var result = await ExecuteSingleFailoverTestAsync(
                    domain, 
                    clientIp, 
                    $"cascading_failure_wave_{wave}", 
                    true);
                results.Add(result);
            }
        }

        return results;
    }

    /// <summary>
    /// Executes load testing under failover conditions
    /// </summary>
    private async Task<List<FailoverTestResult>> ExecuteLoadTestAsync(string domain, List<string> testClientIps)
    {
        // A concurrent bag is used because the per-client tasks below add results at the same
        // time.
        var results = new ConcurrentBag<FailoverTestResult>();
        var testTasks = new List<Task>();

        // Create concurrent load test with multiple clients
        for (int batch = 0; batch < 5; batch++) // 5 batches
        {
            // Copies the loop variable because the lambda reads it again after each await, when
            // the loop may already have advanced. Without the copy, later requests could be
            // labelled with the wrong batch.
            var currentBatch = batch;
            // Select is lazy. The tasks start only when AddRange enumerates them on the next step,
            // and all 5 batches are started before any is awaited.
            var batchTasks = testClientIps.Select(async clientIp =>
            {
                // Within one client task the 5 requests run in sequence, while all clients and
                // batches run side by side. With 4 clients that is 20 concurrent tasks and 100
                // results.
                for (int i = 0; i < 5; i++) // 5 requests per client per batch
                {
                    var result = await ExecuteSingleFailoverTestAsync(
                        domain, 
                        clientIp, 
                        $"load_test_batch_{currentBatch}", 
                        false);
                    results.Add(result);
                }
            });

            testTasks.AddRange(batchTasks);
        }

        // Waits for every client task. An exception escaping one of them would surface here and
        // abort the whole campaign, but ExecuteSingleFailoverTestAsync catches its own errors.
        await Task.WhenAll(testTasks);

        // The order of the bag's contents is not that of completion or batch. Analysis does not
        // rely on order.
        var loadTestResults = results.ToList();
        _logger.LogInformation("Load test completed with {Count} concurrent tests", loadTestResults.Count);
        return loadTestResults;
    }

    /// <summary>
    /// Executes recovery scenario testing
    /// </summary>
    private async Task<List<FailoverTestResult>> ExecuteRecoveryTestAsync(string domain, List<string> testClientIps)
    {
        var results = new List<FailoverTestResult>();
        
        // Test performance after recovery (servers back online): the failovers forced on this
        // domain's healthy servers end here; the health checks end those of servers that were down.
        _logger.LogInformation("Testing recovery scenario");
        // Only servers of this domain that have an active failover and report Healthy are
        // released. Servers still unhealthy keep their failover until the health checks end it.
        foreach (var server in _healthMonitorService.GetEdgeServerStatuses().Values.Where(s =>
                     s.Domain == domain && s.IsFailoverActive && s.HealthStatus == TorroZo.Common.Kortex.Dns.HealthStatus.Healthy))
        {
            await _healthMonitorService.EndForcedFailoverAsync(server.ServerId);
        }

        // Up to 3 clients × 5 tests gives 15 results, run right after release with no settling
        // pause, unlike the failure phases.
        foreach (var clientIp in testClientIps.Take(3))
        {
            for (int i = 0; i < 5; i++) // 5 recovery tests per client
            {
                var result = await ExecuteSingleFailoverTestAsync(
                    domain, 
                    clientIp, 
                    "recovery_test", 
                    false);
                results.Add(result);
                
                await Task.Delay(100);
            }
        }

        return results;
    }

    /// <summary>
    /// Executes a single failover test and measures performance
    /// </summary>
    private async Task<FailoverTestResult> ExecuteSingleFailoverTestAsync(
        string domain, 
        string clientIp, 
        string testScenario, 
        bool expectFailover)
    {
        // The overall stopwatch covers status lookup, decision and content request. It is stopped
        // before the SLA monitor call, so recording time is not counted against the target.
        var stopwatch = Stopwatch.StartNew();
        var result = new FailoverTestResult
        {
            TestId = Guid.NewGuid().ToString(),
            Domain = domain,
            ClientIp = clientIp,
            TestScenario = testScenario,
            ExpectedFailover = expectFailover,
            StartTime = DateTime.UtcNow
        };

        // Any exception from the decision, the content request or the SLA recording lands in the
        // catch block and marks the test failed and non-compliant.
        try
        {
            // Step 1: Get current edge server statuses
            var edgeServers = _healthMonitorService.GetEdgeServerStatuses();
            
            // Step 2: Make failover decision
            var decisionStopwatch = Stopwatch.StartNew();
            // The statuses are read fresh for each test, so the decision sees whatever forced
            // failovers the current phase has applied.
            var failoverDecision = await _failoverService.MakeFailoverDecisionAsync(
                clientIp, domain, edgeServers);
            decisionStopwatch.Stop();

            // Truncated to whole milliseconds. Timings are stored in ms as integers, so a run of
            // 0.9 ms records 0.
            result.FailoverDecisionTimeMs = (int)decisionStopwatch.ElapsedMilliseconds;
            result.SelectedRegion = failoverDecision.SelectedRegion;
            result.FailoverReason = failoverDecision.FailoverReason.ToString();

            // Step 3: Simulate content delivery request to selected edge server
            var contentStopwatch = Stopwatch.StartNew();
            // The 3-second cap inside the content request means a slow server cannot by itself
            // push the total past the 5-second target. Decision time adds on top.
            var contentDelivered = await SimulateContentDeliveryAsync(domain, failoverDecision.SelectedRegion);
            contentStopwatch.Stop();

            result.ContentDeliveryTimeMs = (int)contentStopwatch.ElapsedMilliseconds;
            result.ContentDelivered = contentDelivered;

            // Step 4: Calculate total response time
            stopwatch.Stop();
            result.TotalResponseTimeMs = (int)stopwatch.ElapsedMilliseconds;
            // SLA is judged on the precise elapsed time, inclusive. Exactly 5000 ms passes, while
            // 5000.4 ms fails even though it stores as 5000.
            result.MeetsSlaRequirement = stopwatch.Elapsed <= _slaRequirement;
            // Success and SLA compliance are independent: a fast test whose content request failed
            // meets the SLA but is not successful.
            result.IsSuccessful = failoverDecision.IsSuccessful && contentDelivered;
            result.EndTime = DateTime.UtcNow;

            // Step 5: Record in SLA monitor
            await _slaMonitorService.RecordFailoverEventAsync(
                domain,
                "test-region", // Original region
                failoverDecision.SelectedRegion,
                clientIp,
                stopwatch.Elapsed,
                result.IsSuccessful);

            // Only logged. The violating result is still returned and counted like any other.
            if (!result.MeetsSlaRequirement)
            {
                _logger.LogWarning(
                    "SLA violation in test {TestId}: {ResponseTime}ms > {SlaThreshold}ms for scenario {Scenario}",
                    result.TestId, result.TotalResponseTimeMs, _slaRequirement.TotalMilliseconds, testScenario);
            }
        }
        catch (Exception ex)
        {
            // Reached also when the SLA recording throws after a successful test. The flags set
            // above are then overwritten, so such a test is reported as failed.
            stopwatch.Stop();
            result.TotalResponseTimeMs = (int)stopwatch.ElapsedMilliseconds;
            result.IsSuccessful = false;
            result.MeetsSlaRequirement = false;
            result.ErrorMessage = ex.Message;
            result.EndTime = DateTime.UtcNow;

            _logger.LogError(ex, "Error in failover test {TestId} for scenario {Scenario}", 
                result.TestId, testScenario);
        }

        return result;
    }

    /// <summary>
    /// Simulates content delivery request to edge server
    /// </summary>
    private async Task<bool> SimulateContentDeliveryAsync(string domain, string selectedRegion)
    {
        try
        {
            // Simulate a content request to the selected edge server
            var testUrl = $"https://{domain}/cdn-test-content.jpg";
            
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)); // 3 second timeout
            using var response = await _httpClient.GetAsync(testUrl, cts.Token);
            
            // Any 2xx counts as delivered, and so does 404, so a missing test file still counts as
            // a working route. Other statuses, such as 500 or 503, count as not delivered.
            return response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotFound; // 404 is OK for simulation
        }
        catch (TaskCanceledException)
        {
            // Catches the 3-second cancellation as well as the HttpClient's own timeout, both
            // reported as not delivered without logging.
            return false; // Timeout
        }
        catch (Exception ex)
        {
            // Other failures such as DNS or connection errors are logged only at debug level, so
            // they appear in the results as unsuccessful tests with no error message.
            _logger.LogDebug("Content delivery simulation failed: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Analyzes test results and generates comprehensive performance report
    /// </summary>
    private async Task AnalyzeTestResultsAsync(FailoverSlaTestReport testReport)
    {
        // Combines the four phase lists in phase order. The statistics below are
        // order-independent.
        var allResults = new List<FailoverTestResult>();
        allResults.AddRange(testReport.BaselineResults);
        allResults.AddRange(testReport.FailureScenarioResults);
        allResults.AddRange(testReport.LoadTestResults);
        allResults.AddRange(testReport.RecoveryResults);

        // With no results at all, the method returns before any division, leaving every metric and
        // the recommendations at their defaults.
        if (!allResults.Any())
        {
            return;
        }

        // Calculate overall metrics
        testReport.TotalTests = allResults.Count;
        testReport.SuccessfulTests = allResults.Count(r => r.IsSuccessful);
        testReport.SlaCompliantTests = allResults.Count(r => r.MeetsSlaRequirement);
        // Both percentages use all tests as denominator. For example, 90 compliant out of 120
        // gives 75.0.
        testReport.OverallSlaCompliance = (double)testReport.SlaCompliantTests / testReport.TotalTests * 100;
        testReport.OverallSuccessRate = (double)testReport.SuccessfulTests / testReport.TotalTests * 100;

        // Calculate response time statistics
        var successfulResults = allResults.Where(r => r.IsSuccessful).ToList();
        // Guarding here keeps Average, Min and Max from throwing on an empty sequence. When
        // nothing succeeded, the timing fields keep their defaults.
        if (successfulResults.Any())
        {
            testReport.AverageResponseTimeMs = successfulResults.Average(r => r.TotalResponseTimeMs);
            testReport.MinResponseTimeMs = successfulResults.Min(r => r.TotalResponseTimeMs);
            testReport.MaxResponseTimeMs = successfulResults.Max(r => r.TotalResponseTimeMs);
            testReport.MedianResponseTimeMs = CalculateMedian(successfulResults.Select(r => r.TotalResponseTimeMs).ToList());
            testReport.P95ResponseTimeMs = CalculatePercentile(successfulResults.Select(r => r.TotalResponseTimeMs).ToList(), 0.95);
            testReport.P99ResponseTimeMs = CalculatePercentile(successfulResults.Select(r => r.TotalResponseTimeMs).ToList(), 0.99);
        }

        // Calculate performance categories
        testReport.ExcellentPerformanceCount = allResults.Count(r => r.TotalResponseTimeMs <= 1000);
        // The bands split on whole milliseconds: ≤1000, 1001–3000, 3001–5000 and above 5000. Every
        // result falls in exactly one, so the four counts sum to TotalTests.
        testReport.GoodPerformanceCount = allResults.Count(r => r.TotalResponseTimeMs > 1000 && r.TotalResponseTimeMs <= 3000);
        testReport.AcceptablePerformanceCount = allResults.Count(r => r.TotalResponseTimeMs > 3000 && r.TotalResponseTimeMs <= 5000);
        testReport.PoorPerformanceCount = allResults.Count(r => r.TotalResponseTimeMs > 5000);

        // Generate recommendations
        testReport.Recommendations = GenerateRecommendations(testReport);

        _logger.LogInformation(
            "Test analysis completed: {TotalTests} tests, {SlaCompliance:F1}% SLA compliance, " +
            "avg response: {AvgTime:F1}ms, P95: {P95Time:F1}ms",
            testReport.TotalTests, testReport.OverallSlaCompliance,
            testReport.AverageResponseTimeMs, testReport.P95ResponseTimeMs);
    }

    /// <summary>
    /// Helper method to calculate median
    /// </summary>
    private double CalculateMedian(List<int> values)
    {
        // Sorts a copy. The caller's list is left as is. An empty list would throw on indexing,
        // but the caller only passes non-empty lists.
        var sorted = values.OrderBy(v => v).ToList();
        int count = sorted.Count;
        
        // An even count averages the two middle values: [100, 200, 300, 400] gives (200 + 300) /
        // 2.0 = 250. An odd count returns the middle one.
        if (count % 2 == 0)
        {
            return (sorted[count / 2 - 1] + sorted[count / 2]) / 2.0;
        }
        else
        {
            return sorted[count / 2];
        }
    }

    /// <summary>
    /// Helper method to calculate percentile
    /// </summary>
    private double CalculatePercentile(List<int> values, double percentile)
    {
        var sorted = values.OrderBy(v => v).ToList();
        // Nearest-rank index: with 20 values, 0.95 gives ceil(19) − 1 = 18 (the 19th smallest) and
        // 0.99 gives ceil(19.8) − 1 = 19 (the largest).
        int index = (int)Math.Ceiling(percentile * sorted.Count) - 1;
        // Clamping keeps the index in range at both ends. With one value every percentile returns
        // that value.
        return sorted[Math.Max(0, Math.Min(index, sorted.Count - 1))];
    }

    /// <summary>
    /// Generates performance optimization recommendations
    /// </summary>
    private List<string> GenerateRecommendations(FailoverSlaTestReport testReport)
    {
        var recommendations = new List<string>();

        // Each check below adds its own message, so several can appear together, and the order of
        // checks fixes the order of the list.
        if (testReport.OverallSlaCompliance < 95)
        {
            recommendations.Add($"SLA compliance of {testReport.OverallSlaCompliance:F1}% is below recommended 95%. Consider optimizing failover decision algorithms.");
        }

        // P95 is computed from successful tests only. When none succeeded it keeps its default
        // value.
        if (testReport.P95ResponseTimeMs > _slaRequirement.TotalMilliseconds)
        {
            recommendations.Add($"P95 response time ({testReport.P95ResponseTimeMs:F1}ms) exceeds SLA requirement. Investigate edge server performance.");
        }

        // Fires when more than 10% of all tests took over 5000 ms. For example, 13 of 120 exceeds
        // 12 and adds the message.
        if (testReport.PoorPerformanceCount > testReport.TotalTests * 0.1)
        {
            recommendations.Add($"{testReport.PoorPerformanceCount} tests ({testReport.PoorPerformanceCount * 100.0 / testReport.TotalTests:F1}%) had poor performance (>5s). Review geographic distribution.");
        }

        if (testReport.OverallSuccessRate < 99)
        {
            recommendations.Add($"Overall success rate of {testReport.OverallSuccessRate:F1}% indicates reliability issues. Review edge server health monitoring.");
        }

        // Compared in milliseconds against the mean of successful tests only.
        if (testReport.AverageResponseTimeMs > 3000)
        {
            recommendations.Add("Average response time is high. Consider adding more edge servers or optimizing content delivery.");
        }

        // The all-clear message appears only when no other rule fired, so the list is never empty.
        if (!recommendations.Any())
        {
            recommendations.Add("Failover performance meets all requirements. System is operating within SLA parameters.");
        }

        return recommendations;
    }

    /// <summary>
    /// Quick validation test to ensure failover meets SLA
    /// </summary>
    public async Task<bool> ValidateFailoverSlaAsync(string domain, string clientIp)
    {
        // Runs a single test outside any phase. Nothing is forced down and the result is not added
        // to any report.
        _logger.LogInformation("Executing quick SLA validation test for domain {Domain}, client {ClientIp}", domain, clientIp);
        
        // This still sends one event to the SLA monitor and one HTTP request, like any phase test.
        var result = await ExecuteSingleFailoverTestAsync(domain, clientIp, "sla_validation", false);
        
        _logger.LogInformation(
            "SLA validation result: {ResponseTime}ms, SLA met: {SlaMet}",
            result.TotalResponseTimeMs, result.MeetsSlaRequirement);
            
        // Returns only the timing verdict. A test that finished fast but failed delivery returns
        // true, while one that threw returns false.
        return result.MeetsSlaRequirement;
    }

    public void Dispose()
    {
        // Disposes the client that was injected, so callers must not keep using that same instance
        // after this service is disposed.
        _httpClient?.Dispose();
    }
}
