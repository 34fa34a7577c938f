/*
 * Loads the edge servers listed in each CDN configuration into `_edgeServerStatuses` and probes
 * every one on a 10-second timer. Each probe has three layers: an ICMP ping, a GET of /health, and
 * a GET of a test file. A timer tick copies the tracked statuses under `_statusLock`, checks them
 * all in parallel and writes each result back into the shared status objects. It then groups
 * servers by configuration and region. A region with fewer than half Healthy servers is failed
 * over to another region with a healthy majority, and that move is stored as a configuration value
 * and logged. `InitializeAsync` must run before any server is tracked, and the public getters
 * expose the same live status objects that the checks keep changing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Services;
using TorroZo.Services.Kortex;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TorroZo.Services.Kortex.Cdn;

/// <summary>
/// Plain property bag. String properties default to empty and the list to a new empty list, so a
/// fresh instance never holds null there.
/// </summary>
public class ContentReplicationStatus
{
    public string ContentId { get; set; } = string.Empty;
    public string ContentUrl { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public int TotalRegions { get; set; }
    public int SuccessfulRegions { get; set; }
    public System.DateTime LastReplicationAt { get; set; }
    public bool IsHealthy { get; set; }
    public System.Collections.Generic.List<RegionReplicationResult> RegionResults { get; set; } = new();
}

public class ReplicationJob
{
    public string JobId { get; set; } = string.Empty;
    public string ContentId { get; set; } = string.Empty;
    public string ContentUrl { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public System.Collections.Generic.List<string> TargetRegions { get; set; } = new();
    public ReplicationPriority Priority { get; set; }
    public ReplicationJobStatus Status { get; set; }
    public System.DateTime CreatedAt { get; set; }
    public System.DateTime UpdatedAt { get; set; }
    public string? ErrorMessage { get; set; }
}

public class RegionReplicationResult
{
    public string Region { get; set; } = string.Empty;
    public bool IsSuccessful { get; set; }
    public System.DateTime ReplicatedAt { get; set; }
    public int ReplicatedEndpoints { get; set; }
    public string? ErrorMessage { get; set; }
}

public class EdgeReplicationResult
{
    public bool IsSuccessful { get; set; }
    public int SuccessfulEndpoints { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ContentHealthStatus
{
    public string ContentId { get; set; } = string.Empty;
    public bool IsHealthy { get; set; }
    public System.DateTime LastCheckAt { get; set; }
    public int TotalReplicas { get; set; }
    public System.Collections.Generic.List<string> HealthyRegions { get; set; } = new();
    public System.Collections.Generic.List<string> UnhealthyRegions { get; set; } = new();
}

public class ReplicationStatistics
{
    public int TotalContentItems { get; set; }
    public int HealthyContentItems { get; set; }
    public int ActiveReplicationJobs { get; set; }
    public int QueuedReplicationJobs { get; set; }
    public double AverageReplicationTime { get; set; }
    public int TotalRegionsReplicatedTo { get; set; }
}

public class CdnEdgeHealthMonitorService : IOEliteService
{
    private readonly CdnRepository _cdnRepository;
    private readonly ILogger<CdnEdgeHealthMonitorService> _logger;
    private readonly HttpClient _httpClient;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Calls `RunHealthChecks` every `_healthCheckInterval`. `System.Threading.Timer` does not wait
    /// for one callback to finish before the next, so a round slower than 10 s overlaps the next
    /// round on the same status objects.
    /// </summary>
    private readonly Timer _healthCheckTimer;
    /// <summary>
    /// Keyed by the id from `GenerateEdgeServerId`. The values are mutable objects shared with the
    /// getters and every running check, so writes to them go through `_statusLock`.
    /// </summary>
    private readonly Dictionary<string, CdnEdgeServerStatus> _edgeServerStatuses;
    private readonly object _statusLock = new();
    private readonly TimeSpan _healthCheckInterval = TimeSpan.FromSeconds(10);
    private readonly TimeSpan _failoverThreshold = TimeSpan.FromSeconds(5);
    private readonly int _maxRetries = 3;
    /// <summary>
    /// Per-layer limit for the ping, /health and test-file steps. With three layers run one after
    /// another, one server's probe can take about 9 s before it gives up.
    /// </summary>
    private readonly TimeSpan _timeout = TimeSpan.FromSeconds(3);

    public CdnEdgeHealthMonitorService(
        CdnRepository cdnRepository,
        ILogger<CdnEdgeHealthMonitorService> logger,
        HttpClient httpClient,
        IServiceProvider serviceProvider)
    {
        _cdnRepository = cdnRepository;
        _logger = logger;
        _httpClient = httpClient;
        _serviceProvider = serviceProvider;
        // The timer below has a zero due time, so its first tick runs at once, usually before
        // `InitializeAsync` has filled the dictionary. Such a tick finds no servers and does
        // nothing.
        _edgeServerStatuses = new Dictionary<string, CdnEdgeServerStatus>();

        // Initialize health check timer
        _healthCheckTimer = new Timer(RunHealthChecks, null, TimeSpan.Zero, _healthCheckInterval);
    }

    /// <summary>
    /// No server is checked until this runs. Calling it again only adds servers whose id is new:
    /// existing entries keep their old port and state, and servers removed from a configuration
    /// stay tracked.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing CDN Edge Health Monitoring service...");

        // Load all CDN configurations and initialize edge server tracking
        var cdnConfigurations = await _cdnRepository.GetAllAsync();
        foreach (var config in cdnConfigurations)
        {
            await InitializeEdgeServersForConfiguration(config);
        }

        _logger.LogInformation("CDN Edge Health Monitoring service initialized with {Count} configurations", cdnConfigurations.Count);
    }

    private async Task InitializeEdgeServersForConfiguration(TorroZo.Common.Kortex.Cdn.CdnConfiguration config)
    {
        // A configuration without geographic data or edge servers is skipped and nothing is logged
        // for it.
        if (config.Geographic?.EdgeServers == null) return;

        foreach (var edgeServer in config.Geographic.EdgeServers)
        {
            var serverId = GenerateEdgeServerId(config.Domain, edgeServer.Region, edgeServer.Host);
            
            lock (_statusLock)
            {
                // The first registration wins, and a duplicate id from the same or another
                // configuration is ignored. New servers start as Unknown, which the regional
                // analysis counts as not healthy.
                if (!_edgeServerStatuses.ContainsKey(serverId))
                {
                    _edgeServerStatuses[serverId] = new CdnEdgeServerStatus
                    {
                        ServerId = serverId,
                        ConfigurationId = (string)config.Id,
                        Domain = config.Domain,
                        Region = edgeServer.Region,
                        Host = edgeServer.Host,
                        Port = edgeServer.Port,
                        HealthStatus = TorroZo.Common.Kortex.Dns.HealthStatus.Unknown,
                        LastHealthCheck = DateTime.UtcNow,
                        ConsecutiveFailures = 0,
                        ResponseTimeMs = 0,
                        IsFailoverActive = false
                    };
                }
            }
        }

        _logger.LogDebug("Initialized edge server tracking for domain {Domain} with {Count} edge servers", 
            config.Domain, config.Geographic.EdgeServers.Count);
    }

    /// <summary>
    /// Timer callbacks need this void signature. An exception escaping an async void method is
    /// rethrown on the thread pool and can end the process, so every error of the round is caught
    /// and logged here.
    /// </summary>
    private async void RunHealthChecks(object? state)
    {
        try
        {
            await RunHealthChecksAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error running CDN edge server health checks");
        }
    }

    private async Task RunHealthChecksAsync()
    {
        var healthCheckTasks = new List<Task>();

        CdnEdgeServerStatus[] serverStatuses;
        // The values are copied under the lock so servers can be added while checks run. The array
        // still holds the live objects, which each check updates in place.
        lock (_statusLock)
        {
            serverStatuses = _edgeServerStatuses.Values.ToArray();
        }

        foreach (var status in serverStatuses)
        {
            healthCheckTasks.Add(CheckEdgeServerHealthAsync(status));
        }

        // Every server is probed in parallel, and failover analysis starts only after each probe
        // of this round has written its result.
        await Task.WhenAll(healthCheckTasks);

        // Analyze overall health status and trigger failover if needed
        await AnalyzeFailoverRequirementsAsync();
    }

    private async Task CheckEdgeServerHealthAsync(CdnEdgeServerStatus status)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Read before the probe and without the lock. It is used to detect transitions for logging
        // and for the failover reset.
        var wasHealthy = status.HealthStatus == TorroZo.Common.Kortex.Dns.HealthStatus.Healthy;

        try
        {
            // Perform multi-layer health check
            var healthCheckResult = await PerformMultiLayerHealthCheckAsync(status);
            
            stopwatch.Stop();

            lock (_statusLock)
            {
                status.LastHealthCheck = DateTime.UtcNow;
                // Time of the whole layered probe, taken from this method's stopwatch; the times
                // inside the layer results are not used here.
                status.ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds;

                if (healthCheckResult.IsHealthy)
                {
                    status.HealthStatus = TorroZo.Common.Kortex.Dns.HealthStatus.Healthy;
                    status.ConsecutiveFailures = 0;
                    status.LastSuccessfulCheck = DateTime.UtcNow;
                    
                    // Reset failover if server recovered
                    if (status.IsFailoverActive && !wasHealthy)
                    {
                        _logger.LogInformation("Edge server {ServerId} ({Host}:{Port}) recovered, deactivating failover",
                            status.ServerId, status.Host, status.Port);
                        // The flag is cleared only by a passing check that follows a non-Healthy
                        // state. Example: Healthy, fail (failures 1), fail (failures 2, failover
                        // on), pass; wasHealthy is false, so the flag clears. A failover forced
                        // while the server was Healthy survives later passes until
                        // `EndForcedFailoverAsync`.
                        status.IsFailoverActive = false;
                    }
                }
                else
                {
                    status.HealthStatus = TorroZo.Common.Kortex.Dns.HealthStatus.Unhealthy;
                    status.ConsecutiveFailures++;
                    
                    // Trigger failover after consecutive failures
                    if (status.ConsecutiveFailures >= 2 && !status.IsFailoverActive)
                    {
                        _logger.LogWarning("Edge server {ServerId} ({Host}:{Port}) failed {Failures} consecutive checks, activating failover",
                            status.ServerId, status.Host, status.Port, status.ConsecutiveFailures);
                        // Set on the second failure in a row, and once per episode because the
                        // flag is tested first. `FailoverActivatedAt` is not cleared on recovery,
                        // so it keeps the last activation time.
                        status.IsFailoverActive = true;
                        status.FailoverActivatedAt = DateTime.UtcNow;
                    }
                }
            }

            // Log status changes
            if (wasHealthy && status.HealthStatus != TorroZo.Common.Kortex.Dns.HealthStatus.Healthy)
            {
                _logger.LogWarning("Edge server {ServerId} ({Host}:{Port}) became unhealthy - Response time: {ResponseTime}ms",
                    status.ServerId, status.Host, status.Port, status.ResponseTimeMs);
            }
            else if (!wasHealthy && status.HealthStatus == TorroZo.Common.Kortex.Dns.HealthStatus.Healthy)
            {
                _logger.LogInformation("Edge server {ServerId} ({Host}:{Port}) recovered - Response time: {ResponseTime}ms",
                    status.ServerId, status.Host, status.Port, status.ResponseTimeMs);
            }
        }
        catch (Exception ex)
        {
            // Counts the failure like an unhealthy result but neither sets failover nor logs a
            // transition. A later ordinary failure with two or more failures in a row activates
            // it.
            stopwatch.Stop();
            lock (_statusLock)
            {
                status.HealthStatus = TorroZo.Common.Kortex.Dns.HealthStatus.Unhealthy;
                status.ConsecutiveFailures++;
                status.LastHealthCheck = DateTime.UtcNow;
                status.ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds;
            }

            _logger.LogError(ex, "Health check failed for edge server {ServerId} ({Host}:{Port})",
                status.ServerId, status.Host, status.Port);
        }
    }

    private async Task<HealthCheckResult> PerformMultiLayerHealthCheckAsync(CdnEdgeServerStatus status)
    {
        // Starts as unhealthy; a layer that fails returns early with its own result instead of
        // this one.
        var result = new HealthCheckResult { IsHealthy = false, ResponseTimeMs = 0 };

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Layer 1: Basic connectivity (ping)
            var pingResult = await PingEdgeServerAsync(status.Host);
            if (!pingResult.IsHealthy)
            {
                // The layers short-circuit, so a host that gives no successful ICMP echo reply is
                // never probed over HTTP.
                return pingResult;
            }

            // Layer 2: HTTP endpoint health check (/health)
            var httpResult = await HttpHealthCheckAsync(status);
            if (!httpResult.IsHealthy)
            {
                return httpResult;
            }

            // Layer 3: Content delivery test
            var contentResult = await ContentDeliveryValidationAsync(status);
            stopwatch.Stop();

            result.ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds;
            // Only the content layer sets the final verdict here, since the first two layers have
            // already passed.
            result.IsHealthy = contentResult.IsHealthy;

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Multi-layer health check failed for {Host}:{Port}", status.Host, status.Port);
            return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds };
        }
    }

    private async Task<HealthCheckResult> PingEdgeServerAsync(string host)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // The timeout is passed in milliseconds, 3000 with the current `_timeout`. Any reply
            // status other than Success, such as TimedOut, counts as unhealthy.
            var pingResult = await ping.SendPingAsync(host, (int)_timeout.TotalMilliseconds);
            
            return new HealthCheckResult
            {
                IsHealthy = pingResult.Status == System.Net.NetworkInformation.IPStatus.Success,
                ResponseTimeMs = (int)pingResult.RoundtripTime
            };
        }
        catch
        {
            // Exceptions, for example from a host name that cannot be resolved, become an
            // unhealthy result timed at the full timeout.
            return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = (int)_timeout.TotalMilliseconds };
        }
    }

    private async Task<HealthCheckResult> HttpHealthCheckAsync(CdnEdgeServerStatus status)
    {
        try
        {
            // The scheme follows the port: 443 gives https, and any other port, such as 8080,
            // gives plain http.
            var healthUrl = $"http{(status.Port == 443 ? "s" : "")}://{status.Host}:{status.Port}/health";
            
            // Cancels the request after `_timeout`. The cancellation surfaces as
            // `TaskCanceledException`, which is handled below.
            using var cts = new CancellationTokenSource(_timeout);

            using var response = await _httpClient.GetAsync(healthUrl, cts.Token);

            // Only status codes 200 to 299 pass.
            return new HealthCheckResult
            {
                IsHealthy = response.IsSuccessStatusCode,
                ResponseTimeMs = 0
            };
        }
        catch (TaskCanceledException)
        {
            // A timeout reports the full timeout as its time; other errors report zero.
            return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = (int)_timeout.TotalMilliseconds };
        }
        catch
        {
            return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = 0 };
        }
    }

    private async Task<HealthCheckResult> ContentDeliveryValidationAsync(CdnEdgeServerStatus status)
    {
        try
        {
            // Test with a small test file
            var testUrl = $"http{(status.Port == 443 ? "s" : "")}://{status.Host}:{status.Port}/cdn-health-test.txt";
            
            using var cts = new CancellationTokenSource(_timeout);

            using var response = await _httpClient.GetAsync(testUrl, cts.Token);

            // A 404 also passes, so a server without the test file is still healthy. A 500 or 503,
            // a timeout or a connection error fails.
            return new HealthCheckResult
            {
                IsHealthy = response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotFound, // 404 is ok for health test
                ResponseTimeMs = 0
            };
        }
        catch
        {
            return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = 0 };
        }
    }

    private async Task AnalyzeFailoverRequirementsAsync()
    {
        // Groups the servers under _statusLock, as InitializeAsync may add servers at the same
        // moment; those added after it are grouped on the next tick.
        List<IGrouping<string, CdnEdgeServerStatus>> servers;
        lock (_statusLock)
        {
            servers = _edgeServerStatuses.Values
                .GroupBy(s => s.ConfigurationId)
                .ToList();
        }

        // Configurations are analysed one after another, so a slow repository or configuration
        // call delays the rest of the round.
        foreach (var configurationGroup in servers)
        {
            await AnalyzeConfigurationFailover(configurationGroup.Key, configurationGroup.ToList());
        }
    }

    private async Task AnalyzeConfigurationFailover(string configurationId, List<CdnEdgeServerStatus> edgeServers)
    {
        var regionGroups = edgeServers.GroupBy(s => s.Region).ToList();

        foreach (var region in regionGroups)
        {
            var regionName = region.Key;
            var regionServers = region.ToList();
            var healthyServers = regionServers.Where(s => s.HealthStatus == TorroZo.Common.Kortex.Dns.HealthStatus.Healthy).ToList();
            var totalServers = regionServers.Count;

            // Check if region needs failover (less than 50% healthy servers)
            if (healthyServers.Count < totalServers * 0.5)
            {
                // Triggers when fewer than half are Healthy: 1 of 3 gives 1 < 1.5 and triggers,
                // while 2 of 4 gives 2 < 2 and does not. Unknown servers count as not healthy.
                // Nothing records a failover already triggered, so it runs again on every tick
                // while the region stays below half.
                _logger.LogWarning("Region {Region} has only {Healthy}/{Total} healthy servers, considering regional failover",
                    regionName, healthyServers.Count, totalServers);

                await TriggerRegionalFailoverAsync(configurationId, regionName);
            }
        }
    }

    private async Task TriggerRegionalFailoverAsync(string configurationId, string failedRegion)
    {
        try
        {
            // The string id is cast to the repository id type. A configuration that is not found
            // ends the attempt without a log entry.
            var configuration = await _cdnRepository.GetByIdAsync((TorroZo.DbObjectId)configurationId);
            if (configuration == null) return;

            // Find nearest healthy region
            var nearestHealthyRegion = FindNearestHealthyRegion(failedRegion, configurationId);

            // If no other region holds a healthy majority, nothing is changed and only a critical
            // entry is logged.
            if (nearestHealthyRegion != null)
            {
                _logger.LogWarning("Activating regional failover from {FailedRegion} to {HealthyRegion} for configuration {ConfigId}",
                    failedRegion, nearestHealthyRegion, configurationId);

                // Update DNS records to route traffic to healthy region
                await UpdateDnsForFailoverAsync(configuration, failedRegion, nearestHealthyRegion);
            }
            else
            {
                _logger.LogCritical("No healthy regions available for failover from {FailedRegion} in configuration {ConfigId}",
                    failedRegion, configurationId);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the remaining regions and configurations are
            // still analysed.
            _logger.LogError(ex, "Failed to trigger regional failover for region {Region} in configuration {ConfigId}",
                failedRegion, configurationId);
        }
    }
    private string? FindNearestHealthyRegion(string failedRegion, string configurationId)
    {
        // Simple implementation: find any healthy region
        List<IGrouping<string, CdnEdgeServerStatus>> otherRegions;
        lock (_statusLock)
        {
            // Groups the other regions of the same configuration under the lock. The first group
            // with a majority is returned, in enumeration order rather than by distance.
            otherRegions = _edgeServerStatuses.Values
                .Where(s => s.ConfigurationId == configurationId && s.Region != failedRegion)
                .GroupBy(s => s.Region)
                .ToList();
        }

        foreach (var region in otherRegions)
        {
            var healthyCount = region.Count(s => s.HealthStatus == TorroZo.Common.Kortex.Dns.HealthStatus.Healthy);
            var totalCount = region.Count();
            
            // Needs a strict majority, which is stricter than the below-half trigger: 2 of 4 is
            // not enough, 3 of 4 is.
            if (healthyCount > totalCount * 0.5) // Region has majority healthy servers
            {
                return region.Key;
            }
        }

        return null;
    }

    private async Task UpdateDnsForFailoverAsync(TorroZo.Common.Kortex.Cdn.CdnConfiguration configuration, string failedRegion, string healthyRegion)
    {
        _logger.LogInformation("DNS failover update: {Domain} from {FailedRegion} to {HealthyRegion}", 
            configuration.Domain, failedRegion, healthyRegion);

        try
        {
            // Create scope to resolve scoped services
            using var scope = _serviceProvider.CreateScope();

            // The scope is disposed when this method returns. `GetService` returns null when the
            // service is not registered; then nothing is stored, but the event below is still
            // logged.
            var configurationService = scope.ServiceProvider.GetService<TorroZo.Services.Kortex.Configuration.ConfigurationService>();
            if (configurationService != null)
            {
                // Writes under a fixed section and a per-domain key, so each failover for a domain
                // overwrites the previous record. The value is a JSON object with both regions,
                // the UTC time and the domain.
                await configurationService.SetConfigurationValueAsync(
                    "system.dns.failover",
                    $"{configuration.Domain}.lastFailover",
                    System.Text.Json.JsonSerializer.Serialize(new { 
                        FailedRegion = failedRegion, 
                        HealthyRegion = healthyRegion, 
                        FailoverTime = DateTime.UtcNow,
                        Domain = configuration.Domain
                    }),
                    TorroZo.Common.Kortex.Configuration.ConfigurationType.Custom
                );
                
                _logger.LogInformation("DNS failover configuration updated for {Domain}", configuration.Domain);
            }

            // Emit failover event for monitoring systems
            _logger.LogWarning("DNS_FAILOVER_REQUIRED: {@FailoverData}", new { 
                Action = "UpdateDnsRecords",
                Domain = configuration.Domain,
                FailedRegion = failedRegion,
                HealthyRegion = healthyRegion,
                Timestamp = DateTime.UtcNow,
                Severity = "HIGH"
            });
        }
        catch (Exception ex)
        {
            // Storage failures are only logged: no retry is made, and the caller returns normally.
            _logger.LogError(ex, "Failed to update DNS failover configuration for {Domain}", configuration.Domain);
        }
    }

    /// <summary>
    /// Returns a new dictionary, but its values are the same live status objects that checks keep
    /// updating, so they change after the call returns.
    /// </summary>
    public Dictionary<string, CdnEdgeServerStatus> GetEdgeServerStatuses()
    {
        lock (_statusLock)
        {
            return new Dictionary<string, CdnEdgeServerStatus>(_edgeServerStatuses);
        }
    }

    /// <summary>
    /// The filter and copy run under the lock; the returned list also holds live objects.
    /// </summary>
    public List<CdnEdgeServerStatus> GetEdgeServersByHealth(TorroZo.Common.Kortex.Dns.HealthStatus healthStatus)
    {
        lock (_statusLock)
        {
            return _edgeServerStatuses.Values.Where(s => s.HealthStatus == healthStatus).ToList();
        }
    }

    /// <summary>
    /// Sets the flag without changing `HealthStatus`, and an unknown id does nothing. If the server
    /// is not Healthy at that time, its next passing check clears the flag; if it is Healthy, the
    /// flag stays until `EndForcedFailoverAsync`.
    /// </summary>
    public async Task ForceFailoverAsync(string serverId)
    {
        lock (_statusLock)
        {
            if (_edgeServerStatuses.TryGetValue(serverId, out var status))
            {
                status.IsFailoverActive = true;
                status.FailoverActivatedAt = DateTime.UtcNow;
                
                _logger.LogWarning("Forced failover activated for edge server {ServerId}", serverId);
            }
        }
    }

    /// <summary>
    /// Ends a failover forced by <see cref="ForceFailoverAsync"/>. An unknown serverId does nothing.
    /// </summary>
    public async Task EndForcedFailoverAsync(string serverId)
    {
        lock (_statusLock)
        {
            if (_edgeServerStatuses.TryGetValue(serverId, out var status))
            {
                // Only clears the flag; `FailoverActivatedAt` and the failure count are left as
                // they are.
                status.IsFailoverActive = false;

                _logger.LogInformation("Forced failover ended for edge server {ServerId}", serverId);
            }
        }
    }

    /// <summary>
    /// Joins domain, region and host with underscores, then turns every dot and colon into an
    /// underscore. For domain a.b, region eu and host h.c the id is a_b_eu_h_c. The port is not
    /// part of the id.
    /// </summary>
    private string GenerateEdgeServerId(string domain, string region, string host)
    {
        return $"{domain}_{region}_{host}".Replace(".", "_").Replace(":", "_");
    }

    /// <summary>
    /// Stops the timer and disposes the `HttpClient` passed to the constructor.
    /// </summary>
    public void Dispose()
    {
        _healthCheckTimer?.Dispose();
        _httpClient?.Dispose();
    }
}

/// <summary>
/// One tracked edge server. It is created by `InitializeEdgeServersForConfiguration` and then
/// written in place, under `_statusLock`, by the checks and the forced-failover methods.
/// </summary>
public class CdnEdgeServerStatus
{
    public string ServerId { get; set; } = string.Empty;
    public string ConfigurationId { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public TorroZo.Common.Kortex.Dns.HealthStatus HealthStatus { get; set; }
    public DateTime LastHealthCheck { get; set; }
    public DateTime LastSuccessfulCheck { get; set; }
    /// <summary>
    /// Reset to zero by each passing check, and each failing path adds one.
    /// </summary>
    public int ConsecutiveFailures { get; set; }
    public int ResponseTimeMs { get; set; }
    public bool IsFailoverActive { get; set; }
    public DateTime? FailoverActivatedAt { get; set; }
}

/// <summary>
/// Verdict of one probe layer or of a whole probe. `ResponseTimeMs` is zero where a layer does not
/// measure it.
/// </summary>
public class HealthCheckResult
{
    public bool IsHealthy { get; set; }
    public int ResponseTimeMs { get; set; }
}
