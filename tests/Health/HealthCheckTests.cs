/*
 * Saves one load-balancing configuration whose targets cover HTTP, TCP and no-check targets
 * against a live server, a closed port, a listener that never replies and a host that cannot
 * resolve. It then waits for the program's background health checking to write each target's
 * expected status back into the store. No checker is called directly: the test passes once the
 * repository shows every expected status, and fails after 40 seconds.
 */
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;

namespace TorroZo.Services.Kortex.Tests.Health;

[Collection(ProgramCollection.Name)]
public class HealthCheckTests(KortexFactory factory)
{
    [Fact]
    public async Task Targets_are_checked_by_their_type_and_written_back()
    {
        using var server = new LiveHttpServer();
        // Nothing listens on this port, so connections to it are refused and both checks aimed at
        // it must fail.
        var closed = LiveHttpServer.FreePort();
        // Accepts connections (into its backlog) but never replies.
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Its connections are accepted but never answered, so the TCP check that expects "200 OK"
        // has to time out after its 2 seconds.
        silent.Start();
        LoadBalancingTarget Target(string name, int port, HealthCheckConfiguration? check, string host = "127.0.0.1")
            => new() { Name = name, Host = host, Port = port, HealthCheck = check };
        HealthCheckConfiguration Http(string? pattern = null, int status = 200)
            => new() { Type = HealthCheckType.Http, TimeoutSeconds = 2, HttpConfig = { Path = "/health", ExpectedBodyPattern = pattern, ExpectedStatusCodes = [status] } };
        HealthCheckConfiguration Tcp(string? send = null, string? expect = null)
            => new() { Type = HealthCheckType.Tcp, TimeoutSeconds = 2, TcpConfig = { SendData = send, ExpectedResponse = expect } };
        var expected = new Dictionary<string, HealthStatus>
        {
            ["http"] = HealthStatus.Healthy, ["http-body"] = HealthStatus.Healthy, ["http-other-body"] = HealthStatus.Unhealthy,
            ["http-other-status"] = HealthStatus.Unhealthy, ["http-closed"] = HealthStatus.Unhealthy,
            ["tcp"] = HealthStatus.Healthy, ["tcp-expect"] = HealthStatus.Healthy, ["tcp-other-reply"] = HealthStatus.Unhealthy,
            ["tcp-closed"] = HealthStatus.Unhealthy, ["tcp-silent"] = HealthStatus.Unhealthy, ["ping"] = HealthStatus.Healthy, ["ping-unknown-host"] = HealthStatus.Unhealthy,
        };
        // A raw HTTP request sent over TCP; the server's status line holds "200 OK" and never
        // "500".
        const string request = "GET /health HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n";
        await factory.Get<LoadBalancingRepository>().SaveAsync(new LoadBalancingConfiguration
        {
            Domain = "types.test",
            Targets =
            {
                Target("http", server.Port, Http()), Target("http-body", server.Port, Http("ok")),
                Target("http-other-body", server.Port, Http("missing")), Target("http-other-status", server.Port, Http(status: 204)),
                Target("http-closed", closed, Http()), Target("tcp", server.Port, Tcp()),
                Target("tcp-expect", server.Port, Tcp(request, "200 OK")), Target("tcp-other-reply", server.Port, Tcp(request, "500")),
                Target("tcp-closed", closed, Tcp()), Target("tcp-silent", ((System.Net.IPEndPoint)silent.LocalEndpoint).Port, Tcp(request, "200 OK")),
                Target("ping", 0, null), Target("ping-unknown-host", 0, new() { Enabled = false }, "host.invalid"),
            }
        });

        await LiveHttpServer.Until(async () =>
        {
            var stored = await factory.Get<LoadBalancingRepository>().GetByDomainAsync("types.test");
            // Every target must reach its expected status in the same read, looked up by name.
            return stored!.Targets.All(t => t.HealthStatus == expected[t.Name]);
        }, 40);
    }
}
