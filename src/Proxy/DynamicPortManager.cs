using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Data.Repositories.Core.Infrastructure;
using System.Collections.Concurrent;

namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// Background service that dynamically manages port bindings based on database-driven proxy configurations
/// </summary>
public class DynamicPortManager : BackgroundService, IOEliteService
{
    private readonly ProxyRepository                  _proxyRepository;
    private readonly ILogger<DynamicPortManager>      _logger;
    private readonly IConfiguration                   _configuration;
    /// <summary>
    /// Holds only ports whose add completed. A failed add leaves the port absent, so the next
    /// refresh computes it as missing and tries again.
    /// </summary>
    private readonly ConcurrentDictionary<int, PortConfiguration> _activePorts = new();
    /// <summary>
    /// A single permit serialises the refresh loop, InitializeAsync, ForceRefreshAsync and the
    /// clear in StopAsync. Without it, two refreshes could read the same key set and both add the
    /// same port.
    /// </summary>
    private readonly SemaphoreSlim                    _portLock            = new(1, 1);

    public DynamicPortManager(
        ProxyRepository proxyRepository,
        ILogger<DynamicPortManager> logger,
        IConfiguration configuration)
    {
        _proxyRepository = proxyRepository;
        _logger          = logger;
        _configuration   = configuration;
    }

    /// <summary>
    /// Initialize dynamic port management with current database configurations
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Dynamic Port Manager...");

        await RefreshPortsFromDatabaseAsync();

        _logger.LogInformation("Dynamic Port Manager initialized with {Count} ports", _activePorts.Count);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Periodic refresh of port configurations from database
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RefreshPortsFromDatabaseAsync();
                // The delay sits inside the try, so a stop request during the wait throws
                // OperationCanceledException and reaches the break below.
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in dynamic port monitoring loop");
                // This shorter back-off is inside the catch block. If the service is cancelled
                // here, the exception leaves ExecuteAsync directly instead of reaching the break.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }
    }

    /// <summary>
    /// Refresh port configurations from database and update bindings
    /// </summary>
    public async Task RefreshPortsFromDatabaseAsync()
    {
        await _portLock.WaitAsync();
        try
        {
            var configurations = await _proxyRepository.GetActiveConfigurationsAsync();
            var requiredPorts = GetRequiredPortsFromConfigurations(configurations);

            // Determine ports to add and remove
            var portsToAdd = requiredPorts.Except(_activePorts.Keys).ToList();
            // The diff works on port numbers only. A port that stays required takes the current
            // configuration list of its port below, so changed database rows are followed.
            var portsToRemove = _activePorts.Keys.Except(requiredPorts).ToList();

            foreach (var port in requiredPorts.Except(portsToAdd))
            {
                if (_activePorts.TryGetValue(port, out var active))
                {
                    active.Configurations = configurations.Where(c => c.ListenPort == port).ToList();
                }
            }

            // Add new ports
            foreach (var port in portsToAdd)
            {
                // Passes every configuration sharing this port. Several domains can be served on
                // one listen port.
                await AddPortAsync(port, configurations.Where(c => c.ListenPort == port).ToList());
            }

            // Remove unused ports
            foreach (var port in portsToRemove)
            {
                await RemovePortAsync(port);
            }

            if (portsToAdd.Any() || portsToRemove.Any())
            {
                _logger.LogInformation("Port configuration updated. Added: {Added}, Removed: {Removed}",
                    portsToAdd.Count, portsToRemove.Count);
            }
        }
        finally
        {
            _portLock.Release();
        }
    }

    /// <summary>
    /// Get all unique ports required from database configurations
    /// </summary>
    private static HashSet<int> GetRequiredPortsFromConfigurations(List<ProxyConfiguration> configurations)
    {
        var requiredPorts = new HashSet<int>();

        foreach (var config in configurations)
        {
            // Zero or negative ports are skipped, so such configurations never get an entry. The
            // set collapses duplicate ports into one.
            if (config.ListenPort > 0)
            {
                requiredPorts.Add(config.ListenPort);
            }
        }

        return requiredPorts;
    }

    /// <summary>
    /// Add a new port with specified configurations
    /// </summary>
    private async Task AddPortAsync(int port, List<ProxyConfiguration> configurations)
    {
        try
        {
            var portConfig = new PortConfiguration
            {
                Port = port,
                Configurations = configurations,
                AddedAt = DateTime.UtcNow
            };

            // Determine port type based on configurations
            bool isHttpPort = configurations.Any(c => c.Type == ProxyType.HTTP || c.Type == ProxyType.HTTPS);
            bool isRawTcpPort = configurations.Any(c => c.Type == ProxyType.TCP_RAW);
            bool isRawUdpPort = configurations.Any(c => c.Type == ProxyType.UDP_RAW);
            bool isWebSocketPort = configurations.Any(c => c.Type == ProxyType.WEBSOCKET);

            // Configure the port for proper proxy handling
            if (isHttpPort || isWebSocketPort)
            {
                await ConfigureHttpPortAsync(port, configurations);
            }
            else if (isRawTcpPort || isRawUdpPort)
            {
                await ConfigureRawPortAsync(port, configurations);
            }

            // Recorded only after configuration returns. Any exception above skips this and is
            // only logged.
            _activePorts[port] = portConfig;

            _logger.LogInformation("Added dynamic port {Port} for {DomainCount} domains",
                port, configurations.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add port {Port}", port);
        }
    }

    /// <summary>
    /// Remove a port from active bindings
    /// </summary>
    private async Task RemovePortAsync(int port)
    {
        try
        {
            // Returns false when the port is already gone, for example after StopAsync cleared the
            // dictionary.
            if (_activePorts.TryRemove(port, out var config))
            {
                _logger.LogInformation("Removed dynamic port {Port} (was active for {Duration})",
                    port, DateTime.UtcNow - config.AddedAt);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove port {Port}", port);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Configure HTTP/HTTPS port with hostname-based routing
    /// </summary>
    private async Task ConfigureHttpPortAsync(int port, List<ProxyConfiguration> configurations)
    {
        _logger.LogDebug("Configuring HTTP/HTTPS port {Port} for {DomainCount} domains",
            port, configurations.Count);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Configure raw TCP/UDP port
    /// </summary>
    private async Task ConfigureRawPortAsync(int port, List<ProxyConfiguration> configurations)
    {
        _logger.LogDebug("Configuring raw TCP/UDP port {Port} for {DomainCount} domains",
            port, configurations.Count);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Get current active port configurations
    /// </summary>
    public Dictionary<int, PortConfiguration> GetActivePorts()
    {
        // Copies into a new dictionary so callers cannot alter the manager's keys. The
        // PortConfiguration values are the same objects.
        return _activePorts.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    /// <summary>
    /// Get port configuration for a specific port
    /// </summary>
    public List<ProxyConfiguration> GetConfigurationsForPort(int port)
    {
        // Returns the stored list itself, not a copy. An unknown port gets a fresh empty list
        // rather than null.
        return _activePorts.TryGetValue(port, out var config)
            ? config.Configurations
            : new List<ProxyConfiguration>();
    }

    /// <summary>
    /// Check if a port is currently active
    /// </summary>
    public bool IsPortActive(int port)
    {
        return _activePorts.ContainsKey(port);
    }

    /// <summary>
    /// Force refresh of configurations from database
    /// </summary>
    public async Task ForceRefreshAsync()
    {
        await RefreshPortsFromDatabaseAsync();
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping Dynamic Port Manager...");

        // Waits for any in-flight refresh to finish before clearing, so the clear is not
        // interleaved with an add or remove.
        await _portLock.WaitAsync(cancellationToken);
        try
        {
            _activePorts.Clear();
        }
        finally
        {
            _portLock.Release();
        }

        await base.StopAsync(cancellationToken);
    }
}

/// <summary>
/// Port configuration information
/// </summary>
public class PortConfiguration
{
    public int Port { get; set; }
    public DateTime AddedAt { get; set; }
    public PortType Type { get; set; }
    public List<ProxyConfiguration> Configurations { get; set; } = new();
    public bool IsActive { get; set; } = true;
}
