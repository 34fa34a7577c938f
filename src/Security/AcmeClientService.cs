/*
 * Obtains TLS certificates from an ACME server, Let's Encrypt by default, and stores each one with
 * its new private key through CertificateRepository. RequestCertificateAsync drives the flow: it
 * makes sure an account key and account URL exist, creates an order, publishes an HTTP-01 response
 * for each authorization and waits for it to validate, finalizes the order with a CSR, polls until
 * the chain is issued, then saves it. Every signed call goes through SendAcmeRequestAsync, which
 * takes a one-use nonce, builds a JWS signed with the account key, and caches the next nonce from
 * the response. The account key, account URL and cached nonce are instance state shared by all
 * calls; InitializeAsync, or the first certificate request, sets the first two.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Security;

/// <summary>
/// One instance keeps a single account key, account URL and nonce cache, so every request it sends
/// is signed by the same account.
/// </summary>
public class AcmeClientService : IOEliteService
{
    private readonly ILogger<AcmeClientService> _logger;
    private readonly IConfiguration _configuration;
    private readonly CertificateRepository _certificateRepository;
    private readonly HttpClient _httpClient;
    private readonly IServiceProvider _serviceProvider;

    // ACME configuration
    private readonly string _acmeDirectoryUrl;
    /// <summary>
    /// Taken from letsEncryptEmail, falling back to email, and sent as a mailto contact when the
    /// account is created.
    /// </summary>
    private readonly string _email;
    /// <summary>
    /// Only chooses the default directory URL and the environment name that is logged.
    /// </summary>
    private readonly bool _useStagingEnvironment;
    
    // Runtime state
    private string? _accountUrl;
    /// <summary>
    /// RSA key that signs every JWS; loaded from or saved to the repository by
    /// LoadOrCreateAccountKeyAsync.
    /// </summary>
    private RSA? _accountKey;
    /// <summary>
    /// Holds at most one unused Replay-Nonce; written after each signed request and taken (cleared)
    /// by GetNonceAsync.
    /// </summary>
    private string? _nonce;

    public AcmeClientService(
        ILogger<AcmeClientService> logger,
        IConfiguration configuration,
        CertificateRepository certificateRepository,
        HttpClient httpClient,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _configuration = configuration;
        _certificateRepository = certificateRepository;
        _httpClient = httpClient;
        _serviceProvider = serviceProvider;

        // A missing setting becomes "", which contains nothing, so the defaults below select
        // production.
        var letsEncryptServer = _configuration["kortex:certificates:letsEncryptServer"] ?? "";
        // The check is case-sensitive, and a missing setting means production. A setting that is a
        // URL is the directory itself.
        _useStagingEnvironment = letsEncryptServer.Contains("staging");
        
        // Throws during construction when neither key is set, so the service cannot exist without
        // a contact address.
        _email = _configuration["kortex:certificates:letsEncryptEmail"] ??
                _configuration["kortex:certificates:email"] ??
                throw new InvalidOperationException("ACME email configuration is required");
        
        _acmeDirectoryUrl = Uri.IsWellFormedUriString(letsEncryptServer, UriKind.Absolute) ? letsEncryptServer
            : _useStagingEnvironment
            ? "https://acme-staging-v02.api.letsencrypt.org/directory"
            : "https://acme-v02.api.letsencrypt.org/directory";

        _logger.LogInformation("ACME client initialized with {Environment} environment", 
            _useStagingEnvironment ? "staging" : "production");
    }

    /// <summary>
    /// Loads or creates the account key and registers the account ahead of time; failures are
    /// logged and rethrown, so a caller sees the original exception.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing ACME client service...");
        
        try
        {
            // Load or create ACME account
            await InitializeAccountAsync();
            
            _logger.LogInformation("ACME client service initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize ACME client service");
            throw;
        }
    }

    /// <summary>
    /// Request a new certificate from Let's Encrypt for the specified domain
    /// </summary>
    public async Task<Certificate> RequestCertificateAsync(string domain, List<string>? subjectAlternativeNames = null)
    {
        _logger.LogInformation("Requesting ACME certificate for domain {Domain}", domain);
        
        try
        {
            // Lazy setup: if InitializeAsync was never called or failed, the account is set up
            // here before the first order.
            if (_accountKey == null || _accountUrl == null)
            {
                await InitializeAccountAsync();
            }

            // Create order
            var orderUrl = await CreateOrderAsync(domain, subjectAlternativeNames);
            
            // Get order details
            var order = await GetOrderAsync(orderUrl);
            
            // Complete authorization challenges
            foreach (var authUrl in order.Authorizations)
            {
                // Each authorization is set up for the name it holds.
                await ProcessAuthorizationAsync(authUrl, domain);
            }
            
            // Finalize order
            using var certificateKey = RSA.Create(2048);
            // The certificate key is separate from the account key, is made new for each request,
            // and is disposed when this method returns; it survives only as the PEM exported in
            // StoreCertificateAsync.
            var certificateChain = await FinalizeOrderAsync(orderUrl, domain, subjectAlternativeNames, certificateKey);
            
            // Store certificate
            var certificate = await StoreCertificateAsync(domain, certificateChain, certificateKey);
            
            _logger.LogInformation("Successfully obtained ACME certificate for domain {Domain}", domain);
            return certificate;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to request ACME certificate for domain {Domain}", domain);
            throw;
        }
    }

    /// <summary>
    /// Renew an existing certificate
    /// </summary>
    public async Task<Certificate> RenewCertificateAsync(Certificate existingCertificate)
    {
        _logger.LogInformation("Renewing ACME certificate for domain {Domain}", existingCertificate.CommonName);
        
        var sans = existingCertificate.SubjectAlternativeNames?.Where(san => san != existingCertificate.CommonName).ToList();
        // Renewal is a fresh order with a fresh key, producing a new Certificate record; the
        // existing record is not changed here.
        return await RequestCertificateAsync(existingCertificate.CommonName!, sans);
    }

    /// <summary>
    /// Check if a certificate needs renewal
    /// </summary>
    public bool ShouldRenewCertificate(Certificate certificate)
    {
        var renewalThreshold = TimeSpan.FromDays(30);
        // Renews once 30 days or less remain: 30 days left gives true, 31 gives false, and an
        // already expired certificate gives a negative span and so true.
        return certificate.ExpiresAt - DateTime.UtcNow <= renewalThreshold;
    }

    #region ACME Protocol Implementation

    /// <summary>
    /// The key must be set first because SendAcmeRequestAsync refuses to sign without it;
    /// _accountUrl is assigned only after the new-account call, so that call carries the full JWK
    /// rather than a kid.
    /// </summary>
    private async Task InitializeAccountAsync()
    {
        _logger.LogDebug("Initializing ACME account...");
        
        // Load or generate account key
        _accountKey = await LoadOrCreateAccountKeyAsync();
        
        // Get ACME directory
        var directory = await GetDirectoryAsync();
        
        // Create or get existing account
        _accountUrl = await CreateOrGetAccountAsync(directory.NewAccount);
        
        _logger.LogDebug("ACME account initialized with URL: {AccountUrl}", _accountUrl);
    }

    /// <summary>
    /// A stored key is imported as PKCS#1 DER; when none is stored, or loading or importing fails,
    /// a new 2048-bit key is generated and saved.
    /// </summary>
    private async Task<RSA> LoadOrCreateAccountKeyAsync()
    {
        try
        {
            // Try to load existing key from the certificate repository
            var existingKeyData = await _certificateRepository.GetAcmeAccountKeyAsync();
            // Null means no key has been stored yet.
            if (existingKeyData != null)
            {
                _logger.LogDebug("Loading existing ACME account key");
                var rsa = RSA.Create();
                rsa.ImportRSAPrivateKey(existingKeyData, out _);
                return rsa;
            }
        }
        catch (Exception ex)
        {
            // Failure is not rethrown: execution falls through to generating a new key, which the
            // server will treat as a different account.
            _logger.LogWarning(ex, "Failed to load existing ACME account key, creating new one");
        }
        
        // Create new key
        _logger.LogInformation("Creating new ACME account key");
        var newKey = RSA.Create(2048);
        
        // PKCS#1 DER, the same format ImportRSAPrivateKey reads back on the next load.
        var keyData = newKey.ExportRSAPrivateKey();
        await _certificateRepository.StoreAcmeAccountKeyAsync(keyData);
        
        return newKey;
    }

    /// <summary>
    /// The directory is fetched again on every call, from account setup, order creation and nonce
    /// refills; the camel-case policy matches JSON members like newOrder to NewOrder.
    /// </summary>
    private async Task<AcmeDirectory> GetDirectoryAsync()
    {
        var response = await _httpClient.GetStringAsync(_acmeDirectoryUrl);
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        // The JSON literal null deserializes to null and is turned into an exception here.
        return JsonSerializer.Deserialize<AcmeDirectory>(response, options)
               ?? throw new InvalidOperationException("Failed to parse ACME directory");
    }

    /// <summary>
    /// Only the Location header is used; the response status is not checked, and a missing header
    /// is the only failure detected.
    /// </summary>
    private async Task<string> CreateOrGetAccountAsync(string newAccountUrl)
    {
        // For simplicity, we'll always try to create a new account
        // The server will return the existing account if it already exists
        var accountRequest = new
        {
            termsOfServiceAgreed = true,
            contact = new[] { $"mailto:{_email}" }
        };

        // On first setup _accountUrl is still null, so this request is signed with the embedded
        // JWK.
        var response = await SendAcmeRequestAsync(newAccountUrl, accountRequest);
        
        if (response.Headers.Location != null)
        {
            return response.Headers.Location.ToString();
        }
        
        throw new InvalidOperationException("Failed to create or retrieve ACME account");
    }

    private async Task<string> CreateOrderAsync(string domain, List<string>? sans = null)
    {
        var identifiers = new List<object>
        {
            new { type = "dns", value = domain }
        };
        
        // Add SANs if provided
        if (sans != null)
        {
            identifiers.AddRange(sans.Select(san => new { type = "dns", value = san }));
        }
        
        var orderRequest = new
        {
            identifiers = identifiers
        };
        
        // The directory is refetched to get the newOrder URL.
        var directory = await GetDirectoryAsync();
        var response = await SendAcmeRequestAsync(directory.NewOrder, orderRequest);
        
        // The Location header is the order URL, later used for reading the order, finalizing and
        // polling.
        if (response.Headers.Location != null)
        {
            return response.Headers.Location.ToString();
        }
        
        throw new InvalidOperationException("Failed to create ACME order");
    }

    private async Task<AcmeOrder> GetOrderAsync(string orderUrl)
    {
        // A null payload makes this a POST-as-GET: a signed request with an empty payload.
        var response = await SendAcmeRequestAsync(orderUrl, null);
        var orderJson = await response.Content.ReadAsStringAsync();
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        return JsonSerializer.Deserialize<AcmeOrder>(orderJson, options)
               ?? throw new InvalidOperationException("Failed to parse ACME order");
    }

    private async Task ProcessAuthorizationAsync(string authUrl, string domain)
    {
        _logger.LogDebug("Processing authorization for domain {Domain}", domain);
        
        // The authorization is read with a POST-as-GET; its response status is not checked before
        // parsing.
        var response = await SendAcmeRequestAsync(authUrl, null);
        var authJson = await response.Content.ReadAsStringAsync();
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        var auth = JsonSerializer.Deserialize<AcmeAuthorization>(authJson, options);
        
        if (auth == null)
        {
            throw new InvalidOperationException("Failed to parse authorization");
        }
        // The name this authorization is for: an alternative name has its own challenge key and webroot
        if (auth.Identifier.Value.Length > 0) domain = auth.Identifier.Value;
        
        // Find HTTP-01 challenge
        var httpChallenge = auth.Challenges.FirstOrDefault(c => c.Type == "http-01");
        // Only HTTP-01 is handled; an authorization offering no http-01 challenge aborts the whole
        // certificate request.
        if (httpChallenge == null)
        {
            throw new NotSupportedException("HTTP-01 challenge not available for domain validation");
        }
        
        // Create key authorization
        var keyAuthorization = CreateKeyAuthorization(httpChallenge.Token);
        
        // Set up HTTP challenge response (this would typically be handled by the web server)
        await SetupChallengeResponseAsync(domain, httpChallenge.Token, keyAuthorization);
        
        // Notify ACME server that challenge is ready
        await SendAcmeRequestAsync(httpChallenge.Url, new { });
        
        // Wait for challenge validation
        await WaitForChallengeCompletionAsync(authUrl);
        
        // Logs the name from the authorization identifier when one was present, not necessarily
        // the domain passed in.
        _logger.LogDebug("Domain validation completed for {Domain}", domain);
    }

    /// <summary>
    /// Builds token + "." + JWK thumbprint; the thumbprint hashes the JWK JSON, which must have
    /// members in e, kty, n order with no spaces. CreateJwk declares them in that order and the
    /// serializer writes declaration order, and camel case leaves those names unchanged.
    /// </summary>
    private string CreateKeyAuthorization(string token)
    {
        if (_accountKey == null)
            throw new InvalidOperationException("Account key not initialized");
        
        var jwk = CreateJwk(_accountKey);
        var jwkJson = JsonSerializer.Serialize(jwk, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var jwkBytes = Encoding.UTF8.GetBytes(jwkJson);
        var jwkHash = SHA256.HashData(jwkBytes);
        // Base64url: padding removed, '+' becomes '-' and '/' becomes '_', so "ab+/==" becomes
        // "ab-_".
        var jwkThumbprint = Convert.ToBase64String(jwkHash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        
        return $"{token}.{jwkThumbprint}";
    }

    /// <summary>
    /// Publishes the key authorization in the system.acme.challenges setting under
    /// "{domain}.{token}" and, when the site folder exists, as a file named by the token; then
    /// waits one second before the server is asked to validate.
    /// </summary>
    private async Task SetupChallengeResponseAsync(string domain, string token, string keyAuthorization)
    {
        _logger.LogDebug("Setting up challenge response for token {Token}", token);
        
        // Store challenge response in Kortex configuration system for web endpoint serving
        try
        {
            // ConfigurationService is resolved from a new scope, which is disposed when the try
            // block ends.
            using var scope = _serviceProvider.CreateScope();
            var configService = scope.ServiceProvider.GetService<ConfigurationService>();
            
            // If ConfigurationService is not registered, the setting is skipped without error and
            // only the file step can publish the challenge.
            if (configService != null)
            {
                // Store in system.acme.challenges configuration setting
                await configService.SetConfigurationValueAsync(
                    setName: "system.acme.challenges",
                    keyPath: $"{domain}.{token}",
                    value: keyAuthorization,
                    type: Common.Kortex.Configuration.ConfigurationType.String);
                
                _logger.LogInformation("Stored ACME challenge in configuration for {Domain}/{Token}", domain, token);
            }
            
            // Also try to create web server files if webroot path is available
            var webrootPath = $"/var/www/html/{domain}/.well-known/acme-challenge";
            // Path.GetDirectoryName gives "/var/www/html/a.com/.well-known" for domain a.com, so
            // the acme-challenge folder is created only when .well-known already exists.
            if (Directory.Exists(Path.GetDirectoryName(webrootPath)))
            {
                Directory.CreateDirectory(webrootPath);
                var challengeFile = Path.Combine(webrootPath, token);
                // The file holds exactly the key authorization text with no trailing newline.
                await File.WriteAllTextAsync(challengeFile, keyAuthorization);
                _logger.LogInformation("Created ACME challenge file: {FilePath}", challengeFile);
            }
            else
            {
                _logger.LogDebug("Webroot directory not available for ACME challenge files");
            }
            
            // Log the challenge response for manual setup if needed
            _logger.LogInformation("ACME_CHALLENGE_SETUP: {@ChallengeData}", new
            {
                Domain = domain,
                Token = token,
                KeyAuthorization = keyAuthorization,
                Url = $"http://{domain}/.well-known/acme-challenge/{token}",
                Timestamp = DateTime.UtcNow
            });
            
            // Give some time for challenge to be available
            await Task.Delay(1000);
        }
        catch (Exception ex)
        {
            // Any failure here is rethrown, which ends the authorization and the whole certificate
            // request.
            _logger.LogWarning(ex, "Failed to setup ACME challenge for {Domain}/{Token}", domain, token);
            throw;
        }
    }

    /// <summary>
    /// Polls up to 30 times with a 2 second delay before each poll, so it gives up after roughly a
    /// minute plus request time; pending, processing or unparseable replies keep it polling.
    /// </summary>
    private async Task WaitForChallengeCompletionAsync(string authUrl)
    {
        const int maxAttempts = 30;
        var delay = TimeSpan.FromSeconds(2);
        
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            // Waiting first gives the server time to act on the challenge notification sent just
            // before.
            await Task.Delay(delay);
            
            var response = await SendAcmeRequestAsync(authUrl, null);
            var authJson = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            var auth = JsonSerializer.Deserialize<AcmeAuthorization>(authJson, options);
            
            if (auth?.Status == "valid")
            {
                _logger.LogDebug("Challenge validation completed successfully");
                return;
            }
            
            if (auth?.Status == "invalid")
            {
                // An invalid authorization stops at once instead of using up the remaining
                // attempts.
                throw new InvalidOperationException($"Challenge validation failed");
            }
            
            _logger.LogDebug("Waiting for challenge validation, status: {Status}", auth?.Status);
        }
        
        throw new TimeoutException("Challenge validation timed out");
    }

    /// <summary>
    /// The CSR is sent base64url-encoded as DER; the order is read again only for its finalize URL,
    /// and the finalize response is not checked, as WaitForCertificateAsync polls the order
    /// instead.
    /// </summary>
    private async Task<string> FinalizeOrderAsync(string orderUrl, string domain, List<string>? sans, RSA certificateKey)
    {
        _logger.LogDebug("Finalizing ACME order for domain {Domain}", domain);
        
        // Generate certificate signing request (CSR)
        var csr = CreateCertificateSigningRequest(domain, sans, certificateKey);
        // Same base64url conversion as elsewhere, applied to the DER bytes of the CSR.
        var csrBase64 = Convert.ToBase64String(csr).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        
        var finalizeRequest = new { csr = csrBase64 };
        
        // Get order to find finalize URL
        var order = await GetOrderAsync(orderUrl);
        
        // Send finalization request
        await SendAcmeRequestAsync(order.Finalize, finalizeRequest);
        
        // Wait for certificate to be issued
        var certificateChain = await WaitForCertificateAsync(orderUrl);
        
        _logger.LogDebug("Certificate finalized for domain {Domain}", domain);
        return certificateChain;
    }

    private byte[] CreateCertificateSigningRequest(string domain, List<string>? sans, RSA rsa)
    {
        // The certificate's key is made for each request and kept with the certificate.

        var request = new CertificateRequest(
            $"CN={domain}",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        
        // The domain and any alternative names go in the SAN extension, where the server reads the names
        {
            var sanBuilder = new SubjectAlternativeNameBuilder();
            sanBuilder.AddDnsName(domain);
            // A null SAN list becomes an empty collection, so only the domain is added.
            foreach (var san in sans ?? [])
            {
                sanBuilder.AddDnsName(san);
            }
            // The extension holds the domain first, then each SAN; with no extra names it holds
            // just the domain.
            request.CertificateExtensions.Add(sanBuilder.Build());
        }
        
        // Returns the PKCS#10 request in DER, signed with the certificate key rather than the
        // account key.
        return request.CreateSigningRequest();
    }

    /// <summary>
    /// Checks the order before waiting, up to 30 times 2 seconds apart; a valid order also needs a
    /// non-empty certificate URL, which is then read with a POST-as-GET to get the PEM chain.
    /// </summary>
    private async Task<string> WaitForCertificateAsync(string orderUrl)
    {
        const int maxAttempts = 30;
        var delay = TimeSpan.FromSeconds(2);
        
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            var order = await GetOrderAsync(orderUrl);
            
            if (order.Status == "valid" && !string.IsNullOrEmpty(order.Certificate))
            {
                var certResponse = await SendAcmeRequestAsync(order.Certificate, null);
                return await certResponse.Content.ReadAsStringAsync();
            }
            
            if (order.Status == "invalid")
            {
                // An invalid order ends polling immediately; other statuses such as processing
                // keep waiting.
                throw new InvalidOperationException("Order validation failed");
            }
            
            await Task.Delay(delay);
        }
        
        throw new TimeoutException("Certificate issuance timed out");
    }

    /// <summary>
    /// The first certificate in the chain supplies the subject, issuer, expiry, thumbprint, serial
    /// and SANs; CommonName is the requested domain and IssuedAt is the current time rather than
    /// the certificate's start date.
    /// </summary>
    private async Task<Certificate> StoreCertificateAsync(string domain, string certificateChain, RSA certificateKey)
    {
        _logger.LogDebug("Storing certificate for domain {Domain}", domain);
        
        // Parse the certificate chain to extract the main certificate
        var certificates = ParseCertificateChain(certificateChain);
        // The first PEM block in the server response is treated as the issued certificate.
        var mainCertificate = certificates.FirstOrDefault();
        
        if (mainCertificate == null)
        {
            // Raised when the chain text contains no certificate.
            throw new InvalidOperationException("Invalid certificate chain received");
        }
        
        // Create certificate entity
        var certificate = new Certificate
        {
            Id = DbObjectId.NewId(),
            CommonName = domain,
            Type = CertificateType.LetsEncrypt,
            Subject = mainCertificate.Subject,
            Issuer = mainCertificate.Issuer,
            IssuedAt = DateTime.UtcNow,
            ExpiresAt = mainCertificate.NotAfter,
            CertificateData = certificateChain,
            CertificateDataBytes = Encoding.UTF8.GetBytes(certificateChain),
            PrivateKeyData = certificateKey.ExportRSAPrivateKeyPem(),
            SubjectAlternativeNames = ExtractSubjectAlternativeNames(mainCertificate),
            Thumbprint = mainCertificate.Thumbprint,
            SerialNumber = mainCertificate.SerialNumber,
            IsActive = true
        };
        
        // The record stores the whole chain as PEM text and its UTF-8 bytes, plus the key as
        // PKCS#1 PEM, and is marked active.
        await _certificateRepository.StoreCertificateAsync(certificate);
        
        _logger.LogInformation("Certificate stored successfully for domain {Domain}, expires {ExpiresAt}", 
            domain, certificate.ExpiresAt);
        
        return certificate;
    }

    /// <summary>
    /// Splits on the END marker and decodes each piece; for a two-certificate chain the split
    /// yields two blocks plus trailing whitespace, which is skipped, so two certificates come back
    /// in response order.
    /// </summary>
    private List<X509Certificate2> ParseCertificateChain(string certificateChain)
    {
        var certificates = new List<X509Certificate2>();
        var pemBlocks = certificateChain.Split("-----END CERTIFICATE-----", StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var certPem in pemBlocks)
        {
            if (string.IsNullOrWhiteSpace(certPem)) continue;
            
            // The END marker appended here is removed again by the next Replace, so what is
            // decoded is the base64 body with the BEGIN marker and line breaks stripped.
            var certBytes = Convert.FromBase64String((certPem.Trim()
                + "\n-----END CERTIFICATE-----")
                .Replace("-----BEGIN CERTIFICATE-----", "")
                .Replace("-----END CERTIFICATE-----", "")
                .Replace("\n", "")
                .Replace("\r", ""));
            
            // The decoded DER bytes are loaded as one certificate; malformed base64 or DER throws
            // and aborts storing.
            var cert = X509CertificateLoader.LoadCertificate(certBytes);
            certificates.Add(cert);
        }
        
        return certificates;
    }

    /// <summary>
    /// Collects DNS names from every SAN extension present; other name types are ignored, and a
    /// certificate without the extension yields an empty list.
    /// </summary>
    private List<string> ExtractSubjectAlternativeNames(X509Certificate2 certificate)
    {
        var sans = new List<string>();
        
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509SubjectAlternativeNameExtension sanExtension)
            {
                foreach (var dnsName in sanExtension.EnumerateDnsNames())
                {
                    sans.Add(dnsName);
                }
            }
        }
        
        return sans;
    }

    /// <summary>
    /// Signs and posts one ACME request; a null payload means POST-as-GET, while an empty object
    /// posts "{}". The response status is not checked, so callers only see failures through missing
    /// headers or unparseable bodies.
    /// </summary>
    private async Task<HttpResponseMessage> SendAcmeRequestAsync(string url, object? payload)
    {
        // The key is required even for the first account request, since the JWK is derived from
        // it.
        if (_accountKey == null)
            throw new InvalidOperationException("Account key not initialized");
        
        // Get nonce
        var nonce = await GetNonceAsync();
        
        // Create JWS
        // Use KID instead of JWK when account exists
        object protectedHeader = _accountUrl != null
            ? new
            {
                alg = "RS256",
                nonce = nonce,
                url = url,
                kid = _accountUrl
            }
            : new
            {
                alg = "RS256",
                nonce = nonce,
                url = url,
                jwk = CreateJwk(_accountKey)
            };
        
        // The protected header binds the nonce and target URL, so a signed body is valid only for
        // that URL and for one use.
        var jws = CreateJws(protectedHeader, payload, _accountKey);
        
        // Flattened JWS JSON; the @protected name is serialized as "protected".
        var content = new StringContent(
            JsonSerializer.Serialize(jws),
            Encoding.UTF8,
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/jose+json"));
        
        var response = await _httpClient.PostAsync(url, content);
        
        // Update nonce from response
        if (response.Headers.TryGetValues("Replay-Nonce", out var nonceValues))
        {
            // Caches the next nonce for the following request; if the header is missing, _nonce
            // stays empty and the next request fetches a fresh one.
            _nonce = nonceValues.FirstOrDefault();
        }
        
        return response;
    }

    private async Task<string> GetNonceAsync()
    {
        // A nonce is good for one request, so the cached one is taken; the directory and the
        // newNonce endpoint are only hit when none is left (as when requests run at once).
        if (Interlocked.Exchange(ref _nonce, null) is { } cached)
        {
            // The cached value is already cleared by the exchange, so two requests cannot take the
            // same nonce.
            return cached;
        }
        
        // Fetch new nonce
        var directory = await GetDirectoryAsync();
        // The directory is read again to find newNonce, then a plain GET returns the nonce in its
        // header.
        var response = await _httpClient.GetAsync(directory.NewNonce);
        
        if (response.Headers.TryGetValues("Replay-Nonce", out var nonceValues))
        {
            // A header with no values also counts as failure.
            return nonceValues.FirstOrDefault() ?? throw new InvalidOperationException("Failed to get nonce");
        }
        
        throw new InvalidOperationException("Failed to get nonce from ACME server");
    }

    /// <summary>
    /// Signs "protectedBase64.payloadBase64" with RSASSA-PKCS1-v1_5 over SHA-256, which is what alg
    /// RS256 in the header declares.
    /// </summary>
    private object CreateJws(object protectedHeader, object? payload, RSA key)
    {
        var protectedJson = JsonSerializer.Serialize(protectedHeader);
        var protectedBytes = Encoding.UTF8.GetBytes(protectedJson);
        var protectedBase64 = Convert.ToBase64String(protectedBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        
        string payloadBase64;
        if (payload != null)
        {
            var payloadJson = JsonSerializer.Serialize(payload);
            var payloadBytes = Encoding.UTF8.GetBytes(payloadJson);
            payloadBase64 = Convert.ToBase64String(payloadBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        else
        {
            // The empty string is what marks a POST-as-GET; it differs from an empty object, which
            // encodes "{}".
            payloadBase64 = "";
        }
        
        // For header "eyJh" and empty payload the signing input is "eyJh." with the trailing dot
        // kept.
        var signingInput = $"{protectedBase64}.{payloadBase64}";
        var signingBytes = Encoding.UTF8.GetBytes(signingInput);
        var signature = key.SignData(signingBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The signature gets the same base64url conversion as the header and payload.
        var signatureBase64 = Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        
        return new
        {
            @protected = protectedBase64,
            payload = payloadBase64,
            signature = signatureBase64
        };
    }

    private object CreateJwk(RSA key)
    {
        // Only public parameters are exported; Exponent and Modulus are big-endian bytes, so
        // exponent 65537, bytes 01 00 01, encodes as "AQAB".
        var parameters = key.ExportParameters(false);
        
        return new
        {
            e = Convert.ToBase64String(parameters.Exponent!).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            kty = "RSA",
            n = Convert.ToBase64String(parameters.Modulus!).TrimEnd('=').Replace('+', '-').Replace('/', '_')
        };
    }

    #endregion
}

#region ACME Data Models

/// <summary>
/// Maps the directory endpoints; camel-case JSON members fill these properties, other members are
/// ignored, and missing ones stay empty.
/// </summary>
public class AcmeDirectory
{
    public string NewAccount { get; set; } = string.Empty;
    public string NewNonce { get; set; } = string.Empty;
    public string NewOrder { get; set; } = string.Empty;
}

/// <summary>
/// Certificate stays empty until the server issues the certificate, which WaitForCertificateAsync
/// checks before downloading.
/// </summary>
public class AcmeOrder
{
    public string Status { get; set; } = string.Empty;
    public List<string> Authorizations { get; set; } = new();
    public string Finalize { get; set; } = string.Empty;
    public string Certificate { get; set; } = string.Empty;
}

/// <summary>
/// Status is compared against "valid" and "invalid" while polling; Identifier stays empty when the
/// server omits it.
/// </summary>
public class AcmeAuthorization
{
    public AcmeIdentifier Identifier { get; set; } = new();
    public string Status { get; set; } = string.Empty;
    public List<AcmeChallenge> Challenges { get; set; } = new();
}

public class AcmeIdentifier
{
    /// <summary>
    /// When empty, ProcessAuthorizationAsync keeps the requested domain as the name for the
    /// challenge.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}

public class AcmeChallenge
{
    public string Type { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    /// <summary>
    /// The empty object posted to this URL tells the server the response is in place.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

#endregion
