/*
 * Publishes application and process metrics to Prometheus through the prometheus-net library. The
 * constructor creates labelled counters, gauges and histograms in the library's default registry,
 * builds a MetricServer on port 9090, and starts a 30-second timer that samples memory, CPU time,
 * thread count and GC counts of the current process. The server starts listening only in
 * InitializeAsync, which the host reaches through StartAsync; StopAsync and Dispose both stop the
 * server and the timer. Record and Set methods each write to one labelled child, while
 * GetCurrentMetric reads values back by summing children. The extension methods time a delegate
 * and report it through RecordRequest.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Prometheus;
using System.Diagnostics;

namespace TorroZo.Services.Kortex.Metrics;

public class PrometheusMetricsService : IOEliteService, IHostedService
{
    private readonly ILogger<PrometheusMetricsService> _logger;
    /// <summary>
    /// Built in the constructor but not listening until Start is called in InitializeAsync.
    /// </summary>
    private readonly MetricServer _metricServer;
    private readonly int _metricsPort;
    /// <summary>
    /// Fires first right after construction, so process samples can be set before the server begins
    /// serving them.
    /// </summary>
    private readonly System.Threading.Timer _systemMetricsTimer;

    // Prometheus metrics
    private readonly Counter _requestsTotal;
    /// <summary>
    /// Observations are in seconds; with no buckets configured the library's default buckets apply.
    /// </summary>
    private readonly Histogram _requestDuration;
    /// <summary>
    /// Besides connection counts, CollectSystemMetrics stores the process thread count here under
    /// service system and type threads.
    /// </summary>
    private readonly Gauge _activeConnections;
    private readonly Counter _errorsTotal;
    /// <summary>
    /// Holds 1 or 0 per server and region, as written by SetCdnEdgeServerHealth.
    /// </summary>
    private readonly Gauge _cdnEdgeServerHealth;
    private readonly Histogram _cdnFailoverDuration;
    private readonly Counter _cdnRequestsTotal;
    private readonly Counter _dnsRequestsTotal;
    private readonly Histogram _dnsResponseTime;
    private readonly Counter _securityEventsTotal;
    private readonly Gauge _certificateExpiry;
    /// <summary>
    /// Shared by load readings, cumulative CPU seconds and per-generation GC counts, told apart
    /// only by the load_type label.
    /// </summary>
    private readonly Gauge _systemLoad;
    private readonly Gauge _memoryUsage;

    public PrometheusMetricsService(ILogger<PrometheusMetricsService> logger)
    {
        _logger = logger;
        _metricsPort = 9090; // Standard Prometheus metrics port

        // Constructing the server does not bind the port; Start does.
        _metricServer = new MetricServer(port: _metricsPort);

        // Initialize Prometheus metrics
        _requestsTotal = Prometheus.Metrics.CreateCounter("kortex_requests_total", "Total number of requests processed",
            new CounterConfiguration
            {
                LabelNames = new[] { "service", "method", "status" }
            });

        // Label names fix the count and order of values every WithLabels call must pass, here
        // service then method as RecordRequest does.
        _requestDuration = Prometheus.Metrics.CreateHistogram("kortex_request_duration_seconds", "Duration of requests in seconds",
            new HistogramConfiguration
            {
                LabelNames = new[] { "service", "method" }
            });

        _activeConnections = Prometheus.Metrics.CreateGauge("kortex_active_connections", "Number of active connections",
            new GaugeConfiguration
            {
                LabelNames = new[] { "service", "type" }
            });

        // Three label values are required per call, in the order service, error type, severity.
        _errorsTotal = Prometheus.Metrics.CreateCounter("kortex_errors_total", "Total number of errors",
            new CounterConfiguration
            {
                LabelNames = new[] { "service", "error_type", "severity" }
            });

        _cdnEdgeServerHealth = Prometheus.Metrics.CreateGauge("kortex_cdn_edge_server_health", "Health status of CDN edge servers (1=healthy, 0=unhealthy)",
            new GaugeConfiguration
            {
                LabelNames = new[] { "server", "region" }
            });

        _cdnFailoverDuration = Prometheus.Metrics.CreateHistogram("kortex_cdn_failover_duration_seconds", "CDN failover operation duration in seconds",
            new HistogramConfiguration
            {
                LabelNames = new[] { "source_server", "target_server", "reason" }
            });

        _cdnRequestsTotal = Prometheus.Metrics.CreateCounter("kortex_cdn_requests_total", "Total CDN requests processed",
            new CounterConfiguration
            {
                LabelNames = new[] { "server", "region", "status" }
            });

        _dnsRequestsTotal = Prometheus.Metrics.CreateCounter("kortex_dns_requests_total", "Total DNS requests processed",
            new CounterConfiguration
            {
                LabelNames = new[] { "query_type", "status" }
            });

        _dnsResponseTime = Prometheus.Metrics.CreateHistogram("kortex_dns_response_time_seconds", "DNS query response time in seconds",
            new HistogramConfiguration
            {
                LabelNames = new[] { "query_type" }
            });

        _securityEventsTotal = Prometheus.Metrics.CreateCounter("kortex_security_events_total", "Total security events detected",
            new CounterConfiguration
            {
                LabelNames = new[] { "event_type", "severity", "source" }
            });

        _certificateExpiry = Prometheus.Metrics.CreateGauge("kortex_certificate_expiry_days", "Days until certificate expiry",
            new GaugeConfiguration
            {
                LabelNames = new[] { "domain", "certificate_type" }
            });

        _systemLoad = Prometheus.Metrics.CreateGauge("kortex_system_load", "System load average",
            new GaugeConfiguration
            {
                LabelNames = new[] { "load_type" }
            });

        _memoryUsage = Prometheus.Metrics.CreateGauge("kortex_memory_usage_bytes", "Memory usage in bytes",
            new GaugeConfiguration
            {
                LabelNames = new[] { "memory_type" }
            });

        // Collect system metrics every 30 seconds
        _systemMetricsTimer = new System.Threading.Timer(CollectSystemMetrics, null,
            TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Prometheus Metrics service...");

        // A failure to start the server or set baselines is logged and rethrown, so the caller's
        // start fails too.
        try
        {
            // Start the metrics server
            _metricServer.Start();

            _logger.LogInformation("Prometheus metrics server started on port {Port}", _metricsPort);

            // Initialize baseline metrics
            InitializeBaselineMetrics();

            _logger.LogInformation("Prometheus Metrics service initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Prometheus Metrics service");
            // A bare throw keeps the original stack trace.
            throw;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// IHostedService implementation - automatically starts metrics server
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The cancellation token is not passed on; initialization runs to completion.
        await InitializeAsync();
    }

    /// <summary>
    /// IHostedService implementation - stops metrics server
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping Prometheus Metrics service...");
        _metricServer?.Stop();
        // Disposing the timer stops further CollectSystemMetrics callbacks from being scheduled.
        _systemMetricsTimer?.Dispose();
        _logger.LogInformation("Prometheus Metrics service stopped");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Record a request with timing
    /// </summary>
    public void RecordRequest(string service, string method, string status, double durationSeconds)
    {
        // Each call both counts the request and records its duration, so the counter and histogram
        // grow together under matching service and method labels.
        _requestsTotal.WithLabels(service, method, status).Inc();
        _requestDuration.WithLabels(service, method).Observe(durationSeconds);
    }

    /// <summary>
    /// Set active connections for a service
    /// </summary>
    public void SetActiveConnections(string service, string type, double count)
    {
        _activeConnections.WithLabels(service, type).Set(count);
    }

    /// <summary>
    /// Record an error
    /// </summary>
    public void RecordError(string service, string errorType, string severity)
    {
        _errorsTotal.WithLabels(service, errorType, severity).Inc();
    }

    /// <summary>
    /// Set CDN edge server health status
    /// </summary>
    public void SetCdnEdgeServerHealth(string server, string region, bool isHealthy)
    {
        // true maps to 1 and false to 0, matching the gauge's help text.
        _cdnEdgeServerHealth.WithLabels(server, region).Set(isHealthy ? 1 : 0);
    }

    /// <summary>
    /// Record CDN failover operation
    /// </summary>
    public void RecordCdnFailover(string sourceServer, string targetServer, string reason, double durationSeconds)
    {
        _cdnFailoverDuration.WithLabels(sourceServer, targetServer, reason).Observe(durationSeconds);
    }

    /// <summary>
    /// Record CDN request
    /// </summary>
    public void RecordCdnRequest(string server, string region, string status)
    {
        _cdnRequestsTotal.WithLabels(server, region, status).Inc();
    }

    /// <summary>
    /// Record DNS request with response time
    /// </summary>
    public void RecordDnsRequest(string queryType, string status, double responseTimeSeconds)
    {
        _dnsRequestsTotal.WithLabels(queryType, status).Inc();
        // The response-time histogram has no status label, so successful and failed queries of one
        // type share a single distribution.
        _dnsResponseTime.WithLabels(queryType).Observe(responseTimeSeconds);
    }

    /// <summary>
    /// Record security event
    /// </summary>
    public void RecordSecurityEvent(string eventType, string severity, string source)
    {
        _securityEventsTotal.WithLabels(eventType, severity, source).Inc();
    }

    /// <summary>
    /// Set certificate expiry information
    /// </summary>
    public void SetCertificateExpiry(string domain, string certificateType, int daysUntilExpiry)
    {
        // The int day count is stored as a double, negative values included.
        _certificateExpiry.WithLabels(domain, certificateType).Set(daysUntilExpiry);
    }

    /// <summary>
    /// Set system load
    /// </summary>
    public void SetSystemLoad(string loadType, double value)
    {
        _systemLoad.WithLabels(loadType).Set(value);
    }

    /// <summary>
    /// Set memory usage
    /// </summary>
    public void SetMemoryUsage(string memoryType, long bytes)
    {
        // The long byte count becomes a double, exact up to 2^53 bytes.
        _memoryUsage.WithLabels(memoryType).Set(bytes);
    }

    /// <summary>
    /// Initialize baseline metrics
    /// </summary>
    private void InitializeBaselineMetrics()
    {
        // Initialize all metrics to baseline values to prevent false alerts
        SetActiveConnections("kortex", "total", 0);
        // Setting a labelled child creates it, so these series appear in scrapes with 0 before any
        // real sample arrives.
        SetSystemLoad("1min", 0);
        SetSystemLoad("5min", 0);
        SetSystemLoad("15min", 0);
        SetMemoryUsage("used", 0);
        SetMemoryUsage("available", 0);

        _logger.LogDebug("Baseline metrics initialized");
    }

    /// <summary>
    /// Collect system metrics periodically
    /// </summary>
    private void CollectSystemMetrics(object? state)
    {
        // Each pass overwrites the previous gauge values rather than accumulating them.
        try
        {
            // Process holds an operating-system handle, so the using declaration releases it at
            // the end of each pass.
            using var process = Process.GetCurrentProcess();

            // Memory metrics
            SetMemoryUsage("working_set", process.WorkingSet64);
            SetMemoryUsage("private_memory", process.PrivateMemorySize64);
            SetMemoryUsage("virtual_memory", process.VirtualMemorySize64);

            // CPU metrics (simplified)
            var cpuTime = process.TotalProcessorTime.TotalSeconds;
            // TotalProcessorTime is a running total since the process started, so this value grows
            // over time rather than being a load average.
            SetSystemLoad("cpu_time_total", cpuTime);

            // Thread count
            SetActiveConnections("system", "threads", process.Threads.Count);

            // GC metrics
            for (int i = 0; i <= GC.MaxGeneration; i++)
            {
                // The loop bound is inclusive, so with a maximum generation of 2 it sets gc_gen0,
                // gc_gen1 and gc_gen2, each a cumulative count since process start.
                var gcCount = GC.CollectionCount(i);
                _systemLoad.WithLabels($"gc_gen{i}").Set(gcCount);
            }

            _logger.LogDebug("System metrics collected successfully");
        }
        catch (Exception ex)
        {
            // Failures only log a warning; the timer keeps its schedule and the next pass runs 30
            // seconds later.
            _logger.LogWarning(ex, "Failed to collect system metrics");
        }
    }

    public void Dispose()
    {
        // Repeats the shutdown steps of StopAsync for callers that dispose the service directly.
        _metricServer?.Stop();
        _systemMetricsTimer?.Dispose();
    }

    /// <summary>
    /// Get current metric value for monitoring purposes
    /// </summary>
    public double GetCurrentMetric(string metricName)
    {
        try
        {
            // Names match case-insensitively through ToLowerInvariant; any other name returns 0.0
            // instead of throwing.
            return metricName.ToLowerInvariant() switch
            {
                "active_connections" => GetTotalActiveConnections(),
                "requests_total" => GetTotalRequestCount(),
                "errors_total" => GetTotalErrorCount(),
                "response_time_avg" => GetAverageResponseTime(),
                _ => 0.0
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the caller receives 0.0, the same as for
            // an unknown name.
            _logger.LogWarning("Failed to get metric {MetricName}: {Error}", metricName, ex.Message);
            return 0.0;
        }
    }

    private double GetTotalActiveConnections()
    {
        // Simplified - would aggregate from all active connections
        var proxyConnections = _activeConnections.WithLabels("proxy", "http").Value;
        var cdnConnections = _activeConnections.WithLabels("cdn", "edge").Value;
        var dnsConnections = _activeConnections.WithLabels("dns", "query").Value;

        // Only these three label pairs are summed, so series such as kortex/total or
        // system/threads are not part of the result.
        return proxyConnections + cdnConnections + dnsConnections;
    }

    private double GetTotalRequestCount()
    {
        // Sums every labelled child; RecordRequest never counts on the unlabelled one.
        return _requestsTotal.GetAllLabelValues().Sum(labels => _requestsTotal.WithLabels(labels).Value);
    }

    /// <summary>
    /// Totals across all services, error types and severities, e.g. two children at 3 and 4 give 7.
    /// </summary>
    private double GetTotalErrorCount()
    {
        // Sums every labelled child, as for requests.
        return _errorsTotal.GetAllLabelValues().Sum(labels => _errorsTotal.WithLabels(labels).Value);
    }

    private double GetAverageResponseTime()
    {
        // Sum and count over every labelled child of the histogram
        var children = _requestDuration.GetAllLabelValues().Select(labels => _requestDuration.WithLabels(labels)).ToList();
        // Sum holds total observed seconds and Count the number of observations, so 3 requests of
        // 0.1, 0.2 and 0.3 seconds give 0.6 / 3 = 0.2.
        var sum = children.Sum(child => child.Sum);
        var count = children.Sum(child => child.Count);
        // An empty count returns 0 instead of dividing by zero.
        return count > 0 ? sum / count : 0.0;
    }
}

/// <summary>
/// Extension methods for Prometheus metrics
/// </summary>
public static class PrometheusMetricsExtensions
{
    /// <summary>
    /// Measure execution time of an async operation
    /// </summary>
    public static async Task<T> MeasureAsync<T>(this PrometheusMetricsService metrics,
        string service, string method, Func<Task<T>> operation)
    {
        // The stopwatch starts before the delegate is invoked, so the time covers creating the
        // task as well as awaiting it.
        var stopwatch = Stopwatch.StartNew();
        var status = "success";

        try
        {
            // Awaiting inside the try means a faulted task is caught here, not only a synchronous
            // throw.
            return await operation();
        }
        catch
        {
            // The bare catch marks any exception as an error and rethrows it unchanged.
            status = "error";
            throw;
        }
        finally
        {
            stopwatch.Stop();
            // Runs on success and failure alike, so each call records exactly one request with its
            // status and elapsed seconds.
            metrics.RecordRequest(service, method, status, stopwatch.Elapsed.TotalSeconds);
        }
    }

    /// <summary>
    /// Measure execution time of a sync operation
    /// </summary>
    public static T Measure<T>(this PrometheusMetricsService metrics,
        string service, string method, Func<T> operation)
    {
        var stopwatch = Stopwatch.StartNew();
        var status = "success";

        try
        {
            // Mirrors MeasureAsync for a synchronous delegate; the timing covers only the delegate
            // call.
            return operation();
        }
        catch
        {
            status = "error";
            throw;
        }
        finally
        {
            stopwatch.Stop();
            // An error result is recorded before the exception leaves this method.
            metrics.RecordRequest(service, method, status, stopwatch.Elapsed.TotalSeconds);
        }
    }
}
