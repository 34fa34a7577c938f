/*
 * Tests the monitoring side: the /health payload and HealthCheckService, the rule that combines
 * component states into an overall state, and the OpenTelemetry activities and instruments. The
 * health test seeds zones, records and CDN configurations, then works out the expected counts from
 * the repositories, because other tests share the same store. The telemetry test attaches its own
 * ActivityListener and MeterListener, then matches what they capture against the calls made.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net.Http.Json;
using System.Text.Json;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Services.Kortex.Monitoring;
using HealthStatus = TorroZo.Services.Kortex.Monitoring.HealthStatus;

namespace TorroZo.Services.Kortex.Tests.Monitoring;

[Collection(ProgramCollection.Name)]
public class MonitoringTests(KortexFactory factory)
{
    [Fact]
    public async Task Health_payload_reports_the_components_from_the_store()
    {
        var dns = factory.Get<DnsRepository>();
        var zone = new Zone { Name = "health.test" };
        await dns.SaveZoneAsync(zone);
        await dns.SaveRecordAsync(new DnsRecord { ZoneId = zone.Id, Name = "www.health.test", Type = DnsRecordType.A, Value = "192.0.2.1" });
        var cdn = factory.Get<CdnRepository>();
        await cdn.SaveAsync(new CdnConfiguration { Domain = "active.health.test" });
        await cdn.SaveAsync(new CdnConfiguration { Domain = "inactive.health.test", Status = EntityStatus.Inactive });
        // The expected counts cover every active zone and every active CDN configuration in the
        // shared store, not just the ones seeded here.
        var zones = await dns.GetActiveZonesAsync();
        var records = 0;
        foreach (var z in zones) records += (await dns.GetZoneRecordsAsync(z.Id)).Count;
        var activeCdn = (await cdn.GetAllAsync()).Count(c => c.Status == EntityStatus.Active);

        var payload = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/health");

        // Either state is accepted, because memory, disk or network checks depend on the machine.
        Assert.Contains(payload.GetProperty("status").GetString(), new[] { "healthy", "degraded" });
        Assert.False(string.IsNullOrEmpty(payload.GetProperty("version").GetString()));
        Assert.True(TimeSpan.Parse(payload.GetProperty("uptime").GetString()!) > TimeSpan.Zero);
        var components = payload.GetProperty("components");
        // The components must appear in exactly this order.
        Assert.Equal(["database", "dns", "cdn", "memory", "disk", "network", "certificates"], components.EnumerateObject().Select(c => c.Name));
        Assert.StartsWith($"DNS service healthy - {zones.Count} zones, {records} records", components.GetProperty("dns").GetProperty("message").GetString());
        Assert.StartsWith($"CDN healthy - {activeCdn} active configurations", components.GetProperty("cdn").GetProperty("message").GetString());
        Assert.Equal(7, payload.GetProperty("metrics").GetProperty("totalComponents").GetInt32());

        var service = factory.Get<HealthCheckService>();
        Assert.Equal(7, service.GetSystemHealth().ComponentStatuses.Count);
        Assert.Equal(HealthStatus.Healthy, (await service.GetComponentHealthAsync("memory")).Status);
        // An unknown component name gives Unknown rather than throwing.
        Assert.Equal(HealthStatus.Unknown, (await service.GetComponentHealthAsync("printer")).Status);
    }

    [Fact]
    public async Task Overall_status_is_healthy_only_when_every_component_is_and_otherwise_degraded()
    {
        var health = await factory.Get<HealthCheckService>().PerformFullHealthCheckAsync();
        var statuses = health.ComponentStatuses.Values.Select(s => s.Status).ToList();

        // Even with Unhealthy components, the overall state is Degraded, never Unhealthy.
        Assert.Equal(statuses.All(s => s == HealthStatus.Healthy) ? HealthStatus.Healthy : HealthStatus.Degraded, health.OverallStatus);
        // The per-state counts must match the component states one for one.
        Assert.Equal((statuses.Count(s => s == HealthStatus.Healthy), statuses.Count(s => s == HealthStatus.Unhealthy), statuses.Count(s => s == HealthStatus.Degraded)),
            (health.HealthyComponents, health.UnhealthyComponents, health.DegradedComponents));
    }

    [Fact]
    public void Activities_reach_a_listener_and_instruments_record()
    {
        var telemetry = factory.Get<OpenTelemetryService>();
        var stopped = new List<Activity>();
        using var activities = new ActivityListener
        {
            ShouldListenTo = source => source.Name.StartsWith("TorroZo.Kortex."),
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
            ActivityStopped = stopped.Add,
        };
        ActivitySource.AddActivityListener(activities);
        var measured = new List<(string Name, double Value)>();
        using var meters = new MeterListener
        {
            InstrumentPublished = (instrument, listener) => { if (instrument.Meter.Name == "TorroZo.Kortex.Core") listener.EnableMeasurementEvents(instrument); },
        };
        // Callbacks are registered for long, double and int, and each converts its value to a
        // double, so one list holds every kind of measurement.
        meters.SetMeasurementEventCallback<long>((instrument, value, _, _) => measured.Add((instrument.Name, value)));
        meters.SetMeasurementEventCallback<double>((instrument, value, _, _) => measured.Add((instrument.Name, value)));
        meters.SetMeasurementEventCallback<int>((instrument, value, _, _) => measured.Add((instrument.Name, value)));
        meters.Start();

        // The Start methods can return null when nothing listens, so they are called with
        // ?.Dispose().
        telemetry.StartDnsActivity("query", "A", "health.test")?.Dispose();
        telemetry.StartCdnActivity("fetch", "cdn.test", "eu")?.Dispose();
        telemetry.StartProxyActivity("forward", "http", "origin.test")?.Dispose();
        using (var security = telemetry.StartSecurityActivity("block", "rate", "203.0.113.7"))
            telemetry.RecordException(new InvalidOperationException("denied"), security);
        telemetry.RecordRequest("api", "GET", "200", 250);
        telemetry.RecordDnsQuery("A", "ok", 12);
        telemetry.RecordCdnRequest("eu", "hit", 40);
        telemetry.RecordSecurityEvent("block", "high", "test");
        telemetry.UpdateActiveConnections(5);
        // This reads any observable instruments, so values they only report on collection are
        // included.
        meters.RecordObservableInstruments();

        // Each operation name is the area prefix joined by a dot to the operation passed in.
        Assert.Equal(["dns.query", "cdn.fetch", "proxy.forward", "security.block"], stopped.Select(a => a.OperationName));
        Assert.Equal("health.test", stopped[0].GetTagItem("dns.domain"));
        Assert.Equal("kortex-proxy", stopped[2].GetTagItem("service.name"));
        Assert.Equal(ActivityStatusCode.Error, stopped[3].Status);
        Assert.Equal("InvalidOperationException", stopped[3].GetTagItem("exception.type"));
        // Durations are passed in milliseconds and recorded in seconds: 250 becomes 0.25, 12
        // becomes 0.012 and 40 becomes 0.04. Assert.Contains needs each name and value pair to
        // match exactly.
        foreach (var expected in new[] { ("kortex_requests_total", 1d), ("kortex_request_duration_seconds", 0.25), ("kortex_dns_queries_total", 1),
                     ("kortex_dns_response_time_seconds", 0.012), ("kortex_cdn_response_time_seconds", 0.04), ("kortex_security_events_total", 1),
                     ("kortex_active_connections", 5) })
            Assert.Contains(expected, measured);
    }
}
