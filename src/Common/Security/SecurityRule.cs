namespace TorroZo.Common.Kortex.Security;

/// <summary>A security rule of the store (table security_rules); SecurityService loads the rules at start, by id.</summary>
public class SecurityRule
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
}
