/*
 * Keeps in-memory counters, gauges and bounded histograms keyed by metric name in concurrent
 * dictionaries, so any thread can record values. Counters add, gauges overwrite, and histograms
 * append into a per-name list trimmed to its newest 1000 samples. A timer started in the
 * constructor logs a summary of every stored metric each minute, and GetAllMetrics flattens the
 * same data into prefixed keys. The domain-specific Record and Set methods build metric names from
 * their arguments and feed the three primitive stores. Dispose stops the report timer.
 */
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Metrics;

public class MetricsService : IOEliteService
{
    private readonly ILogger<MetricsService> _logger;
    /// <summary>
    /// Running totals per name; a name never recorded reads as 0 through GetCounter.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _counters = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> _gauges = new();
    /// <summary>
    /// Each list is shared by recorders and readers and is locked on itself whenever it is changed
    /// or sorted.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<double>> _histograms = new();
    /// <summary>
    /// Owned by this instance and released in Dispose; its callback keeps firing on a thread-pool
    /// thread until then.
    /// </summary>
    private readonly System.Threading.Timer _metricsReportTimer;

    public MetricsService(ILogger<MetricsService> logger)
    {
        // The timer below has a due time of zero, so the first report is logged as soon as the
        // timer starts, which can come before InitializeAsync has run.
        _logger = logger;

        // Report metrics every minute
        _metricsReportTimer = new System.Threading.Timer(ReportMetrics, null,
            TimeSpan.Zero, TimeSpan.FromSeconds(60));
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Metrics service...");

        // Reset all metrics
        ResetMetrics();

        _logger.LogInformation("Metrics service initialized successfully");
        // Nothing real is awaited, so the method completes synchronously.
        await Task.CompletedTask;
    }

    public void IncrementCounter(string metricName, long value = 1)
    {
        // The first call for a name stores the value itself; later calls add to the stored total,
        // e.g. calls with 1 and then 5 leave 6.
        _counters.AddOrUpdate(metricName, value, (key, oldValue) => oldValue + value);
    }

    public void SetGauge(string metricName, double value)
    {
        // Last write wins: the stored value is replaced, never combined with the old one.
        _gauges.AddOrUpdate(metricName, value, (key, oldValue) => value);
    }

    public void RecordHistogram(string metricName, double value)
    {
        // A new name gets a fresh one-element list; for an existing name the list is changed in
        // place and returned, so the dictionary keeps the same list instance.
        _histograms.AddOrUpdate(metricName,
            new List<double> { value },
            (key, oldList) =>
            {
                lock (oldList)
                {
                    oldList.Add(value);
                    // Keep only last 1000 values to prevent memory issues
                    if (oldList.Count > 1000)
                    {
                        // With 1001 samples this removes one element at index 0, the oldest,
                        // leaving the newest 1000.
                        oldList.RemoveRange(0, oldList.Count - 1000);
                    }
                }
                return oldList;
            });
    }

    public long GetCounter(string metricName)
    {
        return _counters.GetValueOrDefault(metricName, 0);
    }

    public double GetGauge(string metricName)
    {
        return _gauges.GetValueOrDefault(metricName, 0.0);
    }

    public HistogramStats GetHistogramStats(string metricName)
    {
        // An unknown name or an empty list yields a HistogramStats with every field at 0.
        if (!_histograms.TryGetValue(metricName, out var values) || !values.Any())
        {
            return new HistogramStats();
        }

        lock (values)
        {
            // Sorting a copy under the list's lock gives min, max and percentiles one consistent
            // snapshot while recorders wait.
            var sortedValues = values.OrderBy(v => v).ToList();
            var count = sortedValues.Count;

            return new HistogramStats
            {
                Count = count,
                Min = sortedValues.First(),
                Max = sortedValues.Last(),
                Mean = sortedValues.Average(),
                P50 = GetPercentile(sortedValues, 0.5),
                P95 = GetPercentile(sortedValues, 0.95),
                P99 = GetPercentile(sortedValues, 0.99)
            };
        }
    }

    private double GetPercentile(List<double> sortedValues, double percentile)
    {
        if (!sortedValues.Any()) return 0;

        // Nearest-rank rule: with 10 values, p95 gives ceil(9.5) - 1 = 9, the largest value, and
        // p50 gives ceil(5) - 1 = 4, the fifth smallest.
        var index = (int)Math.Ceiling(sortedValues.Count * percentile) - 1;
        // Clamps the index into the list, so with a single value every percentile uses index 0.
        index = Math.Max(0, Math.Min(index, sortedValues.Count - 1));

        return sortedValues[index];
    }

    private void ReportMetrics(object? state)
    {
        // Runs on the timer thread, so any exception is logged here instead of escaping the
        // callback.
        try
        {
            _logger.LogInformation("=== Metrics Report ===");

            // Report counters
            foreach (var counter in _counters)
            {
                _logger.LogInformation("Counter {MetricName}: {Value}", counter.Key, counter.Value);
            }

            // Report gauges
            foreach (var gauge in _gauges)
            {
                _logger.LogInformation("Gauge {MetricName}: {Value:F2}", gauge.Key, gauge.Value);
            }

            // Report histograms
            foreach (var histogram in _histograms.Keys)
            {
                // A histogram removed since the key was read reports as all zeros.
                var stats = GetHistogramStats(histogram);
                _logger.LogInformation(
                    "Histogram {MetricName}: Count={Count}, Mean={Mean:F2}, P95={P95:F2}, P99={P99:F2}",
                    histogram, stats.Count, stats.Mean, stats.P95, stats.P99);
            }

            _logger.LogInformation("=== End Metrics Report ===");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reporting metrics");
        }
    }

    /// <summary>
    /// Drops every metric name, so later reads return 0 until values are recorded again.
    /// </summary>
    public void ResetMetrics()
    {
        _counters.Clear();
        _gauges.Clear();
        _histograms.Clear();
        _logger.LogInformation("Metrics reset");
    }

    public Dictionary<string, object> GetAllMetrics()
    {
        // Keys are prefixed by kind, e.g. counter.proxy.requests.total, and each histogram expands
        // into five keys: count, mean, p50, p95 and p99.
        var metrics = new Dictionary<string, object>();

        // Add counters
        foreach (var counter in _counters)
        {
            metrics[$"counter.{counter.Key}"] = counter.Value;
        }

        // Add gauges
        foreach (var gauge in _gauges)
        {
            metrics[$"gauge.{gauge.Key}"] = gauge.Value;
        }

        // Add histogram stats
        foreach (var histogram in _histograms.Keys)
        {
            var stats = GetHistogramStats(histogram);
            metrics[$"histogram.{histogram}.count"] = stats.Count;
            metrics[$"histogram.{histogram}.mean"] = stats.Mean;
            metrics[$"histogram.{histogram}.p50"] = stats.P50;
            metrics[$"histogram.{histogram}.p95"] = stats.P95;
            metrics[$"histogram.{histogram}.p99"] = stats.P99;
        }

        return metrics;
    }

    // Convenience methods for common metrics
    public void RecordDnsQuery(string queryType, double responseTimeMs)
    {
        // Query types are lower-cased, so A and a add to the same counter, while all types share
        // one response-time histogram.
        IncrementCounter($"dns.queries.{queryType.ToLower()}");
        RecordHistogram("dns.response_time_ms", responseTimeMs);
    }

    public void RecordProxyRequest(string domain, double responseTimeMs, int statusCode)
    {
        // One call adds to three counters (total, per status code, per domain) and one histogram.
        IncrementCounter("proxy.requests.total");
        IncrementCounter($"proxy.requests.status.{statusCode}");
        RecordHistogram("proxy.response_time_ms", responseTimeMs);
        IncrementCounter($"proxy.requests.domain.{domain}");
    }

    public void RecordCdnRequest(string domain, bool cacheHit, double responseTimeMs)
    {
        IncrementCounter("cdn.requests.total");
        // Exactly one of the hit and miss counters grows per call, so their sum matches
        // cdn.requests.total.
        IncrementCounter(cacheHit ? "cdn.requests.cache_hit" : "cdn.requests.cache_miss");
        RecordHistogram("cdn.response_time_ms", responseTimeMs);
        IncrementCounter($"cdn.requests.domain.{domain}");
    }

    public void RecordSecurityEvent(string eventType)
    {
        IncrementCounter($"security.events.{eventType}");
    }

    public void SetActiveConnections(int count)
    {
        // The int count is stored as a double gauge.
        SetGauge("system.active_connections", count);
    }

    public void SetMemoryUsage(double memoryMb)
    {
        SetGauge("system.memory_usage_mb", memoryMb);
    }

    public void SetCpuUsage(double cpuPercent)
    {
        SetGauge("system.cpu_usage_percent", cpuPercent);
    }

    public void Dispose()
    {
        // Only the timer is released; recorded metrics stay readable.
        _metricsReportTimer?.Dispose();
    }
}

/// <summary>
/// Result holder; a default instance means no samples, with every field at 0.
/// </summary>
public class HistogramStats
{
    public int Count { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Mean { get; set; }
    public double P50 { get; set; }
    public double P95 { get; set; }
    public double P99 { get; set; }
}
