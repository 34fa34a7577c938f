/*
 * These integration tests drive the certificate services against a live ACME test server, the
 * repository, the configuration store and the built-in DNS server. Every service comes from the
 * shared factory, so rows, configuration values and cache entries outlive each test, and each test
 * works under its own distinct names. Refused stores a row the ACME server rejects, and SelfSigned
 * builds a local certificate with its RSA key. Tests that switch ACME on switch it back off before
 * asserting, so other tests start with it disabled.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.Dns;
using TorroZo.Services.Kortex.Security;

namespace TorroZo.Services.Kortex.Tests.Security;

/// <summary>Certificates over ACME against the pebble test server that .ci/run starts.</summary>
[Collection(ProgramCollection.Name)]
public class CertificateTests(KortexFactory factory)
{
    /// <summary>
    /// Expression-bodied, so it asks the factory again on every access instead of holding one
    /// instance.
    /// </summary>
    private CertificateRepository Repository => factory.Get<CertificateRepository>();

    /// <summary>An ACME row for a name the ACME server refuses, so each renewal fails at once.</summary>
    private async Task<Certificate> Refused(string label, double expiresInDays, int failures = 0, double? lastAttemptHoursAgo = null)
    {
        // A space cannot appear in a DNS name, which is what makes the ACME server refuse the
        // request. A null lastAttemptHoursAgo leaves LastRenewalAttempt unset; 5 gives a last
        // attempt five hours before now.
        var certificate = new Certificate
        {
            CommonName = $"refused {label}.kortex.test", Type = CertificateType.LetsEncrypt,
            ExpiresAt = DateTime.UtcNow.AddDays(expiresInDays), RenewalFailureCount = failures,
            LastRenewalAttempt = lastAttemptHoursAgo is { } hours ? DateTime.UtcNow.AddHours(-hours) : null
        };
        await Repository.CreateAsync(certificate);
        // The saved instance is returned so callers can use its Id and CommonName afterwards.
        return certificate;
    }

    private static X509Certificate2 SelfSigned(string name, double days, out RSA key)
    {
        // The key is handed out so callers can export its PKCS#8 PEM next to the certificate.
        key = RSA.Create(2048);
        // The validity window is the one day before `days` from now: days 90 runs from 89 to 90
        // days ahead, and days -1 ran from two days ago to one day ago, so that certificate has
        // already expired.
        return new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(days - 1), DateTimeOffset.UtcNow.AddDays(days));
    }

    [Fact]
    public async Task Acme_issues_a_certificate_with_its_key_and_renews_it()
    {
        var acme = factory.Get<AcmeClientService>();
        // One extra name is requested, so two subject alternative names are expected back.
        var issued = await acme.RequestCertificateAsync("www.acme.kortex.test", ["api.acme.kortex.test"]);

        // Pairing the certificate PEM with the key PEM shows the stored key belongs to the issued
        // certificate.
        using var x509 = X509Certificate2.CreateFromPem(issued.CertificateData, issued.PrivateKeyData);
        Assert.True(x509.HasPrivateKey);
        Assert.Contains("Pebble", issued.Issuer);
        // Order() sorts both sides, so the check does not depend on the order the server lists the
        // names in.
        Assert.Equal(["api.acme.kortex.test", "www.acme.kortex.test"], issued.SubjectAlternativeNames!.Order());
        // The alternative name's challenge is set up under its own name.
        Assert.Contains(KortexFactory.Logs.Messages, m => m.StartsWith("Stored ACME challenge in configuration for api.acme.kortex.test/"));
        Assert.NotNull(await Repository.GetByIdAsync(issued.Id));

        // The renewal is expected to keep the same names but come back with a new serial number.
        var renewed = await acme.RenewCertificateAsync(issued);
        Assert.NotEqual(issued.SerialNumber, renewed.SerialNumber);
        Assert.Equal(issued.SubjectAlternativeNames!.Order(), renewed.SubjectAlternativeNames!.Order());
    }

    [Fact]
    public async Task Certificate_management_creates_imports_finds_renews_and_lists_expiring()
    {
        var management = factory.Get<CertificateManagementService>();
        // The value 10 matters at the end: it puts this row inside the 30-day expiring window.
        var selfSigned = await management.CreateSelfSignedCertificateAsync("self.manage.kortex.test", 10);
        // The lookup uses different casing and still expects the same row, so names match without
        // regard to case.
        Assert.Equal(selfSigned.Id, (await management.GetCertificateAsync("SELF.manage.kortex.test")).Id);
        // Renewal of a self-signed row is expected to report false.
        Assert.False(await management.RenewCertificateAsync(selfSigned.Id));

        using var own = SelfSigned("import.manage.kortex.test", 90, out var key);
        // This imported certificate ends 90 days out, so it falls outside the 30-day window
        // checked below.
        var imported = await management.ImportUserProvidedCertificateAsync("import.manage.kortex.test", own.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
        Assert.Equal((imported.Id, CertificateType.UserProvided), ((await management.GetCertificateAsync("import.manage.kortex.test")).Id, imported.Type));

        var issued = await management.RequestLetsEncryptCertificateAsync("acme.manage.kortex.test", "unused@kortex.test");
        Assert.True(await management.RenewCertificateAsync(issued.Id));
        // Renewal through this service is expected to change the serial on the same Id.
        Assert.NotEqual(issued.SerialNumber, (await Repository.GetByIdAsync(issued.Id))!.SerialNumber);

        var expiring = (await management.GetExpiringCertificatesAsync(30)).Select(c => c.Id).ToList();
        Assert.Contains(selfSigned.Id, expiring);
        Assert.DoesNotContain(imported.Id, expiring);
    }

    [Fact]
    public async Task Import_refuses_an_expired_or_unreadable_certificate()
    {
        var management = factory.Get<CertificateManagementService>();
        // Built with days -1, so it is already expired and import must throw.
        using var expired = SelfSigned("expired.manage.kortex.test", -1, out var key);
        await Assert.ThrowsAsync<InvalidOperationException>(() => management.ImportUserProvidedCertificateAsync(
            "expired.manage.kortex.test", expired.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem()));
        // Unreadable PEM content and an empty key must also throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => management.ImportUserProvidedCertificateAsync(
            "unreadable.manage.kortex.test", "-----BEGIN CERTIFICATE-----\nnot base64\n-----END CERTIFICATE-----", ""));
        // A refused import leaves no row behind.
        Assert.Null(await Repository.GetCertificateByCommonNameAsync("expired.manage.kortex.test"));
    }

    [Fact]
    public async Task Scheduled_renewal_renews_what_is_due_retires_the_old_row_and_records_it()
    {
        // Two due at once: they are renewed side by side.
        var due = new List<Certificate>();
        foreach (var name in new[] { "one.renewal.kortex.test", "two.renewal.kortex.test" })
        {
            var certificate = await factory.Get<AcmeClientService>().RequestCertificateAsync(name);
            // Moving expiry to 10 days out makes freshly issued rows due for renewal.
            certificate.ExpiresAt = DateTime.UtcNow.AddDays(10);
            await Repository.UpdateCertificateAsync(certificate);
            due.Add(certificate);
        }

        // One check is expected to renew both due rows.
        await factory.Get<CertificateRenewalBackgroundService>().TriggerRenewalCheckAsync();

        foreach (var certificate in due)
        {
            var old = await Repository.GetByIdAsync(certificate.Id);
            // The old row is kept but made inactive, with no failures recorded.
            Assert.Equal((false, 0), (old!.IsActive, old.RenewalFailureCount));
            // A lookup by name is expected to return the replacement, which expires more than a
            // year out.
            var current = await Repository.GetCertificateByCommonNameAsync(certificate.CommonName!);
            Assert.True(current!.ExpiresAt > DateTime.UtcNow.AddYears(1));
            // Each renewal is recorded as lastRenewal.<name> under system.certificates.
            Assert.NotNull(await factory.Get<ConfigurationService>().GetConfigurationValueAsync("system.certificates", $"lastRenewal.{certificate.CommonName}"));
        }
    }

    [Fact]
    public async Task Forced_renewal_counts_failures_and_alerts_at_the_limit()
    {
        var background = factory.Get<CertificateRenewalBackgroundService>();
        var refused = await Refused("forced", 365);
        // Forced renewal runs even though expiry is 365 days away, and each refused try adds one
        // failure.
        for (var i = 0; i < 3; i++) await background.ForceRenewalAsync(refused.CommonName!);

        var row = await Repository.GetByIdAsync(refused.Id);
        Assert.Equal(3, row!.RenewalFailureCount);
        Assert.NotNull(row.RenewalFailureReason);
        // Reaching three failures writes certificate.failure.<name> under system.health.
        Assert.NotNull(await factory.Get<ConfigurationService>().GetConfigurationValueAsync("system.health", $"certificate.failure.{refused.CommonName}"));
        // Forcing a name with no row throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => background.ForceRenewalAsync("unknown.renewal.kortex.test"));
    }

    [Fact]
    public async Task Renewal_is_due_by_the_expiry_threshold_the_retry_delay_and_the_retry_limit()
    {
        var acme = factory.Get<AcmeClientService>();
        // The threshold lies between 29 and 31 days left, both for stored rows and, below, for
        // X509 certificates.
        Assert.True(acme.ShouldRenewCertificate(new Certificate { ExpiresAt = DateTime.UtcNow.AddDays(29) }));
        Assert.False(acme.ShouldRenewCertificate(new Certificate { ExpiresAt = DateTime.UtcNow.AddDays(31) }));
        var store = factory.Get<UnifiedCertificateManagementService>();
        using (var soon = SelfSigned("soon.kortex.test", 29, out _)) Assert.True(store.NeedsRenewal(soon));
        using (var later = SelfSigned("later.kortex.test", 31, out _)) Assert.False(store.NeedsRenewal(later));

        // Scheduled renewal: each try of a refused name adds one failure.
        var rows = new[]
        {
            (await Refused("within threshold", 29), 1),
            (await Refused("beyond threshold", 31), 0),
            (await Refused("retry due", 60, 1, 5), 2),
            (await Refused("retry too soon", 60, 1, 1), 1),
            (await Refused("retry limit", 60, 3, 5), 3),
        };
        // Traced: 29 days left is due, so one failure; 31 is not tried, so 0; one failure last
        // tried 5 hours ago is retried, so 2; one tried 1 hour ago stays at 1; three failures are
        // not retried, so they stay at 3.
        await factory.Get<CertificateRenewalBackgroundService>().TriggerRenewalCheckAsync();
        foreach (var (row, failures) in rows)
        {
            // CommonName goes into both tuples so a failing assertion shows which row broke.
            Assert.Equal((row.CommonName, failures), (row.CommonName, (await Repository.GetByIdAsync(row.Id))!.RenewalFailureCount));
        }
    }

    [Fact]
    public async Task Certificate_store_serves_certificates_with_their_keys_from_acme_when_enabled()
    {
        var store = factory.Get<UnifiedCertificateManagementService>();
        var settings = factory.Get<ConfigurationService>();
        // ACME issuing needs both settings; it is switched off again straight after the request.
        await settings.SetConfigurationValueAsync("system.certificates", "letsencrypt.email", "certificates@kortex.test");
        await settings.SetConfigurationValueAsync("system.certificates", "letsencrypt.enabled", "true");
        var issued = await store.RequestCertificateAsync("acme.store.kortex.test");
        await settings.SetConfigurationValueAsync("system.certificates", "letsencrypt.enabled", "false");
        Assert.Contains("Pebble", issued!.Issuer);

        // Removing the entry from the cache makes the next lookup load from the stored row.
        await store.InvalidateCertificateCacheAsync("acme.store.kortex.test");
        Assert.DoesNotContain("acme.store.kortex.test", store.GetCacheStatistics().Domains);
        var loaded = await store.GetCertificateAsync("acme.store.kortex.test");
        // The reloaded certificate must match by thumbprint and carry its private key, and then
        // appear in the cache.
        Assert.Equal((issued.Thumbprint, true), (loaded!.Thumbprint, loaded.HasPrivateKey));
        Assert.Contains("acme.store.kortex.test", store.GetCacheStatistics().Domains);

        // A certificate another service stored loads the same way.
        await factory.Get<CertificateManagementService>().CreateSelfSignedCertificateAsync("managed.store.kortex.test");
        // A row stored by the management service is expected to load with its key as well.
        Assert.True((await store.GetCertificateAsync("managed.store.kortex.test"))!.HasPrivateKey);
    }

    [Fact]
    public async Task Certificate_store_makes_a_self_signed_certificate_when_acme_is_disabled_or_fails()
    {
        var store = factory.Get<UnifiedCertificateManagementService>();
        var settings = factory.Get<ConfigurationService>();
        await settings.SetConfigurationValueAsync("system.certificates", "letsencrypt.enabled", "false");
        // With ACME disabled the store falls back to self-signing, seen as subject equal to
        // issuer.
        var disabled = await store.RequestCertificateAsync("self.store.kortex.test");
        Assert.Equal(disabled!.Subject, disabled.Issuer);

        await settings.SetConfigurationValueAsync("system.certificates", "letsencrypt.email", "certificates@kortex.test");
        await settings.SetConfigurationValueAsync("system.certificates", "letsencrypt.enabled", "true");
        // With ACME enabled but the name refused, the store also falls back and stores the row as
        // SelfSigned.
        var failed = await store.RequestCertificateAsync("refused store.kortex.test");
        await settings.SetConfigurationValueAsync("system.certificates", "letsencrypt.enabled", "false");
        Assert.Equal(failed!.Subject, failed.Issuer);
        Assert.Equal(CertificateType.SelfSigned, (await Repository.GetCertificateByCommonNameAsync("refused store.kortex.test"))!.Type);
    }

    [Fact]
    public async Task Certificate_request_is_issued_once_by_the_stores_check_at_start_and_never_served_itself()
    {
        // The seeded request (configs/letsencrypt-init.json) is issued by the check the store's loop runs at start.
        var store = factory.Get<UnifiedCertificateManagementService>();
        // Waits, with a limit of 30 passed to Until, until the seeded request's row shows up,
        // since the store's startup check runs in the background.
        await LiveHttpServer.Until(async () => await Repository.GetCertificateByCommonNameAsync("www.kortex.test") is not null, 30);
        // Exactly one active row for the name means the request was issued once.
        Assert.Single(await Repository.GetActiveCertificatesAsync(), c => c.CommonName == "www.kortex.test");
        Assert.True((await store.GetCertificateAsync("www.kortex.test"))!.HasPrivateKey);
        Assert.DoesNotContain(await store.GetCertificatesNeedingRenewalAsync(), c => c.CommonName == "www.kortex.test");

        var request = new Certificate { CommonName = "requested.store.kortex.test", Type = CertificateType.SelfSigned, Status = CertificateStatus.Requested };
        await Repository.CreateAsync(request);
        // A row still in Requested status is not served, yet it is listed as needing renewal.
        Assert.Null(await store.GetCertificateAsync(request.CommonName));
        Assert.Contains(await store.GetCertificatesNeedingRenewalAsync(), c => c.Id == request.Id);
    }

    [Fact]
    public async Task Dns01_challenge_is_published_in_the_zone_that_holds_the_domain_and_cleaned_up()
    {
        // Two nested zones are added, so the challenge must land in the deeper zone that holds the
        // domain.
        await factory.Get<IDnsZoneResolver>().AddOrUpdateZoneAsync(new Zone { Name = "challenge.kortex.test" });
        await factory.Get<IDnsZoneResolver>().AddOrUpdateZoneAsync(new Zone { Name = "deep.challenge.kortex.test" });
        var challenges = factory.Get<DnsChallengeService>();
        const string domain = "www.deep.challenge.kortex.test", keyAuth = "token.thumbprint";
        Assert.True(await challenges.CreateChallengeRecordAsync(domain, keyAuth));

        // Queries the TXT record at _acme-challenge.<domain>, as a DNS-01 check would.
        Task<DnsQueryResponse> Ask() => factory.Get<DnsService>().ProcessDnsQueryAsync(
            new DnsQuery { Id = 1, Name = "_acme-challenge." + domain, Type = DnsRecordType.TXT }, IPAddress.Loopback);
        // The record value is the unpadded base64url SHA-256 of the key authorization, as DNS-01
        // defines.
        var digest = Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(keyAuth)));
        Assert.Equal(digest, Assert.Single((await Ask()).Records).Value);
        Assert.True(await challenges.ValidateChallengeRecordAsync(domain, keyAuth));
        // Validation compares against the digest of the given key authorization, so a different
        // one fails.
        Assert.False(await challenges.ValidateChallengeRecordAsync(domain, "other.thumbprint"));

        // Backdating the entry returned by GetActiveChallenges is what makes cleanup treat it as
        // expired.
        challenges.GetActiveChallenges().Single(c => c.Domain == domain).ExpiresAt = DateTime.UtcNow.AddMinutes(-1);
        await challenges.CleanupExpiredChallengesAsync();
        Assert.Empty((await Ask()).Records);
        Assert.DoesNotContain(challenges.GetActiveChallenges(), c => c.Domain == domain);
        // A domain that no zone holds cannot get a challenge record, so creation reports false.
        Assert.False(await challenges.CreateChallengeRecordAsync("www.nozone.invalid", keyAuth));
    }
}
