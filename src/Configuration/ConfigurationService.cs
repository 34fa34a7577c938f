using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Data.Repositories.Kortex.Configuration;
using TorroZo.Restme.Utils;
using System.Text.Json;

namespace TorroZo.Services.Kortex.Configuration;

/// <summary>
/// Service for managing dynamic configuration for Kortex service
/// </summary>
public class ConfigurationService : IOEliteService
{
    /// <summary>
    /// Configuration sets are cached in memory per name, environment and application; writes and
    /// deletes through this class remove the matching entry.
    /// </summary>
    private readonly ConfigurationRepository _configurationRepository;
    private readonly IMemoryCache _cache;
    private readonly ILogger<ConfigurationService> _logger;
    
    public ConfigurationService(
        ConfigurationRepository configurationRepository,
        IMemoryCache cache,
        ILogger<ConfigurationService> logger)
    {
        _configurationRepository = configurationRepository;
        _cache = cache;
        _logger = logger;
    }
    
    /// <summary>
    /// Initialize the configuration service and pre-load frequently used configurations
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Configuration service...");
        
        // Pre-load commonly used configuration sets
        string[] commonConfigSets = ["system.general", "system.security", "system.email", "system.cdn", "system.auth", "system.database"];
        
        // Failures are logged and skipped so that one missing or broken set does not stop
        // start-up. A set that is not found simply is not cached.
        foreach (var configName in commonConfigSets)
        {
            try
            {
                await GetConfigurationSetAsync(configName);
                _logger.LogDebug("Pre-loaded configuration set: {ConfigName}", configName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to pre-load configuration set: {ConfigName}", configName);
            }
        }
        
        _logger.LogInformation("Configuration service initialized successfully");
    }
    
    /// <summary>
    /// Gets a configuration set by name, environment, and application
    /// </summary>
    public async Task<ConfigurationSet?> GetConfigurationSetAsync(string name, string? environment = null, string? application = null)
    {
        // A null environment or application becomes an empty segment; for example, name
        // "system.email" with nothing else gives "config_set_system.email__".
        var cacheKey = $"config_set_{name}_{environment}_{application}";
        
        if (_cache.TryGetValue(cacheKey, out ConfigurationSet? cachedConfig))
        {
            return cachedConfig;
        }
        
        var configSet = await _configurationRepository.GetConfigurationSetByNameAsync(name, environment, application);
        // Misses are not cached, so a set that does not exist is looked up in the repository on
        // every call.
        if (configSet != null)
        {
            // Cache for 10 minutes
            _cache.Set(cacheKey, configSet, TimeSpan.FromMinutes(10));
        }
        
        return configSet;
    }
    
    /// <summary>
    /// Gets a configuration value by key path from a configuration set
    /// </summary>
    public async Task<string?> GetConfigurationValueAsync(string setName, string keyPath, string? environment = null, string? application = null)
    {
        var configSet = await GetConfigurationSetAsync(setName, environment, application);
        return configSet?.GetValue(keyPath);
    }
    
    /// <summary>
    /// Gets a typed configuration value by key path
    /// </summary>
    public async Task<T?> GetConfigurationValueAsync<T>(string setName, string keyPath, string? environment = null, string? application = null)
    {
        var configSet = await GetConfigurationSetAsync(setName, environment, application);
        // A missing set and a missing key both return default(T), so callers cannot tell them
        // apart.
        return configSet == null ? default : configSet.GetValue<T>(keyPath, default(T));
    }
    
    /// <summary>
    /// Sets a configuration value in a configuration set
    /// </summary>
    public async Task SetConfigurationValueAsync(string setName, string keyPath, string value, ConfigurationType type = ConfigurationType.String, 
        string? environment = null, string? application = null)
    {
        // The set is read from the repository, not the cache, so SetValue below never changes the
        // cached object that other readers share.
        var configSet = await _configurationRepository.GetConfigurationSetByNameAsync(setName, environment, application);
        var isNewSet = configSet == null;
        if (configSet == null)
        {
            configSet = new ConfigurationSet
            {
                Id = DbObjectId.NewId(),
                Name = setName,
                Environment = environment,
                Application = application,
                Scope = "Global",
                Status = EntityStatus.Active
            };
        }
        
        configSet.SetValue(keyPath, value, type);
        
        // A set that did not exist is created; an existing one is updated.
        if (isNewSet)
        {
            await _configurationRepository.CreateConfigurationSetAsync(configSet);
        }
        else
        {
            await _configurationRepository.UpdateConfigurationSetAsync(configSet);
        }
        
        // Invalidate cache
        var cacheKey = $"config_set_{setName}_{environment}_{application}";
        // The cache entry is removed after the write, so the next read loads the stored version.
        _cache.Remove(cacheKey);
        
        _logger.LogInformation("Updated configuration {SetName}.{KeyPath}", setName, keyPath);
    }
    
    /// <summary>
    /// Gets configuration as a dictionary for easy application use
    /// </summary>
    public async Task<Dictionary<string, object>> GetConfigurationDictionaryAsync(string setName, string? environment = null, 
        string? application = null, List<string>? includeKeys = null)
    {
        var configSet = await GetConfigurationSetAsync(setName, environment, application);
        if (configSet == null)
        {
            return new Dictionary<string, object>();
        }
        
        // A null or empty key list returns every entry, converted by its declared type.
        if (includeKeys == null || !includeKeys.Any())
        {
            // Return all entries
            var result = new Dictionary<string, object>();
            if (configSet.Entries?.Any() == true)
            {
                foreach (var entry in configSet.Entries)
                {
                    result[entry.Key] = ConvertConfigValue(entry.Value, entry.Type);
                }
            }
            return result;
        }
        
        // Return only requested keys
        var filtered = new Dictionary<string, object>();
        foreach (var key in includeKeys)
        {
            // Filtered entries keep the raw string from GetValue and are not converted by type,
            // unlike the full-set branch above.
            var value = configSet.GetValue(key);
            if (value != null)
            {
                filtered[key] = value;
            }
        }
        
        return filtered;
    }
    
    /// <summary>
    /// Gets configuration as JSON for API responses
    /// </summary>
    public async Task<string> GetConfigurationJsonAsync(string setName, string? environment = null, 
        string? application = null, List<string>? includeKeys = null)
    {
        // This read only checks that the set exists; the dictionary call below reads it again,
        // usually from the cache.
        var configSet = await GetConfigurationSetAsync(setName, environment, application);
        if (configSet == null)
        {
            return "{}";
        }
        
        var configDict = await GetConfigurationDictionaryAsync(setName, environment, application, includeKeys);
        return JsonSerializer.Serialize(configDict, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }
    
    /// <summary>
    /// Gets all configuration sets for an environment/application
    /// </summary>
    public async Task<List<ConfigurationSet>> GetAllConfigurationSetsAsync(string? environment = null, string? application = null)
    {
        return await _configurationRepository.GetAllConfigurationSetsAsync(environment, application);
    }
    
    /// <summary>
    /// Deletes a configuration set
    /// </summary>
    public async Task DeleteConfigurationSetAsync(string name, string? environment = null, string? application = null)
    {
        await _configurationRepository.DeleteConfigurationSetAsync(name, environment, application);
        
        // Invalidate cache
        var cacheKey = $"config_set_{name}_{environment}_{application}";
        _cache.Remove(cacheKey);
        
        _logger.LogInformation("Deleted configuration set {Name} for {Environment}/{Application}", name, environment, application);
    }
    
    /// <summary>
    /// Invalidates cache for a specific configuration set or all configuration
    /// </summary>
    public async Task InvalidateCacheAsync(string? setName = null)
    {
        // Only known key shapes are removed: no environment, or Production, Development or UAT
        // with no application. Entries that have an application stay until they expire.
        if (setName != null)
        {
            // Invalidate specific configuration set cache entries
            var possibleCacheKeys = new[]
            {
                $"config_set_{setName}__", // environment=null, application=null
                $"config_set_{setName}_Production_",
                $"config_set_{setName}_Development_",
                $"config_set_{setName}_UAT_"
            };
            
            foreach (var baseKey in possibleCacheKeys)
            {
                var cacheKeys = new[]
                {
                    baseKey,
                    $"{baseKey}_",
                    $"{baseKey}null_null",
                    $"{baseKey}null",
                    $"config_set_{setName}_null_null"
                };
                
                foreach (var cacheKey in cacheKeys)
                {
                    _cache.Remove(cacheKey);
                }
            }
            
            _logger.LogInformation("Invalidated cache for configuration set {SetName}", setName);
        }
        else
        {
            // IMemoryCache offers no way to list or clear keys by prefix, so nothing is removed
            // here and entries only drop out after their ten-minute lifetime.
            _logger.LogInformation("Invalidated all configuration cache (cache will expire naturally)");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Gets configuration by environment, application, and scope (convenience method)
    /// </summary>
    public async Task<ConfigurationSet?> GetConfigurationAsync(string environment, string application, string scope)
    {
        // Create a configuration set name based on the parameters
        var setName = $"{environment}_{application}_{scope}";
        // The set name is built from all three parts; for example, ("UAT", "web", "core") looks up
        // "UAT_web_core" scoped to UAT and web.
        return await GetConfigurationSetAsync(setName, environment, application);
    }
    
    /// <summary>
    /// Converts string value to appropriate type based on ConfigurationType
    /// </summary>
    private static object ConvertConfigValue(string value, ConfigurationType type)
    {
        // Unparseable numbers become 0 and unparseable booleans become false, so bad stored data
        // is returned as a value instead of raising an error. Number parsing uses the current
        // culture.
        return type switch
        {
            ConfigurationType.String => value,
            ConfigurationType.Number => double.TryParse(value, out var num) ? num : 0,
            ConfigurationType.Boolean => bool.TryParse(value, out var boolVal) && boolVal,
            ConfigurationType.Json => JsonSerializer.Deserialize<object>(value) ?? value,
            _ => value
        };
    }
}
