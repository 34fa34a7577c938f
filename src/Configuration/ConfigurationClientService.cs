/*
 * Fetches configuration for one neuron from a remote server, with client credentials sent only in
 * the request body, and layers it over the local IConfiguration. The constructor reads the neuron
 * ID, environment and credentials once, while the server name is read again on each fetch.
 * FetchAndMergeConfigurationAsync calls FetchConfigurationAsync, flattens the returned tree into
 * colon-separated keys, and adds them as an in-memory source above the local configuration. After
 * construction, failures are logged and turn into null or the local configuration instead of
 * exceptions.
 */
using TorroZo.Common.Kortex.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace TorroZo.Services.Kortex.Configuration;

public class ConfigurationClientService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ConfigurationClientService> _logger;
    private readonly IConfiguration _configuration;
    private readonly string _neuronId;
    private readonly string _environment;
    private readonly string _clientId;
    private readonly string _clientSecret;

    public ConfigurationClientService(
        HttpClient httpClient,
        ILogger<ConfigurationClientService> logger,
        IConfiguration configuration)
    {
        _httpClient = httpClient;
        _logger = logger;
        _configuration = configuration;
        // Unlike the authenticated variant, the instance ID comes from
        // torrozo:neurons:current:neuronId. Construction throws when it or a credential is
        // missing.
        _neuronId = _configuration["torrozo:neurons:current:neuronId"] 
            ?? throw new InvalidOperationException("Neuron ID not configured");
        // DOTNET_ENVIRONMENT takes precedence over the configured environment. "Development" is
        // used only when both are absent.
        _environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                       ?? _configuration["torrozo:neurons:current:environment"] ?? "Development";
        _clientId = _configuration["torrozo:platform:iam:clientId"] 
            ?? throw new InvalidOperationException("Client ID not configured");
        _clientSecret = _configuration["torrozo:platform:iam:clientSecret"] 
            ?? throw new InvalidOperationException("Client Secret not configured");
    }

    /// <summary>
    /// Fetches configuration from Kortex server
    /// </summary>
    public async Task<ConfigurationResponse?> FetchConfigurationAsync(List<string>? sections = null)
    {
        // The server setting is read on every call, so a missing value ends in the catch below as
        // a logged error and a null result rather than a constructor failure.
        try
        {
            // Get Kortex server from configuration - it IS the server name
            var configuredKortexServer = _configuration["torrozo:platform:kortexServer"] 
                ?? throw new InvalidOperationException("Kortex server not configured");
            
            // Determine if localhost or remote
            var kortexBaseUrl = $"https://{configuredKortexServer}";
            if (configuredKortexServer.Contains("localhost"))
            {
                kortexBaseUrl = $"http://{configuredKortexServer}";
            }
            
            // The client ID and secret in this body are the only credentials sent. No
            // authorization header is set.
            var request = new ConfigurationRequest
            {
                NeuronId = _neuronId,
                Environment = _environment,
                ClientId = _clientId,
                ClientSecret = _clientSecret,
                RequestedSections = sections ?? []
            };

            _logger.LogInformation("Fetching configuration for neuron {NeuronId} from {KortexServer}", 
                _neuronId, configuredKortexServer);

            var json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync($"{kortexBaseUrl}/api/configuration/get", content);
            
            // Any non-success status, including 401, returns null with no retry.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to fetch configuration. Status: {StatusCode}, Reason: {ReasonPhrase}", 
                    response.StatusCode, response.ReasonPhrase);
                return null;
            }

            var jsonResponse = await response.Content.ReadAsStringAsync();
            // Property names bind case-insensitively.
            var result = JsonSerializer.Deserialize<ConfigurationResponse>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A body of JSON null deserializes to null. It is logged as a failure and returned as
            // null.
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
            // Network errors, JSON errors and the missing-server exception all end here as null.
            _logger.LogError(ex, "Error fetching configuration for neuron {NeuronId}", _neuronId);
            return null;
        }
    }

    /// <summary>
    /// Fetches configuration and creates a merged configuration that combines local and remote settings
    /// </summary>
    public async Task<IConfiguration> FetchAndMergeConfigurationAsync(List<string>? sections = null)
    {
        try
        {
            var remoteConfig = await FetchConfigurationAsync(sections);
            
            // A null result, a Success that is not true, or a null Configuration all return the
            // local configuration unchanged.
            if (remoteConfig?.Success != true || remoteConfig.Configuration == null)
            {
                _logger.LogWarning("Failed to fetch configuration, using local configuration only");
                return _configuration;
            }

            // Flatten remote configuration into key-value pairs
            var remoteData = new Dictionary<string, string?>();
            // Remote keys are placed under "torrozo", so remote {"a":{"b":1}} becomes
            // torrozo:a:b = "1".
            FlattenConfiguration(remoteConfig.Configuration, remoteData, "torrozo");
            
            // Create a memory configuration source with the remote configuration
            var memoryConfigSource = new Microsoft.Extensions.Configuration.Memory.MemoryConfigurationSource
            {
                InitialData = remoteData
            };
            
            // Build configuration with proper layering
            // Order matters: later sources override earlier ones
            return new ConfigurationBuilder()
                .AddConfiguration(_configuration)      // 1. Local config as base layer
                .Add(memoryConfigSource)               // 2. Remote config overrides local
                .Build();
        }
        catch (Exception ex)
        {
            // Flattening or build errors also fall back to the local configuration.
            _logger.LogError(ex, "Error merging configuration for neuron {NeuronId}", _neuronId);
            return _configuration;
        }
    }

    /// <summary>
    /// Walks the deserialized object: dictionaries add ":key", other IEnumerable&lt;object?&gt; add
    /// ":0", ":1" and so on, and leaves store ToString, with null stored as an empty string.
    /// Strings are IEnumerable of char, not IEnumerable&lt;object?&gt;, so they are stored whole. A
    /// later duplicate key overwrites an earlier one.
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
    /// Uses the same scheme for JsonElement trees. Numbers keep their raw JSON text, booleans
    /// become "True" or "False", and null becomes an empty string. An empty object or array
    /// contributes no key.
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
}
