/*
 * Periodically probes every target of each active load-balancing configuration and records each
 * result through LoadBalancingService. The constructor starts a timer that fires at once and then
 * every 30 seconds, and InitializeAsync runs one more pass of its own, so the timer and
 * InitializeAsync each start passes independently. A pass starts all target checks at the same
 * time and waits for them all. A target whose health check is enabled is probed over HTTP, HTTPS
 * or TCP; any other target is pinged. Failures become unhealthy results that carry the elapsed
 * time.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;
using TorroZo.Services.Kortex.LoadBalancing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace TorroZo.Services.Kortex.Health;

/// <summary>
/// Service for monitoring target health and availability
/// </summary>
public class HealthCheckService : IOEliteService
{
    private readonly LoadBalancingService _loadBalancingService;
    private readonly LoadBalancingRepository _loadBalancingRepository;
    private readonly ILogger<HealthCheckService> _logger;
    /// <summary>
    /// Owned by this service and released in Dispose; the timer is what keeps the periodic passes
    /// running.
    /// </summary>
    private readonly Timer _healthCheckTimer;

    public HealthCheckService(
        LoadBalancingService loadBalancingService,
        LoadBalancingRepository loadBalancingRepository,
        ILogger<HealthCheckService> logger)
    {
        _loadBalancingService = loadBalancingService;
        _loadBalancingRepository = loadBalancingRepository;
        _logger = logger;

        // Start health check timer (every 30 seconds)
        _healthCheckTimer = new Timer(RunHealthChecks, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Initializes the health check service
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Health Check service...");

        // Perform initial health checks
        await RunHealthChecksAsync();

        _logger.LogInformation("Health Check service initialized successfully");
    }

    /// <summary>
    /// Timer callback for running health checks
    /// </summary>
    private async void RunHealthChecks(object? state)
    {
        try
        {
            // This method is async void, so no caller awaits it; this catch is the only handler
            // for errors such as a failed repository read, which would otherwise be rethrown on
            // the thread pool and end the process.
            await RunHealthChecksAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error running health checks");
        }
    }

    /// <summary>
    /// Runs health checks for all active load balancing targets
    /// </summary>
    private async Task RunHealthChecksAsync()
    {
        _logger.LogDebug("Running health checks...");

        // Get all active load balancing configurations
        var configurations = await _loadBalancingRepository.GetActiveConfigurationsAsync();

        // One task per target per configuration, so a target listed in two configurations is
        // probed and updated twice.
        var healthCheckTasks = new List<Task>();

        foreach (var config in configurations)
        {
            foreach (var target in config.Targets)
            {
                healthCheckTasks.Add(CheckTargetHealthAsync(target));
            }
        }

        // Each check catches its own exceptions, so one failing target does not stop the others
        // from being recorded.
        await Task.WhenAll(healthCheckTasks);

        _logger.LogDebug("Health checks completed");
    }

    /// <summary>
    /// Checks the health of a specific target
    /// </summary>
    private async Task CheckTargetHealthAsync(LoadBalancingTarget target)
    {
        try
        {
            HealthStatus healthStatus;
            int responseTimeMs = 0;

            // Use configured health check or default to ping
            if (target.HealthCheck?.Enabled == true)
            {
                // A null HealthCheck or a disabled one falls through to the ping branch.
                var healthCheckResult = await PerformHealthCheckAsync(target);
                healthStatus = healthCheckResult.IsHealthy ? HealthStatus.Healthy : HealthStatus.Unhealthy;
                responseTimeMs = healthCheckResult.ResponseTimeMs;
            }
            else
            {
                var pingResult = await PingTargetAsync(target.Host);
                healthStatus = pingResult.IsHealthy ? HealthStatus.Healthy : HealthStatus.Unhealthy;
                responseTimeMs = pingResult.ResponseTimeMs;
            }

            // Update target health status and response time
            await _loadBalancingService.UpdateTargetHealthAsync(target.Id, healthStatus, responseTimeMs);

            // Log health status changes
            if (target.HealthStatus != healthStatus)
            {
                // The update above is made by Id, so this compares the new status with the
                // HealthStatus held on this target object.
                _logger.LogInformation("Target {TargetHost}:{TargetPort} health changed from {OldStatus} to {NewStatus}",
                    target.Host, target.Port, target.HealthStatus, healthStatus);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the update call above, ends here, and the target
            // is then recorded as Unhealthy with 0 ms.
            _logger.LogError(ex, "Error checking health for target {TargetHost}:{TargetPort}",
                target.Host, target.Port);

            // Mark target as unhealthy on exception
            await _loadBalancingService.UpdateTargetHealthAsync(target.Id, HealthStatus.Unhealthy, 0);
        }
    }

    /// <summary>
    /// Performs a configured health check using HTTP, HTTPS or TCP, falling back to ping otherwise
    /// </summary>
    private async Task<HealthCheckResult> PerformHealthCheckAsync(LoadBalancingTarget target)
    {
        // The caller only comes here when HealthCheck is non-null and enabled.
        var healthCheck = target.HealthCheck!;
        var startTime = DateTime.UtcNow;

        try
        {
            switch (healthCheck.Type)
            {
                case HealthCheckType.Http:
                case HealthCheckType.Https:
                    // If HttpConfig is null, the callee throws on its first use and the catch
                    // below turns that into an unhealthy result.
                    return await PerformHttpHealthCheckAsync(target, healthCheck.HttpConfig!, healthCheck);

                case HealthCheckType.Tcp:
                    return await PerformTcpHealthCheckAsync(target, healthCheck.TcpConfig!, healthCheck);

                default:
                    _logger.LogWarning("Health check type {type} not implemented for target {target}, falling back to ping.", healthCheck.Type, target.Name);
                    // The reported time here is the ping's own round trip, not the time measured
                    // from startTime.
                    return await PingTargetAsync(target.Host);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Health check failed for {TargetHost}:{TargetPort}", target.Host, target.Port);
            // The elapsed time includes any timeout; for example, an HTTP probe with
            // TimeoutSeconds 5 that never answers reports about 5000 ms.
            var responseTimeOnFailure = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
            return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = responseTimeOnFailure };
        }
    }

    private async Task<HealthCheckResult> PerformHttpHealthCheckAsync(LoadBalancingTarget target, HttpHealthCheckConfig httpConfig, HealthCheckConfiguration parentConfig)
    {
        var startTime = DateTime.UtcNow;
        // A new client is made for each probe and disposed when the method returns; exceeding the
        // timeout throws, and PerformHealthCheckAsync catches that.
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(parentConfig.TimeoutSeconds) };
        var protocol = parentConfig.Type == HealthCheckType.Https ? "https" : "http";
        var url = $"{protocol}://{target.Host}:{target.Port}{httpConfig.Path}";

        var response = await httpClient.GetAsync(url);
        // GetAsync buffers the whole body by default, so this time includes the body download.
        var responseTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;

        // The body is only read when the status matches; for example, a 503 checked against a list
        // holding only 200 is unhealthy at once.
        var isHealthy = httpConfig.ExpectedStatusCodes.Contains((int)response.StatusCode);
        if (isHealthy && !string.IsNullOrEmpty(httpConfig.ExpectedBodyPattern))
        {
            var content = await response.Content.ReadAsStringAsync();
            // This is a plain, case-sensitive substring test, not a pattern match.
            isHealthy = content.Contains(httpConfig.ExpectedBodyPattern);
        }

        return new HealthCheckResult { IsHealthy = isHealthy, ResponseTimeMs = responseTimeMs };
    }

    private async Task<HealthCheckResult> PerformTcpHealthCheckAsync(LoadBalancingTarget target, TcpHealthCheckConfig tcpConfig, HealthCheckConfiguration parentConfig)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            using var tcpClient = new TcpClient();
            var connectTask = tcpClient.ConnectAsync(target.Host, target.Port);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(parentConfig.TimeoutSeconds));

            // On timeout the connect attempt is not awaited; disposing the client when the method
            // returns closes it.
            if (await Task.WhenAny(connectTask, timeoutTask) == timeoutTask)
            {
                var timeoutResponseTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = timeoutResponseTime };
            }

            // Awaiting here rethrows a refused or failed connect, which the catch below turns into
            // an unhealthy result.
            await connectTask;

            // Optionally send data and check response
            if (!string.IsNullOrEmpty(tcpConfig.SendData))
            {
                // The stream belongs to the client and is closed along with it.
                var networkStream = tcpClient.GetStream();
                var dataBytes = Encoding.UTF8.GetBytes(tcpConfig.SendData);
                await networkStream.WriteAsync(dataBytes, 0, dataBytes.Length);

                if (!string.IsNullOrEmpty(tcpConfig.ExpectedResponse))
                {
                    var buffer = new byte[1024];
                    // Only a single read of up to 1024 bytes is checked, so a reply split across
                    // packets or longer than this can fail the match. A target that sends nothing
                    // within the timeout is unhealthy.
                    using var readTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(parentConfig.TimeoutSeconds));
                    // If the peer closes the connection, the read returns 0 bytes, the decoded
                    // text is empty and the match fails; a read that times out throws and ends in
                    // the catch.
                    var bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length, readTimeout.Token);
                    var response = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    if (!response.Contains(tcpConfig.ExpectedResponse))
                    {
                        var responseTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                        return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = responseTime };
                    }
                }
            }

            // Without SendData, a completed connect is enough to count as healthy.
            var finalResponseTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
            return new HealthCheckResult { IsHealthy = true, ResponseTimeMs = finalResponseTime };
        }
        catch
        {
            var responseTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
            return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = responseTime };
        }
    }

    /// <summary>
    /// Performs a simple ping health check
    /// </summary>
    private async Task<HealthCheckResult> PingTargetAsync(string host)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            using var ping = new Ping();
            // This timeout is fixed and does not use any configured TimeoutSeconds.
            var reply = await ping.SendPingAsync(host, 5000); // 5 second timeout

            // RoundtripTime is 0 when the status is not Success, so a failed ping reports 0 ms.
            var responseTimeMs = (int)reply.RoundtripTime;
            var isHealthy = reply.Status == IPStatus.Success;

            return new HealthCheckResult
            {
                IsHealthy = isHealthy,
                ResponseTimeMs = responseTimeMs
            };
        }
        catch
        {
            // Reached when SendPingAsync throws, for example because the host name cannot be
            // resolved.
            var responseTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
            return new HealthCheckResult { IsHealthy = false, ResponseTimeMs = responseTime };
        }
    }

    /// <summary>
    /// Disposes the service and stops health checks
    /// </summary>
    public void Dispose()
    {
        // Disposing the timer stops further callbacks; a pass that is already running still
        // finishes.
        _healthCheckTimer?.Dispose();
    }
}

/// <summary>
/// Result of a health check operation
/// </summary>
public class HealthCheckResult
{
    public bool IsHealthy { get; set; }
    /// <summary>
    /// Whole milliseconds; each caller truncates the elapsed time with an int cast.
    /// </summary>
    public int ResponseTimeMs { get; set; }
}
