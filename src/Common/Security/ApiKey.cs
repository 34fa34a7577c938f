namespace TorroZo.Common.Kortex.Security;

/// <summary>An API key: only the salted hash of its secret is kept.</summary>
public class ApiKey
{
    public string KeyId { get; set; } = string.Empty;
    public string HashedKey { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DbObjectId UserId { get; set; }
    public DbObjectId AccountId { get; set; }
    public DbObjectId CreatedBy { get; set; }
    public List<string> Scopes { get; set; } = new();
    public ApiKeyStatus Status { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    /// <summary>Addresses the key may be used from; empty allows any.</summary>
    public List<string> AllowedIpAddresses { get; set; } = new();

    public bool IsValid() => Status == ApiKeyStatus.Active && (ExpiresAt == null || ExpiresAt > DateTime.UtcNow);

    public bool IsIpAddressAllowed(string ipAddress) => AllowedIpAddresses.Count == 0 || AllowedIpAddresses.Contains(ipAddress);
}

public enum ApiKeyStatus
{
    Active,
    Revoked
}
