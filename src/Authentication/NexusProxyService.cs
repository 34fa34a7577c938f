/*
 * Forwards token issue, token refresh and JWT validation requests to a remote authentication
 * service whose instances are found through the load balancer. Each public call first asks
 * GetHealthyNexusTargetAsync for one target picked round-robin. It then builds an http URL from
 * that target's host and port, posts with a named HttpClient and wraps the reply in a
 * NexusAuthResponse or NexusValidationResponse. Validation also reads and writes a distributed
 * cache keyed by a SHA-256 hash of the JWT, so a repeated check of the same token can skip the
 * network. Errors are logged and turned into failure responses or null rather than thrown to
 * callers.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Services.Kortex.LoadBalancing;

namespace TorroZo.Services.Kortex.Authentication;

/// <summary>
/// Service for proxying authentication requests to the centralized Nexus authentication service.
/// Routes through the load balancer to select a healthy Nexus instance.
/// </summary>
public class NexusProxyService(
    LoadBalancingService loadBalancingService,
    IHttpClientFactory httpClientFactory,
    IDistributedCache cache,
    IConfiguration configuration,
    ILogger<NexusProxyService> logger)
    : IOEliteService
{
    /// <summary>
    /// The load balancer is queried by this domain name (setting TorroZo:Nexus:Domain) to find sign-in service instances.
    /// </summary>
    private string NexusDomain => configuration["TorroZo:Nexus:Domain"] ?? "dev.nexus.torrozo.io";
    /// <summary>
    /// Upper limit on how long a validated token stays cached; CacheValidationAsync lowers it when
    /// the token expires sooner, so a token with 2 minutes left is cached for 2 minutes, not 5.
    /// </summary>
    private const int CacheExpirationMinutes = 5;
    
    /// <summary>
    /// Nothing needs preparing here; it only logs and returns a completed task.
    /// </summary>
    public Task InitializeAsync()
    {
        logger.LogInformation("NexusProxyService initialized - authentication proxying to Nexus via load balancer");
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Proxy an OAuth token request to Nexus
    /// Routes through the load balancer
    /// </summary>
    public async Task<NexusAuthResponse> ProxyTokenRequestAsync(Dictionary<string, string> formData)
    {
        // Every failure path returns a NexusAuthResponse with Success false and an ErrorCode, so
        // callers branch on Success instead of catching exceptions.
        try
        {
            // Get healthy Nexus target via load balancing
            var nexusTarget = await GetHealthyNexusTargetAsync();
            // A null target covers both an empty target list and a load balancer error, because
            // GetHealthyNexusTargetAsync returns null in each case; StatusCode stays 0 on this
            // path.
            if (nexusTarget == null)
            {
                logger.LogError("No healthy Nexus instances available for authentication");
                return new NexusAuthResponse
                {
                    Success = false,
                    ErrorCode = "nexus_unavailable",
                    ErrorDescription = "Authentication service temporarily unavailable"
                };
            }
            
            // Plain http to the chosen host and port, with /auth/token appended for every target.
            var nexusUrl = $"http://{nexusTarget.Host}:{nexusTarget.Port}/auth/token";
            
            logger.LogDebug("Proxying token request to Nexus: {Target}", nexusUrl);
            
            // The client comes from the factory under the name "NexusProxy", so any settings
            // registered for that name apply to these calls.
            using var httpClient = httpClientFactory.CreateClient("NexusProxy");
            
            // Create form content to send to Nexus
            var formContent = new FormUrlEncodedContent(formData);

            // The body is read whatever the status, so a failing reply's body still reaches the
            // caller.
            var response = await httpClient.PostAsync(nexusUrl, formContent);
            var responseBody = await response.Content.ReadAsStringAsync();
            
            // On a 2xx reply the body and content type are passed through unchanged, so the caller
            // can relay the upstream reply; ContentType falls back to application/json when the
            // reply declares none.
            if (response.IsSuccessStatusCode)
            {
                logger.LogInformation("Successfully proxied authentication to Nexus ({Host})", nexusTarget.Host);
                return new NexusAuthResponse
                {
                    Success = true,
                    StatusCode = (int)response.StatusCode,
                    Body = responseBody,
                    ContentType = response.Content.Headers.ContentType?.ToString() ?? "application/json"
                };
            }
            else
            {
                // A non-2xx reply keeps its status and body next to the fixed error code, so the
                // caller can still relay the upstream error detail.
                logger.LogWarning("Nexus authentication failed: {StatusCode}", response.StatusCode);
                return new NexusAuthResponse
                {
                    Success = false,
                    StatusCode = (int)response.StatusCode,
                    Body = responseBody,
                    ErrorCode = "nexus_auth_failed",
                    ErrorDescription = "Authentication failed"
                };
            }
        }
        catch (HttpRequestException ex)
        {
            // This catch comes before the general one, so connection failures are reported as
            // "network_error" rather than "internal_error".
            logger.LogError(ex, "HTTP error proxying authentication to Nexus");
            return new NexusAuthResponse
            {
                Success = false,
                ErrorCode = "network_error",
                ErrorDescription = "Network error connecting to authentication service"
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error proxying authentication to Nexus");
            return new NexusAuthResponse
            {
                Success = false,
                ErrorCode = "internal_error",
                ErrorDescription = "Internal error during authentication"
            };
        }
    }
    
    /// <summary>
    /// Validate a JWT token with Nexus (with caching)
    /// </summary>
    public async Task<NexusValidationResponse> ValidateJwtTokenAsync(string jwt, bool forceValidation = false)
    {
        // Returns null when no target is found, on a non-2xx reply, on unreadable JSON or on any
        // exception; a parsed reply with Valid false is returned as is and is not cached.
        try
        {
            // Check cache first (unless forced validation)
            if (!forceValidation)
            {
                // With forceValidation true this read is skipped, but a valid result is still
                // written back below, which replaces the cached entry and restarts its lifetime.
                var cachedValidation = await GetCachedValidationAsync(jwt);
                if (cachedValidation != null)
                {
                    logger.LogDebug("JWT validation cache HIT");
                    return cachedValidation;
                }
            }
            
            logger.LogDebug("JWT validation cache MISS - proxying to Nexus");
            
            // Cache miss or forced - get healthy Nexus target via load balancing
            var nexusTarget = await GetHealthyNexusTargetAsync();
            if (nexusTarget == null)
            {
                logger.LogError("No healthy Nexus instances available for JWT validation");
                return null;
            }
            
            var nexusUrl = $"http://{nexusTarget.Host}:{nexusTarget.Port}/auth/validate-token";
            
            using var httpClient = httpClientFactory.CreateClient("NexusProxy");
            
            // The request body is a JSON object with a single property named jwt holding the raw
            // token.
            var validationRequest = new StringContent(
                JsonSerializer.Serialize(new { jwt = jwt }),
                Encoding.UTF8,
                "application/json");
                
            var response = await httpClient.PostAsync(nexusUrl, validationRequest);
            
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Nexus JWT validation failed: {StatusCode}", response.StatusCode);
                return null;
            }
            
            var responseJson = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets a reply with camelCase property names fill these
            // PascalCase properties.
            var validationResult = JsonSerializer.Deserialize<NexusValidationResponse>(responseJson, 
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                
            // Only results with Valid true are cached, so a rejected token is sent to the remote
            // service again on every call.
            if (validationResult?.Valid == true)
            {
                // Cache the successful validation for 5 minutes
                await CacheValidationAsync(jwt, validationResult);
                logger.LogInformation("JWT validated successfully via Nexus, cached for {Minutes} minutes", CacheExpirationMinutes);
            }
            
            return validationResult;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error validating JWT via Nexus");
            return null;
        }
    }
    
    /// <summary>
    /// Proxy a refresh token request to Nexus
    /// </summary>
    public async Task<NexusAuthResponse> ProxyRefreshTokenAsync(Dictionary<string, string> formData)
    {
        // Unlike the token request, Success simply mirrors the HTTP status and a non-2xx reply
        // sets no ErrorCode; only an exception produces "internal_error".
        try
        {
            // Get healthy Nexus target via load balancing
            var nexusTarget = await GetHealthyNexusTargetAsync();
            if (nexusTarget == null)
            {
                return new NexusAuthResponse
                {
                    Success = false,
                    ErrorCode = "nexus_unavailable",
                    ErrorDescription = "Authentication service temporarily unavailable"
                };
            }
            
            var nexusUrl = $"http://{nexusTarget.Host}:{nexusTarget.Port}/auth/refresh";
            
            using var httpClient = httpClientFactory.CreateClient("NexusProxy");
            
            var formContent = new FormUrlEncodedContent(formData);
            var response = await httpClient.PostAsync(nexusUrl, formContent);
            var responseBody = await response.Content.ReadAsStringAsync();
            
            return new NexusAuthResponse
            {
                Success = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                Body = responseBody,
                ContentType = response.Content.Headers.ContentType?.ToString() ?? "application/json"
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error proxying token refresh to Nexus");
            return new NexusAuthResponse
            {
                Success = false,
                ErrorCode = "internal_error",
                ErrorDescription = "Internal error during token refresh"
            };
        }
    }
    
    /// <summary>
    /// Get a healthy Nexus target using the load balancing service
    /// </summary>
    private async Task<TorroZo.Common.Kortex.LoadBalancing.LoadBalancingTarget> GetHealthyNexusTargetAsync()
    {
        try
        {
            // Get targets for the nexus domain
            var targets = await loadBalancingService.GetTargetsForDomainAsync(NexusDomain);
            // An empty or null target list ends the search at once with null.
            if (targets == null || !targets.Any())
            {
                logger.LogError("No Nexus targets configured in load balancer for domain: {Domain}", NexusDomain);
                return null;
            }
            
            // Use load balancing to select a healthy target
            var selectedTargets = await loadBalancingService.SelectTargetsAsync(targets.ToList(), System.Net.IPAddress.Loopback, LoadBalancingStrategy.RoundRobin);
            // Loopback is passed as the client address with the round-robin strategy; the first
            // target returned is used, or null when the selection is empty.
            var healthyTarget = selectedTargets?.FirstOrDefault();
            
            if (healthyTarget == null)
            {
                logger.LogWarning("No healthy Nexus targets available");
            }
            
            return healthyTarget;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error selecting Nexus target from load balancer");
            return null;
        }
    }
    
    /// <summary>
    /// Get cached JWT validation result from distributed cache
    /// </summary>
    private async Task<NexusValidationResponse> GetCachedValidationAsync(string jwt)
    {
        // With no cache supplied, every lookup behaves as a miss.
        if (cache == null)
        {
            return null; // Cache not configured
        }
        
        try
        {
            // The key holds a hash of the token rather than the token itself; a 32-byte SHA-256
            // digest in Base64 gives 44 characters, and CacheValidationAsync builds the same key.
            var cacheKey = $"jwt-validation:{ComputeSha256Hash(jwt)}";
            var cachedData = await cache.GetAsync(cacheKey);
            
            if (cachedData == null)
            {
                return null;
            }
            
            var json = Encoding.UTF8.GetString(cachedData);
            // Default serializer options are used here and in CacheValidationAsync, so the
            // property names written there match the ones read here.
            var validation = JsonSerializer.Deserialize<NexusValidationResponse>(json);
            
            // Check if cached validation is still valid (not expired)
            if (validation?.ExpiresAt > DateTime.UtcNow)
            {
                return validation;
            }
            
            // Cached validation expired - remove it
            await cache.RemoveAsync(cacheKey);
            // Reached when ExpiresAt is past or null (a lifted comparison with null is false), so
            // an entry without an expiry is removed and never served.
            return null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error reading JWT validation from cache");
            // A cache error counts as a miss, so validation falls through to the remote call.
            return null; // Cache error - proceed with fresh validation
        }
    }
    
    /// <summary>
    /// Cache a successful JWT validation result in distributed cache
    /// </summary>
    private async Task CacheValidationAsync(string jwt, NexusValidationResponse validation)
    {
        if (cache == null)
        {
            return; // Cache not configured
        }
        
        try
        {
            var cacheKey = $"jwt-validation:{ComputeSha256Hash(jwt)}";
            var json = JsonSerializer.Serialize(validation);
            var cachedData = Encoding.UTF8.GetBytes(json);
            
            // Cache for shorter of: JWT expiry time or configured cache expiration
            var expiryTime = TimeSpan.FromMinutes(CacheExpirationMinutes);
            
            // If JWT has an expiry time in the validation, respect it
            if (validation.ExpiresAt.HasValue)
            {
                // Example: ExpiresAt 90 seconds ahead gives 1.5 minutes, which is below 5, so the
                // entry lives 90 seconds.
                var jwtExpiry = validation.ExpiresAt.Value - DateTime.UtcNow;
                if (jwtExpiry < expiryTime)
                {
                    expiryTime = jwtExpiry;
                }
            }
            
            var options = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = expiryTime
            };
            
            // AbsoluteExpirationRelativeToNow drops the entry once expiryTime has passed, however
            // often it is read.
            await cache.SetAsync(cacheKey, cachedData, options);
            logger.LogDebug("Cached JWT validation for {Expiry} seconds", expiryTime.TotalSeconds);
        }
        catch (Exception ex)
        {
            // The error is only logged, so the caller still receives the validation result it
            // already has.
            logger.LogWarning(ex, "Error caching JWT validation (non-fatal)");
            // Cache error - continue normally (validation result is still returned)
        }
    }
    
    /// <summary>
    /// Compute SHA256 hash of a string
    /// </summary>
    private static string ComputeSha256Hash(string input)
    {
        // Hashes the UTF-8 bytes, so the same token string always yields the same cache key.
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = sha256.ComputeHash(bytes);
        return Convert.ToBase64String(hash);
    }
}

/// <summary>
/// Response from Nexus authentication proxy
/// </summary>
public class NexusAuthResponse
{
    /// <summary>
    /// Success follows the upstream HTTP result; StatusCode is left at 0 when no reply was
    /// received.
    /// </summary>
    public bool Success { get; set; }
    public int StatusCode { get; set; }
    /// <summary>
    /// Body and ContentType are set only when the upstream replied; ErrorCode and ErrorDescription
    /// are set only on failure paths, and a failed refresh reply leaves them null.
    /// </summary>
    public string Body { get; set; }
    public string ContentType { get; set; }
    public string ErrorCode { get; set; }
    public string ErrorDescription { get; set; }
}

/// <summary>
/// JWT validation response from Nexus
/// </summary>
public class NexusValidationResponse
{
    public bool Valid { get; set; }
    public string ClientId { get; set; }
    public List<string> Scopes { get; set; } = new();
    /// <summary>
    /// ExpiresAt sets both whether a cached entry may be served and how long a new entry is kept.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public string UserId { get; set; }
    public string AccountId { get; set; }
    /// <summary>
    /// Filled by System.Text.Json, so each object value arrives as a JsonElement rather than a
    /// typed value.
    /// </summary>
    public Dictionary<string, object> AdditionalClaims { get; set; }
}
