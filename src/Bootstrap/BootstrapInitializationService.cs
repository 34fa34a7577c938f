/*
 * Seeds the data store from JSON files in a configs folder beside the application binaries, but
 * only when no proxy configurations and no active DNS zones are found. InitializeAsync is the
 * single entry point. It checks that the folder exists and runs the first-run check. It then calls
 * five loaders in turn, for proxies, load balancers, DNS zones, CDN entries and certificate
 * requests. Each loader reads its own file, deserializes it into one of the wrapper models
 * declared after the service, and saves each entry through its repository. Errors are logged and
 * swallowed at every level, so a bad file or entry never stops startup or the loaders that follow.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.Proxy;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Kortex.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroZo.Services.Kortex.Bootstrap;

/// <summary>
/// Service that initializes Kortex with bootstrap configurations on first run.
/// </summary>
public class BootstrapInitializationService : IOEliteService
{
    private readonly ILogger<BootstrapInitializationService> _logger;
    private readonly ProxyConfigurationRepository _proxyRepository;
    private readonly LoadBalancingRepository _loadBalancingRepository;
    private readonly DnsRepository _dnsRepository;
    private readonly CdnRepository _cdnRepository;
    private readonly CertificateRepository _certificateRepository;
    /// <summary>
    /// Set once in the constructor; every loader joins it with its own file name, for example
    /// configs/proxy-init.json.
    /// </summary>
    private readonly string _configsPath;

    /// <summary>
    /// Proxy and DNS repositories are used both by the first-run check and by their loaders; the
    /// other three are used only by their loaders.
    /// </summary>
    public BootstrapInitializationService(
        ILogger<BootstrapInitializationService> logger,
        ProxyConfigurationRepository proxyRepository,
        LoadBalancingRepository loadBalancingRepository,
        DnsRepository dnsRepository,
        CdnRepository cdnRepository,
        CertificateRepository certificateRepository)
    {
        _logger = logger;
        _proxyRepository = proxyRepository;
        _loadBalancingRepository = loadBalancingRepository;
        _dnsRepository = dnsRepository;
        _cdnRepository = cdnRepository;
        _certificateRepository = certificateRepository;

        // Build path to configs folder inside the application base directory
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // BaseDirectory is the folder the application was loaded from, not the process working
        // directory, so the configs folder must sit beside the binaries.
        _configsPath = Path.Combine(baseDirectory, "configs");
    }

    /// <summary>
    /// Initializes Kortex with bootstrap configurations if this is the first run
    /// </summary>
    public async Task InitializeAsync()
    {
        // The first-run check and each loader catch their own exceptions, so few failures reach
        // the catch below. Either way InitializeAsync completes normally, and its caller cannot
        // tell success from failure by an exception.
        try
        {
            _logger.LogInformation("🚀 Bootstrap Initialization Service - Checking for first-run setup...");

            // Check if configs directory exists
            if (!Directory.Exists(_configsPath))
            {
                // A missing folder ends the run before the first-run check, so the repositories
                // are not queried at all.
                _logger.LogWarning("⚠️  Configs directory not found at {Path} - skipping bootstrap initialization", _configsPath);
                return;
            }

            // Check if initialization is needed (database is empty)
            var needsInitialization = await CheckIfInitializationNeeded();
            // Only proxies and active zones decide this. Load balancers, CDN entries or
            // certificates already in the store do not stop seeding.
            if (!needsInitialization)
            {
                _logger.LogInformation("✅ Database already initialized - skipping bootstrap");
                return;
            }

            _logger.LogInformation("🔧 First run detected - initializing database from bootstrap configs...");

            // Load and initialize all configuration types
            await InitializeProxyConfigurations();
            // The loaders run one after another and do not depend on each other; one that finds no
            // file or fails just logs and returns, and the next still runs. Because the first-run
            // check looks only at proxies and zones, once any proxy or zone has been saved, later
            // starts skip all five loaders, including any whose file was missing or failed this
            // time.
            await InitializeLoadBalancerConfigurations();
            await InitializeDnsConfigurations();
            await InitializeCdnConfigurations();
            await InitializeLetsEncryptCertificates();

            // Logged whenever the loaders return, even if some of them logged errors, since none
            // reports failure back.
            _logger.LogInformation("✅ Bootstrap initialization completed successfully!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Error during bootstrap initialization");
            // Don't throw - we want Kortex to start even if bootstrap fails
        }
    }

    /// <summary>
    /// Checks if database needs initialization by checking if any proxies exist
    /// </summary>
    private async Task<bool> CheckIfInitializationNeeded()
    {
        // Proxies are checked first, and finding any returns false without querying DNS zones.
        try
        {
            // Check if there are any existing proxy configurations
            var existingProxies = await _proxyRepository.GetAllAsync();
            if (existingProxies.Any())
            {
                _logger.LogDebug("Found {Count} existing proxy configurations", existingProxies.Count);
                return false;
            }

            // Check if there are any existing DNS zones
            var existingZones = await _dnsRepository.GetActiveZonesAsync();
            // Only zones returned by GetActiveZonesAsync count, so a store holding inactive zones
            // and no proxies is treated as empty and seeded.
            if (existingZones.Any())
            {
                _logger.LogDebug("Found {Count} existing DNS zones", existingZones.Count);
                return false;
            }

            // Database is empty - needs initialization
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking initialization status - assuming initialization needed");
            // With true on error, seeding is still attempted when the store cannot be read; each
            // save then succeeds or fails on its own and is logged per entry.
            return true; // Assume we need initialization if we can't check
        }
    }

    /// <summary>
    /// Initialize proxy configurations from proxy-init.json
    /// </summary>
    private async Task InitializeProxyConfigurations()
    {
        var configFile = Path.Combine(_configsPath, "proxy-init.json");
        if (!File.Exists(configFile))
        {
            _logger.LogWarning("⚠️  Proxy init file not found: {File}", configFile);
            return;
        }

        try
        {
            _logger.LogInformation("📂 Loading proxy configurations from {File}", configFile);

            var jsonContent = await File.ReadAllTextAsync(configFile);
            // Property names match case-insensitively, and enum properties may be written by name
            // as strings. Invalid JSON throws here and lands in this method's outer catch, so no
            // entry from the file is saved.
            var config = JsonSerializer.Deserialize<ProxyInitConfiguration>(jsonContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() }
            });

            // Deserialize returns null when the file holds the JSON literal null, and Proxies is
            // null if the file sets it to null explicitly; a missing property leaves the default
            // empty list, which Any() also rejects.
            if (config?.Proxies == null || !config.Proxies.Any())
            {
                _logger.LogWarning("No proxy configurations found in init file");
                return;
            }

            foreach (var proxy in config.Proxies)
            {
                // Each entry has its own try, so a failed save is logged and the loop goes on to
                // the next entry.
                try
                {
                    // Parse proxy type using ToString() to get exact enum name
                    proxy.Type = Enum.Parse<ProxyType>(proxy.Type.ToString(), true);

                    // Save the proxy configuration
                    await _proxyRepository.SaveAsync(proxy);
                    _logger.LogInformation("✅ Initialized proxy: {Name} ({Domain})", proxy.Name, proxy.Domain);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Error initializing proxy {Name}", proxy.Name);
                }
            }

            // The count is the number of entries in the file, including any whose save failed
            // above.
            _logger.LogInformation("✅ Initialized {Count} proxy configurations", config.Proxies.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Error loading proxy configurations from {File}", configFile);
        }
    }

    /// <summary>
    /// Initialize load balancer configurations from loadbalancer-init.json
    /// </summary>
    private async Task InitializeLoadBalancerConfigurations()
    {
        var configFile = Path.Combine(_configsPath, "loadbalancer-init.json");
        if (!File.Exists(configFile))
        {
            _logger.LogWarning("⚠️  LoadBalancer init file not found: {File}", configFile);
            return;
        }

        try
        {
            _logger.LogInformation("📂 Loading load balancer configurations from {File}", configFile);

            var jsonContent = await File.ReadAllTextAsync(configFile);
            var config = JsonSerializer.Deserialize<LoadBalancerInitConfiguration>(jsonContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() }
            });

            // Same null and empty rules as the proxy loader; unlike proxies, load balancer entries
            // are saved exactly as deserialized.
            if (config?.LoadBalancers == null || !config.LoadBalancers.Any())
            {
                _logger.LogWarning("No load balancer configurations found in init file");
                return;
            }

            foreach (var lb in config.LoadBalancers)
            {
                try
                {
                    await _loadBalancingRepository.SaveAsync(lb);
                    _logger.LogInformation("✅ Initialized load balancer: {Name} ({Domain})", lb.Name, lb.Domain);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Error initializing load balancer {Name}", lb.Name);
                }
            }

            _logger.LogInformation("✅ Initialized {Count} load balancer configurations", config.LoadBalancers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Error loading load balancer configurations from {File}", configFile);
        }
    }

    /// <summary>
    /// Initialize DNS configurations from dns-init.json
    /// </summary>
    private async Task InitializeDnsConfigurations()
    {
        var configFile = Path.Combine(_configsPath, "dns-init.json");
        if (!File.Exists(configFile))
        {
            _logger.LogWarning("⚠️  DNS init file not found: {File}", configFile);
            return;
        }

        try
        {
            _logger.LogInformation("📂 Loading DNS configurations from {File}", configFile);

            var jsonContent = await File.ReadAllTextAsync(configFile);
            var config = JsonSerializer.Deserialize<DnsInitConfiguration>(jsonContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() }
            });

            // Only a null result is rejected here. A file with no zones falls through, may log its
            // forwarders, and then skips the zone loop without any warning.
            if (config == null)
            {
                _logger.LogWarning("No DNS configuration found in init file");
                return;
            }

            // Log DNS forwarders if configured (forwarders are not saved in DB)
            if (config.DnsForwarders?.Any() == true)
            {
                _logger.LogInformation("🔀 DNS Forwarders configured: {Forwarders}", string.Join(", ", config.DnsForwarders));
            }

            // Initialize DNS zones
            if (config.Zones != null && config.Zones.Any())
            {
                foreach (var zone in config.Zones)
                {
                    try
                    {
                        await _dnsRepository.SaveZoneAsync(zone);
                        // The record count falls back to 0 when a zone has no Records list.
                        _logger.LogInformation("✅ Initialized DNS zone: {Name} with {RecordCount} records",
                            zone.Name, zone.Records?.Count ?? 0);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "❌ Error initializing DNS zone {Name}", zone.Name);
                    }
                }

                _logger.LogInformation("✅ Initialized {Count} DNS zones", config.Zones.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Error loading DNS configurations from {File}", configFile);
        }
    }

    /// <summary>
    /// Initialize CDN configurations from cdn-init.json
    /// </summary>
    private async Task InitializeCdnConfigurations()
    {
        var configFile = Path.Combine(_configsPath, "cdn-init.json");
        if (!File.Exists(configFile))
        {
            _logger.LogWarning("⚠️  CDN init file not found: {File}", configFile);
            return;
        }

        try
        {
            _logger.LogInformation("📂 Loading CDN configurations from {File}", configFile);

            var jsonContent = await File.ReadAllTextAsync(configFile);
            var config = JsonSerializer.Deserialize<CdnInitConfiguration>(jsonContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() }
            });

            if (config?.CdnConfigurations == null || !config.CdnConfigurations.Any())
            {
                _logger.LogWarning("No CDN configurations found in init file");
                return;
            }

            foreach (var cdn in config.CdnConfigurations)
            {
                try
                {
                    await _cdnRepository.SaveAsync(cdn);
                    _logger.LogInformation("✅ Initialized CDN: {Name} ({Domain})", cdn.Name, cdn.Domain);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Error initializing CDN {Name}", cdn.Name);
                }
            }

            _logger.LogInformation("✅ Initialized {Count} CDN configurations", config.CdnConfigurations.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Error loading CDN configurations from {File}", configFile);
        }
    }

    /// <summary>
    /// Initialize Let's Encrypt certificate requests from letsencrypt-init.json
    /// </summary>
    private async Task InitializeLetsEncryptCertificates()
    {
        var configFile = Path.Combine(_configsPath, "letsencrypt-init.json");
        if (!File.Exists(configFile))
        {
            // A missing file is logged at Information rather than Warning, with a hint to run the
            // setup script that creates it.
            _logger.LogInformation("ℹ️  Let's Encrypt init file not found (run ./kortex-init.sh to create): {File}", configFile);
            return;
        }

        try
        {
            _logger.LogInformation("📂 Loading Let's Encrypt configurations from {File}", configFile);

            // The raw text is checked before parsing. Any occurrence of the marker anywhere in the
            // file, even in one field, skips every certificate in it.
            var jsonContent = await File.ReadAllTextAsync(configFile);

            // Check if placeholder values are present
            if (jsonContent.Contains("REPLACE_WITH_"))
            {
                _logger.LogWarning("⚠️  Let's Encrypt configuration contains placeholder values - skipping initialization");
                _logger.LogWarning("⚠️  Please run ./kortex-init.sh to configure Let's Encrypt credentials");
                return;
            }

            // The LetsEncrypt and DnsProviders sections bind along with the certificates, but this
            // method reads only Certificates.
            var config = JsonSerializer.Deserialize<LetsEncryptInitConfiguration>(jsonContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() }
            });

            if (config?.Certificates == null || !config.Certificates.Any())
            {
                _logger.LogWarning("No certificate configurations found in init file");
                return;
            }

            // Save each certificate
            foreach (var cert in config.Certificates)
            {
                try
                {
                    // Ensure status is set to Requested to trigger background generation
                    cert.Status = CertificateStatus.Requested;
                    // Any status or timestamps given in the file are overwritten. CreatedAt and
                    // UpdatedAt come from two separate clock reads, so they can differ slightly.
                    cert.CreatedAt = DateTime.UtcNow;
                    cert.UpdatedAt = DateTime.UtcNow;

                    await _certificateRepository.SaveAsync(cert);
                    _logger.LogInformation("✅ Initialized certificate request: {Name} ({CommonName})", cert.Name, cert.CommonName);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Error initializing certificate {Name}", cert.Name);
                }
            }

            _logger.LogInformation("✅ Initialized {Count} certificate requests (generation will start automatically)", config.Certificates.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Error loading Let's Encrypt configurations from {File}", configFile);
        }
    }
}

/// <summary>
/// Configuration model for proxy-init.json
/// </summary>
public class ProxyInitConfiguration
{
    public string? Description { get; set; }
    /// <summary>
    /// The empty default means a file without this property yields an empty list rather than null;
    /// the other list properties below work the same way, except DnsForwarders.
    /// </summary>
    public List<ProxyConfiguration> Proxies { get; set; } = new();
}

/// <summary>
/// Configuration model for loadbalancer-init.json
/// </summary>
public class LoadBalancerInitConfiguration
{
    public string? Description { get; set; }
    public List<LoadBalancingConfiguration> LoadBalancers { get; set; } = new();
}

/// <summary>
/// Configuration model for dns-init.json
/// </summary>
public class DnsInitConfiguration
{
    public string? Description { get; set; }
    /// <summary>
    /// No default, so this is null when absent; the DNS loader only logs it and never saves it.
    /// </summary>
    public List<string>? DnsForwarders { get; set; }
    public List<Zone> Zones { get; set; } = new();
}

/// <summary>
/// Configuration model for cdn-init.json
/// </summary>
public class CdnInitConfiguration
{
    public string? Description { get; set; }
    public List<CdnConfiguration> CdnConfigurations { get; set; } = new();
}

/// <summary>
/// Configuration model for letsencrypt-init.json
/// </summary>
public class LetsEncryptInitConfiguration
{
    public string? Description { get; set; }
    public LetsEncryptConfig? LetsEncrypt { get; set; }
    public DnsProvidersConfig? DnsProviders { get; set; }
    public List<Certificate> Certificates { get; set; } = new();
}

/// <summary>
/// Let's Encrypt ACME client configuration
/// </summary>
public class LetsEncryptConfig
{
    public string? AcmeServerUrl { get; set; }
    public string? AccountEmail { get; set; }
    public bool TermsOfServiceAgreed { get; set; }
    public string? ChallengeType { get; set; }
}

/// <summary>
/// DNS provider API configurations
/// </summary>
public class DnsProvidersConfig
{
    public CloudflareConfig? Cloudflare { get; set; }
}

/// <summary>
/// Cloudflare DNS provider configuration
/// </summary>
public class CloudflareConfig
{
    public string? ApiToken { get; set; }
    public string? Email { get; set; }
    public string? ZoneId { get; set; }
}
