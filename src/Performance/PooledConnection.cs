/*
 * Two disposable wrappers around a TcpClient that record its target and timing. PooledConnection
 * also carries an Id and its owning pool so it can be routed back, while TcpConnection is the
 * unpooled form that the service hands out directly.
 */
using System.Net.Sockets;

namespace TorroZo.Services.Kortex.Performance;

public class PooledConnection : IDisposable
{
    /// <summary>
    /// Key in the owning pool's active dictionary; the pool assigns a Guid when it opens the
    /// connection.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public TcpClient? TcpClient { get; set; }
    public string TargetHost { get; set; } = string.Empty;
    public int TargetPort { get; set; }
    public DateTime EstablishedAt { get; set; }
    public DateTime LastUsed { get; set; }
    /// <summary>
    /// When this is null, the service's ReturnConnectionAsync ignores the connection.
    /// </summary>
    public ConnectionPool? Pool { get; set; }

    public void Dispose()
    {
        TcpClient?.Close();
        TcpClient?.Dispose();
    }
}

public class TcpConnection : IDisposable
{
    public TcpClient? TcpClient { get; set; }
    public string TargetHost { get; set; } = string.Empty;
    public int TargetPort { get; set; }
    public DateTime EstablishedAt { get; set; }
    public DateTime LastUsed { get; set; }

    public void Dispose()
    {
        TcpClient?.Close();
        TcpClient?.Dispose();
    }
}
