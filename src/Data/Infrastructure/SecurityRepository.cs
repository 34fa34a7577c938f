using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Data.Repositories.Core.Infrastructure;

/// <summary>
/// The block list (table blocked_ip_addresses, one row per address, keyed by the address) and the
/// security rules (table security_rules). A block without ExpiresAt is permanent; an expired one no longer counts.
/// </summary>
public class SecurityRepository(IConfiguration configuration)
    : SqliteRepository<BlockedIpAddress>(configuration, "blocked_ip_addresses")
{
    private readonly RuleTable _rules = new(configuration);

    public async Task<bool> IsIpBlockedAsync(string ipAddress) => (await FindAsync(ipAddress))?.IsActive == true;

    public Task BlockIpAddressAsync(string ipAddress, string reason, TimeSpan? duration) => UpsertAsync(ipAddress, new BlockedIpAddress
    {
        IpAddress = ipAddress, Reason = reason, BlockedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow + duration
    });

    public Task UnblockIpAddressAsync(string ipAddress) => RemoveAsync(ipAddress);

    public async Task<List<string>> GetBlockedIpAddressesAsync()
        => (await FindAllAsync()).Where(b => b.IsActive).Select(b => b.IpAddress).ToList();

    public Task<List<SecurityRule>> GetSecurityRulesAsync() => _rules.All();

    private sealed class RuleTable(IConfiguration configuration) : SqliteRepository<SecurityRule>(configuration, "security_rules")
    {
        public Task<List<SecurityRule>> All() => FindAllAsync();
    }
}

/// <summary>A blocked address: why, since when and, for a block with a duration, until when.</summary>
public class BlockedIpAddress
{
    public string IpAddress { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime BlockedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }

    [JsonIgnore] public bool IsActive => ExpiresAt is null || ExpiresAt > DateTime.UtcNow;
}
