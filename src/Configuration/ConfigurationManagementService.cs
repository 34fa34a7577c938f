/*
 * Serves per-neuron, per-environment configuration to callers that present a neuron ID, client ID
 * and secret. GetConfigurationAsync first runs ValidateConfigurationRequestAsync, which resolves
 * the stored application record and checks identity, secret, environment and active flag. Only
 * then does GetOrCreateConfigurationAsync load the stored JSON, or on first request build it from
 * the defaults dictionary through GetDefaultConfiguration and persist it. FilterConfiguration then
 * trims that JSON to the requested top-level sections. The defaults dictionary is built once in
 * the constructor from IConfiguration and is not modified afterwards, and
 * InitializeDefaultNeuronsAsync seeds the application records that validation looks up.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Data.Repositories.Kortex.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorroZo.Services.Kortex.Configuration;

/// <summary>
/// Service for managing neuron configurations
/// </summary>
public class ConfigurationManagementService
{
    /// <summary>
    /// Holds the stored per-neuron JSON configuration documents, which
    /// GetOrCreateConfigurationAsync reads and, when missing, writes.
    /// </summary>
    private readonly ConfigurationManagementRepository _configRepository;
    /// <summary>
    /// Holds the registered neuron applications used for credential checks, last-access updates and
    /// seeding.
    /// </summary>
    private readonly NeuronApplicationRepository _neuronRepository;
    private readonly ILogger<ConfigurationManagementService> _logger;
    /// <summary>
    /// Supplies secrets and connection settings; for the defaults they are read once in the
    /// constructor, so later configuration changes do not reach configurations this instance
    /// creates afterwards.
    /// </summary>
    private readonly IConfiguration _configuration;
    
    // Default configurations for known neurons
    private readonly Dictionary<string, object> _defaultConfigurations;
    
    public ConfigurationManagementService(
        ConfigurationManagementRepository configRepository,
        NeuronApplicationRepository neuronRepository,
        ILogger<ConfigurationManagementService> logger,
        IConfiguration configuration)
    {
        _configRepository = configRepository;
        _neuronRepository = neuronRepository;
        _logger = logger;
        _configuration = configuration;
        // Must run after _configuration is assigned, because LoadDefaultConfigurations reads it;
        // moving this call above that assignment would make it dereference a null field.
        _defaultConfigurations = LoadDefaultConfigurations();
    }
    
    /// <summary>
    /// Gets configuration for a neuron with validation
    /// </summary>
    public async Task<ConfigurationResponse> GetConfigurationAsync(ConfigurationRequest request)
    {
        try
        {
            // Logged before validation, so the entry records the claimed neuron ID even for
            // requests that are later rejected.
            _logger.LogInformation("Configuration request from neuron {NeuronId} in environment {Environment}", 
                request.NeuronId, request.Environment);
            
            // Validate neuron and client credentials
            var validation = await ValidateConfigurationRequestAsync(request);
            // Validation stops at the first failing check, so Errors holds a single message and
            // the join returns it unchanged; nothing is read or created and the last-accessed time
            // is left alone for a rejected request.
            if (!validation.IsValid)
            {
                return new ConfigurationResponse
                {
                    NeuronId = request.NeuronId,
                    Environment = request.Environment,
                    Success = false,
                    ErrorMessage = string.Join("; ", validation.Errors)
                };
            }
            
            // Get configuration from storage or create default
            var config = await GetOrCreateConfigurationAsync(request.NeuronId, request.Environment);
            
            // Update last accessed timestamp
            await _neuronRepository.UpdateLastAccessedAsync(request.NeuronId);
            
            // Filter configuration based on requested sections
            var filteredConfig = FilterConfiguration(config, request.RequestedSections);
            
            // Version comes from the whole stored record, not the filtered output, so a caller
            // asking for one section still sees the document's version. The last-accessed update
            // runs only after the configuration was found or created, so a failure there leaves
            // the timestamp unchanged.
            return new ConfigurationResponse
            {
                NeuronId = request.NeuronId,
                Environment = request.Environment,
                Configuration = filteredConfig,
                Version = config.Version,
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Any exception from validation, storage or JSON parsing becomes a failed response
            // carrying the exception message instead of being rethrown, so callers must check
            // Success rather than catch exceptions.
            _logger.LogError(ex, "Error retrieving configuration for neuron {NeuronId}", request.NeuronId);
            return new ConfigurationResponse
            {
                NeuronId = request.NeuronId,
                Environment = request.Environment,
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
    
    /// <summary>
    /// Validates configuration request
    /// </summary>
    private async Task<ConfigurationValidationResult> ValidateConfigurationRequestAsync(ConfigurationRequest request)
    {
        // Each early return hands back this result without setting IsValid, so only the final path
        // marks it valid and attaches the application record.
        var result = new ConfigurationValidationResult();
        
        // Validate neuron exists and client credentials
        // Several neurons may share a client ID, so the named neuron is taken when it is registered
        // with that client ID; else the client ID selects the stored application, and the neuron ID,
        // secret, environment and active flag are then checked against that record.
        var neuron = await _neuronRepository.GetNeuronAsync(request.NeuronId) is { } named && named.ClientId == request.ClientId
            ? named
            : await _neuronRepository.GetNeuronByClientIdAsync(request.ClientId);
        // Reached when neither lookup finds a record. Example: with 'kortex' registered under
        // client ID 'oe-api', a request for 'kortex' with client ID 'x' skips the named record
        // because its client ID differs, and if no record has client ID 'x' this error is
        // returned.
        if (neuron == null)
        {
            result.Errors.Add($"Neuron application with client ID '{request.ClientId}' not found");
            return result;
        }
        
        // Catches the fallback path: a request naming neuron 'foo' with client ID 'oe-api' gets
        // whichever record the client-ID lookup returns, whose neuron ID is not 'foo', so it is
        // rejected here before any secret is compared.
        if (neuron.NeuronId != request.NeuronId)
        {
            result.Errors.Add($"Neuron ID mismatch. Expected '{neuron.NeuronId}', got '{request.NeuronId}'");
            return result;
        }
        
        // The secret is compared only after identity is settled, and against the stored secret of
        // the resolved record.
        if (!SecretsMatch(neuron.ClientSecret, request.ClientSecret))
        {
            result.Errors.Add("Invalid client secret");
            return result;
        }
        
        // Validate environment is supported
        if (!neuron.SupportedEnvironments.Contains(request.Environment))
        {
            // Contains uses default string equality, which is case-sensitive, so a request for
            // 'production' does not match a stored 'Production'.
            result.Errors.Add($"Environment '{request.Environment}' is not supported for neuron '{request.NeuronId}'");
            return result;
        }
        
        // Checked last, so an inactive neuron with a wrong secret or unsupported environment
        // reports that error rather than this one.
        if (!neuron.IsActive)
        {
            result.Errors.Add($"Neuron '{request.NeuronId}' is not active");
            return result;
        }
        
        result.IsValid = true;
        result.NeuronApplication = neuron;
        return result;
    }
    
    /// <summary>
    /// Compares two secrets in constant time
    /// </summary>
    private static bool SecretsMatch(string? expected, string? provided)
    {
        // Both null counts as a match and exactly one null as a mismatch; hashing is skipped since
        // there is no text to encode.
        if (expected == null || provided == null)
        {
            return expected == provided;
        }
        
        // Hashing both sides to 32-byte SHA-256 digests gives FixedTimeEquals inputs of equal
        // length, so the comparison time does not depend on where the secrets differ or on the
        // provided secret's length.
        var expectedHash = SHA256.HashData(Encoding.UTF8.GetBytes(expected));
        var providedHash = SHA256.HashData(Encoding.UTF8.GetBytes(provided));
        return CryptographicOperations.FixedTimeEquals(expectedHash, providedHash);
    }
    
    /// <summary>
    /// Gets or creates configuration for a neuron
    /// </summary>
    private async Task<NeuronConfiguration> GetOrCreateConfigurationAsync(string neuronId, string environment)
    {
        // A stored record for this neuron and environment is returned as is; defaults are used
        // only when none exists, and an existing record is never merged with or refreshed from the
        // defaults.
        var config = await _configRepository.GetConfigurationAsync(neuronId, environment);
        
        if (config != null)
        {
            return config;
        }
        
        // Create default configuration
        _logger.LogInformation("Creating new configuration for neuron {NeuronId} in environment {Environment}", 
            neuronId, environment);
        
        // Defaults come from the dictionary built at construction, so they reflect configuration
        // values as they were when this instance was created.
        var defaultConfig = GetDefaultConfiguration(neuronId, environment);
        // The defaults are stored as indented JSON, marked active, with 'system' as author; the
        // caller gets the record returned by the repository save, not this local object, and reads
        // Version from it.
        var newConfig = new NeuronConfiguration
        {
            NeuronId = neuronId,
            Environment = environment,
            ConfigurationJson = JsonSerializer.Serialize(defaultConfig, new JsonSerializerOptions { WriteIndented = true }),
            IsActive = true,
            CreatedBy = "system",
            UpdatedBy = "system"
        };
        
        return await _configRepository.SaveConfigurationAsync(newConfig);
    }
    
    /// <summary>
    /// Filters configuration based on requested sections
    /// </summary>
    private object FilterConfiguration(NeuronConfiguration config, List<string> requestedSections)
    {
        // With no sections requested the whole document is returned; deserializing to object
        // yields a JsonElement, and a stored literal null falls back to an empty object.
        if (!requestedSections.Any())
        {
            // Return full configuration
            return JsonSerializer.Deserialize<object>(config.ConfigurationJson) ?? new { };
        }
        
        // Filter to requested sections
        var fullConfig = JsonSerializer.Deserialize<Dictionary<string, object>>(config.ConfigurationJson) ?? new Dictionary<string, object>();
        // Only top-level keys are matched, using the dictionary's default case-sensitive comparer;
        // default documents keep the anonymous types' PascalCase names, so 'Server' matches in the
        // kortex defaults but 'server' does not.
        var filteredConfig = new Dictionary<string, object>();
        
        foreach (var section in requestedSections)
        {
            if (fullConfig.ContainsKey(section))
            {
                // Example: sections ['Server', 'Missing'] against the kortex defaults yield only
                // {'Server': {...}}; unknown names are dropped without error, and a repeated name
                // just rewrites the same entry.
                filteredConfig[section] = fullConfig[section];
            }
        }
        
        // An empty dictionary comes back when none of the requested sections exist, and
        // GetConfigurationAsync still reports that as success.
        return filteredConfig;
    }
    
    /// <summary>
    /// Gets default configuration for known neurons
    /// </summary>
    private object GetDefaultConfiguration(string neuronId, string environment)
    {
        // Example: neuron 'kortex' in 'UAT' first tries 'kortex:UAT', then 'kortex'; a neuron with
        // neither entry gets an empty object, which is stored as '{}'.
        var key = $"{neuronId}:{environment}";
        if (_defaultConfigurations.ContainsKey(key))
        {
            return _defaultConfigurations[key];
        }
        
        // Fallback to generic configuration
        if (_defaultConfigurations.ContainsKey(neuronId))
        {
            return _defaultConfigurations[neuronId];
        }
        
        return new { };
    }
    
    /// <summary>
    /// Loads default configurations for known neurons
    /// </summary>
    private Dictionary<string, object> LoadDefaultConfigurations()
    {
        // This runs in the constructor, so a missing TorroZo:OAuth:CoreClientSecret throws there
        // and the service cannot be created at all.
        return new Dictionary<string, object>
        {
            ["api"] = new
            {
                OpenIddict = new
                {
                    SupportedScopes = new[]
                    {
                        "address", "birthdate", "email", "email_verified", "family_name", "gender", "given_name", "issuer",
                        "locale", "middle_name", "name", "nickname", "phone_number", "phone_number_verified", "picture",
                        "preferred_username", "profile", "subject", "updated_at", "website", "zoneinfo"
                    },
                    Applications = new[]
                    {
                        new
                        {
                            // Apart from the secret, every configuration read in these defaults
                            // has a fallback: redirect URIs, the certificate e-mail,
                            // message-broker and Redis settings use built-in values when their
                            // keys are absent, and numeric reads such as ports take the default
                            // passed to GetValue.
                            ClientId = "oe_api_core",
                            ClientSecret = _configuration.GetValue<string>("TorroZo:OAuth:CoreClientSecret") ?? throw new InvalidOperationException("OAuth CoreClientSecret not configured"),
                            RedirectUris = _configuration.GetSection("TorroZo:OAuth:RedirectUris").Get<string[]>() ?? new[] { "https://localhost:5001/auth/callback" },
                            ClientType = "Confidential",
                            AllowedScopes = new[] { "ept:authorization", "ept:token", "gt:authorization_code", "gt:implicit", "gt:refresh_token", "gt:password",
                                "rst:code", "rst:code id_token", "rst:code id_token token", "rst:code token", "rst:id_token", "rst:id_token token", "rst:token",
                                "scp:address", "scp:email", "scp:phone", "scp:profile" }
                        }
                    },
                    Endpoints = new
                    {
                        Authorization = "/connect/authorize",
                        Introspection = "/connect/introspect",
                        Token = "/connect/token",
                        UserInfo = "/connect/userinfo"
                    },
                    ResourceClaims = new[] { "address", "email", "phone", "profile" }
                }
            },
            ["kortex"] = new
            {
                Server = new
                {
                    HttpPort = 8080,
                    HttpsPort = 8443,
                    AdminPort = 5353,
                    MonitoringPort = 8081,
                    ApiPort = 8444
                },
                EnableHttps = true,
                EnableAdminEndpoint = true,
                Proxy = new
                {
                    EnablePortForwarding = new[] { 5353 },
                    PortForwardingTimeoutMs = 300,
                    ExposeAdminLocalhostOnly = false,
                    MaxConcurrentConnections = 1000,
                    StandardHttpsPort = 5353,
                    TerminateTlsAtProxy = true,
                    ForwardStandardPorts = true,
                    RequestTimeout = "00:00:05"
                },
                LoadBalancing = new
                {
                    DefaultStrategy = "RoundRobin",
                    MaxRetryAttempts = 10,
                    EnableStickySessions = false
                },
                HealthChecking = new
                {
                    EnablePassiveHealthChecks = true,
                    EnableActiveHealthChecks = false,
                    EnableHealthCheckEndpoints = false,
                    IncludeDetailedHealthInfo = false,
                    FailureThreshold = 10
                },
                Caching = new
                {
                    Enabled = true,
                    Location = "./cache",
                    MaxCacheSize = "1GB",
                    MaxStaticCacheDuration = 1,
                    EnableConditionalCaching = false,
                    AdditionalRule = Array.Empty<object>()
                },
                RateLimiting = new
                {
                    Enabled = false,
                    DefaultRequestsPerSecond = 10000,
                    DefaultBurstLimit = 1,
                    EnablePerClientRateLimiting = false,
                    EnablePerEndpointRateLimiting = false
                },
                Ssl = new
                {
                    EnableAutomaticCertificates = true,
                    CertificateCacheRetentionDays = 30,
                    LetsEncryptEmail = _configuration.GetValue<string>("TorroZo:Kortex:LetsEncrypt:Email") ?? _configuration.GetValue<string>("TorroZo:DefaultAdminEmail") ?? "admin@kortex.local",
                    LetsEncryptEndpoint = "https://acme-v02.api.letsencrypt.org/directory"
                },
                RabbitMq = new
                {
                    Host = _configuration.GetValue<string>("TorroZo:Kortex:RabbitMQ:Host") ?? "localhost",
                    Port = _configuration.GetValue<int>("TorroZo:Kortex:RabbitMQ:Port", 5672),
                    Username = _configuration.GetValue<string>("TorroZo:Kortex:RabbitMQ:Username") ?? "admin",
                    Password = _configuration.GetValue<string>("TorroZo:Kortex:RabbitMQ:Password") ?? "secure-password",
                    VirtualHost = "/",
                    QueueName = "kortex-prod"
                },
                GeoIp = new
                {
                    Provider = "MaxMind",
                    DatabasePath = "./geoip/GeoLite2-City.mmdb",
                    EnableCaching = true,
                    CacheTtl = 3600
                },
                Logging = new
                {
                    LogGeoIpLookups = true,
                    RetentionDays = 7,
                    EnableMetrics = true,
                    HealthCheckPath = "/health",
                    MetricsPath = "/metrics"
                }
            },
            ["storage"] = new
            {
                DefaultMaxFileSize = "100MB",
                AllowedFileTypes = new[] { "jpg", "jpeg", "png", "gif", "pdf", "doc", "docx" },
                EnableEncryption = true,
                EnableVersioning = true
            },
            ["runners-backplane"] = new
            {
                BatchSize = 100,
                ProcessingTimeout = "00:01:00", // 1 minute
                MaxRetries = 3,
                EnableParallelProcessing = true
            },
            ["runners-datasync"] = new
            {
                SyncInterval = "00:05:00", // 5 minutes
                BatchSize = 50,
                EnableIncrementalSync = false,
                MaxConcurrentSyncs = 5
            },
            ["runners-healthchecker"] = new
            {
                Global = new
                {
                    RabbitMq = new
                    {
                        CustomQueueName = "health-check-jobs-dev",
                        DurableExchangeName = "health-check-exchange-dev",
                        EnableCachedJobsRequest = true,
                        CacheRefreshPeriod = 60000
                    },
                    Redis = new
                    {
                        ConnectionString = _configuration.GetValue<string>("TorroZo:Kortex:Redis:ConnectionString") ?? "localhost:6379",
                        Database = _configuration.GetValue<int>("TorroZo:Kortex:Redis:Database", 1),
                        KeyPrefix = _configuration.GetValue<string>("TorroZo:Kortex:Redis:KeyPrefix") ?? "health:prod:",
                        CacheTtlSeconds = _configuration.GetValue<int>("TorroZo:Kortex:Redis:CacheTtlSeconds", 300)
                    },
                    HealthCheck = new
                    {
                        MaxConcurrency = 2,
                        MaxRetryAttempts = 5,
                        DefaultTimeoutSeconds = 10,
                        RetryDelayMs = 500,
                        MinJitterMs = 100,
                        MaxJitterMs = 1000,
                        EnableJitter = true,
                        DefaultFrequencyMinutes = 1
                    },
                    Processing = new
                    {
                        MaxProcessors = 15,
                        BatchSize = 5,
                        PollingInterval = 3,
                        MaxRetries = 2,
                        ProcessingDelay = 500
                    },
                    LogMonitor = new
                    {
                        Interval = 60,
                        TimeoutSeconds = 120,
                        EnableAlerts = true,
                        EnableCleanup = true,
                        Retention = new
                        {
                            Enabled = true,
                            CheckIntervalHours = 24,
                            RetentionDays = 30,
                            ArchiveAfterDays = 7,
                            CompressArchives = true,
                            DeleteExpired = true
                        }
                    }
                }
            }
        };
    }
    
    /// <summary>
    /// Initializes default neurons if they don't exist
    /// </summary>
    public async Task InitializeDefaultNeuronsAsync()
    {
        // All six records, each reading the same ClientSecret key, are built before anything is
        // saved, so a missing secret throws before the first write and leaves the store untouched.
        var defaultNeurons = new[]
        {
            new NeuronApplication
            {
                // Every seeded neuron shares client ID 'oe-api', so validation tells them apart by
                // the requested neuron ID through its named-neuron lookup.
                NeuronId = "api",
                Name = "TorroZo API Server",
                Description = "Main API server for TorroZo platform",
                ClientId = "oe-api",
                ClientSecret = _configuration.GetValue<string>("TorroZo:OAuth:ClientSecret") ?? throw new InvalidOperationException("OAuth ClientSecret not configured"),
                RequiredScopes = new List<string> { "openid", "email", "torrozo" },
                SupportedEnvironments = new List<string> { "Development", "UAT", "Production" },
                IsActive = true
            },
            new NeuronApplication
            {
                NeuronId = "kortex",
                Name = "TorroZo Kortex Server",
                Description = "Kortex proxy and load balancing server",
                ClientId = "oe-api",
                ClientSecret = _configuration.GetValue<string>("TorroZo:OAuth:ClientSecret") ?? throw new InvalidOperationException("OAuth ClientSecret not configured"),
                RequiredScopes = new List<string> { "openid", "email", "torrozo" },
                SupportedEnvironments = new List<string> { "Development", "UAT", "Production" },
                IsActive = true
            },
            new NeuronApplication
            {
                NeuronId = "storage",
                Name = "TorroZo Storage Server",
                Description = "File storage and management server",
                ClientId = "oe-api",
                ClientSecret = _configuration.GetValue<string>("TorroZo:OAuth:ClientSecret") ?? throw new InvalidOperationException("OAuth ClientSecret not configured"),
                RequiredScopes = new List<string> { "openid", "email", "torrozo" },
                SupportedEnvironments = new List<string> { "Development", "UAT", "Production" },
                IsActive = true
            },
            new NeuronApplication
            {
                NeuronId = "runners-backplane",
                Name = "TorroZo Backplane Runner",
                Description = "Background processing runner for backplane operations",
                ClientId = "oe-api",
                ClientSecret = _configuration.GetValue<string>("TorroZo:OAuth:ClientSecret") ?? throw new InvalidOperationException("OAuth ClientSecret not configured"),
                RequiredScopes = new List<string> { "openid", "email", "torrozo" },
                SupportedEnvironments = new List<string> { "Development", "UAT", "Production" },
                IsActive = true
            },
            new NeuronApplication
            {
                NeuronId = "runners-datasync",
                Name = "TorroZo DataSync Runner",
                Description = "Background processing runner for data synchronization",
                ClientId = "oe-api",
                ClientSecret = _configuration.GetValue<string>("TorroZo:OAuth:ClientSecret") ?? throw new InvalidOperationException("OAuth ClientSecret not configured"),
                RequiredScopes = new List<string> { "openid", "email", "torrozo" },
                SupportedEnvironments = new List<string> { "Development", "UAT", "Production" },
                IsActive = true
            },
            new NeuronApplication
            {
                NeuronId = "runners-healthchecker",
                Name = "TorroZo Health Checker Runner",
                Description = "Background processing runner for health checking",
                ClientId = "oe-api",
                ClientSecret = _configuration.GetValue<string>("TorroZo:OAuth:ClientSecret") ?? throw new InvalidOperationException("OAuth ClientSecret not configured"),
                RequiredScopes = new List<string> { "openid", "email", "torrozo" },
                SupportedEnvironments = new List<string> { "Development", "UAT", "Production" },
                IsActive = true
            }
        };
        
        foreach (var neuron in defaultNeurons)
        {
            // Existence is checked by neuron ID only; an existing record keeps its stored secret,
            // scopes and environments, so repeated calls add only missing neurons and overwrite
            // nothing.
            var existing = await _neuronRepository.GetNeuronAsync(neuron.NeuronId);
            if (existing == null)
            {
                await _neuronRepository.SaveNeuronAsync(neuron);
                _logger.LogInformation("Initialized default neuron: {NeuronId}", neuron.NeuronId);
            }
        }
    }
}
