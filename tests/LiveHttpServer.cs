using System.Net;
using System.Net.Sockets;

namespace TorroZo.Services.Kortex.Tests;

/// <summary>An HTTP server on this machine that answers every request with <see cref="StatusCode"/> (200) and the given body ("ok" when none), on a free port or the given one.</summary>
public sealed class LiveHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public int Port { get; }
    public int StatusCode { get; set; } = 200;

    public LiveHttpServer(byte[]? body = null, int? port = null)
    {
        Port = port ?? FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    context.Response.StatusCode = StatusCode;
                    await context.Response.OutputStream.WriteAsync(body ?? "ok"u8.ToArray());
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        });
    }

    /// <summary>A port nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Waits until the condition holds, failing after the given seconds.</summary>
    public static async Task Until(Func<Task<bool>> condition, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < end, $"not reached within {seconds} s");
            await Task.Delay(200);
        }
    }

    public void Dispose() => _listener.Close();
}
