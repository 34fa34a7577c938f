/*
 * Keeps one X509 certificate per domain name in an in-memory cache and refills it from the
 * certificate repository. InitializeAsync reads the Let's Encrypt settings and preloads active
 * certificates. GetCertificateAsync checks the cache first and falls back to the database.
 * RequestCertificateAsync goes through the ACME client service when the settings store enables
 * Let's Encrypt and holds an email, and otherwise creates and stores a self-signed certificate.
 * The background loop periodically asks the repository for certificates near expiry and replaces
 * each one, using a semaphore so only one renewal pass runs at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Security;

/// <summary>
/// Unified Certificate Management Service for KORTEX platform.
/// Handles certificate lifecycle, caching and automated renewal.
/// </summary>
public class UnifiedCertificateManagementService : BackgroundService, IOEliteService
{
    private readonly CertificateRepository _certificateRepository;
    private readonly DnsChallengeService _dnsChallengeService;
    private readonly ILogger<UnifiedCertificateManagementService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;

    // ACME client instance
    private AcmeContext? _acmeContext;
    private IAccountContext? _accountContext;

    // Certificate cache with thread safety
    private readonly ConcurrentDictionary<string, X509Certificate2> _certificateCache = new();

    // Configuration
    private readonly string _letsEncryptEmail;
    /// <summary>
    /// True when the configured server string contains "staging". When the key is missing, the
    /// empty-string fallback makes it false.
    /// </summary>
    private readonly bool _useLetsEncryptStaging;
    /// <summary>
    /// Read in hours and defaults to 6 when the key is absent, giving a check every six hours.
    /// </summary>
    private readonly TimeSpan _renewalCheckInterval;

    // Private lock for thread safety
    private readonly SemaphoreSlim _renewalLock = new(1, 1);

    /// <summary>
    /// Construction fails with InvalidOperationException when neither certificates email key is set
    /// in configuration. Availability checks later read a separate email from the settings store
    /// instead.
    /// </summary>
    public UnifiedCertificateManagementService(
        CertificateRepository certificateRepository,
        DnsChallengeService dnsChallengeService,
        ILogger<UnifiedCertificateManagementService> logger,
        IConfiguration configuration,
        IServiceProvider serviceProvider)
    {
        _certificateRepository = certificateRepository;
        _dnsChallengeService = dnsChallengeService;
        _logger = logger;
        _configuration = configuration;
        _serviceProvider = serviceProvider;

        // Load configuration from appsettings.json
        // Support both "letsEncryptEmail" and "email" for backward compatibility
        _letsEncryptEmail = _configuration["kortex:certificates:letsEncryptEmail"] ??
                           _configuration["kortex:certificates:email"] ??
                           throw new InvalidOperationException("Let's Encrypt email not configured");

        var letsEncryptServer = _configuration["kortex:certificates:letsEncryptServer"] ?? "";
        _useLetsEncryptStaging = letsEncryptServer.Contains("staging");

        // Check renewal interval from configuration
        _renewalCheckInterval = TimeSpan.FromHours(
            _configuration.GetValue<int>("kortex:certificates:renewalCheckHours", 6));
    }

    /// <summary>
    /// Initializes the certificate management service and Let's Encrypt connection.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Unified Certificate Management Service...");

        // Errors are logged and rethrown so the caller sees a failed start.
        // LoadExistingCertificatesAsync swallows its own errors, so in practice only
        // settings-store failures escape here.
        try
        {
            // Initialize Let's Encrypt ACME context
            await InitializeLetsEncryptAsync();

            // Load existing certificates into cache
            await LoadExistingCertificatesAsync();

            _logger.LogInformation("Unified Certificate Management Service initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Unified Certificate Management Service");
            throw;
        }
    }

    /// <summary>
    /// Background service execution for certificate renewal monitoring.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Certificate renewal monitoring started");

        // The first renewal check runs immediately on start, and each later one follows a full
        // renewal interval.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAndRenewCertificatesAsync();
                await Task.Delay(_renewalCheckInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Expected when service is stopping
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in certificate renewal monitoring loop");
                // After an unexpected error the loop waits five minutes instead of the full
                // interval before trying again.
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); // Brief delay before retry
            }
        }

        _logger.LogInformation("Certificate renewal monitoring stopped");
    }

    /// <summary>
    /// Gets certificate for domain from cache or database.
    /// </summary>
    public async Task<X509Certificate2?> GetCertificateAsync(string domain)
    {
        // Try cache first
        if (_certificateCache.TryGetValue(domain, out var cached))
        {
            return cached;
        }

        // Load from database
        var certificate = await _certificateRepository.GetCertificateByCommonNameAsync(domain);
        if (certificate?.CertificateData != null)
        {
            try
            {
                // The certificate comes with its private key, so it can serve TLS.
                var x509Cert = X509Certificate2.CreateFromPem(certificate.CertificateData, certificate.PrivateKeyData);
                // Concurrent callers for an uncached domain may each load and parse the
                // certificate; the last write wins.
                _certificateCache[domain] = x509Cert;
                return x509Cert;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load certificate for domain {Domain}", domain);
            }
        }

        return null;
    }

    /// <summary>
    /// Requests a new certificate for the specified domain.
    /// </summary>
    public async Task<X509Certificate2?> RequestCertificateAsync(string domain, List<string>? additionalDomains = null)
    {
        _logger.LogInformation("Requesting certificate for domain {Domain}", domain);

        try
        {
            // Check if Let's Encrypt is available
            if (await IsLetsEncryptAvailableAsync())
            {
                var cert = await RequestLetsEncryptCertificateAsync(domain, additionalDomains);
                if (cert != null)
                {
                    _logger.LogInformation("Successfully obtained Let's Encrypt certificate for {Domain}", domain);
                    return cert;
                }
            }

            // Fallback to self-signed certificate
            _logger.LogWarning("Let's Encrypt unavailable or failed for {Domain}, creating self-signed certificate", domain);
            // The fallback certificate is valid for 365 days from now.
            return await CreateSelfSignedCertificateAsync(domain, 365);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to request certificate for domain {Domain}", domain);
            throw;
        }
    }

    /// <summary>
    /// Checks if Let's Encrypt service is available and configured.
    /// </summary>
    private async Task<bool> IsLetsEncryptAvailableAsync()
    {
        try
        {
            // Enabled by the letsencrypt settings of the settings store, as at start.
            var configurationService = _serviceProvider.GetService<ConfigurationService>();
            // All three conditions must hold: the service is registered, the enabled flag is true,
            // and a non-empty email is set. Evaluation stops at the first false one, and any
            // exception counts as unavailable.
            return configurationService != null
                && await configurationService.GetConfigurationValueAsync<bool>("system.certificates", "letsencrypt.enabled")
                && !string.IsNullOrEmpty(await configurationService.GetConfigurationValueAsync("system.certificates", "letsencrypt.email", null, (string?)null));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Requests certificate through Let's Encrypt ACME protocol.
    /// </summary>
    private async Task<X509Certificate2?> RequestLetsEncryptCertificateAsync(string domain, List<string>? additionalDomains)
    {
        _logger.LogInformation("Let's Encrypt certificate request for {Domain}", domain);
        try
        {
            // GetRequiredService throws when the ACME client is not registered. That exception is
            // caught below, and the null result makes the caller fall back to self-signed.
            var certificate = await _serviceProvider.GetRequiredService<AcmeClientService>().RequestCertificateAsync(domain, additionalDomains);
            // The assignment expression stores the parsed certificate in the cache and returns the
            // same instance.
            return _certificateCache[domain] = X509Certificate2.CreateFromPem(certificate.CertificateData, certificate.PrivateKeyData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Let's Encrypt certificate request failed for {Domain}", domain);
            return null;
        }
    }

    /// <summary>
    /// Creates a self-signed certificate for the specified domain.
    /// </summary>
    public async Task<X509Certificate2> CreateSelfSignedCertificateAsync(string domain, int validityDays = 365)
    {
        _logger.LogInformation("Creating self-signed certificate for domain {Domain}", domain);

        // The key is exported as PEM further down while this instance is still alive; the using
        // disposes it when the method returns.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);

        // The subject is built by interpolating the domain directly, so "example.org" gives
        // "cn=example.org".
        var request = new CertificateRequest(
            $"cn={domain}",
            rsa,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);

        // Add Subject Alternative Name for the domain
        var sanBuilder = new SubjectAlternativeNameBuilder();
        sanBuilder.AddDnsName(domain);
        // The domain is added as a DNS Subject Alternative Name as well as in the subject.
        request.CertificateExtensions.Add(sanBuilder.Build());

        // Create self-signed certificate
        var cert = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(validityDays));

        // Store in database
        var certificate = new TorroZo.Common.Kortex.Security.Certificate
        {
            Id = TorroZo.DbObjectId.NewId(),
            CommonName = domain,
            Type = CertificateType.SelfSigned,
            Subject = cert.Subject,
            Issuer = cert.Issuer,
            ValidFrom = cert.NotBefore,
            ValidTo = cert.NotAfter,
            CertificateData = cert.ExportCertificatePem(),
            PrivateKeyData = rsa.ExportRSAPrivateKeyPem(),
            Status = CertificateStatus.Active,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // Every call inserts a new record with a fresh id; existing rows for the same common name
        // are not updated here.
        await _certificateRepository.CreateAsync(certificate);

        // Add to cache
        _certificateCache[domain] = cert;

        _logger.LogInformation("Self-signed certificate created for domain {Domain}", domain);
        return cert;
    }

    /// <summary>
    /// Checks if certificate needs renewal based on expiration date.
    /// </summary>
    public bool NeedsRenewal(X509Certificate2 certificate)
    {
        // Example: a certificate expiring in 20 days falls before now plus 30 and needs renewal;
        // one expiring in 45 days does not.
        var renewalThreshold = DateTime.UtcNow.AddDays(30); // Renew 30 days before expiry
        return certificate.NotAfter <= renewalThreshold;
    }

    /// <summary>
    /// Gets certificates that need renewal within the next 30 days.
    /// </summary>
    public async Task<List<Certificate>> GetCertificatesNeedingRenewalAsync()
    {
        // The repository is asked for certificates due before this moment 30 days ahead.
        var renewalThreshold = DateTime.UtcNow.AddDays(30);
        try
        {
            // Create a new scope to access the repository without disposal issues
            using var scope = _serviceProvider.CreateScope();
            var certificateRepository = scope.ServiceProvider.GetService<CertificateRepository>();

            if (certificateRepository != null)
            {
                var certificates = await certificateRepository.GetCertificatesNeedingRenewalAsync(renewalThreshold);
                _logger.LogInformation("Found {Count} certificates needing renewal", certificates.Count);
                return certificates;
            }
            else
            {
                _logger.LogWarning("Certificate repository not available, returning empty list");
                // An empty list on a missing repository or a failed query means the renewal pass
                // simply does nothing.
                return new List<Certificate>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query certificates needing renewal");
            return new List<Certificate>();
        }
    }

    /// <summary>
    /// Clears certificate cache for specified domain.
    /// </summary>
    public void ClearCertificateCache(string domain)
    {
        // Removing a domain that is not cached is a no-op.
        _certificateCache.TryRemove(domain, out _);
    }

    /// <summary>
    /// Invalidates certificate cache for a specific domain.
    /// Used by SSL termination middleware for cache maintenance.
    /// </summary>
    public async Task InvalidateCertificateCacheAsync(string domain)
    {
        // Same removal as ClearCertificateCache. The method is async only to match an awaitable
        // signature and completes synchronously.
        _certificateCache.TryRemove(domain, out _);
        _logger.LogDebug("Invalidated certificate cache for domain {Domain}", domain);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Gets certificate cache statistics for monitoring purposes.
    /// </summary>
    public (int Count, List<string> Domains) GetCacheStatistics()
    {
        // Count and keys are read separately, so under concurrent changes the two may briefly
        // disagree.
        return (_certificateCache.Count, _certificateCache.Keys.ToList());
    }

    /// <summary>
    /// Reads the Let's Encrypt email, directory and enabled flag from the settings store. When the
    /// flag is on and the email is non-empty, it writes the current UTC time in round-trip "O"
    /// format back as letsencrypt.initialized. Without a registered ConfigurationService nothing
    /// happens; store errors are logged and rethrown.
    /// </summary>
    private async Task InitializeLetsEncryptAsync()
    {
        try
        {
            _logger.LogInformation("Initializing Let's Encrypt context");

            // Initialize with configuration from database/file
            var configurationService = _serviceProvider.GetService<ConfigurationService>();
            if (configurationService != null)
            {
                // Load Let's Encrypt configuration from unified configuration service
                var letsEncryptEmail = await configurationService.GetConfigurationValueAsync("system.certificates", "letsencrypt.email", null, (string?)null);
                var letsEncryptDirectory = await configurationService.GetConfigurationValueAsync("system.certificates", "letsencrypt.directory", null, (string?)null);
                var enableLetsEncrypt = await configurationService.GetConfigurationValueAsync<bool>("system.certificates", "letsencrypt.enabled");

                if (enableLetsEncrypt && !string.IsNullOrEmpty(letsEncryptEmail))
                {
                    _logger.LogInformation("Let's Encrypt configured with email: {Email}", letsEncryptEmail);

                    // Record the initialization time
                    await configurationService.SetConfigurationValueAsync(
                        "system.certificates",
                        "letsencrypt.initialized",
                        DateTime.UtcNow.ToString("O"),
                        TorroZo.Common.Kortex.Configuration.ConfigurationType.SecureString);
                }
                else
                {
                    _logger.LogWarning("Let's Encrypt not properly configured - email or enabled flag missing");
                }
            }

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Let's Encrypt context");
            throw;
        }
    }

    /// <summary>
    /// Preloads every active certificate the repository returns. Entries with empty certificate
    /// data are skipped, and a certificate that fails to parse is logged while the rest still load.
    /// Errors for the whole load are logged, not rethrown.
    /// </summary>
    private async Task LoadExistingCertificatesAsync()
    {
        try
        {
            // Create a new scope to access the repository without disposal issues
            using var scope = _serviceProvider.CreateScope();
            var certificateRepository = scope.ServiceProvider.GetService<CertificateRepository>();

            if (certificateRepository != null)
            {
                // Get all active certificates from database
                var certificates = await certificateRepository.GetActiveCertificatesForCacheAsync();

                // Load each certificate into cache
                foreach (var cert in certificates)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(cert.CertificateData))
                        {
                            var x509Cert = X509Certificate2.CreateFromPem(cert.CertificateData, cert.PrivateKeyData);
                            // The cache is keyed by common name, so a later record with the same
                            // name replaces an earlier one.
                            _certificateCache[cert.CommonName] = x509Cert;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to load certificate {CommonName} into cache", cert.CommonName);
                    }
                }

                // The logged count is the number of records returned, including any skipped or
                // failed ones.
                _logger.LogInformation("Loaded {Count} existing certificates into cache", certificates.Count);
            }
            else
            {
                _logger.LogWarning("Certificate repository not available for loading certificates");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load existing certificates");
        }
    }

    /// <summary>
    /// The semaphore keeps overlapping passes from running together, and the finally releases it
    /// even when the query or a renewal throws. Each certificate is renewed independently, so one
    /// failure does not stop the rest.
    /// </summary>
    private async Task CheckAndRenewCertificatesAsync()
    {
        await _renewalLock.WaitAsync();
        try
        {
            var certificatesNeedingRenewal = await GetCertificatesNeedingRenewalAsync();

            if (certificatesNeedingRenewal.Any())
            {
                _logger.LogInformation("Found {Count} certificates needing renewal", certificatesNeedingRenewal.Count);

                foreach (var cert in certificatesNeedingRenewal)
                {
                    try
                    {
                        _logger.LogInformation("Attempting to renew certificate for domain {Domain}", cert.CommonName);

                        // For self-signed certificates, always generate a new one
                        if (cert.Type == CertificateType.SelfSigned)
                        {
                            // A self-signed certificate is replaced by a new one valid for 365
                            // days, which adds a new row and refreshes the cache.
                            await CreateSelfSignedCertificateAsync(cert.CommonName, 365);
                        }
                        else
                        {
                            // For Let's Encrypt certificates, request new certificate
                            await RequestCertificateAsync(cert.CommonName);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to renew certificate for domain {Domain}", cert.CommonName);
                    }
                }
            }
        }
        finally
        {
            _renewalLock.Release();
        }
    }

    /// <summary>
    /// Disposes the renewal semaphore and empties the cache before the base class signals the
    /// execution loop to stop. After this, lookups can only come from the database.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping Unified Certificate Management Service...");

        _renewalLock?.Dispose();
        _certificateCache.Clear();

        await base.StopAsync(cancellationToken);
    }
}
