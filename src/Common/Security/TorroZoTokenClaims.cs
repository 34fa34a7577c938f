namespace TorroZo.Common.Security;

/// <summary>The platform's own claims, carried as JSON in a token's "torrozo" claim.</summary>
public class TorroZoTokenClaims
{
    public string? UserType { get; set; }
    public string? ClientId { get; set; }
    public List<string> Roles { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
    public string? ClientType { get; set; }
}
