/*
 * Keeps TCP connections to one host and port, which are parsed from the pool key, and hands them
 * out under a semaphore that caps how many are checked out at once. GetConnectionAsync moves a
 * connection from the idle queue into the active dictionary, or opens a fresh one.
 * ReturnConnectionAsync moves it back and gives back its semaphore permit, so every caller that
 * receives a non-null connection must return it or that permit stays taken.
 * PerformMaintenanceAsync drops expired idle connections and tops the total up to the minimum, and
 * Dispose closes everything still held.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.Performance;

public class ConnectionPool : IDisposable
{
    /// <summary>
    /// Idle connections, dequeued oldest first; sitting here they hold no semaphore permit.
    /// </summary>
    private readonly ConcurrentQueue<PooledConnection> _availableConnections;
    /// <summary>
    /// Checked-out connections keyed by Id; each entry corresponds to one permit taken from the
    /// semaphore until it is returned.
    /// </summary>
    private readonly ConcurrentDictionary<string, PooledConnection> _activeConnections;
    /// <summary>
    /// Starts with MaxPoolSize free permits, so with the default of 100 the 101st concurrent caller
    /// waits for a return.
    /// </summary>
    private readonly SemaphoreSlim _connectionSemaphore;
    private readonly PoolingConfig _config;
    private readonly ILogger _logger;

    public string PoolKey { get; }
    public DateTime CreatedAt { get; }
    public DateTime LastActivity { get; private set; }
    public int MaxPoolSize => _config.MaxPoolSize;
    public int ActiveConnections => _activeConnections.Count;
    public int IdleConnections => _availableConnections.Count;
    /// <summary>
    /// Sums two separately read counts, so under concurrent use it is only an approximate snapshot.
    /// </summary>
    public int TotalConnections => ActiveConnections + IdleConnections;

    public ConnectionPool(string poolKey, PoolingConfig config, ILogger logger)
    {
        PoolKey = poolKey;
        _config = config;
        _logger = logger;
        CreatedAt = DateTime.UtcNow;
        LastActivity = DateTime.UtcNow;
        
        _availableConnections = new ConcurrentQueue<PooledConnection>();
        _activeConnections = new ConcurrentDictionary<string, PooledConnection>();
        _connectionSemaphore = new SemaphoreSlim(_config.MaxPoolSize, _config.MaxPoolSize);
    }

    /// <summary>
    /// Waits at most ConnectionTimeoutSeconds for a permit (30 becomes 30000 ms); null means the
    /// wait timed out or no connection could be opened, and in neither case is the permit kept.
    /// </summary>
    public async Task<PooledConnection?> GetConnectionAsync()
    {
        // Wait for connection availability
        if (!await _connectionSemaphore.WaitAsync(_config.ConnectionTimeoutSeconds * 1000))
        {
            return null; // Timeout waiting for connection
        }

        // Records whether a connection left together with the permit; the finally block releases
        // the permit otherwise, including when an exception escapes.
        PooledConnection? acquired = null;
        try
        {
            // Try to get an existing connection
            if (_availableConnections.TryDequeue(out var connection))
            {
                // An idle connection that has dropped or outlived its lifetime is disposed, and
                // control falls through to opening a new one under the same permit.
                if (IsConnectionValid(connection))
                {
                    connection.LastUsed = DateTime.UtcNow;
                    _activeConnections[connection.Id] = connection;
                    LastActivity = DateTime.UtcNow;
                    acquired = connection;
                    return connection;
                }
                else
                {
                    // Dispose invalid connection
                    connection.Dispose();
                }
            }

            // Create new connection if pool isn't at capacity
            var newConnection = await CreateNewConnectionAsync();
            if (newConnection != null)
            {
                _activeConnections[newConnection.Id] = newConnection;
                LastActivity = DateTime.UtcNow;
            }

            acquired = newConnection;
            return newConnection;
        }
        finally
        {
            // Release semaphore if no connection was handed out
            if (acquired == null)
            {
                _connectionSemaphore.Release();
            }
        }
    }

    public async Task ReturnConnectionAsync(PooledConnection connection)
    {
        // Only a connection still listed as active releases a permit, so returning the same
        // connection twice, or one from another pool, does not inflate the permit count.
        if (_activeConnections.TryRemove(connection.Id, out _))
        {
            // The idle queue is capped at MaxPoolSize; a connection that fails validation or finds
            // the queue full is closed instead of being kept.
            if (IsConnectionValid(connection) && _availableConnections.Count < _config.MaxPoolSize)
            {
                // Return to available pool
                _availableConnections.Enqueue(connection);
                LastActivity = DateTime.UtcNow;
            }
            else
            {
                // Dispose connection
                connection.Dispose();
            }
            
            _connectionSemaphore.Release();
        }
    }

    public async Task PreWarmAsync(string host, int port, int count)
    {
        // The requested count is capped at MaxPoolSize, so 200 with a maximum of 100 opens 100;
        // the opens run concurrently, the endpoint comes from the pool key, and failed opens are
        // simply skipped.
        var tasks = Enumerable.Range(0, Math.Min(count, _config.MaxPoolSize))
            .Select(async _ =>
            {
                var connection = await CreateNewConnectionAsync();
                if (connection != null)
                {
                    _availableConnections.Enqueue(connection);
                }
            });

        await Task.WhenAll(tasks);
    }

    public async Task PerformMaintenanceAsync()
    {
        // With the default of 5, anything last used more than five minutes ago counts as
        // idle-expired.
        var cutoffTime = DateTime.UtcNow.AddMinutes(-_config.IdleTimeoutMinutes);
        var connectionsToRemove = new List<PooledConnection>();

        // Check available connections for idle timeout
        while (_availableConnections.TryDequeue(out var connection))
        {
            // Scanning stops at the first connection that is kept, which goes back to the tail of
            // the queue, so one pass removes only the run of expired or invalid connections at the
            // head.
            if (connection.LastUsed < cutoffTime || !IsConnectionValid(connection))
            {
                connectionsToRemove.Add(connection);
            }
            else
            {
                _availableConnections.Enqueue(connection); // Put back if still valid
                break;
            }
        }

        // Dispose old connections
        foreach (var connection in connectionsToRemove)
        {
            connection.Dispose();
        }

        // Ensure minimum pool size
        var currentSize = TotalConnections;
        // For example, MinPoolSize 5 with 1 active and 1 idle opens 3 more, one after another, all
        // placed in the idle queue.
        if (currentSize < _config.MinPoolSize)
        {
            var connectionsToCreate = _config.MinPoolSize - currentSize;
            for (int i = 0; i < connectionsToCreate; i++)
            {
                var newConnection = await CreateNewConnectionAsync();
                if (newConnection != null)
                {
                    _availableConnections.Enqueue(newConnection);
                }
            }
        }
    }

    private async Task<PooledConnection?> CreateNewConnectionAsync()
    {
        // The key layout is "protocol_host_port": "tcp_cache_6379" yields host "cache" and port
        // 6379. A key with fewer than three parts returns null, as does a host containing '_' that
        // pushes a non-number into the third slot.
        var parts = PoolKey.Split('_');
        if (parts.Length < 3) return null;

        var host = parts[1];
        if (!int.TryParse(parts[2], out var port)) return null;

        TcpClient? tcpClient = null;
        try
        {
            tcpClient = new TcpClient();
            await tcpClient.ConnectAsync(host, port);
            
            // Each connection gets a fresh Guid Id, used as its active-dictionary key, plus a
            // back-reference so the service can route its return here.
            return new PooledConnection
            {
                Id = Guid.NewGuid().ToString(),
                TcpClient = tcpClient,
                TargetHost = host,
                TargetPort = port,
                EstablishedAt = DateTime.UtcNow,
                LastUsed = DateTime.UtcNow,
                Pool = this
            };
        }
        catch (Exception ex)
        {
            // The half-built client is disposed before logging so that a failed connect leaves no
            // socket open.
            tcpClient?.Dispose();
            _logger.LogError(ex, "Failed to create connection for pool {PoolKey}", PoolKey);
            return null;
        }
    }

    private bool IsConnectionValid(PooledConnection connection)
    {
        try
        {
            // Basic validation
            if (connection.TcpClient?.Connected != true) return false;
            // Connected reflects the last socket operation, not a live probe. Age counts from
            // EstablishedAt rather than LastUsed, so with a 30-minute lifetime a connection opened
            // 31 minutes ago is invalid however recently it was used.
            if (connection.EstablishedAt <= DateTime.UtcNow.AddMinutes(-_config.HttpConnectionLifetimeMinutes)) return false;
            
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Idle connections are drained from the queue; active ones are disposed but stay in the
    /// dictionary.
    /// </summary>
    public void Dispose()
    {
        // Dispose all connections
        while (_availableConnections.TryDequeue(out var connection))
        {
            connection.Dispose();
        }

        foreach (var connection in _activeConnections.Values)
        {
            connection.Dispose();
        }

        _connectionSemaphore?.Dispose();
    }
}
