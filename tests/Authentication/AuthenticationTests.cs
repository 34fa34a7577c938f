/*
 * Tests AuthenticationService and its HTTP surface inside the shared KortexFactory host. Direct
 * calls to the service cover API keys, JWTs, sessions and scope checks, reading stored records
 * back through AuthenticationRepository. Requests through the test server cover the JWT gate on
 * management hosts and the /auth endpoints, which hand sign-in requests to SignInStandIn through
 * NexusProxyService. The last tests drive the authenticated HTTP and configuration clients. Tests
 * that change shared state either use fresh ids or restore that state, because every class in the
 * collection sees the same program.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Authentication;
using TorroZo.Services.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Tests.Authentication;

[Collection(ProgramCollection.Name)]
public class AuthenticationTests(KortexFactory factory)
{
    /// <summary>
    /// Management base address; in the gate tests, port 5081 is one of the hosts where the gate
    /// applies.
    /// </summary>
    private const string Management = "http://localhost:5081";

    private AuthenticationService Auth => factory.Get<AuthenticationService>();

    /// <summary>An access token of the sign-in stand-in, got through the program's token endpoint.</summary>
    private async Task<JsonElement> SignInAsync(string secret = "local-client-secret")
    {
        // SignInStandIn must be running before /auth/token can return tokens.
        await SignInStandIn.StartAsync(factory);
        using var http = factory.CreateClient();
        var response = await http.PostAsync("/auth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = "oe-api", ["client_secret"] = secret, ["scope"] = "config.read"
        }));
        // The body is parsed whatever the status code, so error answers such as invalid_client can
        // be inspected.
        return JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());
    }

    /// <summary>An AuthenticationService started with the program's settings and the given overrides.</summary>
    private async Task<AuthenticationService> StartedServiceAsync(Dictionary<string, string?> settings)
    {
        // The in-memory overrides are added last, so they win over the program's values for the
        // same keys.
        var configuration = new ConfigurationBuilder().AddConfiguration(factory.Get<IConfiguration>()).AddInMemoryCollection(settings).Build();
        // The configuration is passed explicitly; the service's other dependencies come from the
        // host's container. The instance is initialised before it is returned, so each one settles
        // its own signing key.
        var service = ActivatorUtilities.CreateInstance<AuthenticationService>(factory.Services, configuration);
        await service.InitializeAsync();
        return service;
    }

    /// <summary>
    /// Null on success, so assertions can compare refusal messages directly, and Assert.Null can
    /// express acceptance.
    /// </summary>
    private static string? Reason(AuthenticationResult result) => result.IsSuccess ? null : result.ErrorMessage;

    [Fact]
    public async Task Api_key_is_issued_stored_hashed_and_accepted()
    {
        var user = DbObjectId.NewId();
        var account = DbObjectId.NewId();
        var key = await Auth.GenerateApiKeyAsync(user, account, "deploy", ["dns.write"]);

        // Expected shape: "oe_", a 16-character alphanumeric key id, "_", then a 32-character
        // secret. Because neither part contains "_", Split('_') yields the id at index 1 and the
        // secret at index 2.
        Assert.Matches("^oe_[A-Za-z0-9]{16}_[A-Za-z0-9]{32}$", key);
        var stored = (await factory.Get<AuthenticationRepository>().GetApiKeyByKeyIdAsync(key.Split('_')[1]))!;
        // The stored hash is expected to be Base64 of SHA-256 over the UTF-8 of the secret
        // followed by the salt, so the plain secret is not stored.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(key.Split('_')[2] + stored.Salt))), stored.HashedKey);

        var result = await Auth.ValidateApiKeyAsync(key, "192.0.2.1");
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(AuthenticationType.ApiKey, result.Context!.AuthenticationType);
        Assert.Equal(account, result.Context.AccountId);
        Assert.Equal(["dns.write"], result.Context.Scopes);
        // Read again from the repository, because a successful validation is expected to record
        // LastUsedAt.
        Assert.NotNull((await factory.Get<AuthenticationRepository>().GetApiKeyByKeyIdAsync(key.Split('_')[1]))!.LastUsedAt);
    }

    [Fact]
    public async Task Api_key_is_refused_when_malformed_unknown_wrong_revoked_or_from_a_disallowed_address()
    {
        var repository = factory.Get<AuthenticationRepository>();
        var key = await Auth.GenerateApiKeyAsync(DbObjectId.NewId(), DbObjectId.NewId(), "limited", []);
        var keyId = key.Split('_')[1];
        var stored = (await repository.GetApiKeyByKeyIdAsync(keyId))!;
        // Restricts the stored key to a single address, so the checks below can tell an address
        // refusal apart from a format or secret refusal.
        stored.AllowedIpAddresses = ["192.0.2.7"];
        await repository.SaveApiKeyAsync(stored);

        Assert.Equal("API key is required", Reason(await Auth.ValidateApiKeyAsync("")));
        // "oe_only" has no secret part and "xx_" has the wrong prefix; both are expected to fail
        // on format before any lookup.
        Assert.Equal("Invalid API key format", Reason(await Auth.ValidateApiKeyAsync("oe_only")));
        Assert.Equal("Invalid API key format", Reason(await Auth.ValidateApiKeyAsync(key.Replace("oe_", "xx_"))));
        // A well-formed key with an unknown id and one with a known id but the wrong secret get
        // the same "Invalid API key" message.
        Assert.Equal("Invalid API key", Reason(await Auth.ValidateApiKeyAsync("oe_unknownkey1234567_" + key.Split('_')[2])));
        Assert.Equal("Invalid API key", Reason(await Auth.ValidateApiKeyAsync($"oe_{keyId}_wrongsecret")));
        Assert.Equal("IP address not allowed for this API key", Reason(await Auth.ValidateApiKeyAsync(key, "192.0.2.8")));
        Assert.Null(Reason(await Auth.ValidateApiKeyAsync(key, "192.0.2.7")));

        stored.Status = ApiKeyStatus.Revoked;
        await repository.SaveApiKeyAsync(stored);
        // After revocation, even the allowed address receives the status message rather than an
        // address refusal.
        Assert.Equal("API key is invalid or expired", Reason(await Auth.ValidateApiKeyAsync(key, "192.0.2.7")));
    }

    [Fact]
    public async Task Jwt_tokens_of_each_type_are_recorded_with_their_lifetime_and_accepted()
    {
        var account = DbObjectId.NewId();
        var user = DbObjectId.NewId();
        // Expected lifetimes: 1 hour for access tokens, 30 days for refresh tokens and 365 days
        // for service tokens. Each is checked as the exact gap between the stored IssuedAt and
        // ExpiresAt.
        foreach (var (type, lifetime) in new[] { (JwtTokenType.Access, TimeSpan.FromHours(1)), (JwtTokenType.Refresh, TimeSpan.FromDays(30)), (JwtTokenType.Service, TimeSpan.FromDays(365)) })
        {
            var token = await Auth.GenerateJwtTokenAsync(account, user, "edge", type, ["cdn.read"], "192.0.2.1");
            // JwtSecurityToken.Id is the token's jti claim, which is the key of the stored record.
            var tokenId = new JwtSecurityTokenHandler().ReadJwtToken(token).Id;
            var stored = (await factory.Get<AuthenticationRepository>().GetJwtTokenByTokenIdAsync(tokenId))!;
            Assert.Equal(type, stored.TokenType);
            Assert.Equal(lifetime, stored.ExpiresAt - stored.IssuedAt);

            var result = await Auth.ValidateJwtTokenAsync(token);
            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(user, result.Context!.UserId);
            Assert.Equal(["cdn.read"], result.Context.Scopes);
        }
    }

    [Fact]
    public async Task Jwt_token_is_refused_when_tampered_unknown_or_expired()
    {
        var repository = factory.Get<AuthenticationRepository>();
        var token = await Auth.GenerateJwtTokenAsync(DbObjectId.NewId(), scopes: ["a"]);
        var parts = token.Split('.');
        var payload = Base64UrlEncoder.Decode(parts[1]);

        // The payload is changed from scope "a" to "*" but the original signature is kept, and the
        // token is expected to be refused.
        var tampered = $"{parts[0]}.{Base64UrlEncoder.Encode(payload.Replace("\"a\"", "\"*\""))}.{parts[2]}";
        Assert.Equal("Invalid JWT token", Reason(await Auth.ValidateJwtTokenAsync(tampered)));
        var tokenId = new JwtSecurityTokenHandler().ReadJwtToken(token).Id;
        // The jti is swapped for a new GUID. The answer is the same generic message, and the test
        // also expects a "JWT token not found" log entry.
        var unknown = $"{parts[0]}.{Base64UrlEncoder.Encode(payload.Replace(tokenId, Guid.NewGuid().ToString()))}.{parts[2]}";
        Assert.Equal("Invalid JWT token", Reason(await Auth.ValidateJwtTokenAsync(unknown)));
        Assert.Contains(KortexFactory.Logs.Messages, m => m.StartsWith("JWT token not found"));

        var stored = (await repository.GetJwtTokenByTokenIdAsync(tokenId))!;
        // Only the stored record is expired; the token's own expiry is unchanged. The distinct
        // message shows that the stored record is checked as well.
        stored.ExpiresAt = DateTime.UtcNow.AddMinutes(-1);
        await repository.SaveJwtTokenAsync(stored);
        Assert.Equal("JWT token is invalid or expired", Reason(await Auth.ValidateJwtTokenAsync(token)));
    }

    [Fact]
    public async Task Signing_key_comes_from_settings_the_settings_store_a_key_file_or_is_generated()
    {
        var account = DbObjectId.NewId();
        var configured = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // A Base64 32-byte key from settings; the token must verify with that key, issuer
        // torrozo-kortex and audience torrozo-api.
        var fromSettings = await StartedServiceAsync(new() { ["TorroZo:Kortex:JWT:SecureSigningKey"] = configured });
        new JwtSecurityTokenHandler().ValidateToken(await fromSettings.GenerateJwtTokenAsync(account), new TokenValidationParameters
        {
            ValidIssuer = "torrozo-kortex", ValidAudience = "torrozo-api", IssuerSigningKey = new SymmetricSecurityKey(Convert.FromBase64String(configured))
        }, out _);

        var keyFile = Path.Combine(KortexFactory.DataFolder, "shared-signing.key");
        // The writer starts first and creates the key file; the reader, started afterwards with
        // the same path, is expected to load that key, so tokens of one validate in the other.
        var writer = await StartedServiceAsync(new() { ["TorroZo:Kortex:JWT:KeyFilePath"] = keyFile });
        var reader = await StartedServiceAsync(new() { ["TorroZo:Kortex:JWT:KeyFilePath"] = keyFile });
        Assert.True(File.Exists(keyFile));
        Assert.True((await reader.ValidateJwtTokenAsync(await writer.GenerateJwtTokenAsync(account))).IsSuccess);

        // A key file that cannot be written (its folder is a file): each start generates its own key.
        var unusable = Path.Combine(keyFile, "signing.key");
        var first = await StartedServiceAsync(new() { ["TorroZo:Kortex:JWT:KeyFilePath"] = unusable });
        var second = await StartedServiceAsync(new() { ["TorroZo:Kortex:JWT:KeyFilePath"] = unusable });
        var generated = await first.GenerateJwtTokenAsync(account);
        Assert.True((await first.ValidateJwtTokenAsync(generated)).IsSuccess);
        // The second instance cannot read the first one's generated key, so it refuses the first
        // one's token.
        Assert.Equal("Invalid JWT token", Reason(await second.ValidateJwtTokenAsync(generated)));

        var store = factory.Get<ConfigurationService>();
        await store.SetConfigurationValueAsync("system.auth", "jwt.issuer", "test-issuer");
        await store.SetConfigurationValueAsync("system.auth", "jwt.key", "a-plain-text-key-of-at-least-32-bytes");
        await store.SetConfigurationValueAsync("system.auth", "jwt.expireMinutes", "15", ConfigurationType.Number);
        try
        {
            // Values from the settings store are expected to override SecureSigningKey: the issuer
            // test-issuer, the plain-text key used as UTF-8 bytes, and 15-minute access tokens.
            var fromStore = await StartedServiceAsync(new() { ["TorroZo:Kortex:JWT:SecureSigningKey"] = configured });
            new JwtSecurityTokenHandler().ValidateToken(await fromStore.GenerateJwtTokenAsync(account), new TokenValidationParameters
            {
                ValidIssuer = "test-issuer", ValidAudience = "torrozo-api",
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("a-plain-text-key-of-at-least-32-bytes"))
            }, out _);
            var access = new JwtSecurityTokenHandler().ReadJwtToken(await fromStore.GenerateJwtTokenAsync(account));
            // ValidTo minus ValidFrom spans the token's validity window, which must equal the
            // stored jwt.expireMinutes.
            Assert.Equal(TimeSpan.FromMinutes(15), access.ValidTo - access.ValidFrom);
        }
        finally
        {
            // Deleting the set restores the default signing setup for the other tests sharing the
            // host.
            await store.DeleteConfigurationSetAsync("system.auth");
        }
    }

    [Fact]
    public async Task Sessions_are_validated_and_kept_at_most_five_per_user()
    {
        var user = DbObjectId.NewId();
        var account = DbObjectId.NewId();
        var sessions = new List<UserSession>();
        // Six sessions for one user; only the oldest is expected to be invalidated, which keeps
        // five.
        for (var i = 0; i < 6; i++) sessions.Add(await Auth.CreateSessionAsync(user, account, "192.0.2.1", "test", ["a"]));
        var other = await Auth.CreateSessionAsync(DbObjectId.NewId(), account, "192.0.2.1", "test");

        Assert.Equal("Session is invalid or expired", Reason(await Auth.ValidateSessionAsync(sessions[0].SessionId)));
        foreach (var session in sessions.Skip(1)) Assert.True((await Auth.ValidateSessionAsync(session.SessionId, "192.0.2.9")).IsSuccess);
        // A session of a different user is unaffected by the other user's limit.
        Assert.True((await Auth.ValidateSessionAsync(other.SessionId)).IsSuccess);
        var stored = (await factory.Get<AuthenticationRepository>().GetSessionBySessionIdAsync(sessions[5].SessionId))!;
        // Validating from another address is expected to record it as LastIpAddress, while
        // IpAddress keeps the address from creation.
        Assert.Equal(("192.0.2.1", "192.0.2.9"), (stored.IpAddress, stored.LastIpAddress));

        // A negative lifetime creates a session that is already expired, which gets a different
        // message from an unknown id.
        var expired = await Auth.CreateSessionAsync(DbObjectId.NewId(), account, "192.0.2.1", "test", customLifetime: TimeSpan.FromSeconds(-1));
        Assert.Equal("Session is invalid or expired", Reason(await Auth.ValidateSessionAsync(expired.SessionId)));
        Assert.Equal("Invalid session", Reason(await Auth.ValidateSessionAsync("no-such-session")));
    }

    [Fact]
    public async Task Scopes_and_account_are_checked_on_the_context()
    {
        var account = DbObjectId.NewId();
        var session = await Auth.CreateSessionAsync(DbObjectId.NewId(), account, "192.0.2.1", "test", ["dns.read"]);
        var context = (await Auth.ValidateSessionAsync(session.SessionId)).Context!;

        Assert.True(Auth.HasScope(context, "dns.read"));
        Assert.False(Auth.HasScope(context, "dns.write"));
        // The "*" scope grants any scope, and a null context grants none.
        Assert.True(Auth.HasScope(new AuthenticationContext { Scopes = ["*"] }, "dns.write"));
        Assert.False(Auth.HasScope(null!, "dns.read"));
        Assert.True(Auth.BelongsToAccount(context, account));
        Assert.False(Auth.BelongsToAccount(context, DbObjectId.NewId()));
    }

    [Theory]
    [InlineData("localhost:5081", "/api/anything", null, 401)]
    [InlineData("api.kortex.localhost", "/api/anything", "Bearer not-a-jwt", 401)]
    [InlineData("localhost:5544", "/api/anything", "Basic abc", 401)]
    [InlineData("localhost:5082", "/api/anything", null, 404)]
    [InlineData("cdn.torrozo.io", "/api/anything", null, 404)]
    [InlineData("localhost:5081", "/api/config/stage", null, 200)]
    [InlineData("localhost:5081", "/other", null, 404)]
    public async Task Gate_applies_to_api_paths_on_management_hosts_only(string host, string path, string? authorization, int status)
    {
        // TestServer.SendAsync builds the HttpContext directly, so Host can be set to names that
        // are not resolvable.
        var context = await factory.Server.SendAsync(c =>
        {
            c.Request.Host = new HostString(host);
            c.Request.Path = path;
            if (authorization != null) c.Request.Headers.Authorization = authorization;
        });

        Assert.Equal(status, context.Response.StatusCode);
        // Refusals by the gate are expected to carry a JSON body whose "error" is "unauthorized".
        if (status == 401)
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Response.Body);
            Assert.Equal("unauthorized", body.GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task Gate_passes_a_valid_sign_in_token_and_sets_the_user_and_request_items()
    {
        var token = (await SignInAsync()).GetProperty("access_token").GetString();
        var context = await factory.Server.SendAsync(c =>
        {
            c.Request.Host = new HostString("localhost:5081");
            c.Request.Path = "/api/anything";
            c.Request.Headers.Authorization = $"Bearer {token}";
        });

        // 404 because nothing serves this path, although the gate let the request through as
        // authenticated.
        Assert.Equal(404, context.Response.StatusCode);
        Assert.True(context.User.Identity!.IsAuthenticated);
        Assert.Equal("oe-api", context.Items["UserId"]);
        Assert.Equal("oe-api", context.Items["TorroZo.ClientId"]);
        // The client id becomes both UserId and TorroZo.ClientId, and the requested scope becomes
        // the permissions list.
        Assert.Equal(["config.read"], (List<string>)context.Items["TorroZo.Permissions"]!);
        // An error further down the pipeline after authentication is not turned into a 401.
        var gate = ActivatorUtilities.CreateInstance<JwtValidationMiddleware>(factory.Services, (RequestDelegate)(_ => throw new InvalidOperationException("downstream")));
        var downstream = new DefaultHttpContext();
        downstream.Request.Host = new HostString("localhost:5081");
        downstream.Request.Path = "/api/anything";
        downstream.Request.Headers.Authorization = $"Bearer {token}";
        await Assert.ThrowsAsync<InvalidOperationException>(() => gate.InvokeAsync(downstream));

        // Flips the second-to-last signature character between A and B and keeps the last one,
        // changing the signature while leaving the token well-formed.
        var tampered = token![..^2] + (token[^2] == 'A' ? "B" : "A") + token[^1];
        context = await factory.Server.SendAsync(c =>
        {
            c.Request.Host = new HostString("localhost:5081");
            c.Request.Path = "/api/anything";
            c.Request.Headers.Authorization = $"Bearer {tampered}";
        });
        Assert.Equal(401, context.Response.StatusCode);
    }

    [Fact]
    public async Task Sign_in_requests_reach_the_stand_in_through_the_load_balancer_and_positive_validations_are_cached()
    {
        var tokens = await SignInAsync();
        Assert.Equal("Bearer", tokens.GetProperty("token_type").GetString());
        Assert.Equal("invalid_client", (await SignInAsync("wrong")).GetProperty("error").GetString());
        // The sign-in domain is a setting: another environment's domain has no load balancer here.
        var elsewhere = ActivatorUtilities.CreateInstance<NexusProxyService>(factory.Services, new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["TorroZo:Nexus:Domain"] = "nexus.elsewhere.test" }).Build());
        // With a sign-in domain that has no load balancer here, the proxy is expected to answer
        // nexus_unavailable.
        Assert.Equal("nexus_unavailable", (await elsewhere.ProxyTokenRequestAsync(new() { ["grant_type"] = "client_credentials" })).ErrorCode);

        using var http = factory.CreateClient();
        var refreshed = await http.PostAsync("/auth/refresh", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token", ["refresh_token"] = tokens.GetProperty("refresh_token").GetString()!
        }));
        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        var access = (await refreshed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;

        // /auth/validate-token takes a JSON body with a jwt field and reports validity, the client
        // id and the scopes.
        var validation = await (await http.PostAsJsonAsync("/auth/validate-token", new { jwt = access })).Content.ReadFromJsonAsync<NexusValidationResponse>();
        Assert.True(validation!.Valid);
        Assert.Equal("oe-api", validation.ClientId);
        Assert.Equal(["config.read"], validation.Scopes);
        var invalid = await (await http.PostAsJsonAsync("/auth/validate-token", new { jwt = access + "x" })).Content.ReadFromJsonAsync<NexusValidationResponse>();
        Assert.False(invalid!.Valid);

        var cache = factory.Get<IDistributedCache>();
        // Cache key: "jwt-validation:" followed by Base64 SHA-256 of the token's UTF-8. The valid
        // token must be cached, and the invalid one must not.
        string Key(string jwt) => "jwt-validation:" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(jwt)));
        Assert.NotNull(await cache.GetAsync(Key(access)));
        Assert.Null(await cache.GetAsync(Key(access + "x")));
    }

    [Fact]
    public async Task Authenticated_client_sends_with_a_token_refreshes_once_on_401_and_retries_transport_errors()
    {
        await SignInStandIn.StartAsync(factory);
        var client = factory.Get<AuthenticatedHttpClientService>();
        var request = JsonContent.Create(new ConfigurationRequest
        {
            NeuronId = "api", Environment = "Development", ClientId = "oe-api", ClientSecret = "local-client-secret"
        });
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Management}/api/configuration/get", request)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Management}/api/anything")).StatusCode);
        // PUT and DELETE on an endpoint that exists are expected to get 405, which shows the
        // client passes the method through.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.PutAsync($"{Management}/api/configuration/get", request)).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.DeleteAsync($"{Management}/api/configuration/get")).StatusCode);

        var tokens = new List<string?>();
        // The first call returns a 401; the client is expected to refresh and call again with a
        // different bearer token, whose request then gets the 404.
        var answer = await client.SendWithRetryAsync(async http =>
        {
            tokens.Add(http.DefaultRequestHeaders.Authorization?.Parameter);
            return tokens.Count == 1 ? new HttpResponseMessage(HttpStatusCode.Unauthorized) : await http.GetAsync($"{Management}/api/anything");
        });
        Assert.Equal(HttpStatusCode.NotFound, answer.StatusCode);
        Assert.Equal(2, tokens.Count);
        Assert.NotEqual(tokens[0], tokens[1]);

        var attempts = 0;
        // A transport error on every call: with maxRetries 2, exactly two attempts are made and
        // the last exception is rethrown.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendWithRetryAsync(_ =>
        {
            attempts++;
            throw new HttpRequestException("connection refused");
        }, maxRetries: 2));
        Assert.Equal(2, attempts);
    }

    [Fact]
    public async Task Authenticated_configuration_client_fetches_from_the_program_with_a_token_from_its_token_endpoint()
    {
        await SignInStandIn.StartAsync(factory);
        var configuration = new ConfigurationBuilder().AddConfiguration(factory.Get<IConfiguration>())
            .AddInMemoryCollection(new Dictionary<string, string?> { ["torrozo:platform:kortexServer"] = "localhost:5081" }).Build();
        var http = factory.Get<IHttpClientFactory>().CreateClient(nameof(AuthenticatedConfigurationClientService));
        var client = ActivatorUtilities.CreateInstance<AuthenticatedConfigurationClientService>(factory.Services, http, configuration);

        var fetched = await client.FetchConfigurationAsync(["OpenIddict"]);
        Assert.True(fetched!.Success, fetched.ErrorMessage);
        // The client sets the bearer header on the HttpClient it was given, so the test can
        // inspect it afterwards.
        Assert.Equal("Bearer", http.DefaultRequestHeaders.Authorization!.Scheme);
        var merged = await client.FetchAndMergeConfigurationAsync(["OpenIddict"]);
        // Merged keys are prefixed with "torrozo:" ahead of the fetched section path.
        Assert.Equal("/connect/token", merged["torrozo:OpenIddict:Endpoints:Token"]);
    }
}
