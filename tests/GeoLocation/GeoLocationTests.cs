/*
 * Checks geolocation, geographic analytics and geographic security against the database and rules
 * the program is configured with. Going by these assertions, 192.0.2.x resolves to Germany,
 * 198.51.100.x to the United States, 203.0.113.x to France and 2001:db8:: to Japan, while 10.x and
 * 198.18.x resolve to nothing. The analytics service is one instance for the whole test
 * collection, and its clean-up loop runs every second with a three-second retention, which the
 * spike test depends on. The security tests follow the configured lists: FR blocked, JP high risk,
 * and DE the only country allowed for admin.
 */
using System.Net;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TorroZo.Services.Kortex.GeoLocation;

namespace TorroZo.Services.Kortex.Tests.GeoLocation;

[Collection(ProgramCollection.Name)]
public class GeoLocationTests(KortexFactory factory)
{
    private static IPAddress Ip(string address) => IPAddress.Parse(address);

    [Fact]
    public async Task Stand_in_ranges_give_their_location_and_other_addresses_none()
    {
        var geo = factory.Get<GeoLocationService>();
        var berlin = await geo.GetLocationAsync(Ip("192.0.2.10"));
        Assert.Equal(("DE", "Berlin", "Berlin", "EU"), (berlin!.Country, berlin.Region, berlin.City, berlin.Continent));
        var tokyo = await geo.GetLocationAsync(Ip("2001:db8::1"));
        Assert.Equal(("JP", "AS"), (tokyo!.Country, tokyo.Continent));
        // A private address and an address outside every known range both give null, not an
        // "unknown" location.
        Assert.Null(await geo.GetLocationAsync(Ip("10.1.2.3")));
        Assert.Null(await geo.GetLocationAsync(Ip("198.18.0.1")));
    }

    [Fact]
    public async Task Without_the_database_lookups_find_nothing_unless_fallback_is_off()
    {
        // Builds the service outside the program's container, with a database file that does not
        // exist.
        GeoLocationService Start(bool fallback) => new(
            Options.Create(new GeoLocationConfig { DatabasePath = "missing.mmdb", EnableFallback = fallback }),
            new MemoryCache(new MemoryCacheOptions()), NullLogger<GeoLocationService>.Instance);

        // With fallback on, the missing file is tolerated, and even an address that resolves with
        // the real database now gives null.
        Assert.Null(await Start(true).GetLocationAsync(Ip("192.0.2.10")));
        // With fallback off, the constructor itself throws, so the database is opened when the
        // service is built.
        Assert.ThrowsAny<IOException>(() => Start(false));
    }

    [Fact]
    public async Task Requests_are_counted_per_country_and_reported()
    {
        var analytics = factory.Get<GeographicAnalyticsService>();
        // Five requests: three from Germany, one from the United States and one that cannot be
        // located.
        foreach (var address in new[] { "192.0.2.1", "192.0.2.2", "192.0.2.3", "198.51.100.1", "10.0.0.1" })
        {
            await analytics.RecordRequestAsync(Ip(address));
        }

        Assert.Equal(3, (await analytics.GetCountryAnalyticsAsync("DE"))!.TotalRequests);
        Assert.Equal(1, (await analytics.GetCountryAnalyticsAsync("Unknown"))!.TotalRequests);
        Assert.Null(await analytics.GetCountryAnalyticsAsync("XX"));
        var summary = await analytics.GetTrafficSummaryAsync();
        Assert.Contains(summary.TopCountries, c => c.Country == "US" && c.RequestCount == 1);
        var dashboard = await analytics.GetDashboardDataAsync();
        // A country first seen in this run appears on the dashboard as a NewCountry anomaly.
        Assert.Contains(dashboard.RecentAnomalies, a => a.Type == AnomalyType.NewCountry && a.Country == "US");
        // A window of an hour on either side of now covers every request just recorded.
        var export = await analytics.ExportAnalyticsAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
        Assert.Contains(export.CountryMetrics, m => m.Country == "DE" && m.RequestCount == 3);
    }

    [Fact]
    public async Task Requests_recorded_at_once_on_several_threads_are_all_counted()
    {
        var analytics = factory.Get<GeographicAnalyticsService>();
        // 8 tasks of 50000 requests each make 400000, so a single lost increment under contention
        // makes the count below fail.
        await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(async () =>
        {
            for (var i = 0; i < 50000; i++) await analytics.RecordRequestAsync(Ip("2001:db8::7"));
        })));

        Assert.Equal(400000, (await analytics.GetCountryAnalyticsAsync("JP"))!.TotalRequests);
    }

    [Fact]
    public async Task A_burst_is_a_spike_until_the_clean_up_loop_prunes_it()
    {
        var analytics = factory.Get<GeographicAnalyticsService>();
        // Four requests from France in quick succession count as a TrafficSpike.
        for (var i = 1; i <= 4; i++) await analytics.RecordRequestAsync(Ip($"203.0.113.{i}"));

        async Task<bool> Spike() => (await analytics.DetectAnomaliesAsync()).Any(a => a.Type == AnomalyType.TrafficSpike && a.Country == "FR");
        Assert.True(await Spike());
        // With a one-second clean-up interval and a three-second retention, the burst ages out and
        // the spike must vanish within ten seconds.
        await LiveHttpServer.Until(async () => !await Spike(), 10);
    }

    [Fact]
    public async Task Access_follows_the_allow_block_high_risk_and_context_rules()
    {
        var security = factory.Get<GeographicSecurityService>();
        // DE is on the admin list, so the admin context is allowed at low risk.
        var germany = await security.CheckAccessAsync(Ip("192.0.2.20"), "admin");
        Assert.Equal((true, RiskLevel.Low), (germany.IsAllowed, germany.RiskLevel));
        // France is blocked whatever the context, with this exact deny reason.
        var france = await security.CheckAccessAsync(Ip("203.0.113.20"));
        Assert.Equal((false, "Country FR is blocked"), (france.IsAllowed, france.DenyReason));
        // Japan is high risk, so it is allowed but challenged, in line with SuspiciousTrafficMode
        // set to Challenge.
        var japan = await security.CheckAccessAsync(Ip("2001:db8::20"));
        Assert.Equal((true, true, RiskLevel.High), (japan.IsAllowed, japan.RequiresChallenge, japan.RiskLevel));
        Assert.True((await security.CheckAccessAsync(Ip("198.51.100.20"))).IsAllowed);
        // The US is allowed without a context but denied as Critical for admin, since only DE is
        // on the admin list.
        var usAdmin = await security.CheckAccessAsync(Ip("198.51.100.20"), "admin");
        Assert.Equal((false, RiskLevel.Critical), (usAdmin.IsAllowed, usAdmin.RiskLevel));
        // An address that cannot be located is allowed for admin at Medium risk, and a private
        // address at no risk at all.
        var unknown = await security.CheckAccessAsync(Ip("198.18.0.1"), "admin");
        Assert.Equal((true, RiskLevel.Medium), (unknown.IsAllowed, unknown.RiskLevel));
        var local = await security.CheckAccessAsync(Ip("10.0.0.1"), "admin");
        Assert.Equal((true, RiskLevel.None), (local.IsAllowed, local.RiskLevel));
    }

    [Fact]
    public async Task Threat_analysis_and_stats_follow_the_configured_lists()
    {
        var security = factory.Get<GeographicSecurityService>();
        var france = await security.AnalyzeThreatAsync(Ip("203.0.113.21"));
        Assert.True(france.IsBlocked);
        // France yields exactly one indicator, naming the blocked country.
        Assert.Equal(["Blocked country: FR"], france.ThreatIndicators);
        Assert.Contains("Unable to geolocate IP address", (await security.AnalyzeThreatAsync(Ip("198.18.0.2"))).ThreatIndicators);

        var stats = security.GetSecurityStats();
        // The counts match one blocked country, one high-risk country and no allowed countries,
        // and with an admin country list set, admin restrictions report as enabled.
        Assert.Equal((1, 0, 1, true), (stats.BlockedCountriesCount, stats.AllowedCountriesCount, stats.HighRiskCountriesCount, stats.AdminRestrictionsEnabled));
    }
}
