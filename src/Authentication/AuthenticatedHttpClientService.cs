/*
 * Sends HTTP requests to other services with a client obtained fresh from
 * TorroZoAuthenticationService for each call, and logs what happened. Each verb method builds a
 * client, sends one request, logs the status code at debug level and disposes the client before
 * returning. The response is not disposed here, so the caller owns it. SendWithRetryAsync runs a
 * caller-supplied request against a new client on each pass. It refreshes the token at most once,
 * on a first-attempt 401, and backs off exponentially on HttpRequestException.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Authentication;

/// <summary>
/// HTTP client wrapper that provides authenticated requests to other TorroZo services
/// </summary>
public class AuthenticatedHttpClientService
{
    /// <summary>
    /// Builds every client this class uses and performs the token refresh in SendWithRetryAsync.
    /// </summary>
    private readonly TorroZoAuthenticationService _authService;
    private readonly ILogger<AuthenticatedHttpClientService> _logger;

    public AuthenticatedHttpClientService(TorroZoAuthenticationService authService, ILogger<AuthenticatedHttpClientService> logger)
    {
        _authService = authService;
        _logger = logger;
    }

    /// <summary>
    /// Creates an authenticated HTTP client
    /// </summary>
    public async Task<HttpClient> CreateClientAsync()
    {
        try
        {
            return await _authService.CreateAuthenticatedHttpClientAsync();
        }
        catch (Exception ex)
        {
            // The failure is logged here and rethrown with a bare throw, so callers see the
            // original exception and stack trace.
            _logger.LogError(ex, "Failed to create authenticated HTTP client");
            throw;
        }
    }

    /// <summary>
    /// Makes an authenticated GET request
    /// </summary>
    public async Task<HttpResponseMessage> GetAsync(string requestUri)
    {
        // The client is disposed when the method returns. With the default completion option the
        // response body has already been read, so the returned response stays usable.
        using var client = await CreateClientAsync();
        var response = await client.GetAsync(requestUri);
        
        _logger.LogDebug("GET request to {Uri} returned {StatusCode}", requestUri, response.StatusCode);
        return response;
    }

    /// <summary>
    /// Makes an authenticated POST request
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content)
    {
        using var client = await CreateClientAsync();
        var response = await client.PostAsync(requestUri, content);
        
        _logger.LogDebug("POST request to {Uri} returned {StatusCode}", requestUri, response.StatusCode);
        return response;
    }

    /// <summary>
    /// Makes an authenticated PUT request
    /// </summary>
    public async Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content)
    {
        using var client = await CreateClientAsync();
        var response = await client.PutAsync(requestUri, content);
        
        _logger.LogDebug("PUT request to {Uri} returned {StatusCode}", requestUri, response.StatusCode);
        return response;
    }

    /// <summary>
    /// Makes an authenticated DELETE request
    /// </summary>
    public async Task<HttpResponseMessage> DeleteAsync(string requestUri)
    {
        using var client = await CreateClientAsync();
        var response = await client.DeleteAsync(requestUri);
        
        _logger.LogDebug("DELETE request to {Uri} returned {StatusCode}", requestUri, response.StatusCode);
        return response;
    }

    /// <summary>
    /// Makes an authenticated request with custom retry logic
    /// </summary>
    public async Task<HttpResponseMessage> SendWithRetryAsync(
        Func<HttpClient, Task<HttpResponseMessage>> requestFunc, 
        int maxRetries = 3)
    {
        var attempts = 0;
        
        // Trace with maxRetries = 3: a 401 on pass 0 refreshes and continues with attempts = 1.
        // HttpRequestException on pass 1 waits 4 s, and one on pass 2 propagates. If maxRetries <=
        // 0, no request is made and the InvalidOperationException below is thrown at once.
        while (attempts < maxRetries)
        {
            try
            {
                using var client = await CreateClientAsync();
                var response = await requestFunc(client);
                
                // If we get 401, try refreshing the token once
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempts == 0)
                {
                    _logger.LogWarning("Received 401 Unauthorized, refreshing token and retrying");
                    // The discarded 401 response is released before the next pass creates a new
                    // client.
                    response.Dispose();
                    await _authService.RefreshTokenAsync();
                    // The refresh uses up one attempt and retries without any delay.
                    attempts++;
                    continue;
                }
                
                return response;
            }
            catch (HttpRequestException ex) when (attempts < maxRetries - 1)
            {
                attempts++;
                // attempts has already been incremented, so the first network failure waits 2^1 =
                // 2 s and the second waits 2^2 = 4 s.
                var delay = TimeSpan.FromSeconds(Math.Pow(2, attempts));
                _logger.LogWarning(ex, "HTTP request failed on attempt {Attempt}, retrying in {Delay}s", attempts, delay.TotalSeconds);
                await Task.Delay(delay);
            }
        }
        
        // Reached when maxRetries <= 0, or when a first-attempt 401 uses up the only attempt, for
        // example with maxRetries = 1.
        throw new InvalidOperationException($"Request failed after {maxRetries} attempts");
    }
}
