/*
 * Measures CDN failover events against a five-second SLA and keeps running per-path statistics.
 * RecordFailoverEventAsync turns each report into a FailoverEvent and stamps its SLA compliance.
 * It then pushes the event into a bounded queue, folds it into the FailoverSlaMetrics entry for
 * its domain and region pair, and checks the domain's latest events for trends. Two timers started
 * in the constructor work in the background: one logs a report each minute, the other drops data
 * older than 24 hours every hour. The queue and the dictionary are shared by recording, both
 * timers and the query methods, and readers snapshot them with ToArray or ToList before filtering.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Kortex.Cdn;

namespace TorroZo.Services.Kortex.Cdn;

/// <summary>
/// CDN Failover SLA Monitoring Service
/// Monitors and reports CDN failover performance against 5-second SLA requirement
/// </summary>
public class CdnFailoverSlaMonitorService : IOEliteService
{
    private readonly CdnRepository _cdnRepository;
    private readonly ILogger<CdnFailoverSlaMonitorService> _logger;
    /// <summary>
    /// Keyed by domain, from-region and to-region joined with underscores. Each value is changed in
    /// place while holding a lock on that value.
    /// </summary>
    private readonly ConcurrentDictionary<string, FailoverSlaMetrics> _slaMetrics;
    /// <summary>
    /// Holds events in enqueue order with the oldest at the head. Recording trims it back to
    /// _maxRecentEvents after each enqueue.
    /// </summary>
    private readonly ConcurrentQueue<FailoverEvent> _recentFailoverEvents;
    /// <summary>
    /// Both timers call back on thread-pool threads. They are kept in fields so that Dispose can
    /// stop them.
    /// </summary>
    private readonly Timer _slaReportTimer;
    private readonly Timer _metricsCleanupTimer;
    
    // SLA Configuration
    private readonly TimeSpan _slaThreshold = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Serves as the report timer's due time and period, and as the report's label.
    /// GenerateSlaReportAsync picks events with its own hard-coded one-minute lookback, so changing
    /// this value alone leaves that window at one minute.
    /// </summary>
    private readonly TimeSpan _reportingInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Applies to path metrics through LastEventAt and to queued events through Timestamp.
    /// </summary>
    private readonly TimeSpan _metricsRetentionPeriod = TimeSpan.FromHours(24);
    private readonly int _maxRecentEvents = 1000;

    // Performance thresholds
    private readonly TimeSpan _excellentThreshold = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The bands have inclusive upper bounds: up to 1 s is excellent, up to 3 s is good, up to 5 s
    /// is acceptable, and anything longer is poor.
    /// </summary>
    private readonly TimeSpan _goodThreshold = TimeSpan.FromSeconds(3);
    private readonly TimeSpan _acceptableThreshold = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The timers start here rather than in InitializeAsync. The first report fires after one
    /// minute and the first cleanup after one hour.
    /// </summary>
    public CdnFailoverSlaMonitorService(
        CdnRepository cdnRepository,
        ILogger<CdnFailoverSlaMonitorService> logger)
    {
        _cdnRepository = cdnRepository;
        _logger = logger;
        _slaMetrics = new ConcurrentDictionary<string, FailoverSlaMetrics>();
        _recentFailoverEvents = new ConcurrentQueue<FailoverEvent>();

        // Initialize timers
        _slaReportTimer = new Timer(GenerateSlaReport, null, _reportingInterval, _reportingInterval);
        _metricsCleanupTimer = new Timer(CleanupOldMetrics, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    /// <summary>
    /// Initialize the SLA monitoring service
    /// </summary>
    public async Task InitializeAsync()
    {
        // Only writes log lines and sets up no state, so recording and queries work whether or not
        // this is called.
        _logger.LogInformation("Initializing CDN Failover SLA Monitor service...");
        
        _logger.LogInformation("SLA threshold set to {SlaThreshold}ms", _slaThreshold.TotalMilliseconds);
        
        _logger.LogInformation("CDN Failover SLA Monitor service initialized successfully");
    }

    /// <summary>
    /// Record a failover event for SLA monitoring
    /// </summary>
    public async Task RecordFailoverEventAsync(
        string domain,
        string fromRegion,
        string toRegion,
        string clientIp,
        TimeSpan responseTime,
        bool isSuccessful,
        string? errorMessage = null)
    {
        // The timestamp comes from the clock when the event is recorded. The five-minute trend
        // window, the one-minute report window, the one-hour summary window and cleanup all
        // measure from it.
        var eventId = Guid.NewGuid().ToString();
        var timestamp = DateTime.UtcNow;

        // ResponseTimeMs truncates fractional milliseconds, so 1000.9 ms is stored as 1000.
        // Compliance is judged on the untruncated TimeSpan.
        var failoverEvent = new FailoverEvent
        {
            EventId = eventId,
            Domain = domain,
            FromRegion = fromRegion,
            ToRegion = toRegion,
            ClientIp = clientIp,
            ResponseTimeMs = (int)responseTime.TotalMilliseconds,
            IsSuccessful = isSuccessful,
            // A failed failover meets no SLA, however fast it failed.
            IsSlaCompliant = isSuccessful && responseTime <= _slaThreshold,
            Timestamp = timestamp,
            ErrorMessage = errorMessage
        };

        // Add to recent events queue
        _recentFailoverEvents.Enqueue(failoverEvent);
        
        // Trim queue if it gets too large
        while (_recentFailoverEvents.Count > _maxRecentEvents)
        {
            // Dequeues from the head, so the oldest events go first. With the cap at 1000, the
            // 1001st enqueue drops the first event.
            _recentFailoverEvents.TryDequeue(out _);
        }

        // Update domain-specific SLA metrics
        await UpdateSlaMetricsAsync(failoverEvent);

        // Log SLA violations and excellent failovers
        if (!failoverEvent.IsSlaCompliant)
        {
            // Failed failovers also reach this branch, because they are never compliant however
            // quick they were.
            _logger.LogWarning("SLA VIOLATION: Failover from {FromRegion} to {ToRegion} for domain {Domain} took {ResponseTime}ms (threshold: {Threshold}ms). Client: {ClientIp}",
                fromRegion,
                toRegion,
                domain,
                failoverEvent.ResponseTimeMs,
                _slaThreshold.TotalMilliseconds,
                clientIp);
        }
        else if (responseTime <= _excellentThreshold)
        {
            // Only compliant failovers of at most one second are logged here. A success at exactly
            // 1000 ms counts.
            _logger.LogDebug("EXCELLENT: Failover from {FromRegion} to {ToRegion} for domain {Domain} completed in {ResponseTime}ms. Client: {ClientIp}",
                fromRegion,
                toRegion,
                domain,
                failoverEvent.ResponseTimeMs,
                clientIp);
        }

        // Analyze performance trends
        await AnalyzeTrendsAsync(domain, failoverEvent);
    }

    /// <summary>
    /// Update SLA metrics for a specific domain and region pair
    /// </summary>
    private async Task UpdateSlaMetricsAsync(FailoverEvent failoverEvent)
    {
        // For example, domain a.com failing over from eu to us gives the key "a.com_eu_us".
        var metricsKey = $"{failoverEvent.Domain}_{failoverEvent.FromRegion}_{failoverEvent.ToRegion}";
        
        // A new entry carries only its identity and timestamps, with every counter at zero, so the
        // counting below runs the same way for new and existing paths. The update delegate only
        // moves LastEventAt forward.
        var metrics = _slaMetrics.AddOrUpdate(
            metricsKey,
            new FailoverSlaMetrics
            {
                Domain = failoverEvent.Domain,
                FromRegion = failoverEvent.FromRegion,
                ToRegion = failoverEvent.ToRegion,
                FirstEventAt = failoverEvent.Timestamp,
                LastEventAt = failoverEvent.Timestamp
            },
            (key, existing) =>
            {
                existing.LastEventAt = failoverEvent.Timestamp;
                return existing;
            }
        );

        // Locking on the entry itself makes concurrent recorders for the same path take turns
        // while they update counters and recompute rates. The read methods further down do not
        // take this lock.
        lock (metrics)
        {
            // Counts both successes and failures, so it always equals SuccessfulFailovers plus
            // FailedFailovers.
            metrics.TotalFailovers++;
            
            if (failoverEvent.IsSuccessful)
            {
                metrics.SuccessfulFailovers++;
                metrics.TotalResponseTimeMs += failoverEvent.ResponseTimeMs;
                
                if (failoverEvent.IsSlaCompliant)
                {
                    // SlaCompliantFailovers plus SlaViolations equals SuccessfulFailovers.
                    // Failures are counted only in FailedFailovers.
                    metrics.SlaCompliantFailovers++;
                }
                else
                {
                    metrics.SlaViolations++;
                }

                // Categorize response time performance
                var responseTime = TimeSpan.FromMilliseconds(failoverEvent.ResponseTimeMs);
                // The bands use the truncated milliseconds: 3000 ms is good, 3001 ms is acceptable
                // and 5001 ms is poor.
                if (responseTime <= _excellentThreshold)
                {
                    metrics.ExcellentResponseCount++;
                }
                else if (responseTime <= _goodThreshold)
                {
                    metrics.GoodResponseCount++;
                }
                else if (responseTime <= _acceptableThreshold)
                {
                    metrics.AcceptableResponseCount++;
                }
                else
                {
                    metrics.PoorResponseCount++;
                }

                // Update min/max response times
                metrics.MinResponseTimeMs = Math.Min(metrics.MinResponseTimeMs, failoverEvent.ResponseTimeMs);
                // Min starts at int.MaxValue and Max at 0, so the first success sets both. A path
                // with no successes keeps those starting values.
                metrics.MaxResponseTimeMs = Math.Max(metrics.MaxResponseTimeMs, failoverEvent.ResponseTimeMs);
            }
            else
            {
                // A failure adds nothing to TotalResponseTimeMs or to the band counts.
                metrics.FailedFailovers++;
            }

            // Calculate averages and rates
            metrics.SuccessRate = metrics.TotalFailovers > 0 ? 
                (double)metrics.SuccessfulFailovers / metrics.TotalFailovers * 100 : 0;
            // The denominator includes failures. For example, 8 compliant, 1 slow success and 1
            // failure give 8 / 10 = 80% compliance and 9 / 10 = 90% success.
            metrics.SlaComplianceRate = metrics.TotalFailovers > 0 ? 
                (double)metrics.SlaCompliantFailovers / metrics.TotalFailovers * 100 : 0;
            // Like the min and max, the average covers successful failovers only: two successes at
            // 1000 ms and 1001 ms plus one failure at 9000 ms give 2001 / 2 = 1000.5 ms.
            metrics.AverageResponseTimeMs = metrics.SuccessfulFailovers > 0 ? 
                (double)metrics.TotalResponseTimeMs / metrics.SuccessfulFailovers : 0;
        }

        // The rates are read after the lock is released, so they may already include an event
        // recorded concurrently.
        _logger.LogDebug("Updated SLA metrics for {MetricsKey}: {SuccessRate:F1}% success, {SlaRate:F1}% SLA compliance",
            metricsKey,
            metrics.SuccessRate,
            metrics.SlaComplianceRate);
    }

    /// <summary>
    /// Analyze performance trends for a domain
    /// </summary>
    private async Task AnalyzeTrendsAsync(string domain, FailoverEvent failoverEvent)
    {
        // Errors are logged and swallowed, so trend analysis cannot make the recording call throw.
        try
        {
            // Get recent events for this domain
            var recentDomainEvents = _recentFailoverEvents
                .ToArray()
                .Where(e => e.Domain == domain)
                .Where(e => DateTime.UtcNow - e.Timestamp < TimeSpan.FromMinutes(5))
                .OrderByDescending(e => e.Timestamp)
                .Take(10)
                .ToList();

            // The sample is the newest ten events from the last five minutes for this domain,
            // across all its region pairs, and it includes the event just recorded. With fewer
            // than five events, no trend check is made.
            if (recentDomainEvents.Count >= 5)
            {
                // Unlike the path metrics, this average includes the response times of failed
                // events.
                var avgResponseTime = recentDomainEvents.Average(e => e.ResponseTimeMs);
                // Counts failures, which are never compliant, as violations too. For example, 6
                // violations out of 10 gives 0.6, which is above the 0.5 limit and raises the
                // trend alert.
                var slaViolationRate = (double)recentDomainEvents.Count(e => !e.IsSlaCompliant) / recentDomainEvents.Count;

                // Alert if multiple consecutive violations
                if (slaViolationRate > 0.5) // More than 50% violations
                {
                    _logger.LogWarning("TREND ALERT: Domain {Domain} experiencing {ViolationRate:P} SLA violations in recent failovers. Average response time: {AvgTime:F1}ms",
                        domain,
                        slaViolationRate,
                        avgResponseTime);
                }

                // Alert if average response time is trending up significantly
                if (avgResponseTime > _slaThreshold.TotalMilliseconds * 1.5)
                {
                    // The limit here is 5000 × 1.5 = 7500 ms. Ten recent events averaging 8000 ms
                    // raise this alert.
                    _logger.LogWarning("PERFORMANCE ALERT: Domain {Domain} average failover time {AvgTime:F1}ms is significantly above SLA threshold of {Threshold}ms",
                        domain,
                        avgResponseTime,
                        _slaThreshold.TotalMilliseconds);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error analyzing failover trends for domain {Domain}", domain);
        }
    }

    /// <summary>
    /// Generate periodic SLA reports
    /// </summary>
    private async void GenerateSlaReport(object? state)
    {
        // A timer callback cannot await, so this async void wrapper catches everything. Without
        // it, an exception escaping an async void method would reach the thread pool and end the
        // process.
        try
        {
            await GenerateSlaReportAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating SLA report");
        }
    }

    /// <summary>
    /// Generate comprehensive SLA performance report
    /// </summary>
    private async Task GenerateSlaReportAsync()
    {
        // Path metrics cover everything within retention, while the event figures below cover only
        // the last minute, so the report mixes the two time spans.
        var allMetrics = _slaMetrics.Values.ToList();
        
        if (!allMetrics.Any())
        {
            // With no path metrics there is nothing to report, so nothing is logged.
            return;
        }

        // The one-minute lookback matches the default reporting interval but is set separately
        // from it.
        var reportStart = DateTime.UtcNow.AddMinutes(-1);
        var recentEvents = _recentFailoverEvents
            .ToArray()
            .Where(e => e.Timestamp >= reportStart)
            .ToList();

        // Paths may exist while no event falls in the last minute, and then the report is skipped.
        if (!recentEvents.Any())
        {
            return;
        }

        // Calculate overall statistics
        var totalFailovers = recentEvents.Count;
        // The success and compliance rates are computed over all events in the window. Average,
        // min and max use successful events only, falling back to 0 when there are none.
        var successfulFailovers = recentEvents.Count(e => e.IsSuccessful);
        var slaCompliantFailovers = recentEvents.Count(e => e.IsSlaCompliant);
        var successfulEvents = recentEvents.Where(e => e.IsSuccessful).ToList();
        var averageResponseTime = successfulEvents.Any()
            ? successfulEvents.Average(e => e.ResponseTimeMs) : 0;

        // The report object exists only to feed the log lines below. DomainMetrics groups the live
        // path entries by domain.
        var report = new SlaReport
        {
            ReportPeriod = _reportingInterval,
            GeneratedAt = DateTime.UtcNow,
            TotalFailovers = totalFailovers,
            SuccessfulFailovers = successfulFailovers,
            SlaCompliantFailovers = slaCompliantFailovers,
            SuccessRate = totalFailovers > 0 ? (double)successfulFailovers / totalFailovers * 100 : 0,
            SlaComplianceRate = totalFailovers > 0 ? (double)slaCompliantFailovers / totalFailovers * 100 : 0,
            AverageResponseTime = averageResponseTime,
            MinResponseTime = successfulEvents.Any() ? successfulEvents.Min(e => e.ResponseTimeMs) : 0,
            MaxResponseTime = successfulEvents.Any() ? successfulEvents.Max(e => e.ResponseTimeMs) : 0,
            DomainMetrics = allMetrics.GroupBy(m => m.Domain).ToDictionary(g => g.Key, g => g.ToList())
        };

        // Log summary report
        _logger.LogInformation("SLA REPORT ({Period}min): {TotalFailovers} failovers, {SuccessRate:F1}% success, {SlaRate:F1}% SLA compliance, avg response: {AvgTime:F1}ms",
            _reportingInterval.TotalMinutes,
            report.TotalFailovers,
            report.SuccessRate,
            report.SlaComplianceRate,
            report.AverageResponseTime);

        // Alert on poor SLA compliance
        if (report.SlaComplianceRate < 95 && report.TotalFailovers > 5) // Less than 95% SLA compliance
        {
            // Requires more than five failovers in the window. Six events with five compliant give
            // 83.3% and raise the alert, while five events with none compliant do not. The
            // "5-second" wording in the message is fixed text.
            _logger.LogWarning("SLA COMPLIANCE ALERT: Only {SlaRate:F1}% of failovers met 5-second SLA in the last {Period} minutes",
                report.SlaComplianceRate,
                _reportingInterval.TotalMinutes);
        }

        // Log worst performing domain-region pairs
        var worstPerforming = allMetrics
            .Where(m => m.TotalFailovers >= 3)
            .OrderBy(m => m.SlaComplianceRate)
            .FirstOrDefault();

        // Only paths with at least three failovers are considered, and the lowest compliance rate
        // among them is reported only when it is under 90%. On ties, OrderBy keeps the first entry
        // in dictionary enumeration order.
        if (worstPerforming != null && worstPerforming.SlaComplianceRate < 90)
        {
            _logger.LogWarning("WORST PERFORMING: Domain {Domain} ({FromRegion}->{ToRegion}) has {SlaRate:F1}% SLA compliance over {Count} failovers",
                worstPerforming.Domain,
                worstPerforming.FromRegion,
                worstPerforming.ToRegion,
                worstPerforming.SlaComplianceRate,
                worstPerforming.TotalFailovers);
        }
    }

    /// <summary>
    /// Clean up old metrics and events
    /// </summary>
    private async void CleanupOldMetrics(object? state)
    {
        // Wrapped for the same reason as GenerateSlaReport, since this is also an async void timer
        // callback.
        try
        {
            var cutoffTime = DateTime.UtcNow - _metricsRetentionPeriod;

            // Clean up old SLA metrics
            var keysToRemove = new List<string>();
            foreach (var kvp in _slaMetrics)
            {
                // A path survives as long as any of its events falls within the last 24 hours, and
                // it then keeps its counts going back to FirstEventAt.
                if (kvp.Value.LastEventAt < cutoffTime)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                _slaMetrics.TryRemove(key, out _);
            }

            if (keysToRemove.Any())
            {
                _logger.LogDebug("Cleaned up {Count} old SLA metric entries", keysToRemove.Count);
            }

            // Clean up old failover events
            while (_recentFailoverEvents.TryPeek(out var oldestEvent) && 
                   DateTime.UtcNow - oldestEvent.Timestamp > _metricsRetentionPeriod)
            {
                // The loop stops at the first head event still inside retention, relying on the
                // head holding the earliest enqueued event.
                _recentFailoverEvents.TryDequeue(out _);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during metrics cleanup");
        }
    }

    /// <summary>
    /// Get current SLA metrics for all domains
    /// </summary>
    public SlaMetricsSummary GetCurrentSlaMetrics()
    {
        // The overall rates are plain means of per-path rates, not weighted by volume. A path at
        // 100% over 3 failovers and one at 0% over 100 give 50%.
        var allMetrics = _slaMetrics.Values.ToList();
        // The one-hour window reads from a queue capped at 1000 events, so at high volume it
        // covers less than an hour.
        var recentEvents = _recentFailoverEvents
            .ToArray()
            .Where(e => DateTime.UtcNow - e.Timestamp < TimeSpan.FromHours(1))
            .ToList();

        // Top and worst lists share the three-failover filter. With five or fewer eligible paths
        // they hold the same entries in opposite order, and one domain can appear once per path.
        return new SlaMetricsSummary
        {
            TotalDomains = allMetrics.Select(m => m.Domain).Distinct().Count(),
            TotalFailoverPaths = allMetrics.Count,
            OverallSlaCompliance = allMetrics.Any() ? allMetrics.Average(m => m.SlaComplianceRate) : 0,
            OverallSuccessRate = allMetrics.Any() ? allMetrics.Average(m => m.SuccessRate) : 0,
            RecentEvents = recentEvents.Count,
            RecentSlaViolations = recentEvents.Count(e => !e.IsSlaCompliant),
            AverageResponseTime = recentEvents.Where(e => e.IsSuccessful).Any() 
                ? recentEvents.Where(e => e.IsSuccessful).Average(e => e.ResponseTimeMs) : 0,
            TopPerformingDomains = allMetrics
                .Where(m => m.TotalFailovers >= 3)
                .OrderByDescending(m => m.SlaComplianceRate)
                .Take(5)
                .Select(m => new DomainPerformance
                {
                    Domain = m.Domain,
                    SlaComplianceRate = m.SlaComplianceRate,
                    AverageResponseTime = m.AverageResponseTimeMs,
                    TotalFailovers = m.TotalFailovers
                })
                .ToList(),
            WorstPerformingDomains = allMetrics
                .Where(m => m.TotalFailovers >= 3)
                .OrderBy(m => m.SlaComplianceRate)
                .Take(5)
                .Select(m => new DomainPerformance
                {
                    Domain = m.Domain,
                    SlaComplianceRate = m.SlaComplianceRate,
                    AverageResponseTime = m.AverageResponseTimeMs,
                    TotalFailovers = m.TotalFailovers
                })
                .ToList()
        };
    }

    /// <summary>
    /// Get metrics for a specific domain
    /// </summary>
    public List<FailoverSlaMetrics> GetDomainMetrics(string domain)
    {
        // Returns the live entries held in the dictionary, so later recordings keep changing the
        // objects the caller holds.
        return _slaMetrics.Values
            .Where(m => m.Domain == domain)
            .OrderByDescending(m => m.SlaComplianceRate)
            .ToList();
    }

    /// <summary>
    /// Get recent failover events
    /// </summary>
    public List<FailoverEvent> GetRecentFailoverEvents(int count = 100)
    {
        // A count larger than the queue returns every event, and zero or a negative count returns
        // an empty list.
        return _recentFailoverEvents
            .ToArray()
            .OrderByDescending(e => e.Timestamp)
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        // Stops future timer callbacks. A callback already running may still finish after this
        // returns.
        _slaReportTimer?.Dispose();
        _metricsCleanupTimer?.Dispose();
    }
}

/// <summary>
/// SLA metrics for a specific domain and region pair
/// </summary>
public class FailoverSlaMetrics
{
    public string Domain { get; set; } = string.Empty;
    public string FromRegion { get; set; } = string.Empty;
    public string ToRegion { get; set; } = string.Empty;
    public DateTime FirstEventAt { get; set; }
    public DateTime LastEventAt { get; set; }
    public int TotalFailovers { get; set; }
    public int SuccessfulFailovers { get; set; }
    public int FailedFailovers { get; set; }
    public int SlaCompliantFailovers { get; set; }
    public int SlaViolations { get; set; }
    /// <summary>
    /// Kept as a long because it sums the milliseconds of every successful failover on the path.
    /// </summary>
    public long TotalResponseTimeMs { get; set; }
    public double AverageResponseTimeMs { get; set; }
    /// <summary>
    /// int.MaxValue marks that no successful failover has been recorded yet.
    /// </summary>
    public int MinResponseTimeMs { get; set; } = int.MaxValue;
    public int MaxResponseTimeMs { get; set; }
    public int ExcellentResponseCount { get; set; } // <= 1s
    public int GoodResponseCount { get; set; } // 1s-3s
    public int AcceptableResponseCount { get; set; } // 3s-5s
    public int PoorResponseCount { get; set; } // > 5s
    public double SuccessRate { get; set; }
    public double SlaComplianceRate { get; set; }
}

/// <summary>
/// Individual failover event
/// </summary>
public class FailoverEvent
{
    public string EventId { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string FromRegion { get; set; } = string.Empty;
    public string ToRegion { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    /// <summary>
    /// Whole milliseconds, truncated from the measured TimeSpan.
    /// </summary>
    public int ResponseTimeMs { get; set; }
    public bool IsSuccessful { get; set; }
    /// <summary>
    /// False for every failed event, and for successes slower than the SLA threshold.
    /// </summary>
    public bool IsSlaCompliant { get; set; }
    public DateTime Timestamp { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// SLA performance report
/// </summary>
public class SlaReport
{
    /// <summary>
    /// Set from the reporting interval. The event figures in the report come from the fixed
    /// one-minute lookback.
    /// </summary>
    public TimeSpan ReportPeriod { get; set; }
    public DateTime GeneratedAt { get; set; }
    public int TotalFailovers { get; set; }
    public int SuccessfulFailovers { get; set; }
    public int SlaCompliantFailovers { get; set; }
    public double SuccessRate { get; set; }
    public double SlaComplianceRate { get; set; }
    public double AverageResponseTime { get; set; }
    public int MinResponseTime { get; set; }
    public int MaxResponseTime { get; set; }
    /// <summary>
    /// All retained path entries grouped by domain, not limited to the report's window.
    /// </summary>
    public Dictionary<string, List<FailoverSlaMetrics>> DomainMetrics { get; set; } = new();
}

/// <summary>
/// Summary of SLA metrics across all domains
/// </summary>
public class SlaMetricsSummary
{
    /// <summary>
    /// The number of distinct domains, while TotalFailoverPaths counts domain and region pairs.
    /// </summary>
    public int TotalDomains { get; set; }
    public int TotalFailoverPaths { get; set; }
    public double OverallSlaCompliance { get; set; }
    public double OverallSuccessRate { get; set; }
    /// <summary>
    /// Events from the last hour that are still in the capped queue.
    /// </summary>
    public int RecentEvents { get; set; }
    public int RecentSlaViolations { get; set; }
    public double AverageResponseTime { get; set; }
    public List<DomainPerformance> TopPerformingDomains { get; set; } = new();
    public List<DomainPerformance> WorstPerformingDomains { get; set; } = new();
}

/// <summary>
/// Domain performance summary
/// </summary>
public class DomainPerformance
{
    /// <summary>
    /// Built from one path entry, so the same domain can appear several times in a list.
    /// </summary>
    public string Domain { get; set; } = string.Empty;
    public double SlaComplianceRate { get; set; }
    public double AverageResponseTime { get; set; }
    public int TotalFailovers { get; set; }
}
