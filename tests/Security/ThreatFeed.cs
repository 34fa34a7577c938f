namespace TorroZo.Services.Kortex.Tests.Security;

/// <summary>
/// Serves stubs/threat-feed.txt on this machine and points the program's TORROZO_THREAT_FEEDS at it,
/// before the program starts and loads its feeds.
/// </summary>
public static class ThreatFeed
{
    private static readonly LiveHttpServer Server = new(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "threat-feed.txt")));

    public static void Serve()
        => Environment.SetEnvironmentVariable("TORROZO_THREAT_FEEDS", $"http://127.0.0.1:{Server.Port}/threat-feed.txt");
}
