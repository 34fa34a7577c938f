#nullable enable
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Dns;

/// <summary>
/// DNS Forwarder service that forwards non-authoritative queries to upstream DNS servers.
/// Reads configuration from configs/dns-init.json
/// </summary>
public class DnsForwarderService
{
    private readonly ILogger<DnsForwarderService> _logger;
    private readonly List<IPAddress> _forwarders;
    private readonly List<string> _allowedClientNetworks;
    private readonly TimeSpan _timeout = TimeSpan.FromSeconds(5);
    
    public DnsForwarderService(ILogger<DnsForwarderService> logger)
    {
        _logger = logger;
        _forwarders = new List<IPAddress>();
        _allowedClientNetworks = new List<string>();
        // The configuration is read synchronously, once, during construction. Later edits to the
        // file have no effect.
        LoadForwardersFromConfiguration();
    }
    
    private void LoadForwardersFromConfiguration()
    {
        var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs", "dns-init.json");
        
        if (File.Exists(configPath))
        {
            try
            {
                var jsonContent = File.ReadAllText(configPath);
                // Case-insensitive matching lets either camelCase or PascalCase keys bind.
                var config = JsonSerializer.Deserialize<DnsInitConfig>(jsonContent, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                
                if (config?.DnsForwarders != null && config.DnsForwarders.Any())
                {
                    foreach (var forwarder in config.DnsForwarders)
                    {
                        if (IPAddress.TryParse(forwarder, out var ip))
                        {
                            _forwarders.Add(ip);
                            _logger.LogInformation("✅ DNS Forwarder configured: {IP}", ip);
                        }
                        else
                        {
                            _logger.LogWarning("⚠️  Invalid DNS forwarder IP: {IP}", forwarder);
                        }
                    }
                }
                
                if (config?.AllowedClientNetworks != null && config.AllowedClientNetworks.Any())
                {
                    // Entries are stored unvalidated here, so an invalid one only fails later, at
                    // match time.
                    _allowedClientNetworks.AddRange(config.AllowedClientNetworks);
                    _logger.LogInformation("🔒 DNS Forwarder whitelist: {Networks}", string.Join(", ", _allowedClientNetworks));
                }
            }
            catch (Exception ex)
            {
                // If an exception comes after some forwarders were added, they are kept, and the
                // default whitelist still applies below.
                _logger.LogWarning(ex, "Failed to load DNS forwarders from configuration - using defaults");
            }
        }
        
        // Fallback to default forwarders if none configured
        if (!_forwarders.Any())
        {
            _forwarders.Add(IPAddress.Parse("8.8.8.8"));
            _forwarders.Add(IPAddress.Parse("8.8.4.4"));
            _logger.LogInformation("Using default DNS forwarders: 8.8.8.8, 8.8.4.4");
        }
        
        // Default private network whitelist if none configured
        if (!_allowedClientNetworks.Any())
        {
            _allowedClientNetworks.Add("127.0.0.0/8");      // IPv4 loopback
            _allowedClientNetworks.Add("10.0.0.0/8");       // RFC 1918 private
            _allowedClientNetworks.Add("172.16.0.0/12");    // RFC 1918 private
            _allowedClientNetworks.Add("192.168.0.0/16");   // RFC 1918 private
            _allowedClientNetworks.Add("::1/128");          // IPv6 loopback
            _allowedClientNetworks.Add("fc00::/7");         // IPv6 unique local
            _logger.LogInformation("🔒 Using default private network whitelist for DNS forwarder");
        }
    }
    
    /// <summary>
    /// Checks if a client IP is allowed to use the DNS forwarder
    /// </summary>
    public bool IsClientAllowed(IPAddress clientIp)
    {
        // A null address is rejected rather than matched against the list.
        if (clientIp == null)
            return false;
        
        foreach (var network in _allowedClientNetworks)
        {
            if (IsIpInNetwork(clientIp, network))
                return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Checks if an IP address is within a CIDR network range
    /// </summary>
    private bool IsIpInNetwork(IPAddress ipAddress, string cidrNetwork)
    {
        // Entries are parsed on every check. A malformed entry, or a prefix longer than the
        // address, throws and is caught, so that entry never matches while the other entries are
        // still tried.
        try
        {
            var parts = cidrNetwork.Split('/');
            if (parts.Length != 2)
                return false;
            
            var networkAddress = IPAddress.Parse(parts[0]);
            var prefixLength = int.Parse(parts[1]);
            
            // Handle IPv4 vs IPv6
            if (ipAddress.AddressFamily != networkAddress.AddressFamily)
                return false;
            
            // After the family check both arrays have the same length, 4 or 16 bytes, so the
            // indexes line up. An IPv4-mapped IPv6 client counts as IPv6 and does not match IPv4
            // entries.
            var ipBytes = ipAddress.GetAddressBytes();
            var networkBytes = networkAddress.GetAddressBytes();
            
            // Splits the prefix into whole bytes and leftover bits. For example, /12 gives 1 full
            // byte plus 4 bits, and /32 gives 4 bytes with no leftover bits.
            var byteCount = prefixLength / 8;
            var bitCount = prefixLength % 8;
            
            // Check full bytes
            for (int i = 0; i < byteCount; i++)
            {
                if (ipBytes[i] != networkBytes[i])
                    return false;
            }
            
            // Check remaining bits
            if (bitCount > 0)
            {
                var mask = (byte)(0xFF << (8 - bitCount));
                if ((ipBytes[byteCount] & mask) != (networkBytes[byteCount] & mask))
                    return false;
            }
            
            return true;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Forwards a DNS query to upstream servers
    /// Only forwards for whitelisted client IPs (private networks by default)
    /// </summary>
    public async Task<byte[]?> ForwardQueryAsync(byte[] queryData, IPAddress clientIp)
    {
        // SECURITY: Only forward for whitelisted clients
        if (!IsClientAllowed(clientIp))
        {
            _logger.LogWarning("🚫 DNS forwarding denied for unauthorized client: {ClientIP}", clientIp);
            // A null result means nothing should be sent back. The same null also covers the case
            // where no upstream answered.
            return null; // Silently drop - don't respond to unauthorized clients
        }
        
        if (!_forwarders.Any())
        {
            _logger.LogWarning("No DNS forwarders configured - cannot forward query");
            return null;
        }
        
        _logger.LogDebug("✅ DNS forwarding allowed for client: {ClientIP}", clientIp);
        
        // Try each forwarder in order until one succeeds
        foreach (var forwarder in _forwarders)
        {
            try
            {
                var response = await ForwardToServerAsync(forwarder, queryData);
                if (response != null)
                {
                    _logger.LogDebug("Successfully forwarded DNS query to {Forwarder} for {ClientIP}", 
                        forwarder, clientIp);
                    return response;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to forward DNS query to {Forwarder}", forwarder);
                // Continue to next forwarder
            }
        }
        
        _logger.LogWarning("All DNS forwarders failed for query from {ClientIP}", clientIp);
        return null;
    }
    
    /// <summary>
    /// Forwards DNS query to a specific upstream server using UDP
    /// </summary>
    private async Task<byte[]?> ForwardToServerAsync(IPAddress server, byte[] queryData)
    {
        // The socket takes the forwarder's address family, so IPv6 forwarders are reached too
        using var udpClient = new UdpClient(server.AddressFamily);
        
        try
        {
            // This only affects synchronous receives.
            udpClient.Client.ReceiveTimeout = (int)_timeout.TotalMilliseconds;
            
            var endpoint = new IPEndPoint(server, 53);
            
            await udpClient.SendAsync(queryData, queryData.Length, endpoint);
            
            // ReceiveAsync ignores the socket's ReceiveTimeout, so racing it against a delay is
            // what bounds the wait. Returning disposes the client, which abandons the pending
            // receive.
            var responseTask = udpClient.ReceiveAsync();
            var timeoutTask = Task.Delay(_timeout);
            var completedTask = await Task.WhenAny(responseTask, timeoutTask);
            
            while (completedTask == responseTask)
            {
                var result = await responseTask;
                // Only a datagram from the forwarder's address and port that carries the query's
                // transaction id is the answer; any other is dropped and the wait goes on, within
                // the same timeout.
                if (result.RemoteEndPoint.Equals(endpoint) && result.Buffer.Length >= 2
                    && result.Buffer[0] == queryData[0] && result.Buffer[1] == queryData[1])
                    return result.Buffer;
                responseTask = udpClient.ReceiveAsync();
                completedTask = await Task.WhenAny(responseTask, timeoutTask);
            }
            
            _logger.LogDebug("DNS forwarder timeout for {Server}", server);
            return null;
        }
        catch (SocketException ex)
        {
            _logger.LogDebug(ex, "Socket error forwarding to {Server}", server);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error forwarding DNS query to {Server}", server);
            return null;
        }
    }
    
    /// <summary>
    /// Checks if DNS forwarding is enabled
    /// </summary>
    public bool IsEnabled => _forwarders.Any();
    
    /// <summary>
    /// Gets the list of configured forwarders
    /// </summary>
    public IReadOnlyList<IPAddress> Forwarders => _forwarders.AsReadOnly();
}

/// <summary>
/// Configuration model for dns-init.json
/// </summary>
internal class DnsInitConfig
{
    public List<string>? DnsForwarders { get; set; }
    public List<string>? AllowedClientNetworks { get; set; }
}
