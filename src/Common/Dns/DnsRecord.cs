using TorroZo.Common.Kortex.LoadBalancing;

namespace TorroZo.Common.Kortex.Dns;

/// <summary>A record of a zone; Name is the full name without the trailing dot.</summary>
public class DnsRecord
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
    public DbObjectId ZoneId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DnsRecordType Type { get; set; }
    public string Value { get; set; } = string.Empty;
    public int Ttl { get; set; }
    public int Priority { get; set; }
    public int Weight { get; set; }
    public EntityStatus Status { get; set; } = EntityStatus.Active;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string Comments { get; set; } = string.Empty;
    public List<LoadBalancingTarget> LoadBalancingTargets { get; set; } = new();
}

/// <summary>Record types, numbered as on the wire.</summary>
public enum DnsRecordType
{
    A = 1,
    NS = 2,
    CNAME = 5,
    SOA = 6,
    PTR = 12,
    MX = 15,
    TXT = 16,
    AAAA = 28,
    SRV = 33,
    CAA = 257
}
