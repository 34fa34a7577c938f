using TorroZo.Common.Kortex.Dns;

namespace TorroZo.Common.Kortex.Proxy;

/// <summary>
/// A proxy rule: requests for Domain arriving on ListenPort go to one of the enabled Backends
/// (DefaultBackend when none is enabled). Active rules are served; of several rules for one domain and
/// port the one of highest Priority wins.
/// </summary>
public class ProxyConfiguration
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public ProxyType Type { get; set; }
    public int ListenPort { get; set; }
    public int Priority { get; set; }
    public EntityStatus Status { get; set; }
    public LoadBalancingStrategy LoadBalancingStrategy { get; set; }
    public List<ProxyBackend> Backends { get; set; } = new();
    public ProxyBackend? DefaultBackend { get; set; }
    public ProxyTlsConfig? TlsConfig { get; set; }
    public ProtocolConversionConfig? ProtocolConversion { get; set; }
    public MailServerConversionConfig? MailServerConversion { get; set; }
}

/// <summary>A server a proxy rule forwards to.</summary>
public class ProxyBackend
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public bool Enabled { get; set; } = true;
    public int Weight { get; set; } = 1;
    public int MaxConnections { get; set; }
    public int ConnectionTimeoutSeconds { get; set; }
    public int ReadTimeoutSeconds { get; set; }
}

/// <summary>What a proxy rule carries; the listener code and the port manager spell some kinds two ways.</summary>
public enum ProxyType
{
    Http,
    HttpRedirect,
    Tcp,
    Udp,
    Dns,
    HTTPS,
    WEBSOCKET,
    HTTP = Http,
    TCP_RAW = Tcp,
    UDP_RAW = Udp
}

/// <summary>TLS of a proxy rule: termination at the proxy with the store's certificate (CertificateId, else the domain's).</summary>
public class ProxyTlsConfig
{
    public bool EnableTlsTermination { get; set; }
    public bool EnableHttp2 { get; set; }
    public bool ForceHttpsRedirect { get; set; }
    public TlsVersion MinimumTlsVersion { get; set; } = TlsVersion.TLS12;
    public List<string>? CipherSuites { get; set; }
    public DbObjectId CertificateId { get; set; }
}

public enum TlsVersion
{
    TLS10,
    TLS11,
    TLS12,
    TLS13,
    TLS_1_2 = TLS12,
    TLS_1_3 = TLS13
}
