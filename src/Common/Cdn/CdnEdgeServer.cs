/*
 * Plain data for one edge server listed in a domain's CDN configuration.
 */
namespace TorroZo.Common.Kortex.Cdn;

/// <summary>An edge server of a CDN region.</summary>
public class CdnEdgeServer
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// When content is fetched from the origin, CdnService hands the distinct Region values of the
    /// configuration's servers to replication.
    /// </summary>
    public string Region { get; set; } = string.Empty;
    public int Weight { get; set; }
    public int Priority { get; set; } = 1;
    public int CurrentConnections { get; set; }
}
