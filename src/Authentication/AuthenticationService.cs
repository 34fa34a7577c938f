/*
 * Authenticates callers by API key, JWT or session id, and issues each of these credentials. Every
 * issued credential is saved through AuthenticationRepository, and validation checks the presented
 * value against that stored record. The validation methods return an AuthenticationResult instead
 * of throwing, and on success build an AuthenticationContext that HasScope and BelongsToAccount
 * can later inspect. JWT signing and validation both read _jwtConfig, which InitializeAsync
 * replaces with loaded settings, so it must finish before JWTs are issued or checked. The signing
 * key comes from the first source that yields one: a configuration value, a machine certificate,
 * an encrypted key file, or a freshly generated key.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common.Global;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Authentication;

/// <summary>
/// Its only mutable state is _jwtConfig and _jwtExpirationMinutes, which are set in the constructor
/// and during InitializeAsync. Each request-handling method works only on its arguments and on the
/// repository.
/// </summary>
public class AuthenticationService : IOEliteService
{
    private readonly AuthenticationRepository _authRepository;
    private readonly ILogger<AuthenticationService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfiguration _configuration;
    
    /// <summary>
    /// Until InitializeAsync runs, this holds a freshly constructed JwtTokenConfig, whose signing
    /// key, issuer and lifetimes are that type's defaults rather than the loaded values.
    /// </summary>
    private JwtTokenConfig _jwtConfig;
    /// <summary>
    /// Replaced only when the configuration service returns a positive jwt.expireMinutes. Tokens
    /// use the AccessTokenLifetime derived from it, not this field.
    /// </summary>
    private int _jwtExpirationMinutes = 60;

    public AuthenticationService(
        OeCore oeCore,
        AuthenticationRepository authRepository,
        ILogger<AuthenticationService> logger,
        IServiceProvider serviceProvider,
        IConfiguration configuration)
    {
        OeCore = oeCore;
        _authRepository = authRepository;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _configuration = configuration;
        _jwtConfig = new JwtTokenConfig();
    }

    public OeCore OeCore { get; }

    /// <summary>
    /// LoadJwtConfigurationAsync catches its own failures and falls back to built-in defaults, so a
    /// missing configuration service or key source still leaves a usable config here.
    /// </summary>
    public async Task InitializeAsync()
    {
        _jwtConfig = await LoadJwtConfigurationAsync();
        _logger.LogInformation("Authentication service initialized successfully");
    }

    /// <summary>
    /// Validate API key authentication
    /// </summary>
    public async Task<AuthenticationResult> ValidateApiKeyAsync(string apiKey, string ipAddress = null)
    {
        // Any exception, including repository failures, is turned into a generic failed result, so
        // callers only need to inspect the returned AuthenticationResult.
        try
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                return AuthenticationResult.Failed("API key is required");
            }

            // Parse API key format: oe_keyId_keySecret
            var parts = apiKey.Split('_');
            // Exactly three underscore-separated parts are required, for example "oe_AbC_xyz"
            // gives keyId "AbC" and secret "xyz". Generated ids use only letters and digits, so a
            // key issued by GenerateApiKeyAsync splits cleanly.
            if (parts.Length != 3 || parts[0] != "oe")
            {
                return AuthenticationResult.Failed("Invalid API key format");
            }

            var keyId = parts[1];
            var keySecret = parts[2];

            // Get API key from database
            var apiKeyEntity = await _authRepository.GetApiKeyByKeyIdAsync(keyId);
            // An unknown key id and a wrong secret both return the same "Invalid API key" message.
            // Only an expired or disabled key gets a distinct message.
            if (apiKeyEntity == null)
            {
                _logger.LogWarning("API key not found: {KeyId}", keyId);
                return AuthenticationResult.Failed("Invalid API key");
            }

            // Check if API key is valid
            if (!apiKeyEntity.IsValid())
            {
                _logger.LogWarning("API key is invalid or expired: {KeyId}", keyId);
                return AuthenticationResult.Failed("API key is invalid or expired");
            }

            // Verify hashed key
            if (!VerifyApiKeyHash(keySecret, apiKeyEntity.HashedKey, apiKeyEntity.Salt))
            {
                _logger.LogWarning("API key hash verification failed: {KeyId}", keyId);
                return AuthenticationResult.Failed("Invalid API key");
            }

            // Check IP address restriction
            if (!string.IsNullOrEmpty(ipAddress) && !apiKeyEntity.IsIpAddressAllowed(ipAddress))
            {
                // Reached only when the caller passed an address. A null or empty ipAddress skips
                // the per-key IP restriction entirely.
                _logger.LogWarning("API key IP address not allowed: {KeyId}, IP: {IpAddress}", keyId, ipAddress);
                return AuthenticationResult.Failed("IP address not allowed for this API key");
            }

            // Update last used timestamp
            await _authRepository.UpdateApiKeyLastUsedAsync(keyId);

            // The last-used timestamp is written only after every check has passed, so failed
            // attempts do not touch it.
            _logger.LogInformation("API key validated successfully: {KeyId}", keyId);

            // User, account and scopes come from the stored entity, not from anything in the
            // presented key string.
            return AuthenticationResult.Success(new AuthenticationContext
            {
                AuthenticationType = AuthenticationType.ApiKey,
                ApiKey = apiKeyEntity,
                UserId = apiKeyEntity.UserId,
                AccountId = apiKeyEntity.AccountId,
                Scopes = apiKeyEntity.Scopes,
                IpAddress = ipAddress
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating API key");
            return AuthenticationResult.Failed("Authentication service error");
        }
    }

    /// <summary>
    /// Generate a new API key
    /// </summary>
    public async Task<string> GenerateApiKeyAsync(DbObjectId userId, DbObjectId accountId, 
        string name, List<string> scopes)
    {
        // Produces a 16-character id, a 32-character secret and a 16-character salt. Only the
        // salted hash of the secret is stored, so the plain secret exists only in the returned
        // string.
        var keyId = GenerateSecureId(16);
        var keySecret = GenerateSecureId(32);
        var salt = GenerateSecureId(16);
        // HashApiKey appends the salt to the secret. VerifyApiKeyHash must use the same order, or
        // stored keys will stop matching.
        var hashedKey = HashApiKey(keySecret, salt);

        var apiKey = new ApiKey
        {
            KeyId = keyId,
            HashedKey = hashedKey,
            Salt = salt,
            Name = name,
            UserId = userId,
            AccountId = accountId,
            Scopes = scopes,
            Status = ApiKeyStatus.Active,
            CreatedBy = userId
        };

        await _authRepository.SaveApiKeyAsync(apiKey);

        // This builds the exact format ValidateApiKeyAsync parses: 2 + 1 + 16 + 1 + 32 gives a
        // 52-character key.
        return $"oe_{keyId}_{keySecret}";
    }

    /// <summary>
    /// Validate JWT token authentication
    /// </summary>
    public async Task<AuthenticationResult> ValidateJwtTokenAsync(string token, string ipAddress = null)
    {
        // The steps run in this order: read the token without verification to find its jti, load
        // and status-check the stored record, then run full signature, issuer, audience and
        // lifetime validation.
        try
        {
            if (string.IsNullOrEmpty(token))
            {
                return AuthenticationResult.Failed("JWT token is required");
            }

            // Parse JWT token to get token ID
            var tokenHandler = new JwtSecurityTokenHandler();
            // ReadJwtToken only parses the token; the signature is not checked until
            // ValidateToken. The jti value is used here solely as the lookup key for the stored
            // record.
            var jwtToken = tokenHandler.ReadJwtToken(token);
            var tokenId = jwtToken.Claims.FirstOrDefault(c => c.Type == "jti")?.Value;

            if (string.IsNullOrEmpty(tokenId))
            {
                return AuthenticationResult.Failed("Invalid JWT token - missing token ID");
            }

            // Get token from database
            var tokenEntity = await _authRepository.GetJwtTokenByTokenIdAsync(tokenId);
            if (tokenEntity == null)
            {
                _logger.LogWarning("JWT token not found: {TokenId}", tokenId);
                return AuthenticationResult.Failed("Invalid JWT token");
            }

            // Check token status
            if (!tokenEntity.IsValid())
            {
                _logger.LogWarning("JWT token is invalid or expired: {TokenId}", tokenId);
                return AuthenticationResult.Failed("JWT token is invalid or expired");
            }

            // Validate token signature and claims
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuer = _jwtConfig.ValidateIssuer,
                ValidIssuer = _jwtConfig.Issuer,
                ValidateAudience = _jwtConfig.ValidateAudience,
                ValidAudience = _jwtConfig.Audience,
                ValidateLifetime = _jwtConfig.ValidateLifetime,
                ClockSkew = _jwtConfig.ClockSkew,
                IssuerSigningKey = new SymmetricSecurityKey(Convert.FromBase64String(_jwtConfig.SigningKey))
            };

            // The signing key is decoded from base64 on every call. If SigningKey is not valid
            // base64, this raises FormatException and the caller receives the generic service
            // error. With the default config, lifetime checking allows a five-minute ClockSkew, so
            // a token expired four minutes ago still passes this step.
            var principal = tokenHandler.ValidateToken(token, validationParameters, out _);

            // Update last used timestamp
            await _authRepository.UpdateJwtTokenLastUsedAsync(tokenId);

            _logger.LogInformation("JWT token validated successfully: {TokenId}", tokenId);

            // Scopes come from the stored record, while Claims come from the validated principal.
            // A scope claim inside the token therefore does not widen what the context grants.
            return AuthenticationResult.Success(new AuthenticationContext
            {
                AuthenticationType = AuthenticationType.JwtToken,
                JwtToken = tokenEntity,
                UserId = tokenEntity.UserId,
                AccountId = tokenEntity.AccountId,
                Scopes = tokenEntity.Scopes,
                Claims = principal.Claims.ToList(),
                IpAddress = ipAddress
            });
        }
        catch (SecurityTokenException ex)
        {
            // This catch comes before the general one, so bad signatures, wrong issuers and
            // expired tokens are reported as an invalid token rather than as a service error.
            _logger.LogWarning(ex, "JWT token validation failed");
            return AuthenticationResult.Failed("Invalid JWT token");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating JWT token");
            return AuthenticationResult.Failed("Authentication service error");
        }
    }

    /// <summary>
    /// Generate JWT token
    /// </summary>
    public async Task<string> GenerateJwtTokenAsync(DbObjectId accountId, DbObjectId? userId = null,
        string serviceName = null, JwtTokenType tokenType = JwtTokenType.Access, 
        List<string> scopes = null, string ipAddress = null)
    {
        // The jti is a new GUID, and it is the value ValidateJwtTokenAsync later looks up.
        var tokenId = Guid.NewGuid().ToString();
        var issuedAt = DateTime.UtcNow;
        // Unrecognised token types get the access lifetime. With the default config, an access
        // token issued at 10:00 expires at 11:00, a refresh token 30 days later, and a service
        // token 365 days later.
        var expiresAt = tokenType switch
        {
            JwtTokenType.Access => issuedAt.Add(_jwtConfig.AccessTokenLifetime),
            JwtTokenType.Refresh => issuedAt.Add(_jwtConfig.RefreshTokenLifetime),
            JwtTokenType.Service => issuedAt.Add(_jwtConfig.ServiceTokenLifetime),
            _ => issuedAt.Add(_jwtConfig.AccessTokenLifetime)
        };

        var claims = new List<Claim>
        {
            new Claim("jti", tokenId),
            new Claim("iat", new DateTimeOffset(issuedAt).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            new Claim("iss", _jwtConfig.Issuer),
            new Claim("aud", _jwtConfig.Audience),
            new Claim("account_id", accountId.ToString())
        };

        // User tokens carry sub. Service tokens identify themselves through service_name instead,
        // and a call may set both.
        if (userId.HasValue)
        {
            claims.Add(new Claim("sub", userId.Value.ToString()));
        }

        if (!string.IsNullOrEmpty(serviceName))
        {
            claims.Add(new Claim("service_name", serviceName));
        }

        // Each scope becomes its own "scope" claim. A null or empty list adds none.
        if (scopes?.Any() == true)
        {
            claims.AddRange(scopes.Select(scope => new Claim("scope", scope)));
        }

        // The key is decoded the same way as in ValidateJwtTokenAsync, so issuing and validation
        // must read the same _jwtConfig.SigningKey.
        var signingCredentials = new SigningCredentials(
            new SymmetricSecurityKey(Convert.FromBase64String(_jwtConfig.SigningKey)),
            SecurityAlgorithms.HmacSha256);

        var token = new JwtSecurityToken(
            issuer: _jwtConfig.Issuer,
            audience: _jwtConfig.Audience,
            claims: claims,
            notBefore: issuedAt,
            expires: expiresAt,
            signingCredentials: signingCredentials);

        // Save token to database
        var jwtToken = new JwtToken
        {
            TokenId = tokenId,
            Subject = userId?.ToString() ?? serviceName ?? "",
            Issuer = _jwtConfig.Issuer,
            Audience = _jwtConfig.Audience,
            TokenType = tokenType,
            AccountId = accountId,
            UserId = userId,
            ServiceName = serviceName,
            Scopes = scopes ?? new List<string>(),
            IssuedAt = issuedAt,
            ExpiresAt = expiresAt,
            IssuedFromIp = ipAddress,
            Status = JwtTokenStatus.Active
        };

        // The record is saved before the token string is written. Its Subject is the user id, else
        // the service name, else an empty string. There is no try block here, so a repository
        // failure propagates to the caller and no token is returned.
        await _authRepository.SaveJwtTokenAsync(jwtToken);

        var tokenHandler = new JwtSecurityTokenHandler();
        // WriteToken serialises the header and payload and computes the HMAC-SHA256 signature from
        // signingCredentials.
        return tokenHandler.WriteToken(token);
    }

    /// <summary>
    /// Validate session authentication
    /// </summary>
    public async Task<AuthenticationResult> ValidateSessionAsync(string sessionId, string ipAddress = null)
    {
        // Same pattern as the other validators: look up, status-check, record activity, and turn
        // exceptions into a failed result.
        try
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return AuthenticationResult.Failed("Session ID is required");
            }

            var session = await _authRepository.GetSessionBySessionIdAsync(sessionId);
            if (session == null)
            {
                _logger.LogWarning("Session not found: {SessionId}", sessionId);
                return AuthenticationResult.Failed("Invalid session");
            }

            // Check session status
            if (!session.IsValid())
            {
                _logger.LogWarning("Session is invalid or expired: {SessionId}", sessionId);
                return AuthenticationResult.Failed("Session is invalid or expired");
            }

            // Check IP address change
            if (!string.IsNullOrEmpty(ipAddress) && session.HasIpAddressChanged(ipAddress))
            {
                // A changed address is only logged and validation continues. A session created
                // from one IP address and then used from another still succeeds, and the activity
                // update receives the new address.
                _logger.LogWarning("Session IP address changed: {SessionId}, Original: {OriginalIp}, Current: {CurrentIp}", 
                    sessionId, session.IpAddress, ipAddress);
            }

            // Update last activity
            await _authRepository.UpdateSessionActivityAsync(sessionId, ipAddress);

            // The activity update above is passed the current ipAddress, which may be null when
            // the caller supplied none.
            _logger.LogInformation("Session validated successfully: {SessionId}", sessionId);

            // Scopes and account come from the stored session, so later HasScope and
            // BelongsToAccount checks reflect what was granted at creation.
            return AuthenticationResult.Success(new AuthenticationContext
            {
                AuthenticationType = AuthenticationType.Session,
                Session = session,
                UserId = session.UserId,
                AccountId = session.AccountId,
                Scopes = session.Scopes,
                IpAddress = ipAddress
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating session");
            return AuthenticationResult.Failed("Authentication service error");
        }
    }

    /// <summary>
    /// Create user session
    /// </summary>
    public async Task<UserSession> CreateSessionAsync(DbObjectId userId, DbObjectId accountId, 
        string ipAddress, string userAgent, List<string> scopes = null, TimeSpan? customLifetime = null)
    {
        // The 32-character id drawn from 62 symbols is the only secret identifying the session.
        var sessionId = GenerateSecureId(32);
        var currentTime = DateTime.UtcNow;
        // Lifetime is counted from the moment of creation, so a session created at 09:00 with no
        // custom lifetime expires at 17:00.
        var lifetime = customLifetime ?? TimeSpan.FromHours(8); // Default 8 hour session

        var session = new UserSession
        {
            SessionId = sessionId,
            UserId = userId,
            AccountId = accountId,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            Scopes = scopes ?? new List<string>(),
            ExpiresAt = currentTime.Add(lifetime),
            Status = SessionStatus.Active
        };

        // Saving first means the new session already exists when TerminateOldSessionsAsync applies
        // its limit.
        await _authRepository.SaveSessionAsync(session);

        // Terminate old sessions if user has too many
        await _authRepository.TerminateOldSessionsAsync(userId, 5); // Keep max 5 sessions per user

        // The caller is responsible for handing SessionId to the client; ValidateSessionAsync
        // expects that same value later.
        return session;
    }

    /// <summary>
    /// Check if authentication context has required scope
    /// </summary>
    public bool HasScope(AuthenticationContext context, string requiredScope)
    {
        // A null context and a context without scopes both deny every scope.
        if (context?.Scopes == null)
            return false;

        // A context passes on an exact scope entry or on a "*" entry. Scopes ["*"] passes any
        // requiredScope, while ["read"] passes only "read".
        return context.Scopes.Contains(requiredScope) || context.Scopes.Contains("*");
    }

    /// <summary>
    /// Check if authentication context belongs to specific account
    /// </summary>
    public bool BelongsToAccount(AuthenticationContext context, DbObjectId accountId)
    {
        // A null context belongs to no account.
        if (context == null)
            return false;

        return context.AccountId == accountId;
    }

    #region Private Helper Methods

    /// <summary>
    /// SHA-256 of the UTF-8 bytes of secret plus salt, returned as base64: 32 hash bytes always
    /// become a 44-character string.
    /// </summary>
    private string HashApiKey(string key, string salt)
    {
        var combined = key + salt;
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        return Convert.ToBase64String(hashBytes);
    }

    /// <summary>
    /// Recomputes the hash with the stored salt and compares the two base64 strings.
    /// </summary>
    private bool VerifyApiKeyHash(string key, string hashedKey, string salt)
    {
        var computedHash = HashApiKey(key, salt);
        return computedHash == hashedKey;
    }

    /// <summary>
    /// Each output character comes from one random byte taken modulo 62. For example, byte 200
    /// gives 200 % 62 = 14, which selects 'O'. The result contains only letters and digits, which
    /// keeps the underscore-delimited API key format parseable.
    /// </summary>
    private string GenerateSecureId(int length)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var result = new char[length];
        
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[length];
        rng.GetBytes(bytes);
        
        for (int i = 0; i < length; i++)
        {
            result[i] = chars[bytes[i] % chars.Length];
        }
        
        return new string(result);
    }

    /// <summary>
    /// Built-in values are assembled first; the configuration service may then override issuer,
    /// audience, key and access lifetime. The refresh and service lifetimes and the validation
    /// flags are not overridden.
    /// </summary>
    private async Task<JwtTokenConfig> LoadJwtConfigurationAsync()
    {
        try
        {
            var config = new JwtTokenConfig
            {
                Issuer = "torrozo-kortex",
                Audience = "torrozo-api",
                SigningKey = await GetSecureSigningKeyAsync(),
                AccessTokenLifetime = TimeSpan.FromHours(1),
                RefreshTokenLifetime = TimeSpan.FromDays(30),
                ServiceTokenLifetime = TimeSpan.FromDays(365),
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(5)
            };

            // Try to load configuration from ConfigurationService if available
            try
            {
                // A fresh scope lets a scoped ConfigurationService registration be resolved from
                // here. The scope is disposed when the inner try block exits.
                using var scope = _serviceProvider.CreateScope();
                var configService = scope.ServiceProvider.GetService<global::TorroZo.Services.Kortex.Configuration.ConfigurationService>();
                
                // GetService returns null when the service is not registered, which leads to the
                // warning branch with defaults kept.
                if (configService != null)
                {
                    // Load JWT settings from configuration service
                    var configIssuer = await configService.GetConfigurationValueAsync(
                        setName: "system.auth", 
                        keyPath: "jwt.issuer");
                        
                    var configAudience = await configService.GetConfigurationValueAsync(
                        setName: "system.auth", 
                        keyPath: "jwt.audience");
                        
                    var configKey = await configService.GetConfigurationValueAsync(
                        setName: "system.auth", 
                        keyPath: "jwt.key");
                        
                    // All four values are read before any is applied. An exception in any read is
                    // caught below and leaves every default in place.
                    var configExpiry = await configService.GetConfigurationValueAsync<int>(
                        setName: "system.auth", 
                        keyPath: "jwt.expireMinutes");
                    
                    if (!string.IsNullOrEmpty(configIssuer))
                        config.Issuer = configIssuer;
                        
                    if (!string.IsNullOrEmpty(configAudience))
                        config.Audience = configAudience;
                        
                    // The configured key is plain text, so it is base64-encoded here; the token
                    // methods' FromBase64String then recovers the original bytes. For example,
                    // "abc" is stored as "YWJj".
                    if (!string.IsNullOrEmpty(configKey))
                        config.SigningKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(configKey));
                        
                    // Zero or a negative value leaves _jwtExpirationMinutes at its default of 60 and
                    // the access-token lifetime at one hour.
                    if (configExpiry > 0)
                    {
                        // For example, a configured 15 gives 15-minute access tokens.
                        _jwtExpirationMinutes = configExpiry;
                        config.AccessTokenLifetime = TimeSpan.FromMinutes(_jwtExpirationMinutes);
                    }
                    
                    _logger.LogDebug("Loaded JWT configuration from ConfigurationService");
                }
                else
                {
                    _logger.LogWarning("ConfigurationService not available, using default JWT configuration");
                }
            }
            catch (Exception configLoadError)
            {
                // Only the overrides are lost here. The default config built above, including its
                // resolved signing key, is still returned.
                _logger.LogWarning(configLoadError, "Failed to load JWT configuration from ConfigurationService, using defaults");
            }

            return config;
        }
        catch (Exception ex)
        {
            // Reached if building the defaults failed, for example while resolving the key. This
            // fallback asks for a key again, uses shorter refresh (7 days) and service (30 days)
            // lifetimes, and leaves the validation flags and ClockSkew at JwtTokenConfig's own
            // defaults.
            _logger.LogError(ex, "Failed to load JWT configuration, using defaults");
            return new JwtTokenConfig
            {
                Issuer = "torrozo-kortex",
                Audience = "torrozo-api",
                SigningKey = await GetSecureSigningKeyAsync(),
                AccessTokenLifetime = TimeSpan.FromHours(1),
                RefreshTokenLifetime = TimeSpan.FromDays(7),
                ServiceTokenLifetime = TimeSpan.FromDays(30)
            };
        }
    }
    
    /// <summary>
    /// The sources are tried in order, and the first non-empty result wins. A key taken from
    /// configuration is returned unchanged, so it must already be base64 for the token methods to
    /// decode it.
    /// </summary>
    private async Task<string> GetSecureSigningKeyAsync()
    {
        try
        {
            // Try to get key from configuration first
            var configuredKey = _configuration.GetValue<string>("TorroZo:Kortex:JWT:SecureSigningKey");
            if (!string.IsNullOrEmpty(configuredKey))
            {
                _logger.LogInformation("Using secure signing key from configuration");
                return configuredKey;
            }

            // Try to get from secure certificate store
            var certThumbprint = _configuration.GetValue<string>("TorroZo:Kortex:JWT:CertificateThumbprint");
            if (!string.IsNullOrEmpty(certThumbprint))
            {
                // A null or empty result from the certificate falls through to the key file.
                var certKey = await GetSigningKeyFromCertificateAsync(certThumbprint);
                if (!string.IsNullOrEmpty(certKey))
                {
                    _logger.LogInformation("Using signing key from certificate");
                    return certKey;
                }
            }

            // Try to get from secure persistence file
            var persistedKey = await GetOrCreatePersistedKeyAsync();
            // GetOrCreatePersistedKeyAsync returns null on any failure, which leads to the
            // generated fallback below.
            if (!string.IsNullOrEmpty(persistedKey))
            {
                _logger.LogInformation("Using persisted secure signing key");
                return persistedKey;
            }

            // Generate secure in-memory key as fallback
            _logger.LogWarning("Using generated secure fallback key - consider configuring a persistent key");
            // A new value is produced on each call, so a key from this path differs every time the
            // service initialises.
            return GenerateSecureKey();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get secure signing key, using generated fallback");
            return GenerateSecureKey();
        }
    }

    /// <summary>
    /// Looks in the LocalMachine personal store, opened read-only. Passing false for validOnly
    /// means expired or untrusted certificates can still match. Only a certificate with an RSA
    /// private key yields a value: the base64 of its exported RSA private key. Any other case
    /// returns null.
    /// </summary>
    private async Task<string> GetSigningKeyFromCertificateAsync(string thumbprint)
    {
        try
        {
            using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                System.Security.Cryptography.X509Certificates.StoreName.My, 
                System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
            
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
            
            var certificates = store.Certificates.Find(
                System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, 
                thumbprint, 
                false);
                
            if (certificates.Count > 0)
            {
                // When several certificates match the thumbprint, the first one is used.
                var cert = certificates[0];
                if (cert.HasPrivateKey && cert.PrivateKey != null)
                {
                    // Convert RSA private key to base64 string for HMAC usage
                    if (cert.PrivateKey is System.Security.Cryptography.RSA rsa)
                    {
                        var privateKeyBytes = rsa.ExportRSAPrivateKey();
                        return Convert.ToBase64String(privateKeyBytes);
                    }
                }
            }
            
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get signing key from certificate {Thumbprint}: {Error}", thumbprint, ex.Message);
            return null;
        }
    }

    private async Task<string> GetOrCreatePersistedKeyAsync()
    {
        try
        {
            // Without a configured path, the key file goes under the common application data
            // folder in TorroZo/Kortex/jwt-signing.key.
            var keyPath = _configuration.GetValue<string>("TorroZo:Kortex:JWT:KeyFilePath") 
                         ?? System.IO.Path.Combine(
                             Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                             "TorroZo", "Kortex", "jwt-signing.key");

            // Ensure directory exists
            var directory = Path.GetDirectoryName(keyPath);
            // GetDirectoryName is empty for a bare file name, and the file then lands in the
            // current working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Try to read existing key
            if (File.Exists(keyPath))
            {
                // If the file cannot be decrypted (empty result) or decodes to fewer than 32
                // bytes, execution continues below, and a new key replaces the file's contents.
                var encryptedKey = await File.ReadAllTextAsync(keyPath);
                var decryptedKey = DecryptKey(encryptedKey);
                
                if (!string.IsNullOrEmpty(decryptedKey) && IsValidSigningKey(decryptedKey))
                {
                    return decryptedKey;
                }
            }

            // Generate new key and persist it securely
            var newKey = GenerateSecureKey();
            var encryptedNewKey = EncryptKey(newKey);
            
            // The file is written before its permissions are narrowed, and WriteAllTextAsync
            // overwrites any existing content.
            await File.WriteAllTextAsync(keyPath, encryptedNewKey);
            
            // Set restrictive file permissions (Windows/Unix)
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                var fileInfo = new FileInfo(keyPath);
                var security = fileInfo.GetAccessControl();
                // The current user gets an explicit rule, since inherited access rules are then
                // turned off without being copied, leaving only rules set explicitly on the file.
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    System.Security.Principal.WindowsIdentity.GetCurrent().User!,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
                security.SetAccessRuleProtection(true, false);
                fileInfo.SetAccessControl(security);
            }
            else
            {
                // Unix: 600 (read/write for owner only)
                var chmodStartInfo = new System.Diagnostics.ProcessStartInfo("chmod");
                // ArgumentList passes each argument separately, so a key path containing spaces
                // needs no quoting. WaitForExit blocks until chmod ends.
                chmodStartInfo.ArgumentList.Add("600");
                chmodStartInfo.ArgumentList.Add(keyPath);
                System.Diagnostics.Process.Start(chmodStartInfo)?.WaitForExit();
            }
            
            _logger.LogInformation("Generated and persisted new secure signing key");
            return newKey;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get or create persisted key");
            // Any failure, including permission errors on the directory or file, yields null so
            // the caller falls back to a generated key.
            return null;
        }
    }

    /// <summary>
    /// Builds 32 random bytes, 8 bytes of Unix seconds and 4 bytes of the machine name's hash code,
    /// 44 bytes in all. SHA-256 condenses these to 32 bytes, returned as a 44-character base64
    /// string, which meets IsValidSigningKey's 32-byte minimum.
    /// </summary>
    private string GenerateSecureKey()
    {
        // Generate a 256-bit key with additional entropy
        using var rng = RandomNumberGenerator.Create();
        var keyBytes = new byte[32];
        rng.GetBytes(keyBytes);
        
        // Add time and machine-specific entropy
        var timeEntropy = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var machineNameHash = BitConverter.GetBytes(Environment.MachineName.GetHashCode());
        
        var combinedKey = new byte[keyBytes.Length + timeEntropy.Length + machineNameHash.Length];
        Array.Copy(keyBytes, 0, combinedKey, 0, keyBytes.Length);
        Array.Copy(timeEntropy, 0, combinedKey, keyBytes.Length, timeEntropy.Length);
        Array.Copy(machineNameHash, 0, combinedKey, keyBytes.Length + timeEntropy.Length, machineNameHash.Length);
        
        using var sha256 = SHA256.Create();
        return Convert.ToBase64String(sha256.ComputeHash(combinedKey));
    }

    /// <summary>
    /// On Windows, DPAPI with LocalMachine scope ties the file to this machine: any account on it
    /// can unprotect the data, while another machine cannot.
    /// </summary>
    private string EncryptKey(string key)
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Use Windows DPAPI for machine-scoped key protection
                var keyBytes = Encoding.UTF8.GetBytes(key);
                var protectedData = System.Security.Cryptography.ProtectedData.Protect(
                    keyBytes, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(protectedData);
            }
            else
            {
                // For Unix systems, use a simple obfuscation (not as secure as DPAPI)
                var keyBytes = Encoding.UTF8.GetBytes(key);
                return Convert.ToBase64String(keyBytes);
            }
        }
        catch (Exception ex)
        {
            // After a failure, the key is written in the plain base64 form. On Windows, DecryptKey
            // then fails to unprotect it on the next start, returns empty, and a new key is
            // generated.
            _logger.LogWarning("Failed to encrypt key: {Error}", ex.Message);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
        }
    }

    /// <summary>
    /// Reverses EncryptKey for the same platform. On Windows the input must be base64 of DPAPI
    /// output produced on this machine.
    /// </summary>
    private string DecryptKey(string encryptedKey)
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                var protectedData = Convert.FromBase64String(encryptedKey);
                var keyBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedData, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(keyBytes);
            }
            else
            {
                var keyBytes = Convert.FromBase64String(encryptedKey);
                return Encoding.UTF8.GetString(keyBytes);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to decrypt key: {Error}", ex.Message);
            // An empty result makes GetOrCreatePersistedKeyAsync generate and persist a new key.
            return string.Empty;
        }
    }

    /// <summary>
    /// A key passes only if it is valid base64 decoding to at least 32 bytes. A 44-character key
    /// from GenerateSecureKey passes, while non-base64 text throws inside the try and returns
    /// false.
    /// </summary>
    private bool IsValidSigningKey(string key)
    {
        try
        {
            if (string.IsNullOrEmpty(key))
                return false;
                
            var keyBytes = Convert.FromBase64String(key);
            return keyBytes.Length >= 32; // At least 256-bit key
        }
        catch
        {
            return false;
        }
    }
    
    #endregion
}
