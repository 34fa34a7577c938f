/*
 * Models a user session whose validity rests on its status and expiry.
 */
namespace TorroZo.Common.Kortex.Security;

/// <summary>A signed-in user's session.</summary>
public class UserSession
{
    public string SessionId { get; set; } = string.Empty;
    public DbObjectId UserId { get; set; }
    public DbObjectId AccountId { get; set; }
    /// <summary>The address the session was created from.</summary>
    public string IpAddress { get; set; } = string.Empty;
    public string? LastIpAddress { get; set; }
    public string UserAgent { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastActivityAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public SessionStatus Status { get; set; }

    /// <summary>
    /// Compared with UtcNow, so ExpiresAt must hold UTC. A Terminated session is invalid whatever
    /// its expiry.
    /// </summary>
    public bool IsValid() => Status == SessionStatus.Active && ExpiresAt > DateTime.UtcNow;

    /// <summary>
    /// Compares with the creation address, not LastIpAddress, using exact string equality, so two
    /// spellings of one address count as a change.
    /// </summary>
    public bool HasIpAddressChanged(string ipAddress) => IpAddress != ipAddress;
}

public enum SessionStatus
{
    Active,
    Terminated
}
