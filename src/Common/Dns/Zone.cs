namespace TorroZo.Common.Kortex.Dns;

/// <summary>A DNS zone served authoritatively: its name, default TTL and how several answers are narrowed.</summary>
public class Zone
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
    public string Name { get; set; } = string.Empty;
    public EntityStatus Status { get; set; } = EntityStatus.Active;
    public int DefaultTtl { get; set; } = 3600;
    public LoadBalancingConfig? LoadBalancing { get; set; }
    public List<DnsRecord>? Records { get; set; }
}

/// <summary>How a zone picks among several records of one name and type.</summary>
public class LoadBalancingConfig
{
    public LoadBalancingStrategy Strategy { get; set; }
}
