/*
 * Keeps an in-memory list of enabled S3 endpoints, probes each with a HEAD request to record
 * latency and health, and orders the list by health, priority and latency. Loading replaces the
 * list and then runs the probe, so callers that read the list after LoadEndpointsAsync completes
 * see the sorted order. Fetch, store and delete build path-style URLs from an endpoint's address,
 * bucket and key and send plain HTTP through the injected HttpClient. Probes and fetches write
 * their outcome back onto the endpoint's health, timestamp and latency fields, except a fetch that
 * gets 404, while store and delete only report success as a bool. Every access to the list goes
 * through one lock, and readers receive copies of it.
 */
using System.Net;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Services;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Cdn;

/// <summary>
/// Service for managing S3-based CDN functionality and origin shield
/// </summary>
public class S3Service(
    ILogger<S3Service> logger,
    HttpClient httpClient)
    : IOEliteService
{
    private readonly ILogger<S3Service> _logger = logger;
    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// Holds the order set by the last probe; LoadEndpointsAsync replaces its contents, and it is
    /// only touched under _endpointsLock.
    /// </summary>
    private readonly List<S3Endpoint> _endpoints = new();
    /// <summary>
    /// Guards every read, clear, add and sort of _endpoints; the HTTP calls run outside it, so the
    /// lock is never held across an await.
    /// </summary>
    private readonly object _endpointsLock = new();

    /// <summary>
    /// Only logs; the endpoint list stays empty until LoadEndpointsAsync is called.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing S3 Service...");
        _logger.LogInformation("S3 Service initialized successfully");
    }

    /// <summary>
    /// Loads and configures S3 endpoints
    /// </summary>
    public async Task LoadEndpointsAsync(List<S3Endpoint> endpoints)
    {
        lock (_endpointsLock)
        {
            _endpoints.Clear();
            // Disabled endpoints are dropped here, so they are never probed, returned or sorted.
            _endpoints.AddRange(endpoints.Where(e => e.Enabled));
        }

        // The count covers enabled endpoints only.
        _logger.LogInformation("Loaded {Count} S3 endpoints", _endpoints.Count);
        
        // Test connections and sort by performance
        await TestConnectionSpeedsAsync();
    }
    
    /// <summary>
    /// Tests connection speeds to S3 endpoints and sorts them by performance
    /// </summary>
    private async Task TestConnectionSpeedsAsync()
    {
        // Works on a snapshot so the probes run without the lock; all endpoints are probed
        // concurrently and each result is written to that endpoint's fields.
        var tasks = GetAllEndpoints().Select(async endpoint =>
        {
            try
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                using var request = new HttpRequestMessage(HttpMethod.Head, endpoint.Endpoint);
                // Five-second budget per probe; on expiry SendAsync throws and the catch below
                // marks the endpoint Dead.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                
                using var response = await _httpClient.SendAsync(request, cts.Token);
                stopwatch.Stop();
                
                endpoint.ConnectionSpeedMs = stopwatch.ElapsedMilliseconds;
                // Any non-2xx answer, such as 403 or 404, counts as Unhealthy rather than Dead,
                // because the endpoint did respond.
                endpoint.HealthStatus = response.IsSuccessStatusCode 
                    ? S3EndpointHealth.Healthy 
                    : S3EndpointHealth.Unhealthy;
                endpoint.LastHealthCheck = DateTime.UtcNow;
                
                _logger.LogDebug("S3 endpoint {Name} connection speed: {Speed}ms, status: {Status}", 
                    endpoint.Name, endpoint.ConnectionSpeedMs, endpoint.HealthStatus);
            }
            catch (Exception ex)
            {
                // long.MaxValue makes a failed endpoint the slowest possible, so it sorts after
                // every timed endpoint with the same health and priority.
                endpoint.ConnectionSpeedMs = long.MaxValue;
                endpoint.HealthStatus = S3EndpointHealth.Dead;
                endpoint.LastHealthCheck = DateTime.UtcNow;
                
                _logger.LogWarning(ex, "Failed to test connection speed for S3 endpoint {Name}", endpoint.Name);
            }
        });
        
        // The sort below has to wait for every probe, since it reads the fields the probes write.
        await Task.WhenAll(tasks);
        
        // Sort endpoints by health, then priority, then connection speed (fastest first)
        lock (_endpointsLock)
        {
            // Ascending on three keys: health by the enum's underlying value, then Priority with
            // lower values first, then latency. Example: two endpoints with equal health and
            // Priority 1, timed at 40 ms and 90 ms, end up with the 40 ms one first. List.Sort is
            // unstable, so entries equal on all three keys may swap.
            _endpoints.Sort((a, b) => 
            {
                // First sort by health status
                var healthComparison = a.HealthStatus.CompareTo(b.HealthStatus);
                if (healthComparison != 0) return healthComparison;
                
                // Then by priority
                var priorityComparison = a.Priority.CompareTo(b.Priority);
                if (priorityComparison != 0) return priorityComparison;
                
                // Finally by connection speed
                return a.ConnectionSpeedMs.CompareTo(b.ConnectionSpeedMs);
            });
        }
        
        _logger.LogInformation("S3 endpoints sorted by performance");
    }

    /// <summary>
    /// Gets healthy S3 endpoints for CDN operations
    /// </summary>
    public List<S3Endpoint> GetHealthyEndpoints()
    {
        lock (_endpointsLock)
        {
            // Filters the current order, so healthy endpoints come back in their sorted priority
            // and latency order.
            return _endpoints.Where(e => e.HealthStatus == S3EndpointHealth.Healthy).ToList();
        }
    }

    /// <summary>
    /// Gets all S3 endpoints regardless of health
    /// </summary>
    public List<S3Endpoint> GetAllEndpoints()
    {
        lock (_endpointsLock)
        {
            // Returns a new list, so callers can iterate or change it without the lock and without
            // changing the stored order.
            return _endpoints.ToList();
        }
    }

    /// <summary>
    /// Fetches content from an S3 endpoint over HTTP
    /// </summary>
    public async Task<byte[]?> FetchContentAsync(S3Endpoint endpoint, string key)
    {
        try
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            // Construct S3 URL for HTTP fetch
            var s3Url = $"{endpoint.Endpoint.TrimEnd('/')}/{endpoint.Bucket}/{key}";
            
            // The URL is path-style: an Endpoint of "E/" with Bucket "assets" and key "img/a.png"
            // gives "E/assets/img/a.png".
            using var request = new HttpRequestMessage(HttpMethod.Get, s3Url);
            // Thirty seconds; on expiry SendAsync throws and the catch below marks the endpoint
            // Dead.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            
            using var response = await _httpClient.SendAsync(request, cts.Token);
            stopwatch.Stop();
            
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsByteArrayAsync();
                
                // Update endpoint performance metrics
                endpoint.ConnectionSpeedMs = Math.Min(endpoint.ConnectionSpeedMs, stopwatch.ElapsedMilliseconds);
                // ConnectionSpeedMs keeps the best time seen: with 120 stored, a 300 ms fetch
                // leaves 120, while after a failed probe stored long.MaxValue a 300 ms fetch
                // brings it down to 300. A success also restores Healthy status.
                endpoint.HealthStatus = S3EndpointHealth.Healthy;
                endpoint.LastHealthCheck = DateTime.UtcNow;
                
                _logger.LogDebug("Successfully fetched content from S3 endpoint {Name}, key: {Key}, size: {Size} bytes, time: {Time}ms", 
                    endpoint.Name, key, content.Length, stopwatch.ElapsedMilliseconds);
                    
                return content;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A missing key leaves the endpoint's health untouched, since the endpoint did
                // answer.
                _logger.LogDebug("Content not found in S3 endpoint {Name}, key: {Key}", endpoint.Name, key);
                return null;
            }
            else
            {
                _logger.LogWarning("Failed to fetch content from S3 endpoint {Name}, key: {Key}, status: {Status}", 
                    endpoint.Name, key, response.StatusCode);
                
                // Other failures, such as 403 or 500, mark the endpoint Unhealthy but leave its
                // latency as it was.
                endpoint.HealthStatus = S3EndpointHealth.Unhealthy;
                endpoint.LastHealthCheck = DateTime.UtcNow;
                
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception while fetching content from S3 endpoint {Name}, key: {Key}", endpoint.Name, key);
            
            // Exceptions, timeouts included, mark the endpoint Dead; the next probe run can
            // restore its status.
            endpoint.HealthStatus = S3EndpointHealth.Dead;
            endpoint.LastHealthCheck = DateTime.UtcNow;
            
            return null;
        }
    }

    /// <summary>
    /// Stores content in an S3 endpoint over HTTP
    /// </summary>
    public async Task<bool> StoreContentAsync(S3Endpoint endpoint, string key, byte[] content, string contentType = "application/octet-stream")
    {
        try
        {
            // Construct S3 URL for HTTP PUT
            var s3Url = $"{endpoint.Endpoint.TrimEnd('/')}/{endpoint.Bucket}/{key}";
            
            using var request = new HttpRequestMessage(HttpMethod.Put, s3Url);
            // The whole byte array goes out as one body with the given Content-Type,
            // application/octet-stream by default.
            request.Content = new ByteArrayContent(content);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var response = await _httpClient.SendAsync(request, cts.Token);
            
            // Unlike fetches, store results never change the endpoint's health, timestamp or
            // latency.
            if (response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Successfully stored content in S3 endpoint {Name}, key: {Key}, size: {Size} bytes", 
                    endpoint.Name, key, content.Length);
                return true;
            }
            else
            {
                _logger.LogWarning("Failed to store content in S3 endpoint {Name}, key: {Key}, status: {Status}", 
                    endpoint.Name, key, response.StatusCode);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception while storing content in S3 endpoint {Name}, key: {Key}", endpoint.Name, key);
            return false;
        }
    }

    /// <summary>
    /// Deletes content from an S3 endpoint over HTTP
    /// </summary>
    public async Task<bool> DeleteContentAsync(S3Endpoint endpoint, string key)
    {
        try
        {
            // Construct S3 URL for HTTP DELETE
            var s3Url = $"{endpoint.Endpoint.TrimEnd('/')}/{endpoint.Bucket}/{key}";
            
            using var request = new HttpRequestMessage(HttpMethod.Delete, s3Url);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            
            using var response = await _httpClient.SendAsync(request, cts.Token);
            
            if (response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Successfully deleted content from S3 endpoint {Name}, key: {Key}", endpoint.Name, key);
                return true;
            }
            else
            {
                _logger.LogWarning("Failed to delete content from S3 endpoint {Name}, key: {Key}, status: {Status}", 
                    endpoint.Name, key, response.StatusCode);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception while deleting content from S3 endpoint {Name}, key: {Key}", endpoint.Name, key);
            return false;
        }
    }

    /// <summary>
    /// Invalidates CDN cache for specific content across S3 endpoints
    /// </summary>
    public async Task InvalidateCacheAsync(string key)
    {
        var tasks = GetAllEndpoints().Select(async endpoint =>
        {
            try
            {
                // Deletes the key from every loaded endpoint, whatever its health;
                // DeleteContentAsync logs its own failures, and its bool result is not collected
                // here.
                await DeleteContentAsync(endpoint, key);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to invalidate cache for key {Key} in S3 endpoint {Name}", key, endpoint.Name);
            }
        });
        
        // Completion is logged once all deletes finish, whether or not each one succeeded.
        await Task.WhenAll(tasks);
        _logger.LogInformation("Cache invalidation completed for key: {Key}", key);
    }
}
