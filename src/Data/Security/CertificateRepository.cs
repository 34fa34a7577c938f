using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Data.Repositories.Kortex.Security;

/// <summary>
/// Certificates (table certificates) and the ACME account key (table acme_account_keys, one row).
/// A certificate is active while IsActive is set and its Status is Active (both the default for a row
/// that leaves them out); of several active rows
/// for one common name (matched in any case) the one expiring last is the domain's current certificate.
/// </summary>
public class CertificateRepository(IConfiguration configuration)
    : SqliteRepository<Certificate>(configuration, "certificates")
{
    private const string AccountKeyId = "account";
    private readonly AccountKeyTable _accountKeys = new(configuration);

    public async Task<byte[]?> GetAcmeAccountKeyAsync() => (await _accountKeys.Get(AccountKeyId))?.Key;

    public Task StoreAcmeAccountKeyAsync(byte[] key) => _accountKeys.Save(AccountKeyId, new AcmeAccountKey { Key = key });

    public Task StoreCertificateAsync(Certificate certificate) => UpsertAsync(certificate.Id, certificate);
    public Task SaveAsync(Certificate certificate) => UpsertAsync(certificate.Id, certificate);
    public Task CreateAsync(Certificate certificate) => UpsertAsync(certificate.Id, certificate);
    public Task UpdateAsync(Certificate certificate) => UpsertAsync(certificate.Id, certificate);
    public Task UpdateCertificateAsync(Certificate certificate) => UpsertAsync(certificate.Id, certificate);

    public Task<Certificate?> GetByIdAsync(DbObjectId id) => FindAsync(id);

    public async Task<Certificate?> GetCertificateByCommonNameAsync(string commonName)
        => (await GetActiveCertificatesAsync())
            .Where(c => string.Equals(c.CommonName, commonName, StringComparison.OrdinalIgnoreCase))
            .MaxBy(c => c.ExpiresAt);

    public async Task<List<Certificate>> GetActiveCertificatesAsync()
        => (await FindAllAsync()).Where(c => c.IsActive && c.Status == CertificateStatus.Active).ToList();

    /// <summary>Active certificates, the one expiring last for a name coming last.</summary>
    public async Task<List<Certificate>> GetActiveCertificatesForCacheAsync()
        => (await GetActiveCertificatesAsync()).OrderBy(c => c.ExpiresAt).ToList();

    /// <summary>Active certificates that expire before the given time.</summary>
    public async Task<List<Certificate>> GetExpiringCertificatesAsync(DateTime before)
        => (await GetActiveCertificatesAsync()).Where(c => c.ExpiresAt < before).ToList();

    /// <summary>
    /// Current certificates of their domains that expire before the given time (a domain renewed since is left out),
    /// and requested rows of domains that have no certificate yet (a request has no expiry, so it is due).
    /// </summary>
    public async Task<List<Certificate>> GetCertificatesNeedingRenewalAsync(DateTime before)
        => (await FindAllAsync()).Where(c => c.IsActive && c.Status is CertificateStatus.Active or CertificateStatus.Requested)
            .GroupBy(c => c.CommonName?.ToLowerInvariant())
            .Select(g => g.MaxBy(c => c.ExpiresAt)!)
            .Where(c => c.ExpiresAt < before)
            .ToList();

    private class AcmeAccountKey
    {
        public byte[] Key { get; set; } = [];
    }

    private class AccountKeyTable(IConfiguration configuration) : SqliteRepository<AcmeAccountKey>(configuration, "acme_account_keys")
    {
        public Task<AcmeAccountKey?> Get(string id) => FindAsync(id);
        public Task Save(string id, AcmeAccountKey key) => UpsertAsync(id, key);
    }
}
