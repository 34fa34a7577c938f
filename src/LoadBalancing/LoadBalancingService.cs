/*
 * Keeps an in-memory set of active load-balancing configurations loaded from the repository, runs
 * periodic HTTP health checks for their targets, and picks targets by strategy. InitializeAsync
 * loads every configuration and starts one timer per configuration. RefreshConfigurationAsync
 * later reconciles that set with the repository, and UpdateConfigurationAsync and
 * RemoveConfigurationAsync simply call it. Each timer tick looks its configuration up by ID in the
 * shared dictionary, probes the targets, and records status through UpdateTargetHealthAsync, both
 * in memory and in the repository. The selection methods read HealthStatus, or caller-supplied
 * delegates in the generic versions, fall back to all targets when none is healthy, and choose by
 * a clock-derived index, weight, location or response time. ExecuteWithLoadBalancingAsync wraps
 * selection in a timeout and retries around a caller's operation.
 */
using System.Collections.Concurrent;
using System.Net;
using TorroZo.Common.Kortex.Dns;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;
using TorroZo.Services.Kortex.GeoLocation;

namespace TorroZo.Services.Kortex.LoadBalancing;

public class LoadBalancingService: IOEliteService
{
    private readonly LoadBalancingRepository _loadBalancingRepository;
    private readonly GeoLocationService _geoLocationService;
    private readonly ILogger<LoadBalancingService> _logger;
    private readonly IMemoryCache _configurationCache;
    /// <summary>
    /// Shared by refresh, selection and the timer callbacks. Refresh replaces entries whole with
    /// TryUpdate, while UpdateTargetHealthAsync mutates the targets inside the stored entries in
    /// place.
    /// </summary>
    private readonly ConcurrentDictionary<DbObjectId, LoadBalancingConfiguration> _activeConfigurations = new ConcurrentDictionary<DbObjectId, LoadBalancingConfiguration>();
    /// <summary>
    /// One timer per configuration ID. TryAdd keeps a timer already stored, so a timer must be
    /// removed and disposed through StopHealthChecksForConfiguration before a new one for the same
    /// ID can be kept.
    /// </summary>
    private readonly ConcurrentDictionary<DbObjectId, Timer> _healthCheckTimers = new ConcurrentDictionary<DbObjectId, Timer>();
    private readonly object _initializationLock = new object();
    /// <summary>
    /// Set only after every configuration has loaded, so a failed InitializeAsync leaves it false
    /// and a later call runs the whole load again.
    /// </summary>
    private bool _isInitialized;

    public LoadBalancingService(
        LoadBalancingRepository loadBalancingRepository, 
        GeoLocationService geoLocationService, 
        ILogger<LoadBalancingService> logger,
        IMemoryCache memoryCache)
    {
        this._loadBalancingRepository = loadBalancingRepository;
        this._geoLocationService = geoLocationService;
        this._logger = logger;
        this._configurationCache = memoryCache;
    }
    public async Task InitializeAsync()
    {
        // The lock covers only this flag check, not the load that follows it.
        lock (_initializationLock)
        {
            if (_isInitialized)
            {
                this._logger.LogInformation("Load Balancing service already initialized, skipping");
                return;
            }
        }

        this._logger.LogInformation("Initializing Load Balancing service...");

        try
        {
            var configurations = await this._loadBalancingRepository.GetActiveConfigurationsAsync();
            this._logger.LogInformation("Loading {Count} load balancing configurations", configurations.Count);

            // Configurations are handled one after another, and each one's initial health checks
            // are awaited before the next begins. An exception from InitializeBackendHealthChecks
            // ends the loop and propagates; configurations and timers added before it stay in
            // place, and the flag stays false.
            foreach (var config in configurations)
            {
                // Store in active configurations
                this._activeConfigurations.TryAdd(config.Id, config);
                
                // Cache for quick access
                this._configurationCache.Set($"lb_config_{config.Id}", config, TimeSpan.FromHours(1));
                
                // Initialize health checks if enabled
                await this.InitializeBackendHealthChecks(config);
                
                this._logger.LogDebug("Initialized load balancing for {Domain} with {TargetCount} targets", 
                    config.Domain, config.Targets.Count);
            }

            lock (_initializationLock)
            {
                _isInitialized = true;
            }

            this._logger.LogInformation("Load Balancing service initialized successfully with {Count} configurations", 
                configurations.Count);
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to initialize Load Balancing service");
            throw;
        }
    }

    /// <summary>
    /// Refresh configurations from database - called when notified of configuration changes
    /// </summary>
    public async Task RefreshConfigurationAsync()
    {
        this._logger.LogInformation("Refreshing Load Balancing configuration from database...");
        
        try
        {
            var newConfigurations = await this._loadBalancingRepository.GetActiveConfigurationsAsync();
            // Snapshot of the IDs held before this refresh. Each loaded configuration is judged
            // new or existing against this snapshot, not against the live dictionary.
            var currentIds = this._activeConfigurations.Keys.ToHashSet();
            var newIds = newConfigurations.Select(c => c.Id).ToHashSet();
            
            // Remove configurations that are no longer active
            var removedIds = currentIds.Except(newIds);
            // Each timer is stopped before its entry is removed, so no new tick starts for a gone
            // ID. A callback already running that looks up the ID after removal only logs a
            // not-found warning.
            foreach (var removedId in removedIds)
            {
                // Stop health checks first
                await StopHealthChecksForConfiguration(removedId);
                
                _activeConfigurations.TryRemove(removedId, out _);
                _configurationCache.Remove($"lb_config_{removedId}");
                this._logger.LogInformation("Removed load balancing configuration {ConfigId}", removedId);
            }
            
            // Add or update configurations
            foreach (var config in newConfigurations)
            {
                var isNewConfiguration = !currentIds.Contains(config.Id);
                
                if (isNewConfiguration)
                {
                    // New configuration - add and start health checks
                    _activeConfigurations.TryAdd(config.Id, config);
                    await InitializeBackendHealthChecks(config);
                    this._logger.LogInformation("Added new load balancing configuration for {Domain}", config.Domain);
                }
                else
                {
                    // Existing configuration - check if it needs health check restart
                    if (_activeConfigurations.TryGetValue(config.Id, out var existingConfig))
                    {
                        var configChanged = HasConfigurationChanged(existingConfig, config);
                        // Only health-check settings or the target ID set trigger a restart. Other
                        // edits, such as weights or strategy, replace the entry without one; the
                        // running timer reads the new entry by ID.
                        if (configChanged)
                        {
                            // Restart health checks with new configuration
                            await RestartHealthChecksForConfiguration(config);
                            // TryUpdate replaces the entry only while the stored value is still
                            // existingConfig by reference; if another thread swapped it meanwhile,
                            // this update is skipped. The restart's initial checks wrote their
                            // statuses to the targets of the entry still stored, and this line
                            // then replaces that entry.
                            _activeConfigurations.TryUpdate(config.Id, config, existingConfig);
                            this._logger.LogInformation("Updated load balancing configuration for {Domain}", config.Domain);
                        }
                        else
                        {
                            _activeConfigurations.TryUpdate(config.Id, config, existingConfig);
                        }
                    }
                }
                
                // Always update cache (new or existing)
                _configurationCache.Set($"lb_config_{config.Id}", config, TimeSpan.FromHours(1));
            }
            
            this._logger.LogInformation("Load Balancing configuration refresh completed. Active configurations: {Count}", 
                _activeConfigurations.Count);
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to refresh load balancing configurations");
            throw;
        }
    }

    /// <summary>
    /// Select healthy targets from available options based on strategy
    /// </summary>
    public async Task<List<LoadBalancingTarget>> SelectTargetsAsync(
        List<LoadBalancingTarget> targets, 
        IPAddress clientIp, 
        LoadBalancingStrategy strategy)
    {
        // Empty input gives an empty list rather than null.
        if (!targets.Any())
            return new List<LoadBalancingTarget>();

        var healthyTargets = targets.Where(t => t.HealthStatus == HealthStatus.Healthy).ToList();
        
        // Any status other than Healthy counts as not healthy. When no target qualifies, the whole
        // list is used, so a non-empty input always yields a target.
        if (!healthyTargets.Any())
        {
            this._logger.LogWarning("No healthy targets available, using all targets");
            healthyTargets = targets;
        }

        // Every arm returns exactly one target for a non-empty list.
        return strategy switch
        {
            LoadBalancingStrategy.RoundRobin => ApplyRoundRobin(healthyTargets),
            LoadBalancingStrategy.WeightedRoundRobin => ApplyWeightedRoundRobin(healthyTargets),
            LoadBalancingStrategy.Geographic => await ApplyGeographicSegmentation(healthyTargets, clientIp),
            LoadBalancingStrategy.Healthy => ApplyHealthBased(healthyTargets),
            _ => healthyTargets.Take(1).ToList() // Default to first healthy target
        };
    }

    private List<LoadBalancingTarget> ApplyRoundRobin(List<LoadBalancingTarget> targets)
    {
        // TickCount counts milliseconds and can wrap to negative; masking with int.MaxValue clears
        // the sign bit so the remainder is never negative. Example: tick 1000 with 3 targets gives
        // 1000 % 3 = 1, so targets[1]. The pick follows the clock, not a counter, so calls within
        // the same millisecond get the same target.
        var index = (Environment.TickCount & int.MaxValue) % targets.Count;
        return new List<LoadBalancingTarget> { targets[index] };
    }

    private List<LoadBalancingTarget> ApplyWeightedRoundRobin(List<LoadBalancingTarget> targets)
    {
        // LINQ's int Sum is checked and throws OverflowException past int.MaxValue. A zero total
        // returns the first target, which avoids a modulo by zero below.
        var totalWeight = targets.Sum(t => t.Weight);
        if (totalWeight == 0)
            return targets.Take(1).ToList();

        var currentTime = DateTime.UtcNow;
        // Whole seconds modulo the total weight give a bucket that advances once per second, and
        // each target owns a run of buckets equal to its weight. Example: weights 3 and 1 give a
        // total of 4. Buckets 0 to 2 fall below the first target's running sum of 3, and bucket 3
        // falls below the second's 4, so the first target is chosen three seconds in four.
        var weightBucket = (currentTime.Ticks / TimeSpan.TicksPerSecond) % totalWeight;
        
        var accumulatedWeight = 0;
        foreach (var target in targets)
        {
            accumulatedWeight += target.Weight;
            if (weightBucket < accumulatedWeight)
                return new List<LoadBalancingTarget> { target };
        }

        // This fallback is reached only if the loop never passes weightBucket, which requires
        // weights that make the running sum stay below it, such as negative weights.
        return targets.Take(1).ToList();
    }

    private async Task<List<LoadBalancingTarget>> ApplyGeographicSegmentation(List<LoadBalancingTarget> targets, IPAddress clientIp)
    {
        // A null location falls back to round robin over every given target.
        var clientLocation = await this._geoLocationService.GetLocationAsync(clientIp);
        
        if (clientLocation == null)
        {
            this._logger.LogWarning("Could not determine client location for {ClientIP}, using round robin", clientIp);
            return ApplyRoundRobin(targets);
        }

        // First, try to find targets in same country
        var sameCountryTargets = targets.Where(t =>
            t.Location?.Country?.Equals(clientLocation.Country, StringComparison.OrdinalIgnoreCase) ?? false).ToList();

        if (sameCountryTargets.Any())
        {
            return ApplyRoundRobin(sameCountryTargets);
        }

        // Then try same continent
        var sameContinentTargets = targets.Where(t =>
            t.Location?.Continent?.Equals(clientLocation.Continent, StringComparison.OrdinalIgnoreCase) ?? false).ToList();

        return sameContinentTargets.Any() ? ApplyRoundRobin(sameContinentTargets) : ApplyRoundRobin(targets);
    }
    
    private List<LoadBalancingTarget> ApplyHealthBased(List<LoadBalancingTarget> targets)
    {
        // Select target with best response time among healthy ones
        return targets.OrderBy(t => t.ResponseTime.AverageMs).Take(1).ToList();
    }

    public async Task<LoadBalancingConfiguration?> GetConfigurationAsync(DbObjectId zoneId)
    {
        // Reads the repository by zone ID directly and neither consults nor updates
        // _activeConfigurations.
        return await this._loadBalancingRepository.GetByZoneIdAsync(zoneId);
    }

    /// <summary>
    /// Get available targets for a domain
    /// </summary>
    public async Task<IEnumerable<LoadBalancingTarget>?> GetTargetsForDomainAsync(string domain)
    {
        try
        {
            // First try to get from active configurations
            var activeConfig = _activeConfigurations.Values
                .FirstOrDefault(c => c.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));

            if (activeConfig == null)
            {
                // Try to load from database
                activeConfig = await this._loadBalancingRepository.GetByDomainAsync(domain);
                if (activeConfig != null)
                {
                    // A configuration loaded here is added without a health-check timer, and
                    // TryAdd leaves any entry already stored under the same ID.
                    _activeConfigurations.TryAdd(activeConfig.Id, activeConfig);
                }
            }

            // A missing configuration, a null target list and an empty one all return null, the
            // same as the exception path below.
            if (activeConfig == null || activeConfig.Targets == null || !activeConfig.Targets.Any())
            {
                this._logger.LogWarning("No load balancing configuration found for domain: {Domain}", domain);
                return null;
            }

            // Return copy of targets to avoid modifications
            return activeConfig.Targets.Select(t => new LoadBalancingTarget
            {
                Host = t.Host,
                Port = t.Port,
                Weight = t.Weight,
                HealthStatus = t.HealthStatus,
                ResponseTime = t.ResponseTime,
                Location = t.Location
            });
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Error getting targets for domain: {Domain}", domain);
            return null;
        }
    }

    /// <summary>
    /// Update target health status and response times
    /// </summary>
    public async Task UpdateTargetHealthAsync(DbObjectId targetId, HealthStatus status, int responseTimeMs = 0)
    {
        // Status changes in every configuration that holds this target ID, while responseTimeMs
        // goes only to the repository. Memory is updated before the repository call, so a failure
        // there leaves the in-memory change in place.
        foreach (var target in _activeConfigurations.Values.SelectMany(c => c.Targets).Where(t => t.Id == targetId)) target.HealthStatus = status;
        await this._loadBalancingRepository.UpdateTargetHealthAsync(targetId, status, responseTimeMs);
    }
    
    
    /// <summary>
    /// Select the best target from available options based on strategy
    /// </summary>
    public async Task<T?> SelectTargetAsync<T>(
        List<T> targets, 
        Func<T, bool> isHealthy,
        Func<T, int> getWeight,
        Func<T, long> getResponseTime,
        LoadBalancingStrategy strategy,
        IPAddress? clientIp = null,
        int maxRetries = 3,
        TimeSpan? timeout = null) where T : class
    {
        if (!targets.Any()) 
            return null;

        var retryCount = 0;

        // A maxRetries of zero or less skips the loop and returns null. Exceptions from the
        // caller's delegates or from an overflowing weight sum are retried after 100 ms, then 200
        // ms; with the default of 3, the third failure returns null without waiting.
        while (retryCount < maxRetries)
        {
            try
            {
                var healthyTargets = targets.Where(isHealthy).ToList();
                
                if (!healthyTargets.Any())
                {
                    this._logger.LogWarning("No healthy targets available, using all targets");
                    healthyTargets = targets;
                }

                // Geographic has no arm here, so it and any other unlisted strategy take the first
                // target of the list.
                return strategy switch
                {
                    LoadBalancingStrategy.RoundRobin => SelectRoundRobin(healthyTargets),
                    LoadBalancingStrategy.WeightedRoundRobin => SelectWeightedRoundRobin(healthyTargets, getWeight),
                    LoadBalancingStrategy.Healthy => SelectHealthBased(healthyTargets, getResponseTime),
                    _ => healthyTargets.First()
                };
            }
            catch (Exception ex)
            {
                retryCount++;
                this._logger.LogWarning(ex, "Load balancing attempt {RetryCount} failed", retryCount);
                
                if (retryCount >= maxRetries)
                {
                    this._logger.LogError("All load balancing attempts failed");
                    return null;
                }

                await Task.Delay(TimeSpan.FromMilliseconds(100 * retryCount));
            }
        }

        return null;
    }

    /// <summary>
    /// Execute an operation with load balancing across targets
    /// </summary>
    public async Task<TResult?> ExecuteWithLoadBalancingAsync<TTarget, TResult>(
        List<TTarget> targets,
        Func<TTarget, bool> isHealthy,
        Func<TTarget, int> getWeight,
        Func<TTarget, long> getResponseTime,
        Func<TTarget, Task<TResult?>> operation,
        LoadBalancingStrategy strategy,
        IPAddress? clientIp = null,
        int maxRetries = 3,
        TimeSpan? timeout = null,
        Func<TTarget, Exception, bool>? shouldRetry = null) 
        where TTarget : class 
        where TResult : class
    {
        var actualTimeout = timeout ?? TimeSpan.FromSeconds(30);
        var retryCount = 0;
        Exception? lastException = null;
        
        while (retryCount < maxRetries)
        {
            try
            {
                // Selection receives the same maxRetries, so one outer attempt can itself retry
                // selection that many times. A null selection ends the whole call at once.
                var selectedTarget = await SelectTargetAsync(targets, isHealthy, getWeight, getResponseTime, strategy, clientIp, maxRetries, timeout);
                
                if (selectedTarget == null)
                {
                    this._logger.LogWarning("No target selected for load balancing");
                    return null;
                }

                // The operation takes no token, so the wait for it is bounded: past actualTimeout
                // the attempt fails (and is retried), though the operation itself is not cancelled.
                using var cts = new CancellationTokenSource(actualTimeout);
                var result = await operation(selectedTarget).WaitAsync(cts.Token);
                
                if (result != null)
                    return result;
                    
                this._logger.LogDebug("Operation returned null result for target {Target}", selectedTarget);
                // A null result uses up an attempt but is retried without delay, and the next
                // selection may return the same target.
                retryCount++;
            }
            catch (Exception ex)
            {
                lastException = ex;
                retryCount++;
                
                this._logger.LogWarning(ex, "Load balanced operation attempt {RetryCount} failed", retryCount);
                
                if (retryCount >= maxRetries)
                {
                    this._logger.LogError("All load balanced operation attempts failed");
                    break;
                }

                // The delay grows linearly with the attempt count. Example with maxRetries 3:
                // attempt 1 returns null (count 1, no wait); attempt 2 throws (count 2, wait 200
                // ms); attempt 3 throws (count 3, break).
                await Task.Delay(TimeSpan.FromMilliseconds(100 * retryCount));
            }
        }

        // Reached through the break or when the loop condition ends. lastException is still null
        // when every attempt returned null.
        this._logger.LogError(lastException, "Load balanced operation failed after {MaxRetries} attempts", maxRetries);
        return null;
    }

    private T? SelectRoundRobin<T>(List<T> targets) where T : class
    {
        // Same clock-based index as ApplyRoundRobin.
        var index = (Environment.TickCount & int.MaxValue) % targets.Count;
        return targets[index];
    }

    private T? SelectWeightedRoundRobin<T>(List<T> targets, Func<T, int> getWeight) where T : class
    {
        // getWeight is called once here and again in the loop for each target, so it must give the
        // same value both times for the buckets to line up.
        var totalWeight = targets.Sum(getWeight);
        
        if (totalWeight == 0)
            return targets.First();

        var currentTime = DateTime.UtcNow;
        var weightBucket = (currentTime.Ticks / TimeSpan.TicksPerSecond) % totalWeight;
        
        var accumulatedWeight = 0;
        foreach (var target in targets)
        {
            accumulatedWeight += getWeight(target);
            if (weightBucket < accumulatedWeight)
                return target;
        }

        return targets.First();
    }

    private T? SelectHealthBased<T>(List<T> targets, Func<T, long> getResponseTime) where T : class
    {
        // Sorts the whole list by response time and takes the lowest; the sort is stable, so ties
        // go to the earlier target.
        return targets.OrderBy(getResponseTime).First();
    }

    /// <summary>
    /// Initialize health checks for backend targets
    /// </summary>
    private async Task InitializeBackendHealthChecks(LoadBalancingConfiguration config)
    {
        try
        {
            // Start HTTP health checks for each target
            foreach (var target in config.Targets)
            {
                // Initial checks run one target at a time, each bounded by the health-check
                // timeout. A configuration with n unreachable targets therefore takes about n
                // times TimeoutSeconds before its timer exists.
                await StartHealthCheckForTarget(config, target);
            }

            // Create periodic health check timer
            var checkInterval = TimeSpan.FromSeconds(config.HealthCheck.IntervalSeconds);
            // The timer first fires after one full interval, because the first round of checks
            // already ran just above. The async lambda makes this fire-and-forget: if an overrun
            // occurs, callbacks may overlap, and a failure (such as an unreachable store) is logged
            // here, as nothing awaits it.
            var timer = new System.Threading.Timer(async _ =>
            {
                try
                {
                    await PerformHealthChecksForConfiguration(config.Id);
                }
                catch (Exception ex)
                {
                    this._logger.LogError(ex, "Error running health checks for configuration {ConfigId}", config.Id);
                }
            }, null, checkInterval, checkInterval);

            // If a timer for this ID is already stored, the new one is not kept in the dictionary.
            // For that reason callers clear the slot first, as RestartHealthChecksForConfiguration
            // does.
            _healthCheckTimers.TryAdd(config.Id, timer);
            
            this._logger.LogDebug("Health checks initialized for {Domain} with interval {Interval}s", 
                config.Domain, config.HealthCheck.IntervalSeconds);
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to initialize health checks for configuration {ConfigId}", config.Id);
            throw;
        }
    }

    /// <summary>
    /// Start health check for individual target
    /// </summary>
    private async Task StartHealthCheckForTarget(LoadBalancingConfiguration config, LoadBalancingTarget target)
    {
        try
        {
            // Initial health check
            var isHealthy = await PerformHealthCheck(target, config.HealthCheck);
            // No response time is passed, so the repository receives 0 for these initial checks.
            var status = isHealthy ? HealthStatus.Healthy : HealthStatus.Unhealthy;
            
            await this.UpdateTargetHealthAsync(target.Id, status);
            
            this._logger.LogDebug("Health check initialized for target {Host}:{Port} - Status: {Status}", 
                target.Host, target.Port, status);
        }
        catch (Exception ex)
        {
            // Swallowed so that one target's failure does not stop the remaining targets in
            // InitializeBackendHealthChecks.
            this._logger.LogError(ex, "Failed to start health check for target {Host}:{Port}", target.Host, target.Port);
        }
    }

    /// <summary>
    /// Perform health checks for all targets in a configuration
    /// </summary>
    private async Task PerformHealthChecksForConfiguration(DbObjectId configId)
    {
        // The entry is looked up by ID on every tick, so a configuration replaced by refresh is
        // checked with its newest targets and settings.
        if (!_activeConfigurations.TryGetValue(configId, out var config))
        {
            this._logger.LogWarning("Configuration {ConfigId} not found for health check", configId);
            return;
        }

        // All targets are probed concurrently, and the lambdas start when Task.WhenAll enumerates
        // the sequence.
        var healthCheckTasks = config.Targets.Select(async target =>
        {
            try
            {
                var startTime = DateTime.UtcNow;
                var isHealthy = await PerformHealthCheck(target, config.HealthCheck);
                // PerformHealthCheck returns false instead of throwing on a timeout, so an
                // unreachable target reports roughly the timeout, for example about 5000 ms for a
                // 5-second timeout, along with Unhealthy.
                var responseTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                var status = isHealthy ? HealthStatus.Healthy : HealthStatus.Unhealthy;

                await this.UpdateTargetHealthAsync(target.Id, status, responseTime);
                
                this._logger.LogTrace("Health check for {Host}:{Port} - Status: {Status}, Response: {ResponseTime}ms", 
                    target.Host, target.Port, status, responseTime);
            }
            catch (Exception ex)
            {
                // This catch mostly sees repository failures from UpdateTargetHealthAsync. The
                // fallback update below can fail the same way, and that exception then leaves
                // Task.WhenAll and reaches the timer callback's catch.
                this._logger.LogWarning(ex, "Health check failed for target {Host}:{Port}", target.Host, target.Port);
                
                // Mark as unhealthy on failure
                await this.UpdateTargetHealthAsync(target.Id, HealthStatus.Unhealthy, 0);
            }
        });

        await Task.WhenAll(healthCheckTasks);
    }

    /// <summary>
    /// Perform actual health check based on configuration
    /// </summary>
    private async Task<bool> PerformHealthCheck(LoadBalancingTarget target, HealthCheckConfiguration healthCheck)
    {
        try
        {
            // A new client is created and disposed for each check. The Timeout setter rejects zero
            // or negative spans with ArgumentOutOfRangeException, which the catch turns into
            // false, so a TimeoutSeconds of 0 reports every target unhealthy.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(healthCheck.TimeoutSeconds);
            var useHttps = target.Port == 443 || target.Port == 8443 || 
                          (target.Metadata?.ContainsKey("useHttps") == true && 
                           bool.TryParse(target.Metadata["useHttps"]?.ToString(), out var useHttpsFlag) && useHttpsFlag);
            
            var baseUrl = $"{(useHttps ? "https" : "http")}://{target.Host}:{target.Port}";
            var healthCheckUrl = $"{baseUrl}{healthCheck.HttpConfig.Path}";
            
            var response = await httpClient.GetAsync(healthCheckUrl);
            // Any 2xx status counts as healthy and any other status as unhealthy.
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Stop health checks for a configuration
    /// </summary>
    private async Task StopHealthChecksForConfiguration(DbObjectId configId)
    {
        // If no timer is stored for the ID, nothing happens. Dispose does not wait for a callback
        // already in progress.
        if (this._healthCheckTimers.TryRemove(configId, out var timer))
        {
            timer?.Dispose();
            this._logger.LogDebug("Stopped health checks for configuration {ConfigId}", configId);
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Restart health checks for a configuration (used when configuration changes)
    /// </summary>
    private async Task RestartHealthChecksForConfiguration(LoadBalancingConfiguration config)
    {
        // Stopping first empties the slot so the new timer can be stored. Initialization then
        // reruns the initial checks for every target of the new configuration before the new timer
        // starts.
        await this.StopHealthChecksForConfiguration(config.Id);
        await this.InitializeBackendHealthChecks(config);
        this._logger.LogDebug("Restarted health checks for configuration {ConfigId}", config.Id);
    }

    /// <summary>
    /// Check if configuration has changed in a way that requires restarting health checks
    /// </summary>
    private bool HasConfigurationChanged(LoadBalancingConfiguration existing, LoadBalancingConfiguration updated)
    {
        // Check if health check settings changed
        if (existing.HealthCheck.IntervalSeconds != updated.HealthCheck.IntervalSeconds ||
            existing.HealthCheck.TimeoutSeconds != updated.HealthCheck.TimeoutSeconds ||
            existing.HealthCheck.HttpConfig.Path != updated.HealthCheck.HttpConfig.Path)
        {
            return true;
        }

        // Check if targets changed (count or identity)
        if (existing.Targets.Count != updated.Targets.Count)
        {
            return true;
        }

        var existingTargetIds = existing.Targets.Select(t => t.Id).ToHashSet();
        var updatedTargetIds = updated.Targets.Select(t => t.Id).ToHashSet();
        
        // If target sets are different, configuration changed
        return !existingTargetIds.SetEquals(updatedTargetIds);
    }
    
    /// <summary>
    /// Update a load balancing configuration from Kortex configuration
    /// </summary>
    public async Task UpdateConfigurationAsync(Kortex.Configuration.LoadBalancingConfiguration config)
    {
        try
        {
            // The config argument is used only in log messages. The change itself comes from a
            // full repository reload, which reconciles every active configuration, not only this
            // one.
            _logger.LogInformation("Updating load balancing configuration for {Name}", config.Name);
            
            // Trigger a refresh of configurations to pick up changes
            await RefreshConfigurationAsync();
            
            _logger.LogInformation("Successfully processed load balancing configuration update for {Name}", config.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating load balancing configuration for {Name}", config.Name);
            throw;
        }
    }
    
    /// <summary>
    /// Remove a load balancing configuration
    /// </summary>
    public async Task RemoveConfigurationAsync(string entityId)
    {
        try
        {
            // entityId is only logged. The removal takes effect only if the repository no longer
            // returns that configuration as active.
            _logger.LogInformation("Removing load balancing configuration for entity {EntityId}", entityId);
            
            // Trigger a refresh of configurations to pick up changes
            await RefreshConfigurationAsync();
            
            _logger.LogInformation("Successfully processed load balancing configuration removal for entity {EntityId}", entityId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing load balancing configuration for {EntityId}", entityId);
            throw;
        }
    }
}
