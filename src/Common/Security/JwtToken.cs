/*
 * Describes issued JWTs and the settings for signing and checking them. A JwtToken records one
 * token's claims, owner, scopes and status, and JwtTokenConfig holds the issuer, audience, signing
 * key and a lifetime per token type.
 */
namespace TorroZo.Common.Kortex.Security;

/// <summary>The record of an issued JWT, found by its "jti".</summary>
public class JwtToken
{
    public string TokenId { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public string? ServiceName { get; set; }
    public string? IssuedFromIp { get; set; }
    public JwtTokenType TokenType { get; set; }
    public DbObjectId AccountId { get; set; }
    public DbObjectId? UserId { get; set; }
    public List<string> Scopes { get; set; } = new();
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    /// <summary>
    /// A new record is Active and of type Access, because those are the zero values of both enums.
    /// </summary>
    public JwtTokenStatus Status { get; set; }

    /// <summary>
    /// Valid only while Active and strictly before ExpiresAt. No ClockSkew is applied here, and
    /// ExpiresAt must hold UTC because DateTime comparison ignores Kind.
    /// </summary>
    public bool IsValid() => Status == JwtTokenStatus.Active && ExpiresAt > DateTime.UtcNow;
}

public enum JwtTokenType
{
    Access,
    Refresh,
    Service
}

public enum JwtTokenStatus
{
    Active,
    Revoked
}

/// <summary>How local JWTs are signed and checked, and how long each type lives.</summary>
public class JwtTokenConfig
{
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    /// <summary>The HS256 key, Base64.</summary>
    public string SigningKey { get; set; } = string.Empty;
    /// <summary>
    /// The defaults are 1 hour for access tokens, 30 days for refresh tokens, 365 days for service
    /// tokens, and 5 minutes of ClockSkew.
    /// </summary>
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan ServiceTokenLifetime { get; set; } = TimeSpan.FromDays(365);
    public TimeSpan ClockSkew { get; set; } = TimeSpan.FromMinutes(5);
    public bool ValidateIssuer { get; set; } = true;
    public bool ValidateAudience { get; set; } = true;
    public bool ValidateLifetime { get; set; } = true;
}
