using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Security;

namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// TLS/SSL certificate management service for the Kortex proxy
/// Handles SNI-based certificate loading and TLS termination
/// </summary>
public class ProxyTlsService : IOEliteService
{
    private readonly ILogger<ProxyTlsService> _logger;
    private readonly IConfiguration _configuration;
    private readonly CertificateRepository _certificateRepository;
    private readonly CertificateManagementService _certificateManagementService;
    private readonly ConcurrentDictionary<string, X509Certificate2> _certificateCache = new();
    private readonly ConcurrentDictionary<string, SslServerAuthenticationOptions> _sslOptionsCache = new();

    public ProxyTlsService(
        ILogger<ProxyTlsService> logger,
        IConfiguration configuration,
        CertificateRepository certificateRepository,
        CertificateManagementService certificateManagementService)
    {
        _logger = logger;
        _configuration = configuration;
        _certificateRepository = certificateRepository;
        _certificateManagementService = certificateManagementService;
    }

    /// <summary>
    /// Initialize the TLS service
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Proxy TLS Service...");
        
        // Load certificates from configured paths
        await LoadCertificatesFromConfigurationAsync();
        
        _logger.LogInformation("Proxy TLS Service initialized successfully");
    }

    /// <summary>
    /// Get SSL server authentication options for a specific domain (SNI)
    /// </summary>
    public async Task<SslServerAuthenticationOptions> GetSslOptionsAsync(ProxyConfiguration config)
    {
        // A null result means TLS is not terminated here, either because it is disabled or because
        // no certificate could be found.
        if (config.TlsConfig == null || !config.TlsConfig.EnableTlsTermination)
        {
            return null;
        }

        // Options are cached per domain and port, so the same domain on two listen ports gets
        // separate entries. Those entries share one cached certificate, and ClearCertificateCache
        // drops them together by matching the "domain:" prefix.
        var cacheKey = $"{config.Domain}:{config.ListenPort}";
        if (_sslOptionsCache.TryGetValue(cacheKey, out var cachedOptions))
        {
            return cachedOptions;
        }

        var certificate = await GetCertificateForDomainAsync(config.Domain, config.TlsConfig);
        if (certificate == null)
        {
            _logger.LogWarning("No certificate found for domain {Domain}", config.Domain);
            return null;
        }

        var sslOptions = new SslServerAuthenticationOptions
        {
            ServerCertificate = certificate,
            ClientCertificateRequired = false,
            EnabledSslProtocols = GetSslProtocols(config.TlsConfig.MinimumTlsVersion),
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            EncryptionPolicy = EncryptionPolicy.RequireEncryption
        };

        // Configure cipher suites if specified
        if (config.TlsConfig.CipherSuites?.Any() == true)
        {
            // Enum.Parse throws on a name that is not a TlsCipherSuite member, and that exception
            // reaches the caller. Nothing is cached in that case, so the next call fails the same
            // way.
            sslOptions.CipherSuitesPolicy = new CipherSuitesPolicy(
                config.TlsConfig.CipherSuites.Select(Enum.Parse<TlsCipherSuite>).ToArray());
        }

        // Two concurrent first calls can both build options. The last write wins, and both results
        // hold the same cached certificate.
        _sslOptionsCache[cacheKey] = sslOptions;
        return sslOptions;
    }

    /// <summary>
    /// Get certificate for a specific domain
    /// </summary>
    public async Task<X509Certificate2> GetCertificateForDomainAsync(string domain, ProxyTlsConfig tlsConfig)
    {
        // The cache key is the domain string exactly as given, so a difference in letter case
        // creates a separate entry.
        var cacheKey = domain;
        if (_certificateCache.TryGetValue(cacheKey, out var cachedCert))
        {
            return cachedCert;
        }

        // Sources are tried in order: the configured ID, then the machine store, then automatic
        // issuance. The first non-null result wins and is cached, so a failed lookup is retried on
        // every call.
        X509Certificate2 certificate = null;

        // 1. Try configured certificate ID
        if (!tlsConfig.CertificateId.IsEmpty)
        {
            // A certificate that is found but inactive, expired or unreadable returns null here,
            // and the search falls through to the store.
            certificate = await GetCertificateByIdAsync(tlsConfig.CertificateId);
        }

        // 2. Try to find certificate by domain
        if (certificate == null)
        {
            certificate = await FindCertificateByDomainAsync(domain);
        }

        // 3. Generate new certificate if not found
        if (certificate == null)
        {
            certificate = await GenerateOrObtainCertificateAsync(domain);
        }

        if (certificate != null)
        {
            _certificateCache[cacheKey] = certificate;
            _logger.LogInformation("Loaded certificate for domain {Domain} (Subject: {Subject})", 
                domain, certificate.Subject);
        }

        return certificate;
    }

    /// <summary>
    /// Load certificates from configuration paths
    /// </summary>
    private async Task LoadCertificatesFromConfigurationAsync()
    {
        var certificatePaths = _configuration.GetSection("TorroZo:Kortex:Certificates")
            .GetSection("CertificatePaths").Get<string[]>();

        if (certificatePaths != null)
        {
            foreach (var path in certificatePaths)
            {
                try
                {
                    // Only the certificate's DNS name becomes the cache key. Other names it covers
                    // are not cached from this file, and a later file with the same name replaces
                    // the earlier one.
                    var certificate = new X509Certificate2(path);
                    var domain = certificate.GetNameInfo(X509NameType.DnsName, false);
                    
                    // A file with no DNS name is loaded but never cached, so it is not used.
                    if (!string.IsNullOrEmpty(domain))
                    {
                        _certificateCache[domain] = certificate;
                        _logger.LogInformation("Loaded certificate from {Path} for domain {Domain}", path, domain);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load certificate from {Path}", path);
                }
            }
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Get certificate by ID from database
    /// </summary>
    private async Task<X509Certificate2> GetCertificateByIdAsync(DbObjectId certificateId)
    {
        try
        {
            _logger.LogDebug("Looking up certificate by ID {Id}", certificateId);
            
            var certificate = await _certificateRepository.GetByIdAsync(certificateId);
            if (certificate == null)
            {
                _logger.LogWarning("Certificate not found with ID {Id}", certificateId);
                return null;
            }

            // Status is checked before expiry, so an inactive certificate is rejected with the
            // status warning even if it has also expired.
            if (certificate.Status != CertificateStatus.Active)
            {
                _logger.LogWarning("Certificate {Id} is not active (status: {Status})", certificateId, certificate.Status);
                return null;
            }

            if (certificate.ValidTo < DateTime.UtcNow)
            {
                _logger.LogWarning("Certificate {Id} has expired on {ExpiryDate}", certificateId, certificate.ValidTo);
                return null;
            }

            X509Certificate2 x509Cert;
            
            // Load certificate from stored data
            if (!string.IsNullOrEmpty(certificate.CertificateData))
            {
                // Certificate is stored as base64-encoded PEM or DER
                if (certificate.CertificateData.StartsWith("-----BEGIN CERTIFICATE-----"))
                {
                    // PEM format
                    // A chain (leaf first) gives its first certificate, the leaf.
                    x509Cert = X509Certificate2.CreateFromPem(certificate.CertificateData);
                }
                else
                {
                    // Assume base64-encoded DER
                    var certBytes = Convert.FromBase64String(certificate.CertificateData);
                    x509Cert = X509CertificateLoader.LoadCertificate(certBytes);
                }
            }
            else
            {
                _logger.LogError("Certificate {Id} has no certificate data", certificateId);
                return null;
            }

            // If we have private key data, combine them
            if (!string.IsNullOrEmpty(certificate.PrivateKeyData))
            {
                try
                {
                    // Load the private key and combine with certificate
                    // The key must be an RSA key in PEM. An EC key fails the import, and then no
                    // certificate is returned: without its key it cannot serve TLS.
                    var rsa = RSA.Create();
                    rsa.ImportFromPem(certificate.PrivateKeyData);
                    x509Cert = x509Cert.CopyWithPrivateKey(rsa);
                }
                catch (Exception ex)
                {
                    // A certificate without its private key is neither returned nor cached.
                    _logger.LogWarning(ex, "Failed to load private key for certificate {Id}", certificateId);
                    return null;
                }
            }

            _logger.LogInformation("Successfully loaded certificate {Id} for domain {Domain}, expires {ExpiryDate}", 
                certificateId, certificate.CommonName, certificate.ValidTo);
            
            return x509Cert;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading certificate by ID {Id}", certificateId);
            return null;
        }
    }

    /// <summary>
    /// Find certificate by domain name
    /// </summary>
    private async Task<X509Certificate2> FindCertificateByDomainAsync(string domain)
    {
        try
        {
            // First try to find in certificate store
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            
            // With validOnly set to false, untrusted store certificates also match. Of those valid
            // now and named exactly for the domain (the subject name search matches any part of
            // a subject), the one expiring last is taken.
            var certificates = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            var cert = certificates.Find(X509FindType.FindBySubjectName, domain, false)
                .Where(c => string.Equals(c.GetNameInfo(X509NameType.SimpleName, false), domain, StringComparison.OrdinalIgnoreCase))
                .MaxBy(c => c.NotAfter);
            if (cert != null)
            {
                _logger.LogInformation("Found certificate in store for domain {Domain}", domain);
                return cert;
            }

            // Try wildcard search
            var domainParts = domain.Split('.');
            // For "api.example.com" the parent is "example.com", giving "*.example.com". A
            // two-label name such as "example.com" yields only its last label, giving "*.com".
            var parentDomain = domainParts.Length > 2 ? string.Join(".", domainParts.Skip(1)) : domainParts.Last();
            var wildcardDomain = "*." + parentDomain;
            cert = certificates.Find(X509FindType.FindBySubjectName, wildcardDomain, false)
                .Where(c => string.Equals(c.GetNameInfo(X509NameType.SimpleName, false), wildcardDomain, StringComparison.OrdinalIgnoreCase))
                .MaxBy(c => c.NotAfter);
            if (cert != null)
            {
                _logger.LogInformation("Found wildcard certificate in store for domain {Domain}", domain);
                return cert;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching certificate store for domain {Domain}", domain);
        }

        // This only gives the async method an await; the method itself does no asynchronous work.
        await Task.CompletedTask;
        return null;
    }

    /// <summary>
    /// Generate or obtain certificate for domain (Let's Encrypt integration point)
    /// </summary>
    private async Task<X509Certificate2> GenerateOrObtainCertificateAsync(string domain)
    {
        try
        {
            _logger.LogInformation("Attempting to obtain Let's Encrypt certificate for domain {Domain}", domain);

            // Check if auto-generation is enabled
            var autoGenerate = _configuration.GetValue<bool>("TorroZo:Kortex:Certificates:AutoGenerate", false);
            if (!autoGenerate)
            {
                _logger.LogDebug("Automatic certificate generation is disabled for domain {Domain}", domain);
                return null;
            }

            // First, check if we already have a certificate in the database for this domain
            var existingCertificate = await _certificateRepository.GetCertificateByCommonNameAsync(domain);
            if (existingCertificate != null)
            {
                // Check if certificate is still valid and doesn't need renewal
                if (existingCertificate.ValidTo > DateTime.UtcNow.AddDays(30)) // 30 days before expiry
                {
                    _logger.LogInformation("Found existing valid certificate for domain {Domain}, expires {ExpiryDate}", 
                        domain, existingCertificate.ValidTo);
                    
                    // Load certificate from database
                    return await ConvertCertificateToX509(existingCertificate);
                }
            }

            // Request new Let's Encrypt certificate
            _logger.LogInformation("Requesting new Let's Encrypt certificate for domain {Domain}", domain);
            
            // The contact email falls back from the Kortex setting, to the default admin email, to
            // a fixed placeholder address.
            var certificate = await _certificateManagementService.RequestLetsEncryptCertificateAsync(
                domain, 
                _configuration.GetValue<string>("TorroZo:Kortex:Certificates:Email") ?? 
                _configuration.GetValue<string>("TorroZo:DefaultAdminEmail") ?? 
                "admin@proxy.example",
                null);

            if (certificate == null)
            {
                _logger.LogError("Failed to obtain Let's Encrypt certificate for domain {Domain}", domain);
                return null;
            }

            // Convert to X509Certificate2
            var x509Cert = await ConvertCertificateToX509(certificate);
            
            if (x509Cert != null)
            {
                // Cache the certificate
                _certificateCache[domain] = x509Cert;

                _logger.LogInformation("Successfully obtained and cached Let's Encrypt certificate for domain {Domain}", domain);
            }

            return x509Cert;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating or obtaining certificate for domain {Domain}", domain);
            return null;
        }
    }

    /// <summary>
    /// Convert database certificate to X509Certificate2
    /// </summary>
    private async Task<X509Certificate2> ConvertCertificateToX509(TorroZo.Common.Kortex.Security.Certificate certificate)
    {
        try
        {
            // This checks the same conditions as the data-loading part of GetCertificateByIdAsync
            // but skips the status and expiry checks; the caller is responsible for those.
            if (string.IsNullOrEmpty(certificate.CertificateData))
            {
                _logger.LogError("Certificate {Id} has no certificate data", certificate.Id);
                return null;
            }

            X509Certificate2 x509Cert;

            // Load certificate data
            if (certificate.CertificateData.StartsWith("-----BEGIN CERTIFICATE-----"))
            {
                // PEM format
                x509Cert = X509Certificate2.CreateFromPem(certificate.CertificateData);
            }
            else
            {
                // Assume base64-encoded DER
                var certBytes = Convert.FromBase64String(certificate.CertificateData);
                x509Cert = X509CertificateLoader.LoadCertificate(certBytes);
            }

            // If we have private key data, combine it with the certificate
            if (!string.IsNullOrEmpty(certificate.PrivateKeyData))
            {
                try
                {
                    var rsa = RSA.Create();
                    rsa.ImportFromPem(certificate.PrivateKeyData);
                    
                    x509Cert = x509Cert.CopyWithPrivateKey(rsa);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load private key for certificate {Id}", certificate.Id);
                    return null;
                }
            }

            await Task.CompletedTask;
            return x509Cert;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error converting certificate {Id} to X509Certificate2", certificate.Id);
            return null;
        }
    }

    /// <summary>
    /// Convert TLS version enum to SSL protocols
    /// </summary>
    private static SslProtocols GetSslProtocols(TlsVersion tlsVersion)
    {
        // Only the single selected protocol version is enabled, not that version and newer. For
        // example, TLS12 disables TLS 1.3.
        return tlsVersion switch
        {
            TlsVersion.TLS10 => SslProtocols.Tls,
            TlsVersion.TLS11 => SslProtocols.Tls11,
            TlsVersion.TLS12 => SslProtocols.Tls12,
            TlsVersion.TLS13 => SslProtocols.Tls13,
            _ => SslProtocols.Tls12 // Safe default
        };
    }

    /// <summary>
    /// Clear certificate cache for a specific domain
    /// </summary>
    public void ClearCertificateCache(string domain)
    {
        _certificateCache.TryRemove(domain, out _);
        // The prefix includes the colon, so clearing "a.com" does not remove entries for "ba.com"
        // or "a.com.x".
        foreach (var key in _sslOptionsCache.Keys.Where(k => k.StartsWith(domain + ":")))
        {
            _sslOptionsCache.TryRemove(key, out _);
        }
        _logger.LogInformation("Cleared certificate cache for domain {Domain}", domain);
    }

    /// <summary>
    /// Clear all certificate caches
    /// </summary>
    public void ClearAllCaches()
    {
        _certificateCache.Clear();
        _sslOptionsCache.Clear();
        _logger.LogInformation("Cleared all certificate caches");
    }

    /// <summary>
    /// Get certificate cache statistics
    /// </summary>
    public (int CertificateCount, int SslOptionsCount) GetCacheStatistics()
    {
        return (_certificateCache.Count, _sslOptionsCache.Count);
    }
}
