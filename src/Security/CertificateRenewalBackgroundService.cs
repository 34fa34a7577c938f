/*
 * Runs a hosted loop that periodically loads active certificates from the repository and renews
 * those that are close to expiry or due for a retry. Each pass creates its own DI scope and
 * resolves the repository and ACME client from it. Renewal attempts run in batches of up to five.
 * Every attempt writes its attempt time, success or failure counts back to the certificate record.
 * A success notifies configuration and cache services. Repeated failures raise a critical alert
 * through the log, a configuration entry and an optional JSON file.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Services.Kortex.Security;

public class CertificateRenewalBackgroundService : BackgroundService
{
    private readonly ILogger<CertificateRenewalBackgroundService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// How often the loop wakes up to scan certificates; configured in whole hours, default 24.
    /// </summary>
    private readonly TimeSpan _checkInterval;
    /// <summary>
    /// A certificate whose remaining lifetime is at or below this window is renewed; configured in
    /// whole days, default 30.
    /// </summary>
    private readonly TimeSpan _renewalThreshold;
    /// <summary>
    /// Upper bound on the stored failure count for scheduled retries; reaching it also triggers the
    /// failure alert.
    /// </summary>
    private readonly int _maxRetries;
    /// <summary>
    /// Minimum time after a failed attempt before ShouldRenewCertificate schedules a retry; whole
    /// hours, default 4.
    /// </summary>
    private readonly TimeSpan _retryDelay;

    public CertificateRenewalBackgroundService(
        ILogger<CertificateRenewalBackgroundService> logger,
        IServiceProvider serviceProvider,
        IConfiguration configuration)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _configuration = configuration;

        // Load configuration values with defaults
        _checkInterval = TimeSpan.FromHours(_configuration.GetValue<int>("TorroZo:Kortex:Certificates:CheckIntervalHours", 24));
        // Settings are read once here, so later configuration changes need a restart to take
        // effect. For example, RenewalThresholdDays 10 yields a 10-day window.
        _renewalThreshold = TimeSpan.FromDays(_configuration.GetValue<int>("TorroZo:Kortex:Certificates:RenewalThresholdDays", 30));
        _maxRetries = _configuration.GetValue<int>("TorroZo:Kortex:Certificates:MaxRetries", 3);
        _retryDelay = TimeSpan.FromHours(_configuration.GetValue<int>("TorroZo:Kortex:Certificates:RetryDelayHours", 4));

        _logger.LogInformation("Certificate renewal service configured: check every {CheckInterval}, renew within {RenewalThreshold}, max {MaxRetries} retries",
            _checkInterval, _renewalThreshold, _maxRetries);
    }

    /// <summary>
    /// If the host stops during the initial five-minute delay, the cancellation exception leaves
    /// this method before the loop starts, and the "stopped" message is not logged.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Certificate renewal background service starting...");

        // Initial delay to allow application startup
        await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);

        // Each pass catches its own exceptions, so one bad check never ends the loop; only
        // cancellation does.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PerformRenewalCheckAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during certificate renewal check");
            }

            // Wait for next check interval
            try
            {
                // Cancellation during the wait is the normal way out of the loop, turned into a
                // break here.
                await Task.Delay(_checkInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogInformation("Certificate renewal background service stopped");
    }

    /// <summary>
    /// Shared by the timed loop and the manual trigger. The scope lives for the whole pass, so the
    /// repository and ACME client passed into each renewal remain valid until every batch has
    /// finished.
    /// </summary>
    private async Task PerformRenewalCheckAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Starting certificate renewal check...");

        using var scope = _serviceProvider.CreateScope();
        var certificateRepository = scope.ServiceProvider.GetRequiredService<CertificateRepository>();
        var acmeClientService = scope.ServiceProvider.GetRequiredService<AcmeClientService>();

        try
        {
            // Get certificates that need renewal
            var certificates = await certificateRepository.GetActiveCertificatesAsync();
            _logger.LogDebug("Found {Count} active certificates to check", certificates.Count);

            // Check each certificate using our simplified logic
            var renewalTasks = new List<Task>();

            // Renewal tasks start as soon as they are created. The list only bounds how many are
            // in flight: with 12 due certificates, they run as 5, then 5, then 2.
            foreach (var certificate in certificates)
            {
                if (ShouldRenewCertificate(certificate))
                {
                    renewalTasks.Add(ProcessCertificateRenewalAsync(certificate, acmeClientService, certificateRepository, cancellationToken));
                    
                    // Limit concurrent renewals to avoid overwhelming ACME providers
                    if (renewalTasks.Count >= 5)
                    {
                        // ProcessCertificateRenewalAsync handles its own renewal errors. An
                        // exception reaching here, for example from the repository update in its
                        // failure path, skips the remaining certificates and is logged by the
                        // catch below.
                        await Task.WhenAll(renewalTasks);
                        renewalTasks.Clear();
                    }
                }
            }

            // Wait for remaining renewal tasks
            if (renewalTasks.Any())
            {
                await Task.WhenAll(renewalTasks);
            }

            _logger.LogDebug("Certificate renewal check completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during certificate renewal check");
        }
    }

    /// <summary>
    /// Determines if a certificate should be renewed based on simple business rules
    /// </summary>
    private bool ShouldRenewCertificate(Certificate certificate)
    {
        // Check if certificate expires soon
        var timeUntilExpiry = certificate.ExpiresAt - DateTime.UtcNow;
        // Worked example: with a 30-day threshold, a certificate expiring in 20 days qualifies,
        // and so does one that has already expired. When this test succeeds, the failure count is
        // not consulted, so a certificate inside the window is attempted on every pass.
        var needsRenewal = timeUntilExpiry <= _renewalThreshold;

        if (needsRenewal)
        {
            _logger.LogInformation("Certificate for domain {Domain} expires in {TimeUntilExpiry} and needs renewal",
                certificate.CommonName, timeUntilExpiry);
            return true;
        }

        // Also check if certificate is already expired (should never happen with proper monitoring)
        if (timeUntilExpiry <= TimeSpan.Zero)
        {
            _logger.LogWarning("Certificate for domain {Domain} has expired {ExpiredTime} ago", 
                certificate.CommonName, -timeUntilExpiry);
            return true;
        }

        // Check if we have previous renewal failures that need retry
        if (certificate.RenewalFailureCount > 0)
        {
            // Retries apply only to certificates outside the renewal window that have a recorded
            // failure and attempt time. Example: 1 failure, last attempt 5 hours ago, 4-hour
            // delay, 3 max retries gives a retry logged as attempt 2/3. Once the count reaches 3,
            // this path no longer schedules retries.
            if (certificate.LastRenewalAttempt.HasValue)
            {
                var timeSinceLastAttempt = DateTime.UtcNow - certificate.LastRenewalAttempt.Value;
                if (timeSinceLastAttempt >= _retryDelay && certificate.RenewalFailureCount < _maxRetries)
                {
                    _logger.LogInformation("Retrying renewal for domain {Domain} (attempt {Attempt}/{MaxRetries})", 
                        certificate.CommonName, certificate.RenewalFailureCount + 1, _maxRetries);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Called by both the scheduled pass and ForceRenewalAsync. It updates the certificate record
    /// at up to two points and never rethrows renewal errors. An exception from the repository
    /// update inside the catch block still propagates to the caller.
    /// </summary>
    private async Task ProcessCertificateRenewalAsync(TorroZo.Common.Kortex.Security.Certificate certificate, AcmeClientService acmeClient, CertificateRepository repository, CancellationToken cancellationToken)
    {
        var renewalStartTime = DateTime.UtcNow;
        
        _logger.LogInformation("Starting renewal for certificate {Domain}",
            certificate.CommonName);

        try
        {
            // Check if certificate supports renewal
            if (!(certificate.Type == CertificateType.LetsEncrypt))
            {
                // Only the LetsEncrypt type is renewed. Other types return here before any
                // tracking fields are written, so their failure count never changes.
                _logger.LogDebug("Skipping renewal for {Domain} - certificate type {Type} doesn't support automatic renewal",
                    certificate.CommonName, certificate.Type);
                return;
            }

            // Update renewal attempt tracking
            certificate.LastRenewalAttempt = renewalStartTime;
            // The attempt time is stored before calling the ACME client. A crash mid-renewal still
            // leaves a timestamp that the retry-delay check can use.
            await repository.UpdateCertificateAsync(certificate);

            // For ACME certificates, use the existing RenewCertificateAsync method
            var renewedCertificate = await acmeClient.RenewCertificateAsync(certificate);
            
            // Mark the old certificate as superseded (don't create a new entry)
            certificate.IsActive = false;
            // RenewalSuccessAt uses the start of the attempt rather than its completion time. The
            // renewed certificate's expiry is only logged, not written to this record here.
            certificate.RenewalSuccessAt = renewalStartTime;
            certificate.RenewalFailureCount = 0; // Reset failure count on success
            certificate.RenewalFailureReason = null; // Clear any previous failure reason

            // Update the existing certificate in storage rather than creating a new entry
            await repository.UpdateCertificateAsync(certificate);

            _logger.LogInformation("Successfully renewed certificate for domain {Domain}. New certificate expires {NewExpiresAt}",
                certificate.CommonName, renewedCertificate.ExpiresAt);

            // Notify TorroZo services to reload certificates
            await NotifyServicesOfCertificateRenewal(certificate.CommonName);
        }
        catch (Exception ex)
        {
            // Any failure, including from the first repository update or the ACME call, lands
            // here. It increments the count and stores the exception message as the failure
            // reason.
            _logger.LogError(ex, "Failed to renew certificate for domain {Domain}", certificate.CommonName);

            // Update failure tracking
            certificate.RenewalFailureCount += 1;
            certificate.RenewalFailureReason = ex.Message;
            certificate.LastRenewalAttempt = renewalStartTime;

            await repository.UpdateCertificateAsync(certificate);

            // Send alert for failed renewals (especially after multiple attempts)
            if (certificate.RenewalFailureCount >= _maxRetries)
            {
                // With the default max of 3, the alert fires on the third failure and again on
                // every later failure while the certificate stays in the renewal window.
                await SendRenewalFailureAlert(certificate, ex);
            }
        }
    }

    /// <summary>
    /// Each notification step has its own try/catch. A failed configuration write does not prevent
    /// the cache invalidation, and nothing here can fail a renewal that already succeeded.
    /// </summary>
    private async Task NotifyServicesOfCertificateRenewal(string domain)
    {
        try
        {
            _logger.LogDebug("Notifying services of certificate renewal for domain {Domain}", domain);

            // Get required services for notification
            using (var scope = _serviceProvider.CreateScope())
            {
                // Update Configuration Service with new certificate information
                try
                {
                    // Resolved with GetService rather than GetRequiredService, so a host without
                    // these services simply skips the step.
                    var configService = scope.ServiceProvider.GetService<TorroZo.Services.Kortex.Configuration.ConfigurationService>();
                    if (configService != null)
                    {
                        // Store certificate renewal timestamp in configuration
                        await configService.SetConfigurationValueAsync(
                            setName: "system.certificates",
                            keyPath: $"lastRenewal.{domain}",
                            value: DateTime.UtcNow.ToString("O"),
                            type: TorroZo.Common.Kortex.Configuration.ConfigurationType.String
                        );
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to update certificate renewal configuration for {Domain}", domain);
                }

                // Invalidate certificate cache to force reload
                try
                {
                    // Invalidating this domain's cache entry is what makes consumers load the
                    // renewed certificate.
                    var certificateManagementService = scope.ServiceProvider.GetService<UnifiedCertificateManagementService>();
                    if (certificateManagementService != null)
                    {
                        await certificateManagementService.InvalidateCertificateCacheAsync(domain);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to invalidate certificate cache for {Domain}", domain);
                }

                // Log the successful renewal for monitoring
                _logger.LogInformation(
                    "Certificate renewed for domain {Domain} at {RenewalTime}", 
                    domain, DateTime.UtcNow);
            }

            _logger.LogDebug("Services notified of certificate renewal for domain {Domain}", domain);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to notify services of certificate renewal for domain {Domain}", domain);
        }
    }

    private async Task SendRenewalFailureAlert(TorroZo.Common.Kortex.Security.Certificate certificate, Exception exception)
    {
        // Logged first and outside any try block, so the critical message is emitted even if every
        // later alert channel fails.
        _logger.LogCritical(
            "Certificate renewal for domain {Domain} has failed {FailureCount} times. Manual intervention required. Last error: {Error}",
            certificate.CommonName, certificate.RenewalFailureCount, exception.Message);

        try
        {
            // Create alert data for monitoring
            var alertData = new
            {
                Domain = certificate.CommonName,
                FailureCount = certificate.RenewalFailureCount,
                LastError = exception.Message,
                ExpiresAt = certificate.ExpiresAt,
                DaysUntilExpiry = certificate.ExpiresAt - DateTime.UtcNow,
                Severity = certificate.RenewalFailureCount >= 3 ? "CRITICAL" : "WARNING",
                AlertType = "CertificateRenewalFailure"
            };

            // Log structured alert data for monitoring systems (Prometheus, ELK, etc.)
            _logger.LogError("CERTIFICATE_ALERT: {@AlertData}", alertData);

            // Update health status via Configuration service
            using (var scope = _serviceProvider.CreateScope())
            {
                try
                {
                    // Stored under system.health with a per-domain key, so each new failure for
                    // the same domain replaces the previous entry.
                    var configService = scope.ServiceProvider.GetService<TorroZo.Services.Kortex.Configuration.ConfigurationService>();
                    if (configService != null)
                    {
                        await configService.SetConfigurationValueAsync(
                            setName: "system.health",
                            keyPath: $"certificate.failure.{certificate.CommonName}",
                            value: System.Text.Json.JsonSerializer.Serialize(alertData),
                            type: TorroZo.Common.Kortex.Configuration.ConfigurationType.String
                        );
                    }
                }
                catch (Exception configEx)
                {
                    _logger.LogError(configEx, "Failed to update health status for certificate failure");
                }

                // Write to well-known location for external monitoring tools
                try
                {
                    // The file is written only if this directory already exists; it is never
                    // created here.
                    var alertPath = "/tmp/torrozo-alerts";
                    if (Directory.Exists(alertPath))
                    {
                        // The timestamp in the name gives each failure its own file. Example: a
                        // failure at 14:05:09 on 2 March produces
                        // cert-failure-<domain>-yyyyMMdd-140509.json, where yyyyMMdd is the UTC
                        // date.
                        var alertFile = Path.Combine(alertPath, $"cert-failure-{certificate.CommonName}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
                        var alertJson = System.Text.Json.JsonSerializer.Serialize(alertData, new System.Text.Json.JsonSerializerOptions 
                        { 
                            WriteIndented = true 
                        });
                        await File.WriteAllTextAsync(alertFile, alertJson);
                    }
                }
                catch (Exception fileEx)
                {
                    // Don't fail if file system alerting fails
                    _logger.LogDebug(fileEx, "Could not write file-based alert (normal if alerts directory doesn't exist)");
                }
            }
        }
        catch (Exception alertEx)
        {
            _logger.LogError(alertEx, "Failed to send renewal failure alert for domain {Domain}", certificate.CommonName);
        }
    }

    /// <summary>
    /// Service lifecycle management
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Certificate renewal background service stopping...");
        // Cancelling through the base class signals stoppingToken, which ends the delay in
        // ExecuteAsync.
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Manual trigger for immediate renewal check (useful for testing)
    /// </summary>
    public async Task TriggerRenewalCheckAsync()
    {
        _logger.LogInformation("Manual certificate renewal check triggered");
        // Uses CancellationToken.None, so a manual pass runs to completion even while the host is
        // shutting down. It can also overlap with a scheduled pass.
        await PerformRenewalCheckAsync(CancellationToken.None);
    }

    /// <summary>
    /// Force renewal of a specific certificate (for emergency scenarios)
    /// </summary>
    public async Task ForceRenewalAsync(string domain)
    {
        _logger.LogInformation("Force renewal triggered for domain {Domain}", domain);
        
        using var scope = _serviceProvider.CreateScope();
        var certificateRepository = scope.ServiceProvider.GetRequiredService<CertificateRepository>();
        var acmeClientService = scope.ServiceProvider.GetRequiredService<AcmeClientService>();
        
        // Bypasses ShouldRenewCertificate entirely. The certificate is processed regardless of
        // expiry or failure count, but the type check in ProcessCertificateRenewalAsync still
        // applies.
        var certificate = await certificateRepository.GetCertificateByCommonNameAsync(domain);
        if (certificate == null)
        {
            throw new ArgumentException($"Certificate not found for domain: {domain}");
        }

        // Renewal errors are recorded on the certificate rather than thrown, so callers learn of a
        // failure only from the logs or the stored failure fields.
        await ProcessCertificateRenewalAsync(certificate, acmeClientService, certificateRepository, CancellationToken.None);
    }
}
