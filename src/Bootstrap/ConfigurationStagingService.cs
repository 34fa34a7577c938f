/*
 * Decides whether configuration should come from the Bootstrap or the Live stage by polling the
 * Core API health endpoint in the background. The service starts in Bootstrap. ExecuteAsync checks
 * health every HealthCheckIntervalSeconds, and the first healthy result switches to Live. While
 * Live, failed checks return it to Bootstrap once the time since the last success exceeds
 * FallbackToBootstrapAfterMinutes. Stage and timestamps are shared under _stageLock by the polling
 * loop, CurrentStage, GetStatus and ForceStageChange. Every transition goes through ChangeStage,
 * which raises StageChanged while that lock is held.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Bootstrap;

/// <summary>
/// Service that manages configuration staging transition from Bootstrap to Live stage
/// Monitors Kortex Core API availability and automatically switches configuration sources
/// </summary>
public class ConfigurationStagingService : BackgroundService
{
    private readonly StageTransitionConfiguration _config;
    private readonly ILogger<ConfigurationStagingService> _logger;
    private readonly HttpClient _httpClient;
    private ConfigurationStage _currentStage;
    private DateTime _lastHealthyTime;
    private DateTime _bootstrapStartTime;
    /// <summary>
    /// Guards _currentStage, _lastHealthyTime and _bootstrapStartTime, which the background loop
    /// writes while other threads read them.
    /// </summary>
    private readonly object _stageLock = new();
    
    public ConfigurationStagingService(
        IConfiguration configuration,
        ILogger<ConfigurationStagingService> logger,
        IHttpClientFactory httpClientFactory)
    {
        // If the section is missing, a default-constructed configuration is used instead of null.
        _config = configuration.GetSection("Kortex:StageTransition").Get<StageTransitionConfiguration>() ?? new();
        
        // Override with environment variable if available
        var apiBaseUrl = Environment.GetEnvironmentVariable("TORROZO_API_BASE_URL");
        if (!string.IsNullOrEmpty(apiBaseUrl))
        {
            // The variable is a base URL, and "/health" is appended to it.
            _config.CoreApiHealthEndpoint = $"{apiBaseUrl}/health";
            // Uses the logger parameter because _logger is not assigned until a few lines below.
            logger.LogInformation("Core API health endpoint overridden by environment variable: {Endpoint}", _config.CoreApiHealthEndpoint);
        }
        
        _logger = logger;
        _httpClient = httpClientFactory.CreateClient();
        // Set timeout for health checks
        _httpClient.Timeout = TimeSpan.FromSeconds(10);
        
        _currentStage = ConfigurationStage.Bootstrap;
        _bootstrapStartTime = DateTime.UtcNow;
        // MinValue means the API has never been healthy. GetStatus reports zero elapsed time for
        // it instead of a huge span.
        _lastHealthyTime = DateTime.MinValue;
        
        _logger.LogInformation("Configuration staging service initialized in Bootstrap stage");
    }
    
    /// <summary>
    /// Gets the current configuration stage
    /// </summary>
    public ConfigurationStage CurrentStage 
    { 
        get 
        { 
            lock (_stageLock) 
            { 
                return _currentStage; 
            } 
        } 
    }
    
    /// <summary>
    /// Event fired when configuration stage changes
    /// </summary>
    public event EventHandler<ConfigurationStageChangedEventArgs>? StageChanged;
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Configuration staging service started");
        
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAndUpdateStageAsync();
                // The delay observes stoppingToken, so shutdown interrupts the wait and is handled
                // by the OperationCanceledException branch.
                await Task.Delay(TimeSpan.FromSeconds(_config.HealthCheckIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Configuration staging service stopping...");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in configuration staging service");
                // Unexpected errors wait a fixed 30 s, whatever the configured check interval.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); // Back off on errors
            }
        }
    }
    
    private async Task CheckAndUpdateStageAsync()
    {
        // The check is awaited before taking the lock, since a lock statement cannot contain an
        // await. Only the state update is serialized.
        var isHealthy = await IsCoreApiHealthyAsync();
        
        lock (_stageLock)
        {
            if (isHealthy)
            {
                // Refreshed on every healthy check, including while already Live, so the fallback
                // window counts from the most recent success.
                _lastHealthyTime = DateTime.UtcNow;
                
                if (_currentStage == ConfigurationStage.Bootstrap)
                {
                    _logger.LogInformation("Core API is healthy, switching to Live stage");
                    ChangeStage(ConfigurationStage.Live);
                }
            }
            else if (_currentStage == ConfigurationStage.Live)
            {
                // If Core API becomes unhealthy, fall back to Bootstrap after configured time
                if (DateTime.UtcNow - _lastHealthyTime > TimeSpan.FromMinutes(_config.FallbackToBootstrapAfterMinutes))
                {
                    _logger.LogWarning("Core API unhealthy for {Minutes} minutes, falling back to Bootstrap stage", 
                        _config.FallbackToBootstrapAfterMinutes);
                    ChangeStage(ConfigurationStage.Bootstrap);
                }
            }
        }
    }
    
    private async Task<bool> IsCoreApiHealthyAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync(_config.CoreApiHealthEndpoint);
            // Any 2xx status counts as healthy. Every other status, and every exception below,
            // counts as unhealthy.
            var isHealthy = response.IsSuccessStatusCode;
            
            if (isHealthy)
            {
                _logger.LogDebug("Core API health check passed");
            }
            else
            {
                _logger.LogWarning("Core API health check failed with status: {StatusCode}", response.StatusCode);
            }
            
            return isHealthy;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug("Core API health check failed: {Message}", ex.Message);
            return false;
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogDebug("Core API health check timed out: {Message}", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error during Core API health check");
            return false;
        }
    }
    
    /// <summary>
    /// Callers must hold _stageLock; both call sites do.
    /// </summary>
    private void ChangeStage(ConfigurationStage newStage)
    {
        var oldStage = _currentStage;
        _currentStage = newStage;
        
        if (newStage == ConfigurationStage.Bootstrap)
        {
            // Only entering Bootstrap resets the start time. A switch to Live keeps the time
            // Bootstrap was last entered.
            _bootstrapStartTime = DateTime.UtcNow;
        }
        
        _logger.LogInformation("Configuration stage changed from {OldStage} to {NewStage}", oldStage, newStage);
        
        // Notify listeners of stage change
        StageChanged?.Invoke(this, new ConfigurationStageChangedEventArgs(oldStage, newStage));
    }
    
    /// <summary>
    /// Force a stage transition (for administrative purposes)
    /// </summary>
    public void ForceStageChange(ConfigurationStage stage, string reason = "Administrative override")
    {
        // The current stage is not checked, so forcing the same stage still raises StageChanged.
        // The next health check can undo a forced stage: forced Bootstrap returns to Live on the
        // next healthy check.
        lock (_stageLock)
        {
            _logger.LogWarning("Forcing stage change to {Stage}. Reason: {Reason}", stage, reason);
            ChangeStage(stage);
        }
    }
    
    /// <summary>
    /// Get current stage status and timing information
    /// </summary>
    public ConfigurationStagingStatus GetStatus()
    {
        lock (_stageLock)
        {
            // All fields are read under one lock, so the snapshot is consistent.
            return new ConfigurationStagingStatus
            {
                CurrentStage = _currentStage,
                BootstrapStartTime = _bootstrapStartTime,
                LastHealthyTime = _lastHealthyTime,
                TimeSinceLastHealthy = _lastHealthyTime == DateTime.MinValue ? TimeSpan.Zero : DateTime.UtcNow - _lastHealthyTime,
                CoreApiHealthEndpoint = _config.CoreApiHealthEndpoint
            };
        }
    }
    
    public override void Dispose()
    {
        _httpClient?.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// Event arguments for configuration stage changes
/// </summary>
public class ConfigurationStageChangedEventArgs : EventArgs
{
    /// <summary>
    /// ChangeTime is taken in UTC when the event args are constructed, right after the stage field
    /// is updated.
    /// </summary>
    public ConfigurationStageChangedEventArgs(ConfigurationStage oldStage, ConfigurationStage newStage)
    {
        OldStage = oldStage;
        NewStage = newStage;
        ChangeTime = DateTime.UtcNow;
    }
    
    public ConfigurationStage OldStage { get; }
    public ConfigurationStage NewStage { get; }
    public DateTime ChangeTime { get; }
}

/// <summary>
/// Configuration staging service status information
/// </summary>
public class ConfigurationStagingStatus
{
    public ConfigurationStage CurrentStage { get; set; }
    public DateTime BootstrapStartTime { get; set; }
    public DateTime LastHealthyTime { get; set; }
    public TimeSpan TimeSinceLastHealthy { get; set; }
    public string CoreApiHealthEndpoint { get; set; } = string.Empty;
}
