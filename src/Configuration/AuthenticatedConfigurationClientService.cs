/*
 * Fetches configuration for one neuron from a remote server over HTTP using a bearer token, then
 * layers it over the local IConfiguration. All settings are read once in the constructor.
 * FetchAndMergeConfigurationAsync calls FetchConfigurationAsync, which first calls
 * EnsureValidTokenAsync to obtain or renew a token and then posts the request. The token fields
 * are shared across calls, and a one-slot semaphore guards the check-and-renew step. The returned
 * tree is flattened into colon-separated keys so it can be added as an in-memory configuration
 * layer.
 */
using TorroZo.Common.Kortex.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace TorroZo.Services.Kortex.Configuration;

public class AuthenticatedConfigurationClientService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<AuthenticatedConfigurationClientService> _logger;
    private readonly IConfiguration _configuration;
    private readonly string _neuronId;
    private readonly string _environment;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _kortexServer;
    private readonly string _baseUrl;
    
    /// <summary>
    /// Only AuthenticateAsync and RefreshTokenAsync write these three fields.
    /// </summary>
    private string? _accessToken;
    private string? _refreshToken;
    /// <summary>
    /// Starts at MinValue, so the first EnsureValidTokenAsync call always treats the token as
    /// expired, even before checking _accessToken.
    /// </summary>
    private DateTime _tokenExpiry = DateTime.MinValue;
    /// <summary>
    /// Lets one caller at a time into EnsureValidTokenAsync. A second concurrent caller waits, then
    /// finds the fresh token and skips renewal instead of authenticating again.
    /// </summary>
    private readonly SemaphoreSlim _tokenSemaphore = new(1, 1);

    public AuthenticatedConfigurationClientService(
        HttpClient httpClient,
        ILogger<AuthenticatedConfigurationClientService> logger,
        IConfiguration configuration)
    {
        _httpClient = httpClient;
        _logger = logger;
        _configuration = configuration;
        // This variant reads the instance ID from torrozo:application:neuronId, unlike the
        // unauthenticated service. Construction throws if it or any credential or server setting
        // is missing.
        _neuronId = _configuration["torrozo:application:neuronId"] 
            ?? throw new InvalidOperationException("Neuron ID not configured");
        // DOTNET_ENVIRONMENT takes precedence over the configured environment. "Development" is
        // used only when both are absent.
        _environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                       ?? _configuration["torrozo:neurons:current:environment"] ?? "Development";
        _clientId = _configuration["torrozo:platform:iam:clientId"] 
            ?? throw new InvalidOperationException("Client ID not configured");
        _clientSecret = _configuration["torrozo:platform:iam:clientSecret"] 
            ?? throw new InvalidOperationException("Client Secret not configured");
        _kortexServer = _configuration["torrozo:platform:kortexServer"] 
            ?? throw new InvalidOperationException("Kortex server not configured");
        
        // Determine if localhost or remote
        _baseUrl = _kortexServer.Contains("localhost") 
            ? $"http://{_kortexServer}"
            : $"https://{_kortexServer}";
    }

    /// <summary>
    /// Fetches configuration from Kortex server with authentication
    /// </summary>
    public async Task<ConfigurationResponse?> FetchConfigurationAsync(List<string>? sections = null)
    {
        // Returns null on a failed status after the retry, or on any exception, including
        // authentication failures thrown from EnsureValidTokenAsync. When the HTTP call succeeds,
        // the deserialized response is returned even if its Success is false. A null sections
        // argument sends an empty list.
        try
        {
            // Ensure we have valid authentication
            await EnsureValidTokenAsync();
            
            // The client ID and secret travel in the JSON body as well as behind the bearer
            // header.
            var request = new ConfigurationRequest
            {
                NeuronId = _neuronId,
                Environment = _environment,
                ClientId = _clientId,
                ClientSecret = _clientSecret,
                RequestedSections = sections ?? []
            };

            _logger.LogInformation("Fetching configuration for neuron {NeuronId} from {KortexServer}", 
                _neuronId, _kortexServer);

            var json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            
            // Add authorization header
            _httpClient.DefaultRequestHeaders.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
            
            // The header was set on the client's DefaultRequestHeaders, so it also goes out on
            // every later request through this HttpClient, including the token endpoints.
            var response = await _httpClient.PostAsync($"{_baseUrl}/api/configuration/get", content);
            
            if (!response.IsSuccessStatusCode)
            {
                // Only a 401 earns one retry: RefreshTokenAsync gets a new token, falling back to
                // full authentication, and the header is replaced before reposting. Any other
                // error status, or a second failure, reaches the null return below.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    _logger.LogWarning("Authentication failed, attempting to refresh token");
                    await RefreshTokenAsync();
                    
                    // Retry the request with new token
                    _httpClient.DefaultRequestHeaders.Authorization = 
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
                    response = await _httpClient.PostAsync($"{_baseUrl}/api/configuration/get", content);
                }
                
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Failed to fetch configuration. Status: {StatusCode}, Reason: {ReasonPhrase}", 
                        response.StatusCode, response.ReasonPhrase);
                    return null;
                }
            }

            var jsonResponse = await response.Content.ReadAsStringAsync();
            // Property names bind case-insensitively, so "success" and "Success" both map to
            // Success.
            var result = JsonSerializer.Deserialize<ConfigurationResponse>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A body of JSON null deserializes to null. That case is logged as a failure and
            // returned as null.
            if (result?.Success == true)
            {
                _logger.LogInformation("Successfully fetched configuration for neuron {NeuronId}", _neuronId);
            }
            else
            {
                _logger.LogError("Configuration fetch failed: {ErrorMessage}", result?.ErrorMessage);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching configuration for neuron {NeuronId}", _neuronId);
            return null;
        }
    }

    /// <summary>
    /// Creates a merged configuration that combines local and remote settings
    /// </summary>
    public async Task<IConfiguration> FetchAndMergeConfigurationAsync(List<string>? sections = null)
    {
        try
        {
            // Any fetch that returns null, has Success not true, or has a null Configuration
            // leaves the caller with the untouched local configuration.
            var remoteConfig = await FetchConfigurationAsync(sections);
            
            if (remoteConfig?.Success != true || remoteConfig.Configuration == null)
            {
                _logger.LogWarning("Failed to fetch configuration, using local configuration only");
                return _configuration;
            }

            // Flatten remote configuration into key-value pairs
            var remoteData = new Dictionary<string, string?>();
            // Remote keys are rooted at "torrozo", so a remote {"db":{"port":5432}} becomes
            // torrozo:db:port = "5432".
            FlattenConfiguration(remoteConfig.Configuration, remoteData, "torrozo");
            
            // Sources added later win on duplicate keys. Each flattened remote key therefore
            // replaces the local value at the same path, while local keys absent remotely stay
            // visible.
            var builder = new ConfigurationBuilder();
            
            // Add local configuration first (with defaults)
            builder.AddConfiguration(_configuration);
            
            // Remote configuration overrides local
            builder.AddInMemoryCollection(remoteData!);
            
            return builder.Build();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error merging configuration for neuron {NeuronId}", _neuronId);
            // Exceptions from flattening or building also fall back to the local configuration
            // rather than propagating.
            return _configuration;
        }
    }

    /// <summary>
    /// Ensures we have a valid access token, refreshing if necessary
    /// </summary>
    private async Task EnsureValidTokenAsync()
    {
        // Release sits in finally, so a throwing AuthenticateAsync does not leave later callers
        // waiting forever.
        await _tokenSemaphore.WaitAsync();
        
        try
        {
            // Renews five minutes before expiry: a token with 4 minutes left is renewed, one with
            // 6 minutes left is reused.
            if (string.IsNullOrEmpty(_accessToken) || _tokenExpiry <= DateTime.UtcNow.AddMinutes(5))
            {
                // The refresh token is null on the first call, and after a failed refresh clears
                // it. In that case the client-credentials grant is used instead of a refresh.
                if (string.IsNullOrEmpty(_refreshToken))
                {
                    // Need to do initial authentication
                    await AuthenticateAsync();
                }
                else
                {
                    // Try to refresh the token
                    await RefreshTokenAsync();
                }
            }
        }
        finally
        {
            _tokenSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Initial authentication using client credentials
    /// </summary>
    private async Task AuthenticateAsync()
    {
        // Posts a form-encoded client_credentials grant. It throws InvalidOperationException on a
        // non-success status or a null deserialized body. Every exception is logged and rethrown,
        // so the caller sees the failure.
        try
        {
            _logger.LogInformation("Authenticating with Kortex server for neuron {NeuronId}", _neuronId);
            
            var authRequest = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new("grant_type", "client_credentials"),
                new("client_id", _clientId),
                new("client_secret", _clientSecret)
            });
            
            var response = await _httpClient.PostAsync($"{_baseUrl}/auth/token", authRequest);
            
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("Authentication failed. Status: {StatusCode}, Error: {Error}", 
                    response.StatusCode, errorContent);
                throw new InvalidOperationException($"Authentication failed: {response.StatusCode}");
            }
            
            var jsonResponse = await response.Content.ReadAsStringAsync();
            var authResponse = JsonSerializer.Deserialize<TorroZo.Common.Security.AuthTokenResponse>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            
            if (authResponse == null)
            {
                throw new InvalidOperationException("Failed to deserialize authentication response");
            }
            
            _accessToken = authResponse.AccessToken;
            // If the server returns a null or empty refresh token, the next renewal takes the
            // client-credentials path again.
            _refreshToken = authResponse.RefreshToken;
            // ExpiresIn is seconds from now. For example, 3600 sets the expiry one hour after the
            // response is read, so EnsureValidTokenAsync renews it after 55 minutes.
            _tokenExpiry = DateTime.UtcNow.AddSeconds(authResponse.ExpiresIn);
            
            _logger.LogInformation("Successfully authenticated with Kortex server");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during authentication with Kortex server");
            throw;
        }
    }
    
    /// <summary>
    /// Refreshes the access token using refresh token or re-authenticates if refresh fails
    /// </summary>
    private async Task RefreshTokenAsync()
    {
        // Exceptions, including a null refresh body, clear the refresh token and authenticate. Any
        // exception thrown by that final AuthenticateAsync propagates to the caller.
        try
        {
            if (string.IsNullOrEmpty(_refreshToken))
            {
                _logger.LogWarning("No refresh token available, re-authenticating");
                await AuthenticateAsync();
                return;
            }
            
            _logger.LogInformation("Refreshing access token for neuron {NeuronId}", _neuronId);
            
            // The refresh grant sends the client ID but not the secret.
            var refreshRequest = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new("grant_type", "refresh_token"),
                new("refresh_token", _refreshToken),
                new("client_id", _clientId)
            });
            
            var response = await _httpClient.PostAsync($"{_baseUrl}/auth/refresh", refreshRequest);
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Token refresh failed, re-authenticating");
                // Cleared first so that, if AuthenticateAsync throws, later renewals do not retry
                // the rejected refresh token.
                _refreshToken = null;
                await AuthenticateAsync();
                return;
            }
            
            var jsonResponse = await response.Content.ReadAsStringAsync();
            var authResponse = JsonSerializer.Deserialize<TorroZo.Common.Security.AuthTokenResponse>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            
            if (authResponse == null)
            {
                throw new InvalidOperationException("Failed to deserialize token refresh response");
            }
            
            _accessToken = authResponse.AccessToken;
            // The stored refresh token is replaced by whatever the server returns, so a rotated
            // token is picked up.
            _refreshToken = authResponse.RefreshToken;
            _tokenExpiry = DateTime.UtcNow.AddSeconds(authResponse.ExpiresIn);
            
            _logger.LogInformation("Successfully refreshed access token");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during token refresh, re-authenticating");
            _refreshToken = null;
            await AuthenticateAsync();
        }
    }

    /// <summary>
    /// Converts the deserialized configuration object into colon-delimited keys, overwriting on
    /// duplicate keys. A string is an IEnumerable of char, a value type, so it fails the
    /// IEnumerable&lt;object?&gt; test and is stored whole via ToString. For example, a List
    /// holding "x" and "y" under "torrozo:hosts" gives torrozo:hosts:0 = "x" and torrozo:hosts:1 =
    /// "y". A null leaf becomes an empty string.
    /// </summary>
    private void FlattenConfiguration(object? config, Dictionary<string, string?> result, string prefix)
    {
        if (config is JsonElement jsonElement)
        {
            FlattenJsonElement(jsonElement, result, prefix);
            return;
        }

        if (config is Dictionary<string, object?> dict)
        {
            foreach (var kvp in dict)
            {
                var key = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}:{kvp.Key}";
                FlattenConfiguration(kvp.Value, result, key);
            }
        }
        else if (config is IEnumerable<object?> enumerable)
        {
            int index = 0;
            foreach (var item in enumerable)
            {
                var key = $"{prefix}:{index}";
                FlattenConfiguration(item, result, key);
                index++;
            }
        }
        else
        {
            result[prefix] = config?.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Uses the same key scheme for JsonElement trees. Numbers keep their raw JSON text, and
    /// booleans become "True" or "False". An empty object or array adds no key at all.
    /// </summary>
    private void FlattenJsonElement(JsonElement element, Dictionary<string, string?> result, string prefix)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var key = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}:{property.Name}";
                    FlattenJsonElement(property.Value, result, key);
                }
                break;
            case JsonValueKind.Array:
                int index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    var key = $"{prefix}:{index}";
                    FlattenJsonElement(item, result, key);
                    index++;
                }
                break;
            case JsonValueKind.String:
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                result[prefix] = element.ToString();
                break;
            case JsonValueKind.Null:
                result[prefix] = string.Empty;
                break;
        }
    }
    
    /// <summary>
    /// After this call, the semaphore is disposed and any further EnsureValidTokenAsync call throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _tokenSemaphore?.Dispose();
    }
}
