/*
 * Creates named ActivitySources and Meters for the Kortex components and wraps them in helpers
 * that start tagged spans and record counters, histograms and gauges. Two switches, EnableTracing
 * and EnableMetrics, are read once from configuration in the constructor. They gate every span
 * starter and every metric-recording method, which return null or do nothing when off. Span
 * starters hand the Activity to the caller, who ends it by disposing it, while the exception and
 * correlation helpers act on a given or the ambient Activity.Current. Connection counts live in a
 * concurrent dictionary that the observable gauge reads whenever metrics are collected, and
 * Dispose releases all sources and meters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Services;

namespace TorroZo.Services.Kortex.Monitoring;

/// <summary>
/// OpenTelemetry service for comprehensive distributed tracing and metrics collection
/// Provides observability for all Kortex CDN components
/// </summary>
public class OpenTelemetryService : IOEliteService, IDisposable
{
    private readonly ILogger<OpenTelemetryService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Core source, shared by StartActivity and CreateChildSpan. The other four sources each serve
    /// one component-specific Start*Activity method.
    /// </summary>
    private readonly ActivitySource _activitySource;
    private readonly ActivitySource _dnsActivitySource;
    private readonly ActivitySource _cdnActivitySource;
    private readonly ActivitySource _proxyActivitySource;
    private readonly ActivitySource _securityActivitySource;
    /// <summary>
    /// Hosts every instrument created in the constructor and by the Create* helpers.
    /// </summary>
    private readonly Meter _meter;
    private readonly Meter _performanceMeter;
    private readonly Meter _businessMeter;
    
    // Metrics
    private readonly Counter<long> _requestCounter;
    private readonly Histogram<double> _requestDuration;
    private readonly Counter<long> _errorCounter;
    private readonly ObservableGauge<int> _activeConnections;
    private readonly Counter<long> _dnsQueries;
    private readonly Histogram<double> _dnsResponseTime;
    private readonly Counter<long> _cdnRequests;
    private readonly Histogram<double> _cdnResponseTime;
    private readonly Counter<long> _securityEvents;
    private readonly ObservableGauge<double> _systemResourceUsage;
    
    /// <summary>
    /// Snapshot taken in the constructor, so later configuration changes do not reach the enable
    /// switches.
    /// </summary>
    private readonly TelemetryConfig _config;
    /// <summary>
    /// Keyed by connection type; the observable gauge exports each entry tagged with its type,
    /// "total" from 0 until it is first set.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _activeConnectionsStorage = new() { ["total"] = 0 };
    /// <summary>
    /// Latest usage per resource type from UpdateSystemResourceUsage. Each call replaces the
    /// previous value for that type.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _systemResourcesStorage = new();

    public OpenTelemetryService(
        ILogger<OpenTelemetryService> logger,
        IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
        // Must follow the assignment of _configuration, which LoadTelemetryConfiguration reads.
        // The enable flags are fixed from here on.
        _config = LoadTelemetryConfiguration();
        
        // Initialize custom ActivitySources for different components
        _activitySource = new ActivitySource("TorroZo.Kortex.Core", "1.0.0");
        // Listeners and tracer providers subscribe by these exact source names. Separate names let
        // a listener enable DNS, CDN, proxy or security spans independently of the core ones.
        _dnsActivitySource = new ActivitySource("TorroZo.Kortex.DNS", "1.0.0");
        _cdnActivitySource = new ActivitySource("TorroZo.Kortex.CDN", "1.0.0");
        _proxyActivitySource = new ActivitySource("TorroZo.Kortex.Proxy", "1.0.0");
        _securityActivitySource = new ActivitySource("TorroZo.Kortex.Security", "1.0.0");
        
        // Initialize meters
        _meter = new Meter("TorroZo.Kortex.Core", "1.0.0");
        // As with sources, a MeterListener or metrics exporter matches on these meter names to
        // receive measurements.
        _performanceMeter = new Meter("TorroZo.Kortex.Performance", "1.0.0");
        _businessMeter = new Meter("TorroZo.Kortex.Business", "1.0.0");
        
        // Initialize metrics
        _requestCounter = _meter.CreateCounter<long>("kortex_requests_total", "Total number of requests processed");
        // Recorded in seconds, because RecordRequest divides milliseconds by 1000 before
        // recording.
        _requestDuration = _meter.CreateHistogram<double>("kortex_request_duration_seconds", "Duration of requests in seconds");
        _errorCounter = _meter.CreateCounter<long>("kortex_errors_total", "Total number of errors");
        // Observed on each collection cycle rather than pushed, one measurement per connection
        // type; "total" reports 0 until UpdateActiveConnections stores a value for it.
        _activeConnections = _meter.CreateObservableGauge<int>("kortex_active_connections", 
            () => _activeConnectionsStorage.Select(kv => new Measurement<int>(kv.Value, new KeyValuePair<string, object?>("type", kv.Key))),
            "Number of active connections");
        // The DNS and CDN instruments follow one pattern: a counter tagged with status, plus a
        // response-time histogram in seconds without the status tag.
        _dnsQueries = _meter.CreateCounter<long>("kortex_dns_queries_total", "Total DNS queries processed");
        _dnsResponseTime = _meter.CreateHistogram<double>("kortex_dns_response_time_seconds", "DNS query response time in seconds");
        _cdnRequests = _meter.CreateCounter<long>("kortex_cdn_requests_total", "Total CDN requests processed");
        _cdnResponseTime = _meter.CreateHistogram<double>("kortex_cdn_response_time_seconds", "CDN request response time in seconds");
        _securityEvents = _meter.CreateCounter<long>("kortex_security_events_total", "Total security events detected");
        _systemResourceUsage = _meter.CreateObservableGauge<double>("kortex_system_resource_usage", 
            () => 0.0, "System resource usage percentage");
    }

    /// <summary>
    /// Initialize OpenTelemetry and log the active configuration
    /// </summary>
    public async Task InitializeAsync()
    {
        // Only logs the loaded settings and starts no exporter or listener. The sources and meters
        // above produce data only if something else subscribes to them.
        _logger.LogInformation("Initializing OpenTelemetry service...");

        _logger.LogInformation("Service name: {ServiceName}", _config.ServiceName);
        _logger.LogInformation("Service version: {ServiceVersion}", _config.ServiceVersion);
        _logger.LogInformation("Tracing enabled: {TracingEnabled}", _config.EnableTracing);
        _logger.LogInformation("Metrics enabled: {MetricsEnabled}", _config.EnableMetrics);
        _logger.LogInformation("Sampling ratio: {SamplingRatio}", _config.SamplingRatio);
    }

    /// <summary>
    /// Start a new DNS activity (span) for distributed tracing
    /// </summary>
    public Activity? StartDnsActivity(string operationName, string? queryType = null, string? domain = null)
    {
        // Returns null both when tracing is off and when StartActivity finds no listener sampling
        // this source. Callers must null-check before tagging or disposing.
        if (!_config.EnableTracing) return null;

        // Span names are prefixed, so operation resolve becomes dns.resolve. A started activity
        // becomes Activity.Current and the parent of spans started later on this async flow until
        // it is disposed.
        var activity = _dnsActivitySource.StartActivity($"dns.{operationName}", ActivityKind.Internal);
        
        if (activity != null)
        {
            activity.SetTag("dns.operation", operationName);
            
            // Null or empty optional values are left off rather than written as empty tags.
            if (!string.IsNullOrEmpty(queryType))
                activity.SetTag("dns.query_type", queryType);
                
            if (!string.IsNullOrEmpty(domain))
                activity.SetTag("dns.domain", domain);
                
            // Each component uses a fixed service name here, unlike StartActivity, which uses the
            // configured ServiceName.
            activity.SetTag("service.name", "kortex-dns");
        }
        
        return activity;
    }

    /// <summary>
    /// Start a new CDN activity (span) for distributed tracing
    /// </summary>
    public Activity? StartCdnActivity(string operationName, string? domain = null, string? region = null)
    {
        if (!_config.EnableTracing) return null;

        var activity = _cdnActivitySource.StartActivity($"cdn.{operationName}", ActivityKind.Internal);
        
        if (activity != null)
        {
            activity.SetTag("cdn.operation", operationName);
            
            if (!string.IsNullOrEmpty(domain))
                activity.SetTag("cdn.domain", domain);
                
            if (!string.IsNullOrEmpty(region))
                activity.SetTag("cdn.region", region);
                
            activity.SetTag("service.name", "kortex-cdn");
        }
        
        return activity;
    }

    /// <summary>
    /// Start a new proxy activity (span) for distributed tracing
    /// </summary>
    public Activity? StartProxyActivity(string operationName, string? protocol = null, string? targetHost = null)
    {
        if (!_config.EnableTracing) return null;

        var activity = _proxyActivitySource.StartActivity($"proxy.{operationName}", ActivityKind.Internal);
        
        if (activity != null)
        {
            activity.SetTag("proxy.operation", operationName);
            
            if (!string.IsNullOrEmpty(protocol))
                activity.SetTag("proxy.protocol", protocol);
                
            if (!string.IsNullOrEmpty(targetHost))
                activity.SetTag("proxy.target_host", targetHost);
                
            activity.SetTag("service.name", "kortex-proxy");
        }
        
        return activity;
    }

    /// <summary>
    /// Start a new security activity (span) for distributed tracing
    /// </summary>
    public Activity? StartSecurityActivity(string operationName, string? ruleType = null, string? clientIp = null)
    {
        if (!_config.EnableTracing) return null;

        var activity = _securityActivitySource.StartActivity($"security.{operationName}", ActivityKind.Internal);
        
        if (activity != null)
        {
            activity.SetTag("security.operation", operationName);
            
            if (!string.IsNullOrEmpty(ruleType))
                activity.SetTag("security.rule_type", ruleType);
                
            // The client IP is stored as given in a span tag, so it goes wherever traces are
            // exported.
            if (!string.IsNullOrEmpty(clientIp))
                activity.SetTag("security.client_ip", clientIp);
                
            activity.SetTag("service.name", "kortex-security");
        }
        
        return activity;
    }

    /// <summary>
    /// Start a new activity (span) for distributed tracing
    /// </summary>
    public Activity? StartActivity(string operationName, Dictionary<string, string>? tags = null)
    {
        if (!_config.EnableTracing) return null;

        var activity = _activitySource.StartActivity(operationName, ActivityKind.Internal);
        
        if (activity != null)
        {
            // Add default tags
            activity.SetTag("service.name", _config.ServiceName);
            activity.SetTag("service.version", _config.ServiceVersion);
            
            // Add custom tags
            if (tags != null)
            {
                foreach (var tag in tags)
                {
                    // Custom tags are applied after the defaults, and SetTag replaces an existing
                    // key. A caller can therefore override service.name or service.version through
                    // tags.
                    activity.SetTag(tag.Key, tag.Value);
                }
            }
        }
        
        return activity;
    }

    /// <summary>
    /// Record an exception in the current activity
    /// </summary>
    public void RecordException(Exception exception, Activity? activity = null)
    {
        // Falls back to the ambient activity, which may belong to any source and is used
        // regardless of EnableTracing. With neither available, the exception is not recorded
        // anywhere.
        var currentActivity = activity ?? Activity.Current;
        
        if (currentActivity != null)
        {
            currentActivity.SetStatus(ActivityStatusCode.Error, exception.Message);
            // GetType().Name gives the short type name, e.g. InvalidOperationException without its
            // namespace.
            currentActivity.SetTag("exception.type", exception.GetType().Name);
            currentActivity.SetTag("exception.message", exception.Message);
            // StackTrace is null for an exception that was never thrown, and SetTag with a null
            // value removes the tag, so no stacktrace tag then appears.
            currentActivity.SetTag("exception.stacktrace", exception.StackTrace);
        }
    }

    /// <summary>
    /// Record a request with metrics
    /// </summary>
    public void RecordRequest(string service, string method, string status, double durationMs)
    {
        if (!_config.EnableMetrics) return;

        // Tagged with service, method and status; each distinct combination forms its own time
        // series.
        _requestCounter.Add(1, 
            new KeyValuePair<string, object?>("service", service),
            new KeyValuePair<string, object?>("method", method),
            new KeyValuePair<string, object?>("status", status));

        // Milliseconds are converted to seconds to match the instrument name, so 250 ms is
        // recorded as 0.25. Status is not tagged here, so durations cannot be split by status.
        _requestDuration.Record(durationMs / 1000.0,
            new KeyValuePair<string, object?>("service", service),
            new KeyValuePair<string, object?>("method", method));
    }

    /// <summary>
    /// Record an error with metrics
    /// </summary>
    public void RecordError(string service, string errorType, string severity = "error")
    {
        if (!_config.EnableMetrics) return;

        _errorCounter.Add(1,
            new KeyValuePair<string, object?>("service", service),
            new KeyValuePair<string, object?>("error_type", errorType),
            new KeyValuePair<string, object?>("severity", severity));
    }

    /// <summary>
    /// Record a DNS query with metrics
    /// </summary>
    public void RecordDnsQuery(string queryType, string status, double responseTimeMs)
    {
        if (!_config.EnableMetrics) return;

        _dnsQueries.Add(1,
            new KeyValuePair<string, object?>("query_type", queryType),
            new KeyValuePair<string, object?>("status", status));

        _dnsResponseTime.Record(responseTimeMs / 1000.0,
            new KeyValuePair<string, object?>("query_type", queryType));
    }

    /// <summary>
    /// Record a CDN request with metrics
    /// </summary>
    public void RecordCdnRequest(string region, string status, double responseTimeMs)
    {
        if (!_config.EnableMetrics) return;

        _cdnRequests.Add(1,
            new KeyValuePair<string, object?>("region", region),
            new KeyValuePair<string, object?>("status", status));

        _cdnResponseTime.Record(responseTimeMs / 1000.0,
            new KeyValuePair<string, object?>("region", region));
    }

    /// <summary>
    /// Record a security event with metrics
    /// </summary>
    public void RecordSecurityEvent(string eventType, string severity, string source)
    {
        if (!_config.EnableMetrics) return;

        _securityEvents.Add(1,
            new KeyValuePair<string, object?>("event_type", eventType),
            new KeyValuePair<string, object?>("severity", severity),
            new KeyValuePair<string, object?>("source", source));
    }

    /// <summary>
    /// Update active connections gauge
    /// </summary>
    public void UpdateActiveConnections(int count, string connectionType = "total")
    {
        if (!_config.EnableMetrics) return;

        // Stores an absolute count, replacing rather than adding to any previous value for the
        // type; calls with 5 then 3 for http leave http at 3. A type once added keeps being
        // reported by the gauge with its last value.
        _activeConnectionsStorage.AddOrUpdate(connectionType, count, (key, oldValue) => count);
        _logger.LogTrace("Updated active connections: {ConnectionType} = {Count}", connectionType, count);
    }

    /// <summary>
    /// Update system resource usage gauge
    /// </summary>
    public void UpdateSystemResourceUsage(string resourceType, double usage)
    {
        if (!_config.EnableMetrics) return;

        _systemResourcesStorage.AddOrUpdate(resourceType, usage, (key, oldValue) => usage);
        _logger.LogTrace("Updated system resource usage: {ResourceType} = {Usage:F2}", resourceType, usage);
    }

    /// <summary>
    /// Create a custom counter metric
    /// </summary>
    public Counter<T> CreateCounter<T>(string name, string description, string unit = "") where T : struct
    {
        // Meter.CreateCounter takes unit before description, so this wrapper reorders its own
        // (name, description, unit) parameters into that order. The instrument lives on the core
        // meter and is disposed with it.
        return _meter.CreateCounter<T>(name, unit, description);
    }

    /// <summary>
    /// Create a custom histogram metric
    /// </summary>
    public Histogram<T> CreateHistogram<T>(string name, string description, string unit = "") where T : struct
    {
        return _meter.CreateHistogram<T>(name, unit, description);
    }

    /// <summary>
    /// Create a custom observable gauge metric
    /// </summary>
    public ObservableGauge<T> CreateObservableGauge<T>(string name, Func<T> observeValue, string description, string unit = "") where T : struct
    {
        // observeValue is called by the listener each time it collects, not when this method
        // returns. It must stay valid and cheap for the meter's lifetime.
        return _meter.CreateObservableGauge<T>(name, observeValue, unit, description);
    }

    /// <summary>
    /// Add correlation context for distributed tracing
    /// </summary>
    public void AddCorrelationContext(string key, string value)
    {
        var currentActivity = Activity.Current;
        if (currentActivity != null)
        {
            // Stored as a tag prefixed with correlation., so key tenant becomes
            // correlation.tenant. Tags are not propagated to child spans or other processes, and
            // nothing happens when no activity is current.
            currentActivity.SetTag($"correlation.{key}", value);
        }
    }

    /// <summary>
    /// Get current correlation ID from activity context
    /// </summary>
    public string? GetCorrelationId()
    {
        // For W3C-format activities the trace id is a 32-character hex string shared by every span
        // in the same trace. Returns null without a current activity.
        return Activity.Current?.TraceId.ToString();
    }

    /// <summary>
    /// Create a child activity for nested operations
    /// </summary>
    public Activity? CreateChildSpan(string operationName, ActivityKind kind = ActivityKind.Internal)
    {
        if (!_config.EnableTracing) return null;

        // Uses the core source with no tags. The parent is whatever Activity.Current is at the
        // call, which is what makes the span a child.
        return _activitySource.StartActivity(operationName, kind);
    }

    /// <summary>
    /// Reads keys under TorroZo:Kortex:Telemetry and uses the given default when a key is absent. A
    /// present value that cannot be converted, such as a non-boolean EnableTracing, makes GetValue
    /// throw and so fails construction.
    /// </summary>
    private TelemetryConfig LoadTelemetryConfiguration()
    {
        return new TelemetryConfig
        {
            ServiceName = _configuration.GetValue<string>("TorroZo:Kortex:Telemetry:ServiceName", "kortex-server"),
            ServiceVersion = _configuration.GetValue<string>("TorroZo:Kortex:Telemetry:ServiceVersion", "1.0.0"),
            EnableTracing = _configuration.GetValue<bool>("TorroZo:Kortex:Telemetry:EnableTracing", true),
            EnableMetrics = _configuration.GetValue<bool>("TorroZo:Kortex:Telemetry:EnableMetrics", true),
            SamplingRatio = _configuration.GetValue<double>("TorroZo:Kortex:Telemetry:SamplingRatio", 1.0),
            ExportEndpoint = _configuration.GetValue<string>("TorroZo:Kortex:Telemetry:ExportEndpoint", ""),
            ExportProtocol = _configuration.GetValue<string>("TorroZo:Kortex:Telemetry:ExportProtocol", "grpc")
        };
    }

    public void Dispose()
    {
        // Disposing the sources and meters detaches listeners from them, so no further spans or
        // measurements from this service reach those listeners.
        _activitySource?.Dispose();
        _dnsActivitySource?.Dispose();
        _cdnActivitySource?.Dispose();
        _proxyActivitySource?.Dispose();
        _securityActivitySource?.Dispose();
        _meter?.Dispose();
        _performanceMeter?.Dispose();
        _businessMeter?.Dispose();
    }
}

/// <summary>
/// Configuration for OpenTelemetry service
/// </summary>
public class TelemetryConfig
{
    public string ServiceName { get; set; } = string.Empty;
    public string ServiceVersion { get; set; } = string.Empty;
    /// <summary>
    /// False unless set, so a TelemetryConfig built directly rather than by
    /// LoadTelemetryConfiguration disables both spans and metrics in the methods that check it.
    /// </summary>
    public bool EnableTracing { get; set; }
    public bool EnableMetrics { get; set; }
    public double SamplingRatio { get; set; }
    public string ExportEndpoint { get; set; } = string.Empty;
    public string ExportProtocol { get; set; } = string.Empty;
}
