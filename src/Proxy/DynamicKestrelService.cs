/*
 * Keeps a table of listening endpoints, one per port, built from active proxy configurations, and
 * turns that table plus the core ports into Kestrel listeners. InitializeAsync resolves conflicts
 * among the configured core ports and fills the table from the repository. ExecuteAsync then polls
 * the port manager every five seconds, adding entries for newly active ports and dropping entries
 * for ports that are gone. ConfigureKestrelOptions registers listeners for the core ports and for
 * whatever table entries exist when it runs, so InitializeAsync should run first; otherwise the
 * configured core ports are used as they stand and the table may be empty.
 */
using Certes;
using Certes.Acme;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Data.Repositories.Core.Infrastructure;
using TorroZo.Services.Kortex.Proxy;
using TorroZo.Services.Kortex.Dns;
using TorroZo.Services.Kortex.Protocols;
using TorroZo.Services.Kortex.Security;

namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// Production-ready dynamic Kestrel service that reads port configurations from database
/// and automatically configures listeners based on active proxy configurations.
/// </summary>
public class DynamicKestrelService : BackgroundService, IOEliteService
{
    private readonly ProxyRepository _proxyRepository;
    private readonly DynamicPortManager _portManager;
    private readonly PortConflictDetectionService _portConflictService;
    private readonly UnifiedCertificateManagementService _certificateService;
    private readonly ProxyTlsService _proxyTlsService;
    private readonly ILogger<DynamicKestrelService> _logger;
    private readonly IConfiguration _configuration;
    private readonly KortexConfiguration _kortexConfig;
    /// <summary>
    /// Keyed by listen port, and each value holds every configuration that shares that port. The
    /// database reload and the monitoring loop both write to it, and StopAsync clears it.
    /// </summary>
    private readonly ConcurrentDictionary<int, KestrelEndpoint> _dynamicEndpoints = new();
    /// <summary>
    /// One-slot semaphore taken by ConfigureEndpointsFromDatabaseAsync and StopAsync, so a reload
    /// and the shutdown clear cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _endpointLock = new(1, 1);
    /// <summary>
    /// Null until InitializeAsync stores the conflict-resolved ports, or until
    /// ConfigureCoreEndpoints falls back to the configured ports.
    /// </summary>
    private CorePortsConfiguration? _resolvedCorePorts;

    public DynamicKestrelService(
        ProxyRepository proxyRepository,
        DynamicPortManager portManager,
        PortConflictDetectionService portConflictService,
        UnifiedCertificateManagementService certificateService,
        ProxyTlsService proxyTlsService,
        ILogger<DynamicKestrelService> logger,
        IConfiguration configuration,
        IOptions<KortexConfiguration> kortexConfig)
    {
        _proxyRepository = proxyRepository;
        _portManager = portManager;
        _portConflictService = portConflictService;
        _certificateService = certificateService;
        _proxyTlsService = proxyTlsService;
        _logger = logger;
        _configuration = configuration;
        _kortexConfig = kortexConfig.Value;
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Dynamic Kestrel Service...");
        
        // Resolve core port conflicts before initializing endpoints
        _resolvedCorePorts = await _portConflictService.ResolveCorePortConflictsAsync(_kortexConfig.CorePorts);
        
        await ConfigureEndpointsFromDatabaseAsync();
        
        _logger.LogInformation("Dynamic Kestrel Service initialized with resolved core ports");
    }

    /// <summary>
    /// Cancellation during the delay in the try block raises OperationCanceledException, which ends
    /// the loop. Any other error is logged and the loop still waits five seconds, so a failing poll
    /// cannot spin. If stop is requested during the delay in the error branch, that exception
    /// leaves ExecuteAsync instead.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Monitor for port configuration changes
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await MonitorPortChangesAsync();
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in dynamic Kestrel monitoring loop");
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }
    }

    /// <summary>
    /// Configures endpoints from the active configurations in the database
    /// </summary>
    public async Task ConfigureEndpointsFromDatabaseAsync()
    {
        await _endpointLock.WaitAsync();
        try
        {
            var configurations = await _proxyRepository.GetActiveConfigurationsAsync();
            // Grouping gives one endpoint per port. For example, two configurations on 443 and one
            // on 8080 give two groups and two endpoints. Entries for ports missing from the
            // database are not removed here; the reload only adds or replaces entries.
            var portGroups = configurations.GroupBy(c => c.ListenPort).ToList();

            foreach (var portGroup in portGroups)
            {
                var port = portGroup.Key;
                var configs = portGroup.ToList();

                await ConfigureEndpointForPortAsync(port, configs);
            }

            // The count covers the whole table, including entries left from earlier runs or added
            // by the monitoring loop.
            _logger.LogInformation("Configured {Count} dynamic endpoints", _dynamicEndpoints.Count);
        }
        finally
        {
            _endpointLock.Release();
        }
    }

    /// <summary>
    /// Compares port numbers only, taking the port manager as the source and not the database. With
    /// the table {80, 443} and active ports {443, 25}, port 25 is added and 80 is removed. Port 443
    /// keeps its old entry even if its configurations changed.
    /// </summary>
    private async Task MonitorPortChangesAsync()
    {
        var activePorts = _portManager.GetActivePorts();
        var currentEndpoints = _dynamicEndpoints.Keys.ToHashSet();
        var activePortNumbers = activePorts.Keys.ToHashSet();

        // Add new ports
        var portsToAdd = activePortNumbers.Except(currentEndpoints).ToList();
        foreach (var port in portsToAdd)
        {
            var configurations = _portManager.GetConfigurationsForPort(port);
            await ConfigureEndpointForPortAsync(port, configurations);
        }

        // Remove unused ports
        var portsToRemove = currentEndpoints.Except(activePortNumbers).ToList();
        foreach (var port in portsToRemove)
        {
            await RemoveEndpointForPortAsync(port);
        }
    }

    /// <summary>
    /// Branches are checked in order: HTTP, redirect or DNS first, then TCP or UDP, then a default.
    /// A port with one Http and one Tcp configuration therefore becomes an HTTP endpoint. Any
    /// exception is logged and swallowed, so that port is left out of the table; the monitoring
    /// loop tries it again on its next pass.
    /// </summary>
    private async Task ConfigureEndpointForPortAsync(int port, List<ProxyConfiguration> configurations)
    {
        try
        {
            var endpoint = new KestrelEndpoint
            {
                Port = port,
                Configurations = configurations,
                CreatedAt = DateTime.UtcNow
            };

            // Detect protocol type - check for different protocols
            var hasHttpProxy = configurations.Any(c => c.Type == ProxyType.Http || c.Type == ProxyType.HttpRedirect);
            var hasTcpProxy = configurations.Any(c => c.Type == ProxyType.Tcp);
            var hasUdpProxy = configurations.Any(c => c.Type == ProxyType.Udp);
            var hasDnsProxy = configurations.Any(c => c.Type == ProxyType.Dns);

            if (hasHttpProxy || hasDnsProxy)
            {
                // HTTP or DNS - both need Kestrel for web server. An HttpRedirect rule serves plain
                // HTTP clients, so only TLS termination makes the port HTTPS.
                endpoint.IsHttps = configurations.Any(c => c.TlsConfig?.EnableTlsTermination ?? false);

                if (endpoint.IsHttps)
                {
                    endpoint.Protocols = HttpProtocols.Http1AndHttp2;
                }
                else
                {
                    endpoint.Protocols = HttpProtocols.Http1;
                }
            }
            else if (hasTcpProxy || hasUdpProxy)
            {
                // Raw TCP/UDP proxy - handle at transport level
                endpoint.Protocols = HttpProtocols.None; // Not HTTP
                endpoint.IsHttps = false;
                
                var protocolTypes = new List<string>();
                if (hasTcpProxy) protocolTypes.Add("TCP");
                if (hasUdpProxy) protocolTypes.Add("UDP");
                
                _logger.LogDebug("Configuring raw {Protocols} endpoint for port {Port}", string.Join("/", protocolTypes), port);
            }
            else
            {
                // Default to HTTP
                endpoint.Protocols = HttpProtocols.Http1;
                endpoint.IsHttps = false;
                
                _logger.LogWarning("No specific protocol detected for port {Port}, defaulting to HTTP/1.1", port);
            }

            // The indexer overwrites any existing entry for the port, which also resets its
            // CreatedAt.
            _dynamicEndpoints[port] = endpoint;

            _logger.LogInformation("Configured endpoint for port {Port} with {DomainCount} domains ({Protocol})", 
                port, configurations.Count, endpoint.Protocols);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to configure endpoint for port {Port}", port);
        }

        // Nothing else in this method awaits; this line only completes the async signature.
        // RemoveEndpointForPortAsync does the same.
        await Task.CompletedTask;
    }

    private async Task RemoveEndpointForPortAsync(int port)
    {
        try
        {
            // A port that is not in the table is skipped without a log entry. The logged duration
            // runs from the entry's CreatedAt, which is the time it was last created or replaced.
            if (_dynamicEndpoints.TryRemove(port, out var endpoint))
            {
                _logger.LogInformation("Removed endpoint for port {Port} (was active for {Duration})", 
                    port, 
                    DateTime.UtcNow - endpoint.CreatedAt);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove endpoint for port {Port}", port);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Configures Kestrel server options
    /// </summary>
    public void ConfigureKestrelOptions(KestrelServerOptions options)
    {
        // Configure core system endpoints using resolved ports
        ConfigureCoreEndpoints(options);
        
        // Configure dynamic endpoints
        ConfigureDynamicEndpoints(options);
    }

    /// <summary>
    /// Configures core system endpoints using resolved port configuration
    /// </summary>
    private void ConfigureCoreEndpoints(KestrelServerOptions options)
    {
        // The fallback is stored in the field, so GetResolvedCorePorts returns the same ports
        // after this call.
        if (_resolvedCorePorts == null)
        {
            _logger.LogWarning("Resolved core ports not available, using default ports");
            _resolvedCorePorts = _kortexConfig.CorePorts;
        }

        // HTTP port (basic HTTP/1.1)
        options.ListenAnyIP(_resolvedCorePorts.Http, listenOptions =>
        {
            listenOptions.Protocols = HttpProtocols.Http1;
            // Standard HTTP endpoint - no TLS required
        });

        // HTTPS port with production TLS certificates
        options.ListenAnyIP(_resolvedCorePorts.Https, listenOptions =>
        {
            listenOptions.Protocols = HttpProtocols.Http1AndHttp2;
            // The certificate is looked up for "kortex-core." followed by the base domain, for
            // example kortex-core.kortex.local when no base domain is set.
            ConfigureCoreTlsEndpoint(listenOptions, "kortex-core");
        });

        // DNS port (raw protocol to allow DNS proxy functionality)
        options.ListenAnyIP(_resolvedCorePorts.Dns, listenOptions =>
        {
            listenOptions.Protocols = HttpProtocols.None; // Raw TCP for DNS
            // DNS traffic on this port goes to the connection handler as raw bytes and never
            // reaches the HTTP pipeline.
            listenOptions.UseConnectionHandler<DnsTcpConnectionHandler>();
        });

        // Management API endpoints
        options.ListenAnyIP(_resolvedCorePorts.ManagementHttp, listenOptions =>
        {
            listenOptions.Protocols = HttpProtocols.Http1;
        });

        options.ListenAnyIP(_resolvedCorePorts.ManagementHttps, listenOptions =>
        {
            listenOptions.Protocols = HttpProtocols.Http1AndHttp2;
            ConfigureCoreTlsEndpoint(listenOptions, "kortex-management");
        });

        _logger.LogInformation("Configured core endpoints: HTTP={Http}, HTTPS={Https}, DNS={Dns}, MgmtHTTP={MgmtHttp}, MgmtHTTPS={MgmtHttps}",
            _resolvedCorePorts.Http, _resolvedCorePorts.Https, _resolvedCorePorts.Dns, 
            _resolvedCorePorts.ManagementHttp, _resolvedCorePorts.ManagementHttps);
    }

    /// <summary>
    /// Configures dynamic endpoints from database
    /// </summary>
    private void ConfigureDynamicEndpoints(KestrelServerOptions options)
    {
        // Each port is configured on its own. The catch below logs a failure, including one
        // rethrown by ConfigureTlsForEndpoint, and moves on, so one bad port does not stop the
        // others.
        foreach (var endpoint in _dynamicEndpoints.Values)
        {
            try
            {
                options.ListenAnyIP(endpoint.Port, listenOptions =>
                {
                    listenOptions.Protocols = endpoint.Protocols;
                    // Raw TCP ports (TCP_RAW rules, the mail ports) are served through ProtocolCoordinationService.
                    if (endpoint.Protocols == HttpProtocols.None) listenOptions.UseConnectionHandler<ProtocolConnectionHandler>();
                    
                    if (endpoint.IsHttps)
                    {
                        ConfigureTlsForEndpoint(listenOptions, endpoint);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to configure Kestrel endpoint for port {Port}", endpoint.Port);
            }
        }
    }

    /// <summary>
    /// The certificate comes from the first configuration's domain only. If a port has
    /// configurations for a.example and b.example in that order, the a.example certificate is used
    /// for the whole port. The lookup blocks synchronously because this runs inside the listen
    /// callback of a void method.
    /// </summary>
    private void ConfigureTlsForEndpoint(ListenOptions listenOptions, KestrelEndpoint endpoint)
    {
        try
        {
            // Configure SSL/TLS certificate
            var domain = endpoint.Configurations.FirstOrDefault()?.Domain;
            if (string.IsNullOrEmpty(domain))
            {
                _logger.LogWarning("No domain found for TLS endpoint on port {Port}", endpoint.Port);
                return;
            }

            // The inner catch covers failures in the certificate lookup and in the first UseHttps
            // call by falling back to the default certificate. Only errors outside it, or from the
            // fallback itself, reach the outer catch.
            try
            {
                // Use production certificate
                var certificate = _certificateService.GetCertificateAsync(domain).GetAwaiter().GetResult();
                
                if (certificate != null)
                {
                    listenOptions.UseHttps(certificate);
                    _logger.LogInformation("Configured production TLS certificate for port {Port} with domain {Domain}", 
                        endpoint.Port, domain);
                }
                else
                {
                    _logger.LogWarning("No certificate available for domain {Domain} on port {Port}", domain, endpoint.Port);
                    // Fallback to default ASP.NET Core certificate
                    listenOptions.UseHttps();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to configure TLS for port {Port}", endpoint.Port);
                // Fallback to default ASP.NET Core certificate
                listenOptions.UseHttps();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to configure TLS for endpoint on port {Port}", endpoint.Port);
            // Without a certificate the port is not listened on, rather than serving plain text.
            throw;
        }
    }

    /// <summary>
    /// Configures TLS for core system endpoints with production certificates
    /// </summary>
    private void ConfigureCoreTlsEndpoint(ListenOptions listenOptions, string endpointName)
    {
        try
        {
            // Use dedicated certificate for core endpoints under the base domain
            var coreDomain = $"{endpointName}.{GetBaseDomain()}";
            
            // A null result and a thrown error end the same way, with UseHttps() and its default
            // certificate, so a core HTTPS port is always given TLS setup.
            var certificate = _certificateService.GetCertificateAsync(coreDomain).GetAwaiter().GetResult();
            
            if (certificate != null)
            {
                listenOptions.UseHttps(certificate);
                _logger.LogInformation("Configured production TLS certificate for core endpoint {EndpointName}", endpointName);
            }
            else
            {
                _logger.LogWarning("No certificate available for core endpoint {EndpointName}, using default HTTPS", endpointName);
                listenOptions.UseHttps(); // Fallback to default
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to configure TLS for core endpoint {EndpointName}", endpointName);
            listenOptions.UseHttps(); // Fallback to default
        }
    }

    /// <summary>
    /// Gets the currently configured dynamic endpoints
    /// </summary>
    public Dictionary<int, KestrelEndpoint> GetDynamicEndpoints()
    {
        // Returns a new dictionary, so callers cannot add or remove table entries. The
        // KestrelEndpoint objects are the same instances the table holds.
        return _dynamicEndpoints.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    /// <summary>
    /// Forces refresh of endpoint configuration
    /// </summary>
    public async Task ForceRefreshAsync()
    {
        // Reloads the table from the database under the lock. Kestrel listeners are only built
        // from the table when ConfigureKestrelOptions runs.
        await ConfigureEndpointsFromDatabaseAsync();
    }

    /// <summary>
    /// Gets the resolved core ports configuration
    /// </summary>
    public CorePortsConfiguration GetResolvedCorePorts()
    {
        // Returns the configured ports until InitializeAsync or ConfigureCoreEndpoints has set the
        // resolved ones.
        return _resolvedCorePorts ?? _kortexConfig.CorePorts;
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping Dynamic Kestrel Service...");

        // Clean up all dynamic endpoints
        await _endpointLock.WaitAsync(cancellationToken);
        try
        {
            _dynamicEndpoints.Clear();
        }
        finally
        {
            _endpointLock.Release();
        }

        // The base call signals the token that ExecuteAsync watches, which ends the monitoring
        // loop.
        await base.StopAsync(cancellationToken);
    }

    private string GetBaseDomain()
    {
        // Without the TorroZo:Kortex:BaseDomain setting, "kortex.local" is used.
        return _configuration.GetValue<string>("TorroZo:Kortex:BaseDomain") ?? "kortex.local";
    }
}

/// <summary>
/// Represents a dynamic Kestrel endpoint
/// </summary>
public class KestrelEndpoint
{
    public int Port { get; set; }
    /// <summary>
    /// Starts empty. Every entry this service creates replaces it with the list of configurations
    /// for its port.
    /// </summary>
    public List<ProxyConfiguration> Configurations { get; set; } = new();
    /// <summary>
    /// None means a raw TCP/UDP port served by a connection handler. Http1 or Http1AndHttp2 means
    /// an HTTP listener.
    /// </summary>
    public HttpProtocols Protocols { get; set; }
    public bool IsHttps { get; set; }
    /// <summary>
    /// UTC time the entry was created. RemoveEndpointForPortAsync uses it to log how long the port
    /// was active.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public bool IsActive { get; set; } = true;
}
