using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Data.Repositories.Kortex.Security;

/// <summary>API keys, JWT records and user sessions, one table each, keyed by key, token and session id.</summary>
public class AuthenticationRepository(IConfiguration configuration)
{
    private readonly Table<ApiKey> _apiKeys = new(configuration, "api_keys");
    private readonly Table<JwtToken> _jwtTokens = new(configuration, "jwt_tokens");
    private readonly Table<UserSession> _sessions = new(configuration, "user_sessions");

    public Task<ApiKey?> GetApiKeyByKeyIdAsync(string keyId) => _apiKeys.Find(keyId);
    public Task<JwtToken?> GetJwtTokenByTokenIdAsync(string tokenId) => _jwtTokens.Find(tokenId);
    public Task<UserSession?> GetSessionBySessionIdAsync(string sessionId) => _sessions.Find(sessionId);

    public Task SaveApiKeyAsync(ApiKey apiKey) => _apiKeys.Save(apiKey.KeyId, apiKey);
    public Task SaveJwtTokenAsync(JwtToken token) => _jwtTokens.Save(token.TokenId, token);
    public Task SaveSessionAsync(UserSession session) => _sessions.Save(session.SessionId, session);

    public Task UpdateApiKeyLastUsedAsync(string keyId) => _apiKeys.Update(keyId, k => k.LastUsedAt = DateTime.UtcNow);
    public Task UpdateJwtTokenLastUsedAsync(string tokenId) => _jwtTokens.Update(tokenId, t => t.LastUsedAt = DateTime.UtcNow);

    public Task UpdateSessionActivityAsync(string sessionId, string? ipAddress) => _sessions.Update(sessionId, s =>
    {
        s.LastActivityAt = DateTime.UtcNow;
        s.LastIpAddress = ipAddress ?? s.LastIpAddress;
    });

    /// <summary>Terminates the user's valid sessions beyond the newest <paramref name="keep"/>.</summary>
    public async Task TerminateOldSessionsAsync(DbObjectId userId, int keep)
    {
        var sessions = await _sessions.Where("json_extract(data, '$.UserId') = $userId", ("$userId", userId.ToString()));
        foreach (var session in sessions.Where(s => s.IsValid()).OrderByDescending(s => s.CreatedAt).Skip(keep))
        {
            session.Status = SessionStatus.Terminated;
            await _sessions.Save(session.SessionId, session);
        }
    }

    private sealed class Table<T>(IConfiguration configuration, string name) : SqliteRepository<T>(configuration, name) where T : class
    {
        public Task<T?> Find(string id) => FindAsync(id);
        public Task Save(string id, T item) => UpsertAsync(id, item);
        public Task<List<T>> Where(string where, params (string Name, object? Value)[] parameters) => QueryAsync(where, parameters);

        public async Task Update(string id, Action<T> change)
        {
            if (await FindAsync(id) is not { } item) return;
            change(item);
            await UpsertAsync(id, item);
        }
    }
}
