using System.Text.Json.Serialization;

namespace TorroZo.Common.Kortex.Security;

/// <summary>
/// A TLS certificate kept in the store: the certificate (or chain, leaf first) and its private key as PEM.
/// The services name one value in several ways: Domain is the common name, ValidFrom/NotBefore the
/// issue date, ValidTo/NotAfter the expiry, CertificateChain the chain and Fingerprint the thumbprint;
/// each pair is stored once.
/// </summary>
public class Certificate
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
    public string Name { get; set; } = string.Empty;
    public string? CommonName { get; set; }
    [JsonIgnore] public string Domain { get => CommonName ?? string.Empty; set => CommonName = value; }
    public CertificateType Type { get; set; }
    public CertificateStatus Status { get; set; } = CertificateStatus.Active;
    public bool IsActive { get; set; } = true;
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public List<string>? SubjectAlternativeNames { get; set; }

    public DateTime IssuedAt { get; set; }
    [JsonIgnore] public DateTime ValidFrom { get => IssuedAt; set => IssuedAt = value; }
    [JsonIgnore] public DateTime NotBefore { get => IssuedAt; set => IssuedAt = value; }
    public DateTime ExpiresAt { get; set; }
    [JsonIgnore] public DateTime ValidTo { get => ExpiresAt; set => ExpiresAt = value; }
    [JsonIgnore] public DateTime NotAfter { get => ExpiresAt; set => ExpiresAt = value; }

    public string CertificateData { get; set; } = string.Empty;
    public byte[] CertificateDataBytes { get; set; } = [];
    public string? PrivateKeyData { get; set; }
    public string? ChainData { get; set; }
    [JsonIgnore] public string? CertificateChain { get => ChainData; set => ChainData = value; }
    public string Thumbprint { get; set; } = string.Empty;
    [JsonIgnore] public string Fingerprint { get => Thumbprint; set => Thumbprint = value; }
    public string SerialNumber { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int RenewalFailureCount { get; set; }
    public string? RenewalFailureReason { get; set; }
    public DateTime? LastRenewalAttempt { get; set; }
    public DateTime? RenewalSuccessAt { get; set; }
}

/// <summary>Where a certificate comes from.</summary>
public enum CertificateType
{
    LetsEncrypt,
    SelfSigned,
    UserProvided
}

/// <summary>State of a stored certificate.</summary>
public enum CertificateStatus
{
    Active,
    Requested
}
