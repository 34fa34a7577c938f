/*
 * Decides which ports the core listeners will use by probing the local machine for each requested
 * port. IsPortAvailableAsync treats a port as free only if no active TCP or UDP listener reports
 * it and a temporary TCP bind succeeds. ResolveCorePortConflictsAsync runs that probe on five core
 * ports in a fixed order and, when configured, moves a busy one upward through
 * FindNextAvailablePortAsync. One set of taken ports is shared by those searches within a resolve
 * call, so reassigned ports don't collide with each other or with another requested port.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// Keeps no state between calls; every probe reads the live system, so a result can go stale as
/// soon as another process binds the port.
/// </summary>
public class PortConflictDetectionService : IOEliteService
{
    /// <summary>
    /// Options value captured once in the constructor; both switches, EnablePortConflictDetection
    /// and AutoIncrementOnConflict, are read from it on each resolve.
    /// </summary>
    private readonly KortexConfiguration _configuration;
    private readonly ILogger<PortConflictDetectionService> _logger;

    public PortConflictDetectionService(
        IOptions<KortexConfiguration> configuration,
        ILogger<PortConflictDetectionService> logger)
    {
        _configuration = configuration.Value;
        _logger = logger;
    }

    /// <summary>
    /// Only logs; the probes need no setup before they can be called.
    /// </summary>
    public Task InitializeAsync()
    {
        _logger.LogInformation("Port Conflict Detection Service initialized");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Check if a port is available for binding
    /// </summary>
    public async Task<bool> IsPortAvailableAsync(int port)
    {
        // Any failure in the listener queries or the bind becomes false, so callers see an error
        // as a busy port rather than an exception.
        try
        {
            // Check if port is already in use by other applications
            var tcpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

            // Check TCP listeners
            if (tcpListeners.Any(tcp => tcp.Port == port))
            {
                _logger.LogDebug("Port {Port} is already in use (TCP)", port);
                return false;
            }

            // The UDP table is checked because the TCP bind below would not notice a port held
            // only by a UDP socket.
            var udpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();

            // Check UDP listeners
            if (udpListeners.Any(udp => udp.Port == port))
            {
                _logger.LogDebug("Port {Port} is already in use (UDP)", port);
                return false;
            }

            // Final check: try to bind to the port
            return await TryBindPortAsync(port);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking port availability for port {Port}", port);
            return false;
        }
    }

    /// <summary>
    /// Try to bind to a port temporarily to check availability
    /// </summary>
    private async Task<bool> TryBindPortAsync(int port)
    {
        try
        {
            // Binding on IPAddress.Any covers every local interface at once; the listener is
            // stopped and disposed right away so the port is released for the real listener.
            using var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            // Only SocketException maps to false here; any other exception propagates, and the
            // catch in IsPortAvailableAsync turns it into false.
            return false;
        }
    }

    /// <summary>
    /// Find the next available port starting from the given port, skipping the ports in taken
    /// (ports already given out or meant for another listener); the port found is added to it.
    /// </summary>
    public async Task<int> FindNextAvailablePortAsync(int startPort, int maxAttempts = 100, ISet<int>? taken = null)
    {
        // Tries startPort through startPort + maxAttempts - 1; with maxAttempts of zero or less
        // the loop is skipped and the method throws.
        for (int i = 0; i < maxAttempts; i++)
        {
            var port = startPort + i;
            // A port in taken is skipped without probing. Example: requested HTTP 8080 and
            // Management HTTP 8081 are both in taken; if 8080 is busy, i=0 and i=1 are skipped,
            // 8082 is probed at i=2, and if free it is returned and logged as found after 3
            // attempts.
            if (taken?.Contains(port) != true && await IsPortAvailableAsync(port))
            {
                // Recording the port keeps later searches that share the same set from handing it
                // out again.
                taken?.Add(port);
                // Logged only when the start port itself was not used.
                if (i > 0)
                {
                    _logger.LogInformation(
                        "Found available port {Port} after {Attempts} attempts (started from {StartPort})",
                        port, i + 1, startPort);
                }
                return port;
            }
        }

        // When raised from ResolveCorePortConflictsAsync it is not caught there, so the whole
        // resolution fails.
        throw new InvalidOperationException(
            $"Could not find an available port after {maxAttempts} attempts starting from {startPort}");
    }

    /// <summary>
    /// Resolve port conflicts for all core Kortex ports
    /// </summary>
    public async Task<CorePortsConfiguration> ResolveCorePortConflictsAsync(
        CorePortsConfiguration requestedPorts)
    {
        // When disabled, the same instance passed in is returned, not a copy.
        if (!_configuration.EnablePortConflictDetection)
        {
            _logger.LogDebug("Port conflict detection is disabled, using requested ports as-is");
            return requestedPorts;
        }

        // A new object is filled field by field, so requestedPorts itself is never changed.
        var resolvedPorts = new CorePortsConfiguration();
        var conflicts = new List<string>();
        // A busy port moves past the other requested core ports and the ports already given out,
        // so no two core listeners get the same port.
        var taken = new HashSet<int> { requestedPorts.Http, requestedPorts.Https, requestedPorts.Dns, requestedPorts.ManagementHttp, requestedPorts.ManagementHttps };

        // Check HTTP port
        if (await IsPortAvailableAsync(requestedPorts.Http))
        {
            resolvedPorts.Http = requestedPorts.Http;
        }
        else
        {
            // The conflict is recorded whether or not auto-increment is on, so the warning below
            // lists every requested port that was busy.
            conflicts.Add($"HTTP port {requestedPorts.Http}");
            if (_configuration.AutoIncrementOnConflict)
            {
                resolvedPorts.Http = await FindNextAvailablePortAsync(requestedPorts.Http, taken: taken);
            }
            else
            {
                resolvedPorts.Http = requestedPorts.Http; // Keep original to show error
            }
        }

        // Check HTTPS port
        if (await IsPortAvailableAsync(requestedPorts.Https))
        {
            resolvedPorts.Https = requestedPorts.Https;
        }
        else
        {
            conflicts.Add($"HTTPS port {requestedPorts.Https}");
            if (_configuration.AutoIncrementOnConflict)
            {
                // Ports are handled in a fixed order, HTTP, HTTPS, DNS, then the two management
                // ports, and each search sees every port picked before it through taken.
                resolvedPorts.Https = await FindNextAvailablePortAsync(requestedPorts.Https, taken: taken);
            }
            else
            {
                resolvedPorts.Https = requestedPorts.Https; // Keep original to show error
            }
        }

        // Check DNS port
        if (await IsPortAvailableAsync(requestedPorts.Dns))
        {
            resolvedPorts.Dns = requestedPorts.Dns;
        }
        else
        {
            conflicts.Add($"DNS port {requestedPorts.Dns}");
            if (_configuration.AutoIncrementOnConflict)
            {
                // DNS goes through the same probe as the others: free means no TCP or UDP listener
                // and a successful TCP bind.
                resolvedPorts.Dns = await FindNextAvailablePortAsync(requestedPorts.Dns, taken: taken);
            }
            else
            {
                resolvedPorts.Dns = requestedPorts.Dns; // Keep original to show error
            }
        }

        // Check Management HTTP port
        if (await IsPortAvailableAsync(requestedPorts.ManagementHttp))
        {
            resolvedPorts.ManagementHttp = requestedPorts.ManagementHttp;
        }
        else
        {
            conflicts.Add($"Management HTTP port {requestedPorts.ManagementHttp}");
            if (_configuration.AutoIncrementOnConflict)
            {
                resolvedPorts.ManagementHttp = await FindNextAvailablePortAsync(requestedPorts.ManagementHttp, taken: taken);
            }
            else
            {
                resolvedPorts.ManagementHttp = requestedPorts.ManagementHttp; // Keep original to show error
            }
        }

        // Check Management HTTPS port
        if (await IsPortAvailableAsync(requestedPorts.ManagementHttps))
        {
            resolvedPorts.ManagementHttps = requestedPorts.ManagementHttps;
        }
        else
        {
            conflicts.Add($"Management HTTPS port {requestedPorts.ManagementHttps}");
            if (_configuration.AutoIncrementOnConflict)
            {
                resolvedPorts.ManagementHttps = await FindNextAvailablePortAsync(requestedPorts.ManagementHttps, taken: taken);
            }
            else
            {
                resolvedPorts.ManagementHttps = requestedPorts.ManagementHttps; // Keep original to show error
            }
        }

        // Log the results
        if (conflicts.Any())
        {
            // "resolved" reflects only the setting; each reassigned port was free at the moment it
            // was probed.
            var status = _configuration.AutoIncrementOnConflict ? "resolved" : "detected";
            _logger.LogWarning(
                "Port conflicts {Action}: {Conflicts}",
                status, string.Join(", ", conflicts));

            if (_configuration.AutoIncrementOnConflict)
            {
                // Logged only when ports were reassigned; without auto-increment the busy ports
                // stay in the result and the warning alone reports them.
                _logger.LogInformation(
                    "Resolved core ports: HTTP={Http}, HTTPS={Https}, DNS={Dns}, " +
                    "MgmtHTTP={MgmtHttp}, MgmtHTTPS={MgmtHttps}",
                    resolvedPorts.Http, resolvedPorts.Https, resolvedPorts.Dns,
                    resolvedPorts.ManagementHttp, resolvedPorts.ManagementHttps);
            }
        }
        else
        {
            // Reached only when all five requested ports passed their probe, so these values equal
            // the requested ones.
            _logger.LogInformation(
                "All core ports are available: HTTP={Http}, HTTPS={Https}, DNS={Dns}, " +
                "MgmtHTTP={MgmtHttp}, MgmtHTTPS={MgmtHttps}",
                resolvedPorts.Http, resolvedPorts.Https, resolvedPorts.Dns,
                resolvedPorts.ManagementHttp, resolvedPorts.ManagementHttps);
        }

        return resolvedPorts;
    }

    /// <summary>
    /// Get port usage summary for debugging
    /// </summary>
    public async Task<Dictionary<int, string>> GetPortUsageSummaryAsync()
    {
        // Keyed by port number; the list is fixed and does not follow the configured core ports.
        var summary = new Dictionary<int, string>();
        var portsToCheck = new[]
        {
            80,
            443,
            53,
            8080,
            8443,
            8081,
            8444,
            5353
        };

        foreach (var port in portsToCheck)
        {
            // An error during the probe is reported as "In Use", since IsPortAvailableAsync
            // returns false on failure.
            var isAvailable = await IsPortAvailableAsync(port);
            summary[port] = isAvailable ? "Available" : "In Use";
        }

        return summary;
    }
}
