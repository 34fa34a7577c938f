/*
 * Replicates content fetched from a URL into regional storage. Callers register a job holding a
 * content URL and a list of target regions, and a timer sweeps queued jobs every minute, running
 * at most five at once behind a semaphore. Each job downloads the source bytes, looks up the
 * domain's CDN configuration, and pushes the bytes to every target region, preferring healthy S3
 * endpoints there and falling back to the region's edge servers. The per-region outcomes become an
 * in-memory status keyed by a hash of the URL, which the health and statistics queries read. Job
 * and status state live only in two concurrent dictionaries that the timer thread and callers
 * share.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Services;

namespace TorroZo.Services.Kortex.Cdn;

public class CdnContentReplicationService : IOEliteService
{
    private readonly CdnRepository _cdnRepository;
    private readonly S3Service _s3Service;
    private readonly HttpClient _httpClient;
    private readonly ILogger<CdnContentReplicationService> _logger;
    /// <summary>
    /// Holds the latest replication outcome for each content ID; each job that reaches the status
    /// update replaces the entry for its content, so only the most recent run is kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, ContentReplicationStatus> _replicationStatuses;
    /// <summary>
    /// Holds jobs by job ID for their whole life, from Queued through Completed or Failed, until
    /// cleanup drops finished ones that are more than an hour old.
    /// </summary>
    private readonly ConcurrentDictionary<string, ReplicationJob> _activeJobs;
    private readonly Timer _replicationTimer;
    /// <summary>
    /// Caps timer-driven executions at _maxConcurrentReplications. High-priority jobs run directly
    /// from ReplicateContentAsync and do not take a slot.
    /// </summary>
    private readonly SemaphoreSlim _replicationSemaphore;
    private readonly int _maxConcurrentReplications = 5;
    private readonly TimeSpan _replicationInterval = TimeSpan.FromMinutes(1);
    private readonly TimeSpan _contentExpiryCheck = TimeSpan.FromHours(24);
    /// <summary>
    /// A job counts as Completed only when at least this many target regions succeed, so a job with
    /// a single target region always ends as Failed.
    /// </summary>
    private readonly int _minReplicasPerContent = 2;
    /// <summary>
    /// Checked after the full download, against the byte count: 100 * 1024 * 1024 = 104,857,600
    /// bytes.
    /// </summary>
    private readonly long _maxContentSize = 100 * 1024 * 1024; // 100MB

    public CdnContentReplicationService(
        CdnRepository cdnRepository,
        S3Service s3Service,
        HttpClient httpClient,
        ILogger<CdnContentReplicationService> logger)
    {
        _cdnRepository = cdnRepository;
        _s3Service = s3Service;
        _httpClient = httpClient;
        _logger = logger;
        _replicationStatuses = new ConcurrentDictionary<string, ContentReplicationStatus>();
        _activeJobs = new ConcurrentDictionary<string, ReplicationJob>();
        _replicationSemaphore = new SemaphoreSlim(_maxConcurrentReplications);
        // A due time of zero makes the first sweep fire right away on a thread-pool thread,
        // whether or not InitializeAsync has run. Later sweeps follow every minute, and a slow
        // sweep does not keep the next tick from starting.
        _replicationTimer = new Timer(ProcessReplicationQueue, null, TimeSpan.Zero, _replicationInterval);
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing CDN Content Replication service...");
      
        await LoadReplicationStatusesAsync();
        _logger.LogInformation("CDN Content Replication service initialized with {Count} tracked contents",
            _replicationStatuses.Count);
    }

    public async Task<bool> ReplicateContentAsync(
        string contentUrl,
        string domain,
        List<string> targetRegions,
        ReplicationPriority priority = ReplicationPriority.Normal)
    {
        // Two requests for the same URL share a content ID, even when their domains differ, while
        // each request gets its own job ID.
        var contentId = GenerateContentId(contentUrl);
        var jobId = Guid.NewGuid().ToString();

        try
        {
            _logger.LogInformation("Starting content replication for {ContentUrl} to regions: {Regions}",
                contentUrl, string.Join(", ", targetRegions));

            var job = new ReplicationJob
            {
                JobId = jobId,
                ContentId = contentId,
                ContentUrl = contentUrl,
                Domain = domain,
                TargetRegions = targetRegions,
                Priority = priority,
                Status = ReplicationJobStatus.Queued,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            _activeJobs.TryAdd(jobId, job);

            // For high priority jobs, process immediately
            if (priority >= ReplicationPriority.High)
            {
                await ExecuteReplicationJobAsync(job);
            }

            // True means only that the job was registered, and for High and above also executed.
            // ExecuteReplicationJobAsync catches its own errors and records them in the job's
            // Status and ErrorMessage, so they are not returned here.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initiate content replication for {ContentUrl}", contentUrl);
            return false;
        }
    }

    /// <summary>
    /// The Timer callback must return void, hence async void. The catch keeps any exception from
    /// escaping onto the thread pool, where an unhandled exception would end the process.
    /// </summary>
    private async void ProcessReplicationQueue(object? state)
    {
        try
        {
            await ProcessReplicationQueueAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing replication queue");
        }
    }

    private async Task ProcessReplicationQueueAsync()
    {
        // This takes a snapshot of the queued jobs, highest Priority first and then oldest first.
        // Jobs added after this point wait for the next tick.
        var pendingJobs = _activeJobs.Values
            .Where(j => j.Status == ReplicationJobStatus.Queued)
            .OrderByDescending(j => j.Priority)
            .ThenBy(j => j.CreatedAt)
            .ToList();

        if (!pendingJobs.Any()) return;

        _logger.LogDebug("Processing {Count} pending replication jobs", pendingJobs.Count);

        // Process jobs concurrently with semaphore limiting
        await Task.WhenAll(pendingJobs.Select(job => ProcessJobWithSemaphore(job)));

        // Clean up completed jobs
        await CleanupCompletedJobsAsync();
    }

    private async Task ProcessJobWithSemaphore(ReplicationJob job)
    {
        // The job is taken off the queue before it waits for a slot, so a later sweep does not
        // pick it again while it waits. The wait happens outside the try, so Release runs only
        // for a slot that was actually acquired.
        job.Status = ReplicationJobStatus.InProgress;
        await _replicationSemaphore.WaitAsync();
        try
        {
            await ExecuteReplicationJobAsync(job);
        }
        finally
        {
            _replicationSemaphore.Release();
        }
    }

    private async Task ExecuteReplicationJobAsync(ReplicationJob job)
    {
        try
        {
            // Set again here because jobs from the high-priority path in ReplicateContentAsync
            // arrive still Queued.
            job.Status = ReplicationJobStatus.InProgress;
            job.UpdatedAt = DateTime.UtcNow;

            _logger.LogDebug("Executing replication job {JobId} for content {ContentId}", job.JobId, job.ContentId);

            // Download source content
            var sourceContent = await DownloadSourceContentAsync(job.ContentUrl);
            // A null result covers both a non-success HTTP status and any exception thrown during
            // the download.
            if (sourceContent == null)
            {
                await FailReplicationJob(job, "Failed to download source content");
                return;
            }

            if (sourceContent.Length > _maxContentSize)
            {
                await FailReplicationJob(job,
                    $"Content size {sourceContent.Length} exceeds maximum {_maxContentSize}");
                return;
            }

            // Get CDN configuration for target domain
            var cdnConfig = await _cdnRepository.GetByDomainAsync(job.Domain);
            if (cdnConfig == null)
            {
                await FailReplicationJob(job, "CDN configuration not found");
                return;
            }

            // Replicate to each target region
            var replicationResults = new List<RegionReplicationResult>();

            // Regions are handled one after another. A failure in one region is captured in its
            // result and does not stop the rest.
            foreach (var region in job.TargetRegions)
            {
                var regionResult = await ReplicateToRegionAsync(job, sourceContent, region, cdnConfig);
                replicationResults.Add(regionResult);
            }

            // Update replication status
            await UpdateReplicationStatusAsync(job, replicationResults);

            var successCount = replicationResults.Count(r => r.IsSuccessful);
            // Example: with three target regions, two successes gives 2 >= 2 and the job is
            // Completed; one success fails it with the message below.
            if (successCount >= _minReplicasPerContent)
            {
                job.Status = ReplicationJobStatus.Completed;
                _logger.LogInformation("Successfully replicated content {ContentId} to {SuccessCount}/{TotalCount} regions",
                    job.ContentId, successCount, job.TargetRegions.Count);
            }
            else
            {
                await FailReplicationJob(job,
                    $"Only {successCount} replications succeeded, minimum required: {_minReplicasPerContent}");
            }
        }
        catch (Exception ex)
        {
            await FailReplicationJob(job, "Replication job failed: " + ex.Message);
            _logger.LogError(ex, "Failed to execute replication job {JobId}", job.JobId);
        }
        finally
        {
            // Runs on every path, so UpdatedAt marks the finish time. Both the one-hour cleanup
            // age and the average-time statistic measure from it.
            job.UpdatedAt = DateTime.UtcNow;
        }
    }

    private async Task<byte[]?> DownloadSourceContentAsync(string contentUrl)
    {
        try
        {
            using var response = await _httpClient.GetAsync(contentUrl);
           
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to download source content from {Url}: {StatusCode}", contentUrl, response.StatusCode);
                return null;
            }

            // The full body is buffered into one array, and the caller applies the size cap to
            // that array.
            return await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading source content from {Url}", contentUrl);
            return null;
        }
    }

    private async Task<RegionReplicationResult> ReplicateToRegionAsync(
        ReplicationJob job,
        byte[] content,
        string region,
        CdnConfiguration cdnConfig)
    {
        var result = new RegionReplicationResult
        {
            Region = region,
            IsSuccessful = false,
            ReplicatedAt = DateTime.UtcNow
        };

        try
        {
            // Find edge servers in target region
            var edgeServers = cdnConfig.Geographic?.EdgeServers?.Where(s => s.Region == region).ToList();
            if (edgeServers == null || !edgeServers.Any())
            {
                result.ErrorMessage = "No edge servers found in target region";
                return result;
            }

            // Find S3 endpoints in target region
            var s3Endpoints = _s3Service.GetHealthyEndpoints().Where(e => e.Region == region).ToList();

            if (s3Endpoints.Any())
            {
                // Replicate to S3 endpoints
                var s3Tasks = s3Endpoints.Select(async endpoint =>
                {
                    try
                    {
                        return await _s3Service.StoreContentAsync(endpoint, job.ContentId, content);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to replicate to S3 endpoint {Name} in region {Region}",
                            endpoint.Name, region);
                        return false;
                    }
                });

                var s3Results = await Task.WhenAll(s3Tasks);
                var s3Success = s3Results.Count(r => r);

                // One stored copy is enough for the region to count as successful; for example, 1
                // of 3 endpoints gives IsSuccessful with ReplicatedEndpoints = 1.
                if (s3Success > 0)
                {
                    result.IsSuccessful = true;
                    result.ReplicatedEndpoints = s3Success;
                    _logger.LogDebug("Successfully replicated content {ContentId} to {SuccessCount}/{TotalCount} S3 endpoints in region {Region}",
                        job.ContentId, s3Success, s3Endpoints.Count, region);
                }
                else
                {
                    result.ErrorMessage = "Failed to replicate to any S3 endpoints in region";
                }
            }
            else
            {
                // Fallback to edge server replication
                var edgeResult = await ReplicateToEdgeServersAsync(job, content, edgeServers);
                result.IsSuccessful = edgeResult.IsSuccessful;
                result.ErrorMessage = edgeResult.ErrorMessage;
                result.ReplicatedEndpoints = edgeResult.SuccessfulEndpoints;
            }
        }
        catch (Exception ex)
        {
            result.ErrorMessage = $"Region replication failed: {ex.Message}";
            _logger.LogError(ex, "Failed to replicate content {ContentId} to region {Region}",
                job.ContentId, region);
        }

        return result;
    }

    private async Task<EdgeReplicationResult> ReplicateToEdgeServersAsync(
        ReplicationJob job,
        byte[] content,
        List<CdnEdgeServer> edgeServers)
    {
        int successfulEndpoints = 0;
        List<string> errors = new List<string>();

        // Servers are tried one at a time and every one is attempted; errors are collected rather
        // than stopping the loop.
        foreach (var server in edgeServers)
        {
            try
            {
                var requestUrl =
                    $"http{(server.Port == 443 ? "s" : "")}://{server.Host}:{server.Port}/cdn-upload/{job.ContentId}";

                using var httpContent = new ByteArrayContent(content);
                using var response = await _httpClient.PutAsync(requestUrl, httpContent);

                if (response.IsSuccessStatusCode)
                {
                    successfulEndpoints++;
                    _logger.LogDebug("Successfully replicated content {ContentId} to edge server {Host}:{Port}",
                        job.ContentId, server.Host, server.Port);
                }
                else
                {
                    var error =
                        $"Edge server {server.Host}:{server.Port} returned {response.StatusCode}";
                    errors.Add(error);
                }
            }
            catch (Exception ex)
            {
                var error = $"Edge server {server.Host}:{server.Port} failed: {ex.Message}";
                errors.Add(error);
                _logger.LogWarning(ex, "Failed to replicate to edge server {Host}:{Port}",
                    server.Host, server.Port);
            }
        }

        // Success needs at least one server to accept the upload. ErrorMessage can be set even on
        // success when some servers failed, with the errors joined by "; ".
        return new EdgeReplicationResult
        {
            IsSuccessful = successfulEndpoints > 0,
            SuccessfulEndpoints = successfulEndpoints,
            ErrorMessage = errors.Any() ? string.Join("; ", errors) : null
        };
    }

    private async Task UpdateReplicationStatusAsync(ReplicationJob job, List<RegionReplicationResult> results)
    {
        // SuccessfulRegions counts regions, not endpoints, and IsHealthy applies the same minimum
        // as the job's Completed check.
        var status = new ContentReplicationStatus
        {
            ContentId = job.ContentId,
            ContentUrl = job.ContentUrl,
            Domain = job.Domain,
            TotalRegions = job.TargetRegions.Count,
            SuccessfulRegions = results.Count(r => r.IsSuccessful),
            LastReplicationAt = DateTime.UtcNow,
            RegionResults = results,
            IsHealthy = results.Count(r => r.IsSuccessful) >= _minReplicasPerContent
        };

        // The update delegate ignores the old value, so the newest run's results replace any
        // earlier ones for this content.
        _replicationStatuses.AddOrUpdate(job.ContentId, status, (_, _) => status);
       
        _logger.LogDebug(
            "Updated replication status for content {ContentId}: {SuccessCount}/{TotalCount} regions successful",
            job.ContentId, status.SuccessfulRegions, status.TotalRegions);
    }

    private async Task FailReplicationJob(ReplicationJob job, string errorMessage)
    {
        // Sets Failed and the message on the shared job object. Every caller returns right after
        // this, so nothing later overwrites the status.
        job.Status = ReplicationJobStatus.Failed;
        job.ErrorMessage = errorMessage;
        job.UpdatedAt = DateTime.UtcNow;

        _logger.LogWarning("Replication job {JobId} failed: {ErrorMessage}", job.JobId, errorMessage);
    }

    private async Task CleanupCompletedJobsAsync()
    {
        // Only finished jobs whose UpdatedAt is more than an hour old are removed; Queued and
        // InProgress jobs are left in place.
        var jobsToRemove = _activeJobs.Values
            .Where(j => j.Status == ReplicationJobStatus.Completed || j.Status == ReplicationJobStatus.Failed)
            .Where(j => DateTime.UtcNow - j.UpdatedAt > TimeSpan.FromHours(1))
            .ToList();

        foreach (var job in jobsToRemove)
        {
            _activeJobs.TryRemove(job.JobId, out _);
        }

        if (jobsToRemove.Any())
        {
            _logger.LogDebug("Cleaned up {Count} completed replication jobs", jobsToRemove.Count);
        }
    }

    /// <summary>
    /// Reads only the in-memory status from the last recorded run and makes no network calls.
    /// </summary>
    public async Task<ContentHealthStatus> CheckContentHealthAsync(string contentUrl)
    {
        var contentId = GenerateContentId(contentUrl);

        if (_replicationStatuses.TryGetValue(contentId, out var status))
        {
            var healthyRegions = status.RegionResults.Where(r => r.IsSuccessful).ToList();

            return new ContentHealthStatus
            {
                ContentId = contentId,
                IsHealthy = status.IsHealthy,
                HealthyRegions = healthyRegions.Select(r => r.Region).ToList(),
                UnhealthyRegions = status.RegionResults.Where(r => !r.IsSuccessful).Select(r => r.Region).ToList(),
                LastCheckAt = status.LastReplicationAt,
                TotalReplicas = status.SuccessfulRegions
            };
        }

        // Content with no recorded status is reported unhealthy, with DateTime.MinValue as its
        // check time. This includes content whose jobs failed before reaching any region.
        return new ContentHealthStatus
        {
            ContentId = contentId,
            IsHealthy = false,
            HealthyRegions = new List<string>(),
            UnhealthyRegions = new List<string>(),
            LastCheckAt = DateTime.MinValue,
            TotalReplicas = 0
        };
    }

    public ReplicationStatistics GetReplicationStatistics()
    {
        // Both collections are copied to lists first, so every count below reads one snapshot and
        // not dictionaries that may change between counts.
        var statuses = _replicationStatuses.Values.ToList();
        var jobs = _activeJobs.Values.ToList();

        return new ReplicationStatistics
        {
            TotalContentItems = statuses.Count,
            HealthyContentItems = statuses.Count(s => s.IsHealthy),
            ActiveReplicationJobs = jobs.Count(j => j.Status == ReplicationJobStatus.InProgress),
            QueuedReplicationJobs = jobs.Count(j => j.Status == ReplicationJobStatus.Queued),
            AverageReplicationTime = CalculateAverageReplicationTime(jobs),
            TotalRegionsReplicatedTo = statuses.Sum(s => s.SuccessfulRegions)
        };
    }

    /// <summary>
    /// Returns the average time in milliseconds from CreatedAt to UpdatedAt, which includes time
    /// spent queued; for example, completed jobs of 200 ms and 400 ms average 300. Jobs already
    /// removed by cleanup no longer count.
    /// </summary>
    private double CalculateAverageReplicationTime(List<ReplicationJob> jobs)
    {
        var completedJobs = jobs.Where(j => j.Status == ReplicationJobStatus.Completed).ToList();
       
        if (!completedJobs.Any()) return 0;

        var totalTime = completedJobs.Sum(j => (j.UpdatedAt - j.CreatedAt).TotalMilliseconds);
        return totalTime / completedJobs.Count;
    }

    /// <summary>
    /// Returns the SHA-256 of the URL's UTF-8 bytes as 64 lowercase hex characters. The ID stays
    /// the same across restarts, and URLs that differ only in letter case get different IDs.
    /// </summary>
    private string GenerateContentId(string contentUrl)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(contentUrl));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private async Task LoadReplicationStatusesAsync()
    {
        try
        {
            _logger.LogDebug("Loading existing replication statuses from storage");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load existing replication statuses");
        }
    }

    public void Dispose()
    {
        // Disposing the timer stops further sweeps from being scheduled. The HttpClient that the
        // constructor received is disposed here too.
        _replicationTimer?.Dispose();
        _replicationSemaphore?.Dispose();
        _httpClient?.Dispose();
    }
}
