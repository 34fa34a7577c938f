namespace TorroZo.Common.Kortex.Proxy;

/// <summary>
/// Protocols of raw-protocol rules; the mail helper, the converter and the coordinator spell them differently.
/// TCP, the converter's plain data, is what the coordinator calls Unknown: traffic no detector recognises.
/// </summary>
public enum ProtocolType
{
    Unknown,
    Http,
    Https,
    Smtp,
    Smtps,
    Imap,
    Imaps,
    Pop3,
    Pop3s,
    Ftp,
    Ftps,
    Ssh,
    Telnet,
    TCP = Unknown,
    SMTP_SUBMISSION = Smtp,
    SMTP_SUBMISSION_TLS = Smtps,
    HTTP = Http,
    HTTPS = Https,
    SMTP = Smtp,
    SMTPS = Smtps,
    IMAP = Imap,
    IMAPS = Imaps,
    IMAP_SSL = Imaps,
    POP3 = Pop3,
    POP3S = Pop3s,
    POP3_SSL = Pop3s,
    FTP = Ftp,
    FTPS = Ftps,
    SSH = Ssh,
    TELNET = Telnet
}

/// <summary>Conversion of a raw protocol (e.g. SMTP) to HTTP calls on the backend.</summary>
public class ProtocolConversionConfig
{
    public bool Enabled { get; set; }
    public ProtocolType SourceProtocol { get; set; }
    public ProtocolType TargetProtocol { get; set; }
    public int BufferSize { get; set; }
    public int ConversionTimeoutSeconds { get; set; }
    public SessionManagementConfig? SessionManagement { get; set; }
    public TlsConversionConfig TlsConfig { get; set; } = new();
    public ProtocolConversionMatrix ConversionMatrix { get; set; } = new();
}

/// <summary>The conversions the converter carries out: a raw protocol (or plain TCP data) to HTTP or HTTPS.</summary>
public class ProtocolConversionMatrix
{
    public bool IsConversionSupported(ProtocolType source, ProtocolType target)
        => target is ProtocolType.Http or ProtocolType.Https && source is not (ProtocolType.Http or ProtocolType.Https);
}

public class SessionManagementConfig
{
    public bool Enabled { get; set; }
    public int SessionTimeoutSeconds { get; set; }
    public int MaxConcurrentSessions { get; set; }
    public SessionStorageType StorageType { get; set; }
}

public enum SessionStorageType
{
    InMemory
}

public class TlsConversionConfig
{
    public bool EnableTlsTermination { get; set; }
    public bool EnableTlsInitiation { get; set; }
    public TlsVersion MinimumTlsVersion { get; set; } = TlsVersion.TLS12;
    public TlsVersion MaximumTlsVersion { get; set; } = TlsVersion.TLS13;
    public DbObjectId? TerminationCertificateId { get; set; }
    public DbObjectId? InitiationCertificateId { get; set; }
}

/// <summary>Per mail protocol, the HTTP API its commands are sent to.</summary>
public class MailServerConversionConfig
{
    public SmtpToHttpConfig? Smtp { get; set; }
    public ImapToHttpConfig? Imap { get; set; }
    public Pop3ToHttpConfig? Pop3 { get; set; }
}

public class SmtpToHttpConfig
{
    public string BaseUrl { get; set; } = string.Empty;
    public Dictionary<string, string> CommandMapping { get; set; } = new();
    public Dictionary<int, int> ResponseCodeMapping { get; set; } = new();
    public bool EnableCommandBuffering { get; set; }
    public int MaxCommandBufferSize { get; set; }
}

public class ImapToHttpConfig
{
    public string BaseUrl { get; set; } = string.Empty;
    public Dictionary<string, string> CommandMapping { get; set; } = new();
    public Dictionary<string, string> ResponseStatusMapping { get; set; } = new();
    public bool EnableTagTracking { get; set; }
    public int MaxTagLength { get; set; }
}

public class Pop3ToHttpConfig
{
    public string BaseUrl { get; set; } = string.Empty;
    public Dictionary<string, string> CommandMapping { get; set; } = new();
    public Dictionary<int, string> ResponseCodeMapping { get; set; } = new();
}
