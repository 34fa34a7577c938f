/*
 * Keeps one access token, its refresh token and its expiry as state shared by all callers, guarded
 * by a one-slot semaphore. Both public methods take that semaphore, then either authenticate with
 * the client credentials or renew with the refresh token. Both paths post a form through
 * RequestTokenAsync and store the answer through Keep. AuthenticateAsync, RefreshAsync and Keep
 * write the shared fields, so they run only under the semaphore.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Security;

namespace TorroZo.Common.Kortex.Configuration;

/// <summary>
/// Hands out HTTP clients that carry this program's bearer token: a client-credentials token from the
/// configured Kortex server's token endpoint (torrozo:platform:kortexServer, torrozo:platform:iam:*),
/// renewed through its refresh endpoint.
/// </summary>
public class TorroZoAuthenticationService(
    IHttpClientFactory httpClientFactory,
    IConfiguration configuration,
    ILogger<TorroZoAuthenticationService> logger)
{
    /// <summary>
    /// A SemaphoreSlim rather than lock, because the token requests inside are awaited; one slot
    /// makes concurrent callers wait for a single token request.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string? _accessToken;
    private string? _refreshToken;
    private DateTime _tokenExpiry = DateTime.MinValue;

    private string BaseUrl
    {
        get
        {
            var server = configuration["torrozo:platform:kortexServer"]
                ?? throw new InvalidOperationException("Kortex server not configured");
            return server.Contains("localhost") ? $"http://{server}" : $"https://{server}";
        }
    }

    /// <summary>A client with the current token, got first or renewed when it has under five minutes left.</summary>
    public async Task<HttpClient> CreateAuthenticatedHttpClientAsync()
    {
        await _tokenLock.WaitAsync();
        try
        {
            // A five-minute margin: a token expiring at 12:04 is renewed by a call at 12:00.
            if (_accessToken == null || _tokenExpiry <= DateTime.UtcNow.AddMinutes(5))
            {
                await (_refreshToken == null ? AuthenticateAsync() : RefreshAsync());
            }
        }
        finally
        {
            _tokenLock.Release();
        }
        // CreateClient returns a new HttpClient each time, so setting its default header affects
        // only this caller's client.
        var client = httpClientFactory.CreateClient(nameof(TorroZoAuthenticationService));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        return client;
    }

    /// <summary>Renews the token with the refresh token, or with the client credentials when there is none or it is refused.</summary>
    public async Task RefreshTokenAsync()
    {
        await _tokenLock.WaitAsync();
        try
        {
            await (_refreshToken == null ? AuthenticateAsync() : RefreshAsync());
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    private async Task AuthenticateAsync()
    {
        var tokens = await RequestTokenAsync("/auth/token", new()
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = configuration["torrozo:platform:iam:clientId"] ?? throw new InvalidOperationException("Client ID not configured"),
            ["client_secret"] = configuration["torrozo:platform:iam:clientSecret"] ?? throw new InvalidOperationException("Client Secret not configured")
        });
        // A refused request leaves tokens null and throws here; the finally in the caller still
        // releases the semaphore.
        Keep(tokens ?? throw new InvalidOperationException("Authentication with the Kortex server failed"));
    }

    private async Task RefreshAsync()
    {
        var tokens = await RequestTokenAsync("/auth/refresh", new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = _refreshToken!,
            ["client_id"] = configuration["torrozo:platform:iam:clientId"] ?? string.Empty
        });
        if (tokens != null)
        {
            Keep(tokens);
            return;
        }
        logger.LogWarning("Token refresh failed, re-authenticating");
        // Cleared first, so if re-authentication throws, the next call starts from the client
        // credentials rather than the refused refresh token.
        _refreshToken = null;
        await AuthenticateAsync();
    }

    private async Task<AuthTokenResponse?> RequestTokenAsync(string path, Dictionary<string, string> form)
    {
        using var client = httpClientFactory.CreateClient(nameof(TorroZoAuthenticationService));
        using var response = await client.PostAsync(BaseUrl + path, new FormUrlEncodedContent(form));
        if (!response.IsSuccessStatusCode)
        {
            logger.LogWarning("Token request to {Path} failed: {StatusCode}", path, response.StatusCode);
            return null;
        }
        // Only a success status reaches this; a JSON null body also yields null, which callers
        // treat as a failure.
        return await response.Content.ReadFromJsonAsync<AuthTokenResponse>();
    }

    private void Keep(AuthTokenResponse tokens)
    {
        _accessToken = tokens.AccessToken;
        // An empty refresh token is stored as null, so the next renewal uses the client
        // credentials.
        _refreshToken = string.IsNullOrEmpty(tokens.RefreshToken) ? null : tokens.RefreshToken;
        // Counted from when the answer is kept: ExpiresIn of 3600 with the five-minute margin
        // means renewal after about 55 minutes.
        _tokenExpiry = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn);
        logger.LogInformation("Got an access token from the Kortex server");
    }
}
