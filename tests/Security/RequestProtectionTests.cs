/*
 * Checks the program's request protection end to end, mostly by sending requests through its
 * in-memory test server with a chosen client address in X-Forwarded-For and reading only the
 * status or page that comes back. Some tests resolve the program's own services from the shared
 * factory, and others build fresh instances over custom configuration so that limits can be small
 * and the program's state is left alone. Because every test in the collection shares one running
 * program, each test uses its own client addresses and domains, so block lists, buckets and
 * verified addresses from one test do not leak into another. Timing checks rely on real delays and
 * on explicit timestamps passed in.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroZo.Services.Kortex.Performance;
using TorroZo.Services.Kortex.Proxy.Security;
using TorroZo.Services.Kortex.Security;

namespace TorroZo.Services.Kortex.Tests.Security;

/// <summary>The request gate, rate limiting, bot challenges and threat intelligence, as the program joins them.</summary>
[Collection(ProgramCollection.Name)]
public class RequestProtectionTests(KortexFactory factory)
{
    /// <summary>A request through the program's pipeline from the given client (X-Forwarded-For).</summary>
    private async Task<HttpStatusCode> Send(string client, string url = "/gate-test", HttpContent? form = null)
    {
        // A new client per call, with the method chosen by whether a form is given: GET without
        // one, POST with it. Only the status code is returned, so callers compare outcomes and not
        // bodies.
        using var http = factory.CreateClient();
        using var request = new HttpRequestMessage(form is null ? HttpMethod.Get : HttpMethod.Post, url) { Content = form };
        request.Headers.Add("X-Forwarded-For", client);
        return (await http.SendAsync(request)).StatusCode;
    }

    /// <summary>The page a browser gets through the program's pipeline from the given client.</summary>
    private async Task<(HttpStatusCode Status, string Body)> Page(string client, string url = "/gate-test")
    {
        using var http = factory.CreateClient();
        // The Accept header asks for HTML, so the error handler answers with its browser page
        // rather than JSON, and the body can be searched for the user-facing message.
        using var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { { "X-Forwarded-For", client }, { "Accept", "text/html" } } };
        using var response = await http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Posts the challenge id and the given response as a form to the verify endpoint, from the
    /// given client. The status shows whether the service accepted the pair for that client.
    /// </summary>
    private Task<HttpStatusCode> Answer(string client, ChallengeResult challenge, string response)
        => Send(client, "/challenge/verify", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["challengeId"] = challenge.ChallengeId, ["response"] = response
        }));

    [Fact]
    public async Task Gate_refuses_blocked_over_limit_and_geo_blocked_clients_and_passes_others()
    {
        // The blocking service is the program's own instance, so a block placed here is what the
        // pipeline's gate consults on the next request.
        var security = factory.Get<SecurityService>();
        await security.BlockIpAddressAsync("192.0.2.77", "test");
        Assert.Contains("192.0.2.77", await security.GetBlockedIpAddressesAsync());
        var refused = await Page("192.0.2.77");
        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
        Assert.Contains("Access denied: IP address is blacklisted", refused.Body);
        // A direct IPv4 client on a dual-stack port arrives IPv4-mapped.
        var direct = await factory.Server.SendAsync(c =>
        {
            c.Request.Path = "/gate-test";
            c.Connection.RemoteIpAddress = IPAddress.Parse("::ffff:192.0.2.77");
        });
        Assert.Equal(403, direct.Response.StatusCode);
        // Forwarding headers count only from a proxy on loopback: a direct client cannot name another address.
        var forwarded = await factory.Server.SendAsync(c =>
        {
            c.Request.Path = "/gate-test";
            c.Request.Headers["X-Forwarded-For"] = "198.51.100.77";
            c.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.77");
        });
        Assert.Equal(403, forwarded.Response.StatusCode);
        await security.UnblockIpAddressAsync("192.0.2.77");
        Assert.DoesNotContain("192.0.2.77", await security.GetBlockedIpAddressesAsync());
        // After unblocking, the gate lets the same client through, and a 404 here shows a request
        // that passed every check and reached routing.
        Assert.Equal(HttpStatusCode.NotFound, await Send("192.0.2.77"));

        Assert.Equal(HttpStatusCode.Forbidden, await Send("203.0.113.77"));   // France
        Assert.Equal(HttpStatusCode.Forbidden, await Send("2001:db8::77"));   // Japan, in Asia
        Assert.Equal(HttpStatusCode.NotFound, await Send("198.51.100.77"));   // United States

        // One hundred requests from one client all pass and the hundred-and-first is refused, so
        // the gate's default per-client limit is 100 requests within the current minute.
        for (var i = 0; i < 100; i++) Assert.Equal(HttpStatusCode.NotFound, await Send("10.77.0.1"));
        Assert.Equal(HttpStatusCode.Forbidden, await Send("10.77.0.1"));

        // The per-minute limit is a setting.
        var configured = ActivatorUtilities.CreateInstance<SecurityService>(factory.Services, (IConfiguration)new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["TorroZo:Kortex:Security:DefaultRateLimit"] = "2" }).Build());
        // A bare context with only a remote address is enough for the gate check, so the
        // configured limit is tested without the pipeline or forwarding headers.
        var context = new DefaultHttpContext { Connection = { RemoteIpAddress = IPAddress.Parse("10.77.0.2") } };
        var allowed = new List<bool>();
        for (var i = 0; i < 3; i++) allowed.Add(await configured.IsRequestAllowedAsync(context));
        // With the limit set to 2, the first two calls are allowed and the third is refused.
        Assert.Equal([true, true, false], allowed);
    }

    [Fact]
    public async Task Block_list_entries_expire()
    {
        var security = factory.Get<SecurityService>();
        await security.BlockIpAddressAsync("192.0.2.78", "short", TimeSpan.FromSeconds(1));
        Assert.Contains("192.0.2.78", await security.GetBlockedIpAddressesAsync());
        await Task.Delay(1200);
        Assert.DoesNotContain("192.0.2.78", await security.GetBlockedIpAddressesAsync());
        Assert.Equal(HttpStatusCode.NotFound, await Send("192.0.2.78"));
    }

    [Fact]
    public async Task Rate_limiter_refuses_a_domain_path_over_its_burst_and_cleans_up_on_the_background_service()
    {
        // The domain and path bucket holds 2000 requests; each client stays under its own limits.
        for (var client = 0; client < 40; client++)
        {
            // Forty clients times 50 requests fill the 2000-request bucket for this domain and
            // path exactly, while no single client reaches its own limit.
            for (var i = 0; i < 50; i++) Assert.Equal(HttpStatusCode.NotFound, await Send($"10.78.0.{client}", "http://burst.kortex.test/rate-test"));
        }
        // A fresh client is refused with 429 because the shared domain-and-path bucket is empty,
        // not because of anything this client did.
        var limited = await Page("10.78.1.1", "http://burst.kortex.test/rate-test");
        Assert.Equal(HttpStatusCode.TooManyRequests, limited.Status);
        Assert.Contains("Please slow down your requests and try again later. (IP: 10.78.1.1)", limited.Body);
        // The same client on another path of the same domain passes, which shows the bucket is
        // keyed by domain and path together.
        Assert.Equal(HttpStatusCode.NotFound, await Send("10.78.1.1", "http://burst.kortex.test/other-path"));

        var tasks = factory.Get<UnifiedBackgroundTaskService>();
        // Polls the background task statistics until the rate-limiting cleanup has run at least
        // once without a recorded error, giving up at the limit of 90.
        await LiveHttpServer.Until(() => Task.FromResult(tasks.GetStats().TaskDetails
            .Any(t => t.TaskId == "cleanup_rate_limiting_cleanup" && t.ExecutionCount > 0 && t.LastError is null)), 90);
    }

    [Fact]
    public void Token_bucket_spends_its_burst_then_refills_per_whole_minute_up_to_its_capacity()
    {
        // From the behaviour below, 100 is the refill per whole minute and 200 the capacity, and
        // the bucket starts full.
        var bucket = new TokenBucket(100, 200);
        var start = bucket.LastRefillTime;
        for (var i = 0; i < 200; i++) Assert.True(bucket.TryConsume(start));
        // At 59 seconds no whole minute has passed, so nothing has been refilled and the empty
        // bucket refuses.
        Assert.False(bucket.TryConsume(start.AddSeconds(59)));
        Assert.True(bucket.TryConsume(start.AddMinutes(1)));
        // At one minute 100 tokens are added to the empty bucket and one is spent, leaving 99.
        Assert.Equal(99, bucket.CurrentTokens);
        Assert.True(bucket.TryConsume(start.AddMinutes(5)));
        // Four more minutes would add 400 to the remaining 99, but the bucket is capped at 200,
        // and spending one leaves 199.
        Assert.Equal(199, bucket.CurrentTokens);
    }

    [Fact]
    public async Task Ddos_threshold_over_the_sliding_window_blocks_longer_with_severity_then_in_emergency_mode()
    {
        var window = new SlidingWindow(60);
        var start = DateTime.UtcNow;
        window.AddRequest(start);
        window.AddRequest(start.AddSeconds(30));
        // The window is 60 seconds wide, so at 61 seconds the request made at 0 has dropped out
        // and only the one made at 30 seconds is still counted.
        Assert.Equal(1, window.GetRequestCount(start.AddSeconds(61)));

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Kortex:Security:RateLimit:RequestsPerMinute"] = "1",
            ["Kortex:Security:RateLimit:BurstAllowance"] = "3",
            ["Kortex:Security:DDoSProtection:DetectionThreshold"] = "5",
            ["Kortex:Security:DDoSProtection:BlockDurationMinutes"] = "10",
            ["Kortex:Security:DDoSProtection:EmergencyMode:TriggerThreshold"] = "20",
            ["Kortex:Security:DDoSProtection:EmergencyMode:BlockDurationHours"] = "2",
        }).Build();
        // A task service of its own keeps these limiter instances off the program's shared
        // background task service.
        var tasks = new UnifiedBackgroundTaskService(factory.Services, factory.Get<ILogger<UnifiedBackgroundTaskService>>());
        var limiter = ActivatorUtilities.CreateInstance<RateLimitingService>(factory.Services, (IConfiguration)configuration, tasks);
        var results = new List<RateLimitResult>();
        // All 21 requests come from one address to one domain, so a single window counts them in
        // order: 3 burst, then refusals, then DDoS blocks, then emergency mode.
        for (var i = 0; i < 21; i++) results.Add(await limiter.CheckRateLimitAsync(IPAddress.Parse("10.79.0.1"), "ddos.kortex.test"));

        Assert.All(results.Take(3), r => Assert.True(r.IsAllowed));
        // The fourth and fifth requests are over the per-minute limit but under the detection
        // threshold of 5, so they are refused with a retry within the minute but not blocked.
        Assert.All(results.Skip(3).Take(2), r => Assert.True(!r.IsAllowed && !r.IsBlocked && r.RetryAfterSeconds <= 60));
        // The sixth request brings the window to 6, above the threshold of 5, which gives the base
        // block of 10 minutes, or 600 seconds.
        Assert.Equal((true, 600, "DDoS pattern detected (severity: 6/5)"), (results[5].IsBlocked, results[5].RetryAfterSeconds, results[5].BlockReason));
        // By the tenth request the block has doubled to 1200 seconds, and by the fifteenth it has
        // doubled again to 2400.
        Assert.Equal(1200, results[9].RetryAfterSeconds);
        Assert.Equal(2400, results[14].RetryAfterSeconds);
        // The 21st request passes the emergency trigger of 20, so the block switches to the
        // emergency duration of 2 hours, 7200 seconds.
        Assert.Equal((true, 7200, "Emergency DDoS protection activated"), (results[20].IsBlocked, results[20].RetryAfterSeconds, results[20].BlockReason));

        // A block lasts its whole duration (60 minutes by default), also once the window's count is back under the threshold.
        var shortWindow = ActivatorUtilities.CreateInstance<RateLimitingService>(factory.Services, (IConfiguration)new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Kortex:Security:DDoSProtection:DetectionThreshold"] = "2", ["Kortex:Security:DDoSProtection:WindowSizeSeconds"] = "1"
            }).Build(), tasks);
        // With a threshold of 2 and a 1-second window, the third request trips detection and
        // places the block.
        for (var i = 0; i < 3; i++) await shortWindow.CheckRateLimitAsync(IPAddress.Parse("10.79.0.2"), "ddos.kortex.test");
        await Task.Delay(1100);
        // After 1.1 seconds the window no longer holds those three requests, yet the block still
        // has more than 3500 of its 3600 seconds left.
        var later = await shortWindow.CheckRateLimitAsync(IPAddress.Parse("10.79.0.2"), "ddos.kortex.test");
        Assert.True(later.IsBlocked && later.RetryAfterSeconds > 3500);

        // Adaptive limits follow the load, not the collections the process has made since it started.
        for (var i = 0; i < 1000; i++) GC.Collect(0);
        var adaptive = ActivatorUtilities.CreateInstance<RateLimitingService>(factory.Services, (IConfiguration)new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Kortex:Security:RateLimit:AdaptiveRateLimiting"] = "true", ["Kortex:Security:RateLimit:BurstAllowance"] = "10"
            }).Build(), tasks);
        // Four requests within a burst allowance of 10 must all pass, which holds only if the
        // adaptive limit ignores that count.
        for (var i = 0; i < 4; i++) Assert.True((await adaptive.CheckRateLimitAsync(IPAddress.Parse("10.79.0.3"), "ddos.kortex.test")).IsAllowed);
    }

    [Fact]
    public async Task Challenge_answered_right_passes_once_and_marks_the_ip_verified_a_wrong_or_foreign_answer_fails()
    {
        var challenges = factory.Get<ChallengeResponseService>();
        // For an "unknown client" the service picks the captcha, whose content shows a sum of two
        // numbers.
        var captcha = await challenges.GenerateChallengeAsync("192.0.2.90", "unknown client");
        Assert.Equal(ChallengeType.Captcha, captcha.ChallengeType);
        var sum = Regex.Match(captcha.Content, @"(\d+) \+ (\d+) = \?");
        var answer = (int.Parse(sum.Groups[1].Value) + int.Parse(sum.Groups[2].Value)).ToString();

        // The right answer from another address is refused, and it neither verifies the challenged
        // address nor uses up the challenge.
        Assert.Equal(HttpStatusCode.Forbidden, await Answer("192.0.2.91", captcha, answer));
        Assert.False(challenges.IsIpVerified("192.0.2.90"));
        Assert.Equal(HttpStatusCode.OK, await Answer("192.0.2.90", captcha, answer));
        Assert.True(challenges.IsIpVerified("192.0.2.90"));
        // A second right answer from the right address is refused, so a challenge can be passed
        // only once.
        Assert.Equal(HttpStatusCode.Forbidden, await Answer("192.0.2.90", captcha, answer));

        var second = await challenges.GenerateChallengeAsync("192.0.2.92", "unknown client");
        var right = Regex.Match(second.Content, @"(\d+) \+ (\d+) = \?").Groups;
        var sumOfSecond = int.Parse(right[1].Value) + int.Parse(right[2].Value);
        // A wrong answer is refused and uses up the challenge, so the right answer that follows is
        // refused as well.
        Assert.Equal(HttpStatusCode.Forbidden, await Answer("192.0.2.92", second, (sumOfSecond + 1).ToString()));
        Assert.Equal(HttpStatusCode.Forbidden, await Answer("192.0.2.92", second, sumOfSecond.ToString()));
        Assert.False(challenges.IsIpVerified("192.0.2.92"));
    }

    [Fact]
    public async Task High_risk_gets_the_proof_of_work_and_rate_the_countdown_that_passes_only_after_its_delay()
    {
        var challenges = factory.Get<ChallengeResponseService>();
        // For a "high-risk client" the service picks the JavaScript proof of work, whose page
        // holds a six-character hexadecimal prefix as the target.
        var work = await challenges.GenerateChallengeAsync("192.0.2.93", "high-risk client");
        Assert.Equal(ChallengeType.JavaScript, work.ChallengeType);
        var target = Regex.Match(work.Content, "const target = '([0-9a-f]{6})'").Groups[1].Value;
        // Searches the numbers 1000 to 9999 for one where the lowercase hex SHA-256 of the
        // challenge id followed by that number starts with the target. First throws if no number
        // in that range matches.
        var found = Enumerable.Range(1000, 9000).First(i => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(work.ChallengeId + i))).StartsWith(target));
        Assert.Equal(HttpStatusCode.OK, await Answer("192.0.2.93", work, found.ToString()));

        var early = await challenges.GenerateChallengeAsync("192.0.2.94", "rate limit exceeded");
        Assert.Equal(ChallengeType.RateDelay, early.ChallengeType);
        // A rate-delay answer given at once is refused, because its countdown has not yet run.
        Assert.Equal(HttpStatusCode.Forbidden, await Answer("192.0.2.94", early, "delay_completed"));
        var countdown = await challenges.GenerateChallengeAsync("192.0.2.94", "rate limit exceeded");
        // Waits the countdown's own seconds, read from the page script, plus 0.2 seconds of
        // margin.
        await Task.Delay(TimeSpan.FromSeconds(int.Parse(Regex.Match(countdown.Content, @"let seconds = (\d+);").Groups[1].Value) + 0.2));
        // What the page posts when its countdown ends.
        var fields = Regex.Matches(countdown.Content, "name='(\\w+)' value='([^']*)'").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        Assert.Equal(HttpStatusCode.OK, await Send("192.0.2.94", "/challenge/verify", new FormUrlEncodedContent(fields)));
    }

    [Fact]
    public async Task Threat_intelligence_answers_from_the_served_feed_and_reports_and_records_security_events()
    {
        var threats = factory.Get<IThreatIntelligenceService>();
        var service = factory.Get<ThreatIntelligenceService>();
        // The interface and the concrete type resolve to the same instance, so reports made
        // through one are seen by the statistics of the other.
        Assert.Same(service, threats);

        // This address is listed in the threat feed served to the program before it started, so it
        // is answered from the loaded data with the full score of 100.
        var listed = await threats.GetIpReputationAsync(IPAddress.Parse("2001:db8::66"));
        Assert.Equal((true, 100, "Internal_Database"), (listed.IsMalicious, listed.ThreatScore, listed.Source));
        var unknown = await threats.GetIpReputationAsync(IPAddress.Parse("192.0.2.67"));
        Assert.Equal((false, "Realtime_Lookup"), (unknown.IsMalicious, unknown.Source));
        // The mixed-case lookup still matches, so domain reputation ignores letter case.
        Assert.True((await threats.GetDomainReputationAsync("Malware.Kortex.Test")).IsMalicious);
        Assert.False((await threats.GetDomainReputationAsync("clean.kortex.test")).IsMalicious);

        await threats.ReportThreatAsync(new ThreatReport
        {
            ThreatType = "malicious_ip", Indicator = "192.0.2.67", Source = "test-report", Severity = "High", Category = "botnet"
        });
        var reported = await threats.GetIpReputationAsync(IPAddress.Parse("192.0.2.67"));
        // A report is seen by the next lookup; with "High" severity it carries confidence 95 and
        // takes its source and category from the report.
        Assert.Equal((true, "test-report", 95), (reported.IsMalicious, reported.Source, reported.Confidence));
        Assert.Equal(["botnet"], reported.Categories);

        var statistics = service.GetStatistics();
        // The count of 4 includes the address reported above along with the addresses loaded from
        // the feed.
        Assert.Equal(4, statistics.MaliciousIps);
        Assert.True(statistics.MaliciousDomains >= 2);
        using var http = new HttpClient();
        Assert.Contains("kortex_security_events_total{event_type=\"threat_reported\",severity=\"high\",source=\"test-report\"} 1",
            await http.GetStringAsync("http://127.0.0.1:9090/metrics"));

        // Reports from many request threads at once are all kept.
        var fresh = ActivatorUtilities.CreateInstance<ThreatIntelligenceService>(factory.Services, new HttpClient());
        await Parallel.ForAsync(0, 100000, async (i, _) => await fresh.ReportThreatAsync(new ThreatReport
        {
            ThreatType = "malicious_ip", Indicator = $"10.{i / 65536}.{i / 256 % 256}.{i % 256}", Source = "test-parallel", Severity = "Low"
        }));
        // The count must equal the number of reports, which shows that no concurrent update was
        // lost.
        Assert.Equal(100000, fresh.GetStatistics().MaliciousIps);
        fresh.Dispose();
    }

    [Fact]
    public async Task Security_error_handler_answers_each_case_with_its_status_as_a_page_for_a_browser_and_json_otherwise()
    {
        var handler = factory.Get<SecurityErrorHandler>();
        // Each case pairs a handler call with the status it must set and a fragment that must
        // appear in both the page and the JSON details.
        var cases = new (Func<HttpContext, Task> Handle, int Status, string Message)[]
        {
            (c => handler.HandleRateLimitExceededAsync(c, "192.0.2.5"), 429, "try again later. (IP: 192.0.2.5)"),
            (c => handler.HandleRateLimitExceededAsync(c), 429, "(IP: unknown)"),
            (c => handler.HandleSecurityViolationAsync(c, "bad token"), 403, "security policy violation: bad token"),
            (c => handler.HandleGeoBlockedAsync(c, "France"), 451, "Access from France is not permitted"),
            (c => handler.HandleSuspiciousActivityAsync(c, "path scan"), 403, "suspicious activity: path scan"),
            (c => handler.HandleWafBlockAsync(c, "SQLi-1"), 403, "blocked by security rules: SQLi-1"),
            (c => handler.HandleBotDetectedAsync(c, "scraper"), 403, "traffic detected and blocked: scraper"),
            (c => handler.HandleIpBlacklistedAsync(c, "192.0.2.5"), 403, "IP address is blacklisted"),
            (c => handler.HandleUserAgentBlockedAsync(c, "curl/8"), 403, "User agent is not permitted"),
            (c => handler.HandleRequestTooLargeAsync(c, 2048, 1024), 403, "Request size (2048 bytes) exceeds the allowed limit (1024 bytes)"),
            (c => handler.HandleTooManyRequestsAsync(c, 5, TimeSpan.FromMinutes(2)), 429, "Too many requests (5 in "),
        };
        foreach (var (handle, status, message) in cases)
        {
            foreach (var browser in new[] { true, false })
            {
                // The response body is a memory stream so the handler's output can be read back,
                // and the context carries the program's services as a pipeline request would.
                var context = new DefaultHttpContext { RequestServices = factory.Services, Response = { Body = new MemoryStream() } };
                context.Request.Headers.Accept = browser ? "text/html" : "application/json";
                await handle(context);
                var body = Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());
                Assert.Equal(status, context.Response.StatusCode);
                if (browser)
                {
                    Assert.StartsWith("text/html", context.Response.ContentType);
                    Assert.Contains(message, body);
                    continue;
                }
                // A non-browser client gets exactly application/json, with the status repeated as
                // statusCode and the message under details.
                Assert.Equal("application/json", context.Response.ContentType);
                var json = JsonDocument.Parse(body).RootElement;
                Assert.Equal(status, json.GetProperty("statusCode").GetInt32());
                Assert.Contains(message, json.GetProperty("details").GetString());
            }
        }
    }

    [Fact]
    public async Task Attack_patterns_are_classified_by_the_strongest_matching_signature_reported_ones_included()
    {
        var service = factory.Get<ThreatIntelligenceService>();
        var union = service.ClassifyAttackPattern("id=1 UNION SELECT password FROM users", "test");
        // The UNION pattern matches one signature, with severity 8 and confidence 90.
        Assert.Equal((true, 8, 90), (union.IsKnownAttack, union.Severity, union.Confidence));
        Assert.Equal(["SQL_Injection_Union"], union.MatchedSignatures);
        var both = service.ClassifyAttackPattern("1 union select 1; rm -rf /", "test");
        // The input matches both an SQL and a command signature, and the result takes the higher
        // severity, 9, while listing both attack types.
        Assert.Equal(9, both.Severity);
        // The types are sorted before comparing because their order in the result is not part of
        // what is checked.
        Assert.Equal(["CommandInjection", "SQLInjection"], both.AttackTypes.Order());
        Assert.Equal(["XSS"], service.ClassifyAttackPattern("<script>alert(1)</script>", "test").AttackTypes);
        var plain = service.ClassifyAttackPattern("GET /index.html", "test");
        // Input that matches no signature is not an attack and has zero confidence.
        Assert.Equal((false, 0), (plain.IsKnownAttack, plain.Confidence));

        await service.ReportThreatAsync(new ThreatReport
        {
            ThreatType = "ATTACK_PATTERN", Indicator = @"evil-pattern-\d+", Source = "test", Severity = "critical", Category = "Custom"
        });
        // A reported ATTACK_PATTERN indicator is used as a regular expression, so
        // "evil-pattern-42" matches, and "critical" severity gives 10 with the report's category
        // as the attack type.
        var reported = service.ClassifyAttackPattern("evil-pattern-42", "test");
        Assert.Equal(10, reported.Severity);
        Assert.Equal(["Custom"], reported.AttackTypes);

        // A rule of the Suricata feed (loaded with a key, from outside) carries no regular expression: the others still match.
        await (Task)typeof(ThreatIntelligenceService).GetMethod("ParseSuricataRulesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(service, ["alert ip any any -> any any (msg:\"Feed rule\"; content:\"feed\"; sid:1;)", "EmergingThreats"])!;
        // Classification still finds only the UNION signature, so the feed rule neither throws nor
        // adds a false match.
        Assert.Equal(["SQL_Injection_Union"], service.ClassifyAttackPattern("id=1 UNION SELECT 1", "test").MatchedSignatures);
    }
}
