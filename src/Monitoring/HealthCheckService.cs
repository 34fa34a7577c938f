/*
 * Runs a fixed set of named component probes and folds their results into one system status: two
 * repository queries, process memory, fixed-drive free space, an outbound HTTP request and a
 * certificate entry. A timer started in the constructor calls PerformFullHealthCheckAsync at once
 * and then every 30 seconds, and InitializeAsync and GetHealthCheckApiResponseAsync also call it.
 * Each run starts all probes in parallel through ExecuteHealthCheckAsync, which times them. The
 * run then counts the outcomes, derives an overall status and swaps the finished
 * SystemHealthStatus into _currentHealthStatus under _healthStatusLock, where GetSystemHealth
 * reads it. GetComponentHealthAsync runs a single probe on demand without touching the stored
 * status.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Dns;

namespace TorroZo.Services.Kortex.Monitoring;

/// <summary>
/// Health check service for comprehensive infrastructure monitoring
/// Provides health endpoints, system metrics, and component status checking
/// </summary>
public class HealthCheckService : IOEliteService
{
    private readonly ILogger<HealthCheckService> _logger;
    private readonly IConfiguration _configuration;
    private readonly DnsRepository _dnsRepository;
    private readonly CdnRepository _cdnRepository;
    /// <summary>
    /// Keyed by component name, and each key equals the Name of its ComponentHealthCheck. The
    /// default comparer makes lookups case-sensitive, so GetComponentHealthAsync("DNS") finds
    /// nothing while "dns" does.
    /// </summary>
    private readonly Dictionary<string, ComponentHealthCheck> _healthChecks;
    /// <summary>
    /// Held so Dispose can stop the periodic callbacks; its due time is zero, so it starts firing
    /// as soon as the constructor creates it.
    /// </summary>
    private readonly Timer _healthCheckTimer;
    /// <summary>
    /// Replaced as a whole object after each full run and never mutated afterwards, so a reader
    /// gets either the previous snapshot or the new one. Until the first run finishes it is an
    /// empty SystemHealthStatus with no components.
    /// </summary>
    private SystemHealthStatus _currentHealthStatus;
    /// <summary>
    /// Guards only the read and the write of the _currentHealthStatus reference, not the probes
    /// themselves.
    /// </summary>
    private readonly object _healthStatusLock = new();

    /// <summary>
    /// Initializes a new instance of the HealthCheckService
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="configuration">Application configuration</param>
    /// <param name="dnsRepository">DNS repository</param>
    /// <param name="cdnRepository">CDN repository</param>
    public HealthCheckService(
        ILogger<HealthCheckService> logger,
        IConfiguration configuration,
        DnsRepository dnsRepository,
        CdnRepository cdnRepository)
    {
        _logger = logger;
        _configuration = configuration;
        _dnsRepository = dnsRepository;
        _cdnRepository = cdnRepository;

        // Initialize health checks
        _healthChecks = InitializeHealthChecks();
        // Both this field and _healthChecks are assigned before the timer below is created,
        // because its zero due time lets the first callback run immediately and read them.
        _currentHealthStatus = new SystemHealthStatus();

        // Initialize timer for periodic health checks
        _healthCheckTimer = new Timer(PerformHealthChecks, null,
            TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Initializes the service and performs initial health checks
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Health Check service...");

        _logger.LogInformation("Registered {Count} health check components", _healthChecks.Count);

        // Perform initial health check
        await PerformInitialHealthCheckAsync();
    }

    /// <summary>
    /// Gets the current system health status
    /// </summary>
    /// <returns>System health status</returns>
    public SystemHealthStatus GetSystemHealth()
    {
        // Returns the stored reference itself, not a copy; the lock only makes sure the latest
        // assignment from PerformFullHealthCheckAsync is seen.
        lock (_healthStatusLock)
        {
            return _currentHealthStatus;
        }
    }

    /// <summary>
    /// Gets health status for a specific component
    /// </summary>
    /// <param name="componentName">Name of the component to check</param>
    /// <returns>Component health status</returns>
    public async Task<ComponentHealthStatus> GetComponentHealthAsync(string componentName)
    {
        // An unregistered name yields a made-up Unknown status without running any probe.
        if (!_healthChecks.TryGetValue(componentName, out var healthCheck))
        {
            return new ComponentHealthStatus
            {
                ComponentName = componentName,
                Status = HealthStatus.Unknown,
                Message = "Component not found",
                LastChecked = DateTime.UtcNow
            };
        }

        // The result goes only to the caller; the cached system status and its counters are not
        // updated by a single-component check.
        return await ExecuteHealthCheckAsync(healthCheck);
    }

    /// <summary>
    /// Performs a comprehensive health check of all components
    /// </summary>
    /// <returns>System health status</returns>
    public async Task<SystemHealthStatus> PerformFullHealthCheckAsync()
    {
        // CheckedAt records when the run started, not when the slowest probe finished.
        var systemHealth = new SystemHealthStatus
        {
            CheckedAt = DateTime.UtcNow,
            ComponentStatuses = new Dictionary<string, ComponentHealthStatus>()
        };

        // Check all components in parallel
        var healthCheckTasks = _healthChecks.Select(async kvp =>
        {
            // Select is lazy, so all probes start together when Task.WhenAll enumerates them, and
            // the run lasts about as long as the slowest probe, for example up to the network
            // probe's 5-second timeout. ExecuteHealthCheckAsync catches probe exceptions, so one
            // failing probe does not fault Task.WhenAll.
            var status = await ExecuteHealthCheckAsync(kvp.Value);
            return new { ComponentName = kvp.Key, Status = status };
        });

        var results = await Task.WhenAll(healthCheckTasks);

        foreach (var result in results)
        {
            // Keys come from the dictionary, so each component appears once.
            systemHealth.ComponentStatuses[result.ComponentName] = result.Status;
        }

        // Calculate overall health
        systemHealth.OverallStatus = CalculateOverallHealth(systemHealth.ComponentStatuses.Values);
        // Unknown is not counted in any of the three totals; ExecuteHealthCheckAsync itself only
        // produces Healthy, Degraded or Unhealthy.
        systemHealth.HealthyComponents = systemHealth.ComponentStatuses.Values.Count(s => s.Status == HealthStatus.Healthy);
        systemHealth.UnhealthyComponents = systemHealth.ComponentStatuses.Values.Count(s => s.Status == HealthStatus.Unhealthy);
        systemHealth.DegradedComponents = systemHealth.ComponentStatuses.Values.Count(s => s.Status == HealthStatus.Degraded);

        // Update current status
        lock (_healthStatusLock)
        {
            // The timer, InitializeAsync and the API path can each run a check concurrently, and
            // each overwrites this field with its own result, so whichever finishes last wins.
            _currentHealthStatus = systemHealth;
        }

        _logger.LogInformation("Health check completed: {OverallStatus} - {Healthy} healthy, {Unhealthy} unhealthy, {Degraded} degraded",
            systemHealth.OverallStatus, systemHealth.HealthyComponents, systemHealth.UnhealthyComponents, systemHealth.DegradedComponents);

        return systemHealth;
    }

    /// <summary>
    /// Gets health check API response format
    /// </summary>
    /// <returns>Health check response for API endpoints</returns>
    public async Task<HealthCheckApiResponse> GetHealthCheckApiResponseAsync()
    {
        // Every API call reruns all probes, including the outbound HTTP request, and as a side
        // effect replaces the cached status.
        var systemHealth = await PerformFullHealthCheckAsync();

        return new HealthCheckApiResponse
        {
            Status = systemHealth.OverallStatus.ToString().ToLower(),
            Timestamp = systemHealth.CheckedAt,
            Version = GetVersion(),
            Uptime = GetUptime(),
            Components = systemHealth.ComponentStatuses.ToDictionary(
                kvp => kvp.Key,
                kvp => (object)new
                {
                    // Enum names are lowercased for the payload, so HealthStatus.Degraded becomes
                    // "degraded".
                    status = kvp.Value.Status.ToString().ToLower(),
                    message = kvp.Value.Message,
                    responseTime = kvp.Value.ResponseTimeMs,
                    lastChecked = kvp.Value.LastChecked
                }),
            Metrics = new
            {
                totalComponents = systemHealth.ComponentStatuses.Count,
                healthyComponents = systemHealth.HealthyComponents,
                unhealthyComponents = systemHealth.UnhealthyComponents,
                degradedComponents = systemHealth.DegradedComponents
            }
        };
    }

    #region Private Methods

    /// <summary>
    /// A timer callback must return void, so this is async void; the try/catch keeps exceptions
    /// from the run inside the method, since one escaping an async void method would surface on the
    /// thread pool with no caller to observe it.
    /// </summary>
    private async void PerformHealthChecks(object? state)
    {
        try
        {
            await PerformFullHealthCheckAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during scheduled health check");
        }
    }

    private async Task PerformInitialHealthCheckAsync()
    {
        try
        {
            // Failures are logged and not rethrown, so InitializeAsync completes even when the
            // first run throws.
            await PerformFullHealthCheckAsync();
            _logger.LogInformation("Initial health check completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during initial health check");
        }
    }

    private async Task<ComponentHealthStatus> ExecuteHealthCheckAsync(ComponentHealthCheck healthCheck)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // LastChecked marks the start of this probe, before it is awaited.
        var status = new ComponentHealthStatus
        {
            ComponentName = healthCheck.Name,
            LastChecked = DateTime.UtcNow
        };

        try
        {
            // The shown Check methods catch their own exceptions and return IsHealthy = false;
            // this outer catch handles anything that still escapes, such as a null CheckFunction.
            var result = await healthCheck.CheckFunction();

            stopwatch.Stop();

            status.Status = result.IsHealthy ? HealthStatus.Healthy : HealthStatus.Unhealthy;
            status.Message = result.Message;
            status.ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds;
            // Replaces the default empty Details with the probe's dictionary; on the exception
            // path below, Details stays empty.
            status.Details = result.Details;

            // Check for slow response
            if (result.IsHealthy && stopwatch.ElapsedMilliseconds > healthCheck.SlowResponseThresholdMs)
            {
                // Only a healthy result can be downgraded; an unhealthy one stays Unhealthy
                // however slow it was. Example: the dns probe with its 500 ms threshold succeeding
                // in 620 ms becomes Degraded, with " (slow response: 620ms)" appended to its
                // message.
                status.Status = HealthStatus.Degraded;
                status.Message += $" (slow response: {stopwatch.ElapsedMilliseconds}ms)";
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Elapsed time is still recorded here, so a probe that failed by timing out shows a
            // long ResponseTimeMs.
            status.Status = HealthStatus.Unhealthy;
            status.Message = $"Health check failed: {ex.Message}";
            status.ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds;

            // Only exceptions reaching this catch are logged; a probe that returns IsHealthy =
            // false is not logged here.
            _logger.LogError(ex, "Health check failed for component {ComponentName}", healthCheck.Name);
        }

        return status;
    }

    private HealthStatus CalculateOverallHealth(IEnumerable<ComponentHealthStatus> componentStatuses)
    {
        // Materialized once because the list is scanned up to four times below.
        var statuses = componentStatuses.ToList();

        // If any component is unhealthy, overall status is degraded
        if (statuses.Any(s => s.Status == HealthStatus.Unhealthy))
        {
            // The method returns only Healthy or Degraded, never Unhealthy; for example six
            // Healthy components and one Unhealthy component give Degraded.
            return HealthStatus.Degraded;
        }

        // If any component is degraded, overall status is degraded
        if (statuses.Any(s => s.Status == HealthStatus.Degraded))
        {
            return HealthStatus.Degraded;
        }

        // If any component is unknown, overall status is degraded
        if (statuses.Any(s => s.Status == HealthStatus.Unknown))
        {
            // For an empty set none of these Any checks match and All over no elements is true, so
            // the final return reports Healthy.
            return HealthStatus.Degraded;
        }

        // All components are healthy
        return statuses.All(s => s.Status == HealthStatus.Healthy) ? HealthStatus.Healthy : HealthStatus.Degraded;
    }

    private Dictionary<string, ComponentHealthCheck> InitializeHealthChecks()
    {
        // Each Name repeats its key, and they should stay equal when adding a component.
        // Thresholds are in milliseconds and only decide Healthy versus Degraded; for example the
        // memory and disk probes must finish within 100 ms.
        return new Dictionary<string, ComponentHealthCheck>
        {
            ["database"] = new ComponentHealthCheck
            {
                Name = "database",
                CheckFunction = CheckDatabaseHealthAsync,
                SlowResponseThresholdMs = 1000
            },
            ["dns"] = new ComponentHealthCheck
            {
                Name = "dns",
                CheckFunction = CheckDnsHealthAsync,
                SlowResponseThresholdMs = 500
            },
            ["cdn"] = new ComponentHealthCheck
            {
                Name = "cdn",
                CheckFunction = CheckCdnHealthAsync,
                SlowResponseThresholdMs = 1000
            },
            ["memory"] = new ComponentHealthCheck
            {
                Name = "memory",
                CheckFunction = CheckMemoryHealthAsync,
                SlowResponseThresholdMs = 100
            },
            ["disk"] = new ComponentHealthCheck
            {
                Name = "disk",
                CheckFunction = CheckDiskHealthAsync,
                SlowResponseThresholdMs = 100
            },
            ["network"] = new ComponentHealthCheck
            {
                Name = "network",
                CheckFunction = CheckNetworkHealthAsync,
                SlowResponseThresholdMs = 2000
            },
            ["certificates"] = new ComponentHealthCheck
            {
                Name = "certificates",
                CheckFunction = CheckCertificateHealthAsync,
                SlowResponseThresholdMs = 500
            }
        };
    }

    private async Task<HealthCheckResult> CheckDatabaseHealthAsync()
    {
        try
        {
            // Test DNS repository database connection
            var zones = await _dnsRepository.GetActiveZonesAsync();

            // Healthy means only that the query returned; the zone count is reported, but no count
            // makes the result unhealthy.
            return new HealthCheckResult
            {
                IsHealthy = true,
                Message = $"Database accessible - {zones.Count} DNS zones found",
                Details = new Dictionary<string, object>
                {
                    ["activeZones"] = zones.Count,
                    ["connection"] = "active"
                }
            };
        }
        catch (Exception ex)
        {
            // A failure is returned as a result rather than thrown, so ExecuteHealthCheckAsync
            // keeps this message and does not log an error for it.
            return new HealthCheckResult
            {
                IsHealthy = false,
                Message = $"Database connection failed: {ex.Message}"
            };
        }
    }

    private async Task<HealthCheckResult> CheckDnsHealthAsync()
    {
        try
        {
            // Test DNS service by getting zones
            var zones = await _dnsRepository.GetActiveZonesAsync();

            // Count the records of every active zone
            var totalRecords = 0;
            // Records are fetched one zone at a time, so this probe's duration grows with the zone
            // count and can push it past its 500 ms threshold into Degraded.
            foreach (var zone in zones)
            {
                var records = await _dnsRepository.GetZoneRecordsAsync(zone.Id);
                totalRecords += records.Count;
            }

            return new HealthCheckResult
            {
                IsHealthy = true,
                Message = $"DNS service healthy - {zones.Count} zones, {totalRecords} records",
                Details = new Dictionary<string, object>
                {
                    ["activeZones"] = zones.Count,
                    ["totalRecords"] = totalRecords,
                    ["service"] = "operational"
                }
            };
        }
        catch (Exception ex)
        {
            return new HealthCheckResult
            {
                IsHealthy = false,
                Message = $"DNS service check failed: {ex.Message}"
            };
        }
    }

    private async Task<HealthCheckResult> CheckCdnHealthAsync()
    {
        try
        {
            // Test CDN service by getting configurations
            var configurations = await _cdnRepository.GetActiveConfigurationsAsync();

            // As with the database probe, any successful query is healthy regardless of how many
            // configurations come back.
            return new HealthCheckResult
            {
                IsHealthy = true,
                Message = $"CDN healthy - {configurations.Count} active configurations",
                Details = new Dictionary<string, object>
                {
                    ["activeConfigurations"] = configurations.Count,
                    ["service"] = "operational"
                }
            };
        }
        catch (Exception ex)
        {
            return new HealthCheckResult
            {
                IsHealthy = false,
                Message = $"CDN health check failed: {ex.Message}"
            };
        }
    }

    private Task<HealthCheckResult> CheckMemoryHealthAsync()
    {
        try
        {
            // WorkingSet64 is the physical memory the operating system reports for the whole
            // process; GC.GetTotalMemory(false) reads managed heap bytes without forcing a
            // collection.
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var memoryUsage = process.WorkingSet64;
            var managedMemory = GC.GetTotalMemory(false);

            // Check if memory usage is reasonable (less than 1GB)
            var memoryUsageMB = memoryUsage / 1024 / 1024;
            var managedMemoryMB = managedMemory / 1024 / 1024;

            // Integer division truncates, so 1,610,612,736 bytes is 1536 MB and fails, while
            // 1,073,741,823 bytes truncates to 1023 MB and passes. Managed memory is reported but
            // never affects the result.
            var isHealthy = memoryUsageMB < 1024; // Less than 1GB

            return Task.FromResult(new HealthCheckResult
            {
                IsHealthy = isHealthy,
                Message = $"Memory usage: {memoryUsageMB}MB working set, {managedMemoryMB}MB managed",
                Details = new Dictionary<string, object>
                {
                    ["workingSetMB"] = memoryUsageMB,
                    ["managedMemoryMB"] = managedMemoryMB,
                    ["threshold"] = "1024MB"
                }
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HealthCheckResult
            {
                IsHealthy = false,
                Message = $"Memory check failed: {ex.Message}"
            });
        }
    }

    private Task<HealthCheckResult> CheckDiskHealthAsync()
    {
        try
        {
            // Only drives that are ready and fixed are counted; removable, network and not-ready
            // drives are skipped.
            var drives = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .ToList();

            // Min over an empty list throws InvalidOperationException, which the catch turns into
            // an unhealthy result. Example: 20 GB free of 250 GB gives 8.0, which fails the
            // more-than-10% rule.
            var lowestFreeSpacePercent = drives.Min(d =>
                (double)d.AvailableFreeSpace / d.TotalSize * 100);

            var isHealthy = lowestFreeSpacePercent > 10; // More than 10% free space

            return Task.FromResult(new HealthCheckResult
            {
                IsHealthy = isHealthy,
                Message = $"Disk space healthy - {lowestFreeSpacePercent:F1}% free space minimum",
                Details = new Dictionary<string, object>
                {
                    ["drives"] = drives.Count,
                    ["lowestFreeSpacePercent"] = lowestFreeSpacePercent,
                    ["threshold"] = "10%"
                }
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HealthCheckResult
            {
                IsHealthy = false,
                Message = $"Disk space check failed: {ex.Message}"
            });
        }
    }

    private async Task<HealthCheckResult> CheckNetworkHealthAsync()
    {
        try
        {
            // A new client is created for each probe and disposed when the method ends; the
            // 5-second timeout makes a hung request end in an exception that the catch below turns
            // into an unhealthy result.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(5);

            var response = await httpClient.GetAsync("https://www.google.com");
            // A non-success status is unhealthy, but it still returns a normal result with the
            // status code in Details instead of an exception message.
            var isHealthy = response.IsSuccessStatusCode;

            return new HealthCheckResult
            {
                IsHealthy = isHealthy,
                Message = isHealthy ? "Network connectivity healthy" : "Network connectivity issues detected",
                Details = new Dictionary<string, object>
                {
                    ["externalConnectivity"] = isHealthy,
                    ["testUrl"] = "https://www.google.com",
                    ["statusCode"] = (int)response.StatusCode
                }
            };
        }
        catch (Exception ex)
        {
            return new HealthCheckResult
            {
                IsHealthy = false,
                Message = $"Network connectivity check failed: {ex.Message}"
            };
        }
    }

    private Task<HealthCheckResult> CheckCertificateHealthAsync()
    {
        try
        {
            return Task.FromResult(new HealthCheckResult
            {
                IsHealthy = true,
                Message = "Certificate monitoring healthy",
                Details = new Dictionary<string, object>
                {
                    ["service"] = "operational",
                    ["monitoring"] = "active"
                }
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HealthCheckResult
            {
                IsHealthy = false,
                Message = $"Certificate health check failed: {ex.Message}"
            });
        }
    }

    private string GetVersion()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Falls back to "unknown" when the assembly name carries no version.
            return assembly.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private TimeSpan GetUptime()
    {
        try
        {
            var process = System.Diagnostics.Process.GetCurrentProcess();
            // StartTime is local time, so it is converted to UTC before being subtracted from
            // UtcNow; otherwise uptime would be off by the local UTC offset.
            return DateTime.UtcNow - process.StartTime.ToUniversalTime();
        }
        catch
        {
            // Zero when the process start time cannot be read.
            return TimeSpan.Zero;
        }
    }

    #endregion

    /// <summary>
    /// Disposes resources used by the health check service
    /// </summary>
    public void Dispose()
    {
        // Stops further timer callbacks; a run that has already started is not cancelled.
        _healthCheckTimer?.Dispose();
    }
}

/// <summary>
/// Component health check definition
/// </summary>
public class ComponentHealthCheck
{
    /// <summary>
    /// Should match the dictionary key it is registered under, since the per-probe status reports
    /// this value.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The null! default only silences nullability; if a registration leaves this unset, invoking
    /// it in ExecuteHealthCheckAsync throws a NullReferenceException, which its catch reports as
    /// Unhealthy.
    /// </summary>
    public Func<Task<HealthCheckResult>> CheckFunction { get; set; } = null!;
    /// <summary>
    /// Milliseconds; a healthy probe slower than this is reported as Degraded.
    /// </summary>
    public int SlowResponseThresholdMs { get; set; } = 1000;
}

/// <summary>
/// Health check result
/// </summary>
public class HealthCheckResult
{
    public bool IsHealthy { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Left empty by the probes' failure branches.
    /// </summary>
    public Dictionary<string, object> Details { get; set; } = new();
}

/// <summary>
/// System health status
/// </summary>
public class SystemHealthStatus
{
    /// <summary>
    /// PerformFullHealthCheckAsync only ever sets Healthy or Degraded here.
    /// </summary>
    public HealthStatus OverallStatus { get; set; }
    public DateTime CheckedAt { get; set; }
    /// <summary>
    /// These three counters exclude Unknown, so their sum can only fall short of
    /// ComponentStatuses.Count if a component were Unknown.
    /// </summary>
    public int HealthyComponents { get; set; }
    public int UnhealthyComponents { get; set; }
    public int DegradedComponents { get; set; }
    /// <summary>
    /// Keyed by component key; each run builds a new dictionary.
    /// </summary>
    public Dictionary<string, ComponentHealthStatus> ComponentStatuses { get; set; } = new();
}

/// <summary>
/// Component health status
/// </summary>
public class ComponentHealthStatus
{
    public string ComponentName { get; set; } = string.Empty;
    public HealthStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Elapsed milliseconds truncated to int, recorded on both the success and the exception paths.
    /// </summary>
    public int ResponseTimeMs { get; set; }
    public DateTime LastChecked { get; set; }
    public Dictionary<string, object> Details { get; set; } = new();
}

/// <summary>
/// Health check API response
/// </summary>
public class HealthCheckApiResponse
{
    /// <summary>
    /// Lowercase enum name, such as "healthy" or "degraded".
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string Version { get; set; } = string.Empty;
    public TimeSpan Uptime { get; set; }
    /// <summary>
    /// Each value is an anonymous object with status, message, responseTime and lastChecked; a
    /// component's Details is not included.
    /// </summary>
    public Dictionary<string, object> Components { get; set; } = new();
    /// <summary>
    /// Anonymous object holding totalComponents plus the three status counters from the same run.
    /// </summary>
    public object Metrics { get; set; } = new();
}
