/*
 * Holds a fixed set of named configuration bundles, built once in the constructor, and decides
 * which of them a caller may get by startup stage. Any stage other than Live is served only the
 * five predefined scopes. Live is served the same bundles plus a merged "all" bundle. The JWT
 * secret entry is copied from IConfiguration when the service is constructed, so later changes to
 * that setting are not seen here.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Bootstrap;

/// <summary>
/// Service to manage configuration scopes based on startup stage
/// </summary>
public class ConfigurationScopeService
{
    private readonly ILogger<ConfigurationScopeService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Uses the default comparer, so scope lookups are case-sensitive: "Database-Basic" misses in
    /// both stages, while "all" in Live matches in any case.
    /// </summary>
    private readonly Dictionary<string, BootstrapConfigurationSet> _bootstrapConfigurations;

    public ConfigurationScopeService(ILogger<ConfigurationScopeService> logger, IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
        _bootstrapConfigurations = InitializeBootstrapConfigurations();
    }

    /// <summary>
    /// Get configuration for a scope based on current startup stage
    /// </summary>
    public BootstrapConfigurationSet? GetConfigurationForScope(string scope, ConfigurationStage stage)
    {
        // Only null and "" are rejected here; a whitespace-only scope goes on to the lookups and
        // returns null.
        if (string.IsNullOrEmpty(scope))
        {
            _logger.LogWarning("Empty scope requested");
            return null;
        }

        // In Live stage, allow access to all configurations
        if (stage == ConfigurationStage.Live)
        {
            // Any stage value other than Live takes the restricted path below.
            _logger.LogDebug("Live stage - full configuration access for scope: {Scope}", scope);
            return GetFullConfigurationForScope(scope);
        }

        // In Bootstrap stage, restrict access to essential configurations
        if (_bootstrapConfigurations.TryGetValue(scope, out var bootstrapConfig))
        {
            _logger.LogDebug("Bootstrap stage - providing limited configuration for scope: {Scope}", scope);
            // The stored instance is returned, not a copy, so changes a caller makes to it are
            // seen by every later caller.
            return bootstrapConfig;
        }

        _logger.LogWarning("Configuration scope '{Scope}' not available in Bootstrap stage", scope);
        return null;
    }

    /// <summary>
    /// Check if a scope is allowed in the current stage
    /// </summary>
    public bool IsScopeAllowedInStage(string scope, ConfigurationStage stage)
    {
        // In Live every scope counts as allowed, even names for which GetConfigurationForScope
        // returns null.
        if (stage == ConfigurationStage.Live)
            return true;

        return _bootstrapConfigurations.ContainsKey(scope);
    }

    /// <summary>
    /// Get all available scopes for the current stage
    /// </summary>
    public string[] GetAvailableScopes(ConfigurationStage stage)
    {
        if (stage == ConfigurationStage.Live)
        {
            // This Live list is fixed here and not derived from the dictionary, so a new scope
            // added to InitializeBootstrapConfigurations must also be added here to be listed in
            // Live.
            return new[] { "core-api-essential", "database-basic", "authentication-basic", "loadbalancing-basic", "logging-basic", "all" };
        }

        // In Bootstrap the list is the dictionary keys, which never include "all".
        return _bootstrapConfigurations.Keys.ToArray();
    }

    /// <summary>
    /// Initialize predefined bootstrap configurations
    /// </summary>
    private Dictionary<string, BootstrapConfigurationSet> InitializeBootstrapConfigurations()
    {
        // Some keys repeat across scopes with equal values: both connection strings in
        // core-api-essential and database-basic, and the default log level in core-api-essential
        // and logging-basic. Values are boxed objects of mixed types (strings, ints, a bool), so
        // readers must cast per key.
        return new Dictionary<string, BootstrapConfigurationSet>
        {
            ["core-api-essential"] = new BootstrapConfigurationSet
            {
                Scope = "core-api-essential",
                Description = "Essential configuration for Core API startup",
                ConfigurationEntries = new Dictionary<string, object>
                {
                    ["ConnectionStrings:MongoDB"] = "mongodb://mongodb.services.localhost:27017/torrozo-core",
                    ["ConnectionStrings:Redis"] = "localhost:6379",
                    ["Logging:LogLevel:Default"] = "Information"
                }
            },

            ["database-basic"] = new BootstrapConfigurationSet
            {
                Scope = "database-basic",
                Description = "Basic database configuration",
                ConfigurationEntries = new Dictionary<string, object>
                {
                    ["ConnectionStrings:MongoDB"] = "mongodb://mongodb.services.localhost:27017/torrozo-core",
                    ["ConnectionStrings:Redis"] = "localhost:6379",
                    ["Database:CommandTimeout"] = 30,
                    ["Database:MaxPoolSize"] = 100
                }
            },

            ["authentication-basic"] = new BootstrapConfigurationSet
            {
                Scope = "authentication-basic",
                Description = "Basic authentication configuration",
                ConfigurationEntries = new Dictionary<string, object>
                {
                    ["TorroZo:Authentication:TokenExpirationMinutes"] = 60,
                    ["TorroZo:Authentication:RefreshTokenExpirationDays"] = 30,
                    // The secret is this program's own setting of the same name (empty when unset), never a value in code
                    ["TorroZo:Auth:JwtSecret"] = _configuration["TorroZo:Auth:JwtSecret"] ?? string.Empty
                }
            },

            ["loadbalancing-basic"] = new BootstrapConfigurationSet
            {
                Scope = "loadbalancing-basic",
                Description = "Basic load balancing configuration",
                ConfigurationEntries = new Dictionary<string, object>
                {
                    ["Kortex:LoadBalancing:DefaultStrategy"] = "RoundRobin",
                    ["Kortex:LoadBalancing:HealthCheckIntervalSeconds"] = 30,
                    ["Kortex:LoadBalancing:EnableGeoBalancing"] = false
                }
            },

            ["logging-basic"] = new BootstrapConfigurationSet
            {
                Scope = "logging-basic",
                Description = "Basic logging configuration",
                ConfigurationEntries = new Dictionary<string, object>
                {
                    ["Logging:LogLevel:Default"] = "Information",
                    ["Logging:LogLevel:Microsoft"] = "Warning",
                    ["Logging:LogLevel:Microsoft.AspNetCore"] = "Warning",
                    ["Serilog:MinimumLevel"] = "Information"
                }
            }
        };
    }

    /// <summary>
    /// Get full configuration for scope in Live stage
    /// </summary>
    private BootstrapConfigurationSet? GetFullConfigurationForScope(string scope)
    {
        // In Live stage, return all bootstrap configs plus additional scopes
        if (_bootstrapConfigurations.TryGetValue(scope, out var bootstrapConfig))
        {
            return bootstrapConfig;
        }

        // Handle additional Live-stage scopes
        if (scope.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            // Built anew on every call, so the merged dictionary belongs to the caller. Flattening
            // the five sets gives 17 entries; grouping by key keeps the first value of each and
            // leaves 14 keys, because three keys repeat. Which copy wins follows enumeration
            // order, which does not matter while the repeated keys hold equal values.
            return new BootstrapConfigurationSet
            {
                Scope = "all",
                Description = "Complete configuration set",
                ConfigurationEntries = _bootstrapConfigurations.SelectMany(kvp => kvp.Value.ConfigurationEntries)
                                                              .GroupBy(kvp => kvp.Key)
                                                              .ToDictionary(g => g.Key, g => g.First().Value)
            };
        }

        // Unknown scopes return null, and GetConfigurationForScope passes that on without the
        // warning its Bootstrap path logs.
        return null;
    }
}
