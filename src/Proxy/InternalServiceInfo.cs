namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// Information about an internal service that can be accessed directly
/// </summary>
public class InternalServiceInfo
{
    public string ServiceName { get; }
    public string[] HostPatterns { get; }
    public int[] Ports { get; }
    public bool RequiresAuthentication { get; }

    public InternalServiceInfo(string serviceName, string[] hostPatterns, int[] ports, bool requiresAuthentication)
    {
        // Nothing is validated or copied; the arrays are stored as the caller passed them, so
        // changes the caller makes to them later are visible here.
        ServiceName = serviceName;
        HostPatterns = hostPatterns;
        Ports = ports;
        RequiresAuthentication = requiresAuthentication;
    }
}
