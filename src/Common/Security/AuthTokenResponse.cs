using System.Text.Json.Serialization;

namespace TorroZo.Common.Security;

/// <summary>A token endpoint's answer (OAuth field names): the access and refresh tokens and the access token's lifetime in seconds.</summary>
public class AuthTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;
    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = string.Empty;
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}
