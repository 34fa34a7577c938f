namespace TorroZo.Common.Kortex.Configuration;

/// <summary>
/// The program's own listeners (settings section torrozo:neurons:kortex): the core ports, and whether a
/// busy core port is detected at start and moved to the next free one.
/// </summary>
public class KortexConfiguration
{
    public CorePortsConfiguration CorePorts { get; set; } = new();
    public bool EnablePortConflictDetection { get; set; }
    public bool AutoIncrementOnConflict { get; set; }
}

public class CorePortsConfiguration
{
    public int Http { get; set; }
    public int Https { get; set; }
    public int Dns { get; set; }
    public int ManagementHttp { get; set; }
    public int ManagementHttps { get; set; }
}
