using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Kortex.Proxy;

namespace TorroZo.Services.Kortex.Protocols;

/// <summary>
/// A raw-TCP proxy port (TCP_RAW rules, such as the mail ports): each chunk a client sends goes to
/// ProtocolCoordinationService, the connection being the session, and the reply goes back on the connection.
/// Traffic the coordinator passes through (HTTP) is joined, from that chunk on, to the port's backend.
/// </summary>
public class ProtocolConnectionHandler(ProtocolCoordinationService coordinator, ProxyConfigurationRepository configurations,
    ILogger<ProtocolConnectionHandler> logger) : ConnectionHandler
{
    public override async Task OnConnectedAsync(ConnectionContext connection)
    {
        var client = connection.RemoteEndPoint as IPEndPoint;
        var port = (connection.LocalEndPoint as IPEndPoint)?.Port ?? 0;
        var input = connection.Transport.Input.AsStream();
        var output = connection.Transport.Output.AsStream();
        var buffer = new byte[8192];
        try
        {
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                var chunk = buffer[..read];
                var result = await coordinator.ProcessProtocolDataAsync(chunk, connection.ConnectionId,
                    client?.Address ?? IPAddress.None, client?.Port ?? 0, port);
                if (result.RequiresPassthrough)
                {
                    await PassThroughAsync(chunk, port, input, output);
                    return;
                }
                await output.WriteAsync(result.ResponseData);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Raw connection {ConnectionId} on port {Port} closed", connection.ConnectionId, port);
        }
    }

    private async Task PassThroughAsync(byte[] first, int port, Stream input, Stream output)
    {
        var backend = (await configurations.GetConfigurationsByPortAsync(port))
            .Select(c => c.DefaultBackend ?? c.Backends.FirstOrDefault(b => b.Enabled)).FirstOrDefault(b => b != null);
        if (backend == null) return;
        using var upstream = new TcpClient();
        await upstream.ConnectAsync(backend.Host, backend.Port);
        var stream = upstream.GetStream();
        await stream.WriteAsync(first);
        await Task.WhenAny(input.CopyToAsync(stream), stream.CopyToAsync(output));
    }
}
