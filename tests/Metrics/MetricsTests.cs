/*
 * Tests the program's metrics: the Prometheus service's running totals and its scrape endpoint,
 * MetricsService counters, gauges and nearest-rank percentiles, and the Grafana dashboards with
 * their provisioning file.
 */
using TorroZo.Services.Kortex.Metrics;

namespace TorroZo.Services.Kortex.Tests.Metrics;

[Collection(ProgramCollection.Name)]
public class MetricsTests(KortexFactory factory)
{
    [Fact]
    public async Task Prometheus_serves_what_is_recorded_on_its_port()
    {
        var prometheus = factory.Get<PrometheusMetricsService>();
        // Totals are read before recording, so the checks add one to whatever other tests have
        // already recorded.
        var (requests, errors) = (prometheus.GetCurrentMetric("requests_total"), prometheus.GetCurrentMetric("errors_total"));
        prometheus.RecordRequest("test-service", "GET", "success", 0.25);
        prometheus.RecordError("test-service", "timeout", "warning");
        // The totals and the average are read over the labelled series.
        Assert.Equal((requests + 1, errors + 1), (prometheus.GetCurrentMetric("requests_total"), prometheus.GetCurrentMetric("errors_total")));
        // The one 0.25 request is enough to make the average positive.
        Assert.True(prometheus.GetCurrentMetric("response_time_avg") > 0);
        prometheus.SetCertificateExpiry("test.example", "tls", 42);

        using var http = new HttpClient();
        // The scrape endpoint is fixed at port 9090 on the loopback address.
        var body = await http.GetStringAsync("http://127.0.0.1:9090/metrics");
        // The series for this label set counts only this test's request, so its value is exactly
        // 1.
        Assert.Contains("kortex_requests_total{service=\"test-service\",method=\"GET\",status=\"success\"} 1", body);
        Assert.Contains("kortex_certificate_expiry_days{domain=\"test.example\",certificate_type=\"tls\"} 42", body);
    }

    [Fact]
    public void Counters_gauges_and_nearest_rank_percentiles()
    {
        var metrics = factory.Get<MetricsService>();
        metrics.IncrementCounter("test_hits");
        metrics.IncrementCounter("test_hits", 4);
        metrics.SetGauge("test_load", 0.75);
        // The values 1 to 100 give mean 5050/100 = 50.5. Nearest rank takes the value at rank
        // ceil(p×100): 50, 95 and 99.
        for (var i = 1; i <= 100; i++) metrics.RecordHistogram("test_latency", i);

        // The two increments add up: 1 + 4 = 5.
        Assert.Equal(5, metrics.GetCounter("test_hits"));
        Assert.Equal(0.75, metrics.GetGauge("test_load"));
        var stats = metrics.GetHistogramStats("test_latency");
        Assert.Equal((100, 1, 100, 50.5), (stats.Count, stats.Min, stats.Max, stats.Mean));
        Assert.Equal((50, 95, 99), (stats.P50, stats.P95, stats.P99));
        // A histogram that was never recorded reports a count of zero instead of failing.
        Assert.Equal(0, metrics.GetHistogramStats("test_unknown").Count);
    }

    [Fact]
    public async Task Grafana_dashboards_and_provisioning_file_are_written()
    {
        var grafana = factory.Get<GrafanaDashboardService>();
        var dashboards = await grafana.GetDashboardConfigurationsAsync();
        Assert.Equal(4, dashboards.Count);

        var provisioning = Path.Combine(KortexFactory.DataFolder, "dashboards.json");
        await grafana.ExportProvisioningConfigAsync(provisioning);
        var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(provisioning));
        // The provisioning file's first provider names the folder where the dashboards were
        // written.
        var folder = json.RootElement.GetProperty("providers")[0].GetProperty("options").GetProperty("path").GetString()!;
        // That folder holds one kortex-*.json file for each of the four dashboards.
        Assert.Equal(4, Directory.GetFiles(folder, "kortex-*.json").Length);
    }
}
