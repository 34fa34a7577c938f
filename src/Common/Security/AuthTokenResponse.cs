namespace TorroZo.Common.Security;

/// <summary>A token endpoint's answer: the access and refresh tokens and the access token's lifetime in seconds.</summary>
public class AuthTokenResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
}
