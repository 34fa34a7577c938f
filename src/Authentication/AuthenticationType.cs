namespace TorroZo.Services.Kortex.Authentication;

/// <summary>
/// Authentication types supported by Kortex
/// </summary>
public enum AuthenticationType
{
    /// <summary>
    /// Numeric values follow declaration order, starting at ApiKey = 0.
    /// </summary>
    ApiKey,
    JwtToken,
    Session,
    Anonymous
}
