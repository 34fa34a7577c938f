/*
 * Manages TLS certificates in a repository: it creates self-signed certificates locally, obtains
 * and renews ACME certificates through the ACME client service, and imports certificates that
 * users supply. Each creation path builds a Certificate entity and saves it through the
 * repository, except the ACME request, which returns whatever the client service produces.
 * InitializeAsync starts a background loop that runs the expiry check at once and then every six
 * hours. That check lists certificates close to expiry and passes each ACME certificate to
 * RenewCertificateAsync, which updates the existing record in place.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Services.Shared;

namespace TorroZo.Services.Kortex.Security;

public class CertificateManagementService : IOEliteService
{
    private readonly CertificateRepository _certificateRepository;
    private readonly ILogger<CertificateManagementService> _logger;
    private readonly AcmeClientService _acmeClientService;

    public CertificateManagementService(
        CertificateRepository certificateRepository,
        ILogger<CertificateManagementService> logger,
        AcmeClientService acmeClientService) {
        _certificateRepository = certificateRepository;
        _logger = logger;
        _acmeClientService = acmeClientService;
    }

    /// <summary>
    /// Returns once the background loop has been started, without waiting for its first check to
    /// finish; each call starts another loop.
    /// </summary>
    public async Task InitializeAsync() {
        _logger.LogInformation("Initializing Certificate Management service...");

        // Schedule periodic certificate expiration check and renewal
        await ScheduleCertificateRenewalChecks();

        _logger.LogInformation("Certificate Management service initialized successfully");
    }

    /// <summary>
    /// Looks the certificate up by common name; what comes back when nothing matches is up to the
    /// repository.
    /// </summary>
    public async Task<Certificate> GetCertificateAsync(string domain) {
        return await _certificateRepository.GetCertificateByCommonNameAsync(domain);
    }

    /// <summary>
    /// The key and the certificate are made in memory, and both are exported as PEM text before the
    /// RSA object is disposed at the end of the method. With the default validityDays of 365, a
    /// certificate created now is valid from now until the same time one year later.
    /// </summary>
    public async Task<Certificate> CreateSelfSignedCertificateAsync(string domain,
                                                                    int validityDays = 365) {
        _logger.LogInformation("Creating self-signed certificate for domain {Domain}", domain);

        // RSA key for the certificate
        using var rsa = RSA.Create(2048);

        // Create a certificate request
        var req = new CertificateRequest(
                                             $"cn={domain}",
                                             rsa,
                                             HashAlgorithmName.SHA256,
                                             RSASignaturePadding.Pkcs1);

        // Create a self-signed certificate
        var certificate = req.CreateSelfSigned(
                                                   DateTimeOffset.Now,
                                                   DateTimeOffset.Now.AddDays(validityDays));

        // Extract the certificate data
        var certModel = new Certificate
        {
            Id = DbObjectId.NewId(),
            CommonName = domain,
            Type = CertificateType.SelfSigned,
            Subject = certificate.Subject,
            Issuer = certificate.Issuer,
            ValidFrom = certificate.NotBefore,
            ValidTo = certificate.NotAfter,
            CertificateData = certificate.ExportCertificatePem(),
            PrivateKeyData = rsa.ExportRSAPrivateKeyPem(),
            Status = CertificateStatus.Active,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // The record is saved before it is returned, so the caller gets an entity that already has
        // its stored Id.
        await _certificateRepository.CreateAsync(certModel);

        _logger.LogInformation("Self-signed certificate created for {Domain}", domain);
        return certModel;
    }

    /// <summary>
    /// The returned certificate comes straight from the ACME client service; this method does not
    /// call the repository itself.
    /// </summary>
    public async Task<Certificate> RequestLetsEncryptCertificateAsync(string domain,
                                                                      string email,
                                                                      List<string>
                                                                          subjectAlternativeNames
                                                                          = null) {
        _logger.LogInformation(
                               "Requesting Let's Encrypt certificate for domain {Domain} via ACME",
                               domain);

        try {
            // Request the certificate via the ACME client service
            var certificate = await _acmeClientService.RequestCertificateAsync(domain,
                                                                               subjectAlternativeNames);

            _logger.LogInformation(
                                   "Let's Encrypt certificate successfully obtained for domain {Domain}, expires {ExpiresAt}",
                                   domain,
                                   certificate.ExpiresAt);

            return certificate;
        }
        catch (Exception ex) {
            _logger.LogError(
                             ex,
                             "Failed to request Let's Encrypt certificate for domain {Domain}",
                             domain);
            // A bare rethrow keeps the original exception type and stack trace after the failure
            // has been logged.
            throw;
        }
    }

    /// <summary>
    /// Import a user-provided SSL certificate into the system
    /// </summary>
    /// <param name="domain">The domain for which the certificate is issued</param>
    /// <param name="certificatePem">PEM-encoded certificate data</param>
    /// <param name="privateKeyPem">PEM-encoded private key data</param>
    /// <param name="chainPem">Optional PEM-encoded certificate chain</param>
    /// <returns>The imported certificate entity</returns>
    public async Task<Certificate> ImportUserProvidedCertificateAsync(string domain,
                                                                      string certificatePem,
                                                                      string privateKeyPem,
                                                                      string chainPem = null) {
        // Only the certificate text is parsed. The private key and chain strings are stored
        // exactly as given, without checks.
        _logger.LogInformation("Importing user-provided certificate for domain {Domain}", domain);

        // Validate and parse the certificate
        X509Certificate2 certificate;

        try {
            // Text with the PEM header has its header, footer and line breaks removed so that only
            // base64 is left. Any other text is decoded as base64 of the raw certificate bytes.
            // Malformed base64 throws FormatException, which the catch below wraps.
            if (certificatePem.StartsWith("-----BEGIN CERTIFICATE-----")) {
                // PEM format - convert to X509Certificate2
                var certBytes = Convert.FromBase64String(certificatePem
                                                         .Replace("-----BEGIN CERTIFICATE-----",
                                                                  "")
                                                         .Replace("-----END CERTIFICATE-----",
                                                                  "")
                                                         .Replace("\n", "")
                                                         .Replace("\r", "")
                                                         .Trim());
                certificate = X509CertificateLoader.LoadCertificate(certBytes);
            }
            else {
                // Assume it's already in the right format or try to load as-is
                certificate =
                    X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificatePem));
            }

            // Validate that we successfully parsed the certificate
            if (certificate == null) {
                throw new InvalidOperationException("Failed to parse certificate data");
            }

            // Validate that the certificate is not expired
            if (certificate.NotAfter < DateTime.UtcNow) {
                // This check is inside the try, so an expired certificate also ends up as the
                // wrapped "Invalid certificate data" exception, with this message appended.
                throw new InvalidOperationException("Certificate has expired");
            }

            // Log certificate details
            _logger.LogInformation(
                                   "Successfully parsed certificate for {Subject}, valid until {ValidTo}",
                                   certificate.Subject,
                                   certificate.NotAfter);
        }
        catch (Exception ex) {
            _logger.LogError(
                             ex,
                             "Failed to parse certificate data for domain {Domain}",
                             domain);
            // Every parse or validation failure becomes an InvalidOperationException, with the
            // original exception kept as InnerException for callers that need the cause.
            throw new InvalidOperationException($"Invalid certificate data: {ex.Message}", ex);
        }

        // Create certificate entity
        var certificateEntity = new Certificate {
                                                    Id = DbObjectId.NewId(),
                                                    Domain = domain,
                                                    Type = CertificateType.UserProvided,
                                                    Subject = certificate.Subject,
                                                    Issuer = certificate.Issuer,
                                                    ValidFrom = certificate.NotBefore,
                                                    ValidTo = certificate.NotAfter,
                                                    CertificateData = certificatePem,
                                                    PrivateKeyData = privateKeyPem,
                                                    ChainData = chainPem,
                                                    Status = CertificateStatus.Active,
                                                    CreatedAt = DateTime.UtcNow,
                                                    UpdatedAt = DateTime.UtcNow
                                                };

        // The original PEM string is stored, not a re-encoded form of the parsed certificate.
        await _certificateRepository.CreateAsync(certificateEntity);

        _logger.LogInformation(
                               "User-provided certificate imported for {Domain}",
                               domain);
        return certificateEntity;
    }

    /// <summary>
    /// Returns false, without throwing, when the record is missing, is not a Let's Encrypt
    /// certificate, gets a null result from the ACME client, or hits an exception during the ACME
    /// call. Only a successful renewal reaches the repository update.
    /// </summary>
    public async Task<bool> RenewCertificateAsync(DbObjectId certificateId) {
        var certificate = await _certificateRepository.GetByIdAsync(certificateId);
        if (certificate == null) {
            _logger.LogWarning("Certificate {CertificateId} not found for renewal", certificateId);
            return false;
        }

        // Only Let's Encrypt certificates are auto-renewed
        if (certificate.Type != CertificateType.LetsEncrypt) {
            _logger.LogWarning(
                               "Only Let's Encrypt certificates can be auto-renewed. Certificate {CertificateId} is {Type}",
                               certificateId,
                               certificate.Type);
            return false;
        }

        _logger.LogInformation(
                               "Renewing Let's Encrypt certificate {CertificateId} for domain {Domain}",
                               certificateId,
                               certificate.Domain);

        try {
            _logger.LogInformation(
                                   "Starting ACME certificate renewal for domain {Domain}",
                                   certificate.Domain);
            // The client service receives the whole stored entity. Its returned values are copied
            // onto that entity, so the Id and the record identity stay the same across renewals.
            var renewedCert = await _acmeClientService.RenewCertificateAsync(certificate);

            if (renewedCert != null) {
                // Update the existing certificate record with new certificate data
                certificate.Issuer = renewedCert.Issuer;
                certificate.NotBefore = renewedCert.NotBefore;
                certificate.NotAfter = renewedCert.NotAfter;
                certificate.CertificateData = renewedCert.CertificateData;
                certificate.PrivateKeyData = renewedCert.PrivateKeyData;
                certificate.CertificateChain = renewedCert.CertificateChain;
                certificate.Fingerprint = renewedCert.Fingerprint;
                certificate.SerialNumber = renewedCert.SerialNumber;

                _logger.LogInformation(
                                       "Successfully renewed certificate for {Domain}, valid until {ValidTo}",
                                       certificate.CommonName,
                                       certificate.NotAfter);
            }
            else {
                _logger.LogError(
                                 "ACME renewal returned null certificate for domain {Domain}",
                                 certificate.CommonName);
                // Returning here skips the repository update, so the stored record stays as it
                // was.
                return false;
            }
        }
        catch (Exception ex) {
            _logger.LogError(
                             ex,
                             "Failed to renew Let's Encrypt certificate for domain {Domain}",
                             certificate.CommonName);
            return false;
        }

        // The update sits outside the try, so a repository failure propagates to the caller
        // instead of producing false.
        certificate.UpdatedAt = DateTime.UtcNow;
        await _certificateRepository.UpdateAsync(certificate);

        _logger.LogInformation(
                               "Certificate {CertificateId} renewed successfully",
                               certificateId);
        return true;
    }

    /// <summary>
    /// Converts a day count into an absolute cutoff. With the default of 30, a call made at noon on
    /// one day passes noon thirty days later, and the repository applies the actual comparison.
    /// </summary>
    public async Task<List<Certificate>> GetExpiringCertificatesAsync(int daysThreshold = 30) {
        var thresholdDate = DateTime.UtcNow.AddDays(daysThreshold);
        return await _certificateRepository.GetExpiringCertificatesAsync(thresholdDate);
    }

    // Private helper methods

    /// <summary>
    /// Schedule automatic certificate renewal checks
    /// </summary>
    private async Task ScheduleCertificateRenewalChecks() {
        _logger.LogInformation("Setting up background task to check for expiring certificates");

        // Start a background task to check certificates every 6 hours
        _ = Task.Run(async () => {
            while (true) {
                try {
                    // The first check runs immediately after startup. Only later iterations wait
                    // the six-hour delay.
                    await CheckAndRenewExpiringCertificatesAsync();
                    await Task.Delay(TimeSpan.FromHours(6)); // Check every 6 hours
                }
                catch (Exception ex) {
                    _logger.LogError(
                                     ex,
                                     "Error in background certificate renewal check");
                    // CheckAndRenewExpiringCertificatesAsync catches its own errors, so this
                    // shorter retry delay applies only to failures that escape it, such as a
                    // failing logger call.
                    await
                        Task.Delay(
                                   TimeSpan.FromHours(1)); // Wait 1 hour before retrying on error
                }
            }
        });

        _logger.LogInformation("Certificate renewal background task started");
        // Nothing in this method awaits real work. This line only completes the already-finished
        // task.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Check for expiring certificates and automatically renew them
    /// </summary>
    private async Task CheckAndRenewExpiringCertificatesAsync() {
        // The 30-day window is fixed here, independent of the daysThreshold parameter of
        // GetExpiringCertificatesAsync.
        _logger.LogInformation("Checking for certificates expiring within 30 days");

        try {
            // Get certificates expiring within 30 days
            var thresholdDate = DateTime.UtcNow.AddDays(30);
            var expiringCertificates =
                await _certificateRepository.GetExpiringCertificatesAsync(thresholdDate);

            // Certificates are handled one after another. A renewal that returns false does not
            // stop the rest, but an exception, for example from the repository update inside
            // RenewCertificateAsync, ends the loop. Any certificates after it wait for the next
            // run.
            foreach (var cert in expiringCertificates) {
                // A fractional day count. A certificate that expires 10 days and 12 hours from now
                // gives 10.5, which passes the 30-day test below.
                var daysUntilExpiry = (cert.NotAfter - DateTime.UtcNow).TotalDays;
                _logger.LogInformation(
                                       "Certificate {CertificateId} for domain {Domain} expires in {Days} days",
                                       cert.Id,
                                       cert.CommonName,
                                       daysUntilExpiry);

                // Only auto-renew Let's Encrypt certificates
                if (cert.Type == CertificateType.LetsEncrypt && daysUntilExpiry <= 30) {
                    _logger.LogInformation(
                                           "Auto-renewing Let's Encrypt certificate {CertificateId}",
                                           cert.Id);
                    // Renewal goes through the public method by Id, so the record is read again
                    // and its type is checked a second time before the ACME call.
                    var success = await RenewCertificateAsync(cert.Id);
                    if (success) {
                        _logger.LogInformation(
                                               "Successfully auto-renewed certificate {CertificateId}",
                                               cert.Id);
                    }
                    else {
                        _logger.LogWarning(
                                           "Failed to auto-renew certificate {CertificateId}",
                                           cert.Id);
                    }
                }
                else if (cert.Type != CertificateType.LetsEncrypt) {
                    _logger.LogWarning(
                                       "Certificate {CertificateId} is {Type} and requires manual renewal",
                                       cert.Id,
                                       cert.Type);
                }
            }
        }
        catch (Exception ex) {
            // Errors are logged and swallowed, so the background loop still waits the normal six
            // hours before the next check.
            _logger.LogError(
                             ex,
                             "Error during certificate expiration check");
        }
    }
}
