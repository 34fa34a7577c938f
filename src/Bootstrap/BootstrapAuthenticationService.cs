using System.Security.Cryptography;
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Bootstrap;

/// <summary>
/// Service for handling bootstrap authentication during initial system configuration
/// </summary>
public class BootstrapAuthenticationService
{
    private readonly BootstrapConfiguration _config;
    private readonly ILogger<BootstrapAuthenticationService> _logger;
    private readonly byte[] _sharedSecretHash;

    public BootstrapAuthenticationService(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<BootstrapAuthenticationService> logger)
    {
        // A missing "Kortex:Bootstrap" section falls back to a default BootstrapConfiguration
        // rather than failing construction.
        _config = configuration.GetSection("Kortex:Bootstrap").Get<BootstrapConfiguration>() 
                  ?? new BootstrapConfiguration();
        _logger = logger;
        // Both sides are hashed to 32 bytes so FixedTimeEquals always compares equal-length spans,
        // and the length of the configured secret does not affect the comparison time.
        _sharedSecretHash = SHA256.HashData(Encoding.UTF8.GetBytes(_config.SharedSecret));
    }

    /// <summary>
    /// Validates bootstrap access based on IP whitelist and shared secret
    /// </summary>
    /// <param name="clientIp">IP address of the requesting client</param>
    /// <param name="providedSecret">Shared secret provided by the client</param>
    /// <returns>True if bootstrap access is authorized</returns>
    public async Task<bool> ValidateBootstrapAccessAsync(IPAddress clientIp, string? providedSecret)
    {
        try
        {
            // Checks run in order: mode, then IP, then secret, so the secret is only hashed for a
            // whitelisted address.
            if (!_config.EnableBootstrapMode)
            {
                _logger.LogWarning("Bootstrap access attempted but bootstrap mode is disabled");
                return false;
            }

            // Check IP whitelist
            if (!IsIpWhitelisted(clientIp))
            {
                _logger.LogWarning("Bootstrap access denied for IP: {ClientIp}", clientIp);
                return false;
            }

            // Validate shared secret
            if (!IsValidSharedSecret(providedSecret))
            {
                _logger.LogWarning("Bootstrap access denied for IP {ClientIp} - invalid shared secret", clientIp);
                return false;
            }

            _logger.LogInformation("Bootstrap access granted for IP: {ClientIp}", clientIp);
            return true;
        }
        catch (Exception ex)
        {
            // Any unexpected error denies access rather than letting the request through.
            _logger.LogError(ex, "Error validating bootstrap access for IP: {ClientIp}", clientIp);
            return false;
        }
    }

    /// <summary>
    /// Checks if the client IP is in the whitelisted range
    /// </summary>
    private bool IsIpWhitelisted(IPAddress clientIp)
    {
        // An empty or missing whitelist denies every client instead of allowing all.
        if (_config.WhitelistedIPs == null || _config.WhitelistedIPs.Length == 0)
        {
            _logger.LogWarning("No whitelisted IPs configured for bootstrap mode");
            return false;
        }

        foreach (var allowedIp in _config.WhitelistedIPs)
        {
            // Entries are either exact addresses or CIDR ranges. The first match wins, and a
            // malformed entry counts as no match.
            if (IsIpInRange(clientIp, allowedIp))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks if an IP address is within a CIDR range or matches exactly
    /// </summary>
    private bool IsIpInRange(IPAddress ipAddress, string range)
    {
        try
        {
            // An IPv4 client on a dual-stack socket arrives IPv4-mapped; it is matched as its IPv4 address
            if (ipAddress.IsIPv4MappedToIPv6)
                ipAddress = ipAddress.MapToIPv4();

            // Handle exact IP match
            if (!range.Contains('/'))
            {
                return IPAddress.Parse(range).Equals(ipAddress);
            }

            // Handle CIDR notation
            var parts = range.Split('/');
            if (parts.Length != 2)
                return false;

            var networkAddress = IPAddress.Parse(parts[0]);
            var prefixLength = int.Parse(parts[1]);

            var networkBytes = networkAddress.GetAddressBytes();
            var ipBytes = ipAddress.GetAddressBytes();

            // An IPv4 client never matches an IPv6 range, and an IPv6 client never matches an IPv4
            // range.
            if (networkBytes.Length != ipBytes.Length)
                return false;

            // Calculate network mask
            var bytesToCheck = prefixLength / 8;
            var bitsToCheck = prefixLength % 8;

            // Compare full bytes
            for (int i = 0; i < bytesToCheck; i++)
            {
                if (networkBytes[i] != ipBytes[i])
                    return false;
            }

            // Compare remaining bits
            if (bitsToCheck > 0 && bytesToCheck < networkBytes.Length)
            {
                // With 4 bits left, 0xFF << 4 = 0xFF0, which truncates to the byte mask 0xF0.
                var mask = (byte)(0xFF << (8 - bitsToCheck));
                if ((networkBytes[bytesToCheck] & mask) != (ipBytes[bytesToCheck] & mask))
                    return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error parsing IP range: {Range}", range);
            return false;
        }
    }

    /// <summary>
    /// Validates the provided shared secret against the configured hash
    /// </summary>
    private bool IsValidSharedSecret(string? providedSecret)
    {
        // A null or empty secret is rejected before any hashing.
        if (string.IsNullOrEmpty(providedSecret))
            return false;

        try
        {
            var providedHash = SHA256.HashData(Encoding.UTF8.GetBytes(providedSecret));
            return CryptographicOperations.FixedTimeEquals(_sharedSecretHash.AsSpan(), providedHash);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating shared secret");
            return false;
        }
    }

    /// <summary>
    /// Checks if the requested configuration scope is allowed in bootstrap mode
    /// </summary>
    public bool IsScopeAllowed(string scope)
    {
        if (string.IsNullOrEmpty(scope))
            return false;

        // Scope names match case-insensitively. A null scope list allows nothing.
        return _config.AllowedConfigurationScopes?.Contains(scope, StringComparer.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Gets the bootstrap configuration
    /// </summary>
    public BootstrapConfiguration GetConfiguration() => _config;
}
