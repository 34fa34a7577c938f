/*
 * Runs many periodic jobs from one hosted BackgroundService loop. Callers register jobs by id into
 * a concurrent dictionary, each with an interval and a next due time. Once a second, ExecuteAsync
 * takes the enabled jobs that are due, runs them concurrently and awaits them all.
 * ExecuteTaskSafely then pushes each job's next due time one interval past its completion and
 * records errors and counts on the shared ScheduledTask object. Registration, removal and enabling
 * can happen before or while the loop runs, because every pass reads the dictionary afresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace TorroZo.Services.Kortex.Performance;

/// <summary>
/// Unified background task service that consolidates all background operations
/// Replaces multiple separate background services with a single, efficient service
/// </summary>
public class UnifiedBackgroundTaskService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<UnifiedBackgroundTaskService> _logger;
    /// <summary>
    /// Keyed by task id; the loop, registration calls and GetStats all read and mutate these
    /// entries without locks.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScheduledTask> _scheduledTasks;
    private readonly CancellationTokenSource _shutdownCts;

    public UnifiedBackgroundTaskService(
        IServiceProvider serviceProvider,
        ILogger<UnifiedBackgroundTaskService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _scheduledTasks = new ConcurrentDictionary<string, ScheduledTask>();
        _shutdownCts = new CancellationTokenSource();
    }

    /// <summary>
    /// Register a background task to run periodically
    /// </summary>
    public void RegisterTask(
        string taskId,
        Func<CancellationToken, Task> taskAction,
        TimeSpan interval,
        TimeSpan? initialDelay = null)
    {
        // The first run is due after initialDelay, or after one interval when none is given. With
        // a 5-minute interval and no delay, the first run comes about 5 minutes after
        // registration; a zero delay makes it due on the next pass.
        var task = new ScheduledTask
        {
            TaskId = taskId,
            TaskAction = taskAction,
            Interval = interval,
            NextRunTime = DateTime.UtcNow.Add(initialDelay ?? interval),
            IsEnabled = true
        };

        // Re-registering an id replaces the entry outright, resetting its schedule, count and
        // error; a run of the old entry already in progress finishes against the old object.
        _scheduledTasks.AddOrUpdate(taskId, task, (_, _) => task);
        _logger.LogInformation("Registered background task: {TaskId} with interval: {Interval}",
            taskId, interval);
    }

    /// <summary>
    /// Register a task that uses a scoped service
    /// </summary>
    public void RegisterScopedTask<TService>(
        string taskId,
        Func<TService, CancellationToken, Task> taskAction,
        TimeSpan interval,
        TimeSpan? initialDelay = null)
        where TService : class
    {
        // The wrapper builds a new DI scope for every run, so scoped services live for one run
        // only and are disposed when it ends or throws. If TService is not registered,
        // GetRequiredService throws, and that lands in LastError.
        RegisterTask(taskId, async (cancellationToken) =>
        {
            using var scope = _serviceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<TService>();
            await taskAction(service, cancellationToken).ConfigureAwait(false);
        }, interval, initialDelay);
    }

    /// <summary>
    /// Unregister a background task
    /// </summary>
    public void UnregisterTask(string taskId)
    {
        // Only later passes stop seeing the task; a run already started completes normally.
        // Unknown ids are ignored.
        if (_scheduledTasks.TryRemove(taskId, out var task))
        {
            task.IsEnabled = false;
            _logger.LogInformation("Unregistered background task: {TaskId}", taskId);
        }
    }

    /// <summary>
    /// Enable or disable a specific task
    /// </summary>
    public void SetTaskEnabled(string taskId, bool enabled)
    {
        // Disabling leaves NextRunTime untouched, so a task re-enabled after that time has passed
        // becomes due on the very next pass.
        if (_scheduledTasks.TryGetValue(taskId, out var task))
        {
            task.IsEnabled = enabled;
            _logger.LogInformation("Task {TaskId} {Status}", taskId, enabled ? "enabled" : "disabled");
        }
    }

    /// <summary>
    /// Get statistics about background tasks
    /// </summary>
    public UnifiedBackgroundTaskStats GetStats()
    {
        // The two counts and TotalTasks are read at different moments, so a concurrent change can
        // make them disagree momentarily.
        var enabledTasks = _scheduledTasks.Values.Count(t => t.IsEnabled);
        var disabledTasks = _scheduledTasks.Values.Count(t => !t.IsEnabled);

        return new UnifiedBackgroundTaskStats
        {
            TotalTasks = _scheduledTasks.Count,
            EnabledTasks = enabledTasks,
            DisabledTasks = disabledTasks,
            TaskDetails = _scheduledTasks.Values.Select(t => new TaskDetail
            {
                TaskId = t.TaskId,
                Interval = t.Interval,
                NextRunTime = t.NextRunTime,
                LastRunTime = t.LastRunTime,
                IsEnabled = t.IsEnabled,
                ExecutionCount = t.ExecutionCount,
                LastError = t.LastError
            }).ToList()
        };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Unified background task service started");

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var now = DateTime.UtcNow;
                // ToList fixes this pass's set, so tasks registered or enabled meanwhile wait for
                // the next pass.
                var tasksToRun = _scheduledTasks.Values
                    .Where(t => t.IsEnabled && t.NextRunTime <= now)
                    .ToList();

                // Run tasks concurrently
                var taskExecutions = tasksToRun.Select(task => ExecuteTaskSafely(task, stoppingToken));
                // The next pass starts only after the slowest task finishes. One slow task
                // therefore delays every other due task, but the loop never runs the same task
                // twice at once.
                await Task.WhenAll(taskExecutions).ConfigureAwait(false);

                // Wait before checking again
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown: the stopping token cancels Task.Delay or a task, and the exception
            // surfaces here.
            _logger.LogInformation("Unified background task service stopping");
        }
        catch (Exception ex)
        {
            // Any other exception ends ExecuteAsync, and after that no further passes run.
            _logger.LogError(ex, "Unexpected error in unified background task service");
        }
    }

    /// <summary>
    /// Never throws, so one failing task cannot fault Task.WhenAll for the others in its pass.
    /// </summary>
    private async Task ExecuteTaskSafely(ScheduledTask task, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Executing background task: {TaskId}", task.TaskId);

            var startTime = DateTime.UtcNow;
            await task.TaskAction(cancellationToken).ConfigureAwait(false);
            var duration = DateTime.UtcNow - startTime;

            // Update task statistics
            task.LastRunTime = startTime;
            // The interval is measured from completion: with a 60 s interval and a 10 s run, the
            // next start comes about 70 s after the previous one, plus up to one polling second.
            task.NextRunTime = DateTime.UtcNow.Add(task.Interval);
            // Counts successful runs only; failed and cancelled runs change neither ExecutionCount
            // nor LastRunTime.
            task.ExecutionCount++;
            task.LastError = null;

            _logger.LogDebug("Completed background task: {TaskId} in {Duration}ms",
                task.TaskId, duration.TotalMilliseconds);
        }
        catch (OperationCanceledException)
        {
            // A run cancelled by the service stopping leaves NextRunTime unchanged; one ended by its
            // own timeout or cancellation is rescheduled, else it would be due on every pass.
            if (!cancellationToken.IsCancellationRequested) task.NextRunTime = DateTime.UtcNow.Add(task.Interval);
            _logger.LogDebug("Background task {TaskId} cancelled", task.TaskId);
        }
        catch (Exception ex)
        {
            // The message stays until the next successful run clears it.
            task.LastError = ex.Message;
            task.NextRunTime = DateTime.UtcNow.Add(task.Interval); // Still schedule next run

            _logger.LogError(ex, "Error executing background task: {TaskId}", task.TaskId);
        }
    }

    public override void Dispose()
    {
        _shutdownCts.Cancel();
        _shutdownCts.Dispose();
        _logger.LogInformation("Unified background task service disposed with {TaskCount} tasks",
            _scheduledTasks.Count);

        // The base class cancels the token given to ExecuteAsync, which ends the loop through the
        // OperationCanceledException path.
        base.Dispose();
    }
}

/// <summary>
/// Represents a scheduled background task
/// </summary>
internal class ScheduledTask
{
    public string TaskId { get; set; } = string.Empty;
    public Func<CancellationToken, Task> TaskAction { get; set; } = default!;
    public TimeSpan Interval { get; set; }
    /// <summary>
    /// Compared against DateTime.UtcNow, so it must hold a UTC time.
    /// </summary>
    public DateTime NextRunTime { get; set; }
    public DateTime? LastRunTime { get; set; }
    /// <summary>
    /// Checked only when the loop selects due tasks, never during a run.
    /// </summary>
    public bool IsEnabled { get; set; }
    public int ExecutionCount { get; set; }
    public string? LastError { get; set; }
}

/// <summary>
/// Statistics for the unified background task service
/// </summary>
public class UnifiedBackgroundTaskStats
{
    public int TotalTasks { get; set; }
    public int EnabledTasks { get; set; }
    public int DisabledTasks { get; set; }
    public List<TaskDetail> TaskDetails { get; set; } = new();
}

/// <summary>
/// Details about a specific background task
/// </summary>
public class TaskDetail
{
    public string TaskId { get; set; } = string.Empty;
    public TimeSpan Interval { get; set; }
    public DateTime NextRunTime { get; set; }
    public DateTime? LastRunTime { get; set; }
    public bool IsEnabled { get; set; }
    public int ExecutionCount { get; set; }
    public string? LastError { get; set; }
}

/// <summary>
/// Extension methods for easy task registration
/// </summary>
public static class UnifiedBackgroundTaskExtensions
{
    /// <summary>
    /// Register a cleanup task
    /// </summary>
    public static void RegisterCleanupTask(
        this UnifiedBackgroundTaskService service,
        string taskId,
        Func<CancellationToken, Task> cleanupAction,
        TimeSpan interval)
    {
        // The prefix keeps ids from the different helpers apart, so "x" registered as cleanup and
        // as monitoring becomes two tasks. The first run waits one minute whatever the interval.
        service.RegisterTask($"cleanup_{taskId}", cleanupAction, interval, TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Register a monitoring task
    /// </summary>
    public static void RegisterMonitoringTask(
        this UnifiedBackgroundTaskService service,
        string taskId,
        Func<CancellationToken, Task> monitoringAction,
        TimeSpan interval)
    {
        // The first run comes 30 seconds after registration and then every interval after each
        // completion.
        service.RegisterTask($"monitor_{taskId}", monitoringAction, interval, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Register a health check task
    /// </summary>
    public static void RegisterHealthCheckTask(
        this UnifiedBackgroundTaskService service,
        string taskId,
        Func<CancellationToken, Task> healthCheckAction,
        TimeSpan interval)
    {
        // Health checks start soonest of the three helpers: 10 seconds after registration.
        service.RegisterTask($"health_{taskId}", healthCheckAction, interval, TimeSpan.FromSeconds(10));
    }
}
