/*
 * Starts a Python sign-in server once per test run and routes the sign-in domain to it. StartAsync
 * keeps the first Start task in a static field, so every later caller awaits that same start.
 * Start launches python3 on a free port with the configured signing key and a client pair. It
 * waits for the server's /health URL to answer with a success status, then saves a load-balancing
 * configuration whose single target is that port.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;

namespace TorroZo.Services.Kortex.Tests.Authentication;

/// <summary>
/// Starts the sign-in stand-in (stubs/nexus-standin.py) once, on a free port, signing with the program's
/// TorroZo:JwtValidation:SigningKey, and points the load balancer of the sign-in domain at it.
/// </summary>
public static class SignInStandIn
{
    private static Task? _started;

    public static Task StartAsync(KortexFactory factory) => _started ??= Start(factory);

    private static async Task Start(KortexFactory factory)
    {
        var port = LiveHttpServer.FreePort();
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "nexus-standin.py"), "--port", $"{port}",
            "--signing-key", factory.Get<IConfiguration>()["TorroZo:JwtValidation:SigningKey"]!, "--client", "oe-api:local-client-secret" })
        {
            start.ArgumentList.Add(argument);
        }
        var process = Process.Start(start)!;
        // Kills the child process when the test process exits, so neither the process nor its port
        // outlives the run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();
        using var http = new HttpClient();
        await LiveHttpServer.Until(async () =>
        {
            try { return (await http.GetAsync($"http://127.0.0.1:{port}/health")).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        }, 20);

        var check = new HealthCheckConfiguration { HttpConfig = { Path = "/health" } };
        await factory.Get<LoadBalancingRepository>().SaveAsync(new LoadBalancingConfiguration
        {
            Domain = "dev.nexus.torrozo.io",
            HealthCheck = check,
            Targets = { new() { Host = "127.0.0.1", Port = port, HealthCheck = check } }
        });
    }
}
