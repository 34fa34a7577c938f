namespace TorroZo.Common.Kortex.Cdn;

/// <summary>A domain the CDN serves: where its content comes from and its edge servers by region.</summary>
public class CdnConfiguration
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    /// <summary>Base URL that content of this domain is fetched from; when empty, a URL is its own origin.</summary>
    public string? Origin { get; set; }
    public CdnGeographicConfiguration? Geographic { get; set; }
    public EntityStatus Status { get; set; } = EntityStatus.Active;
}

/// <summary>The geographic part of a CDN configuration: the edge servers of each region.</summary>
public class CdnGeographicConfiguration
{
    public List<CdnEdgeServer>? EdgeServers { get; set; }
}
