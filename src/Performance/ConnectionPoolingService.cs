/*
 * Owns one ConnectionPool per protocol, host and port key and one HttpClient per host, port and
 * scheme key, both created lazily on first request. Callers acquire pooled TCP connections through
 * GetConnectionAsync and hand them back through ReturnConnectionAsync, which routes each one to
 * its owning pool through its back-reference. A 30-second timer runs every pool's maintenance, and
 * a one-minute timer writes snapshot totals into the shared statistics object, whose counters are
 * otherwise raised under a lock on that object. CreateTcpConnectionAsync is a separate path whose
 * connections belong to no pool.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Services;

namespace TorroZo.Services.Kortex.Performance;

public class ConnectionPoolingService : IOEliteService, IDisposable
{
    private readonly ILogger<ConnectionPoolingService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// One pool per "protocol_host_port" key, created on first request and kept for the life of the
    /// service.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionPool> _connectionPools;
    /// <summary>
    /// One shared HttpClient per key, reused across callers instead of being created per request.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpClient> _httpClientPool;
    private readonly PoolingConfig _config;
    private readonly Timer _maintenanceTimer;
    private readonly Timer _metricsTimer;
    /// <summary>
    /// Shared counters; every increment in this class takes a lock on this object.
    /// </summary>
    private readonly ConnectionPoolStatistics _statistics;

    public ConnectionPoolingService(
        ILogger<ConnectionPoolingService> logger,
        IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
        // Configuration is loaded before the timers are created because both callbacks read it;
        // maintenance first fires after 30 seconds and then every 30, metrics after one minute and
        // then every minute.
        _config = LoadPoolingConfiguration();
        _connectionPools = new ConcurrentDictionary<string, ConnectionPool>();
        _httpClientPool = new ConcurrentDictionary<string, HttpClient>();
        _statistics = new ConnectionPoolStatistics();
        
        // Initialize maintenance timer
        _maintenanceTimer = new Timer(PerformMaintenance, null, 
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        
        // Initialize metrics timer
        _metricsTimer = new Timer(CollectMetrics, null, 
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public async Task InitializeAsync()
    {
        // Apart from optional pre-warming this only logs settings; pools are otherwise created
        // lazily by requests.
        _logger.LogInformation("Initializing Connection Pooling service...");
        _logger.LogInformation("Max pool size: {MaxPoolSize}", _config.MaxPoolSize);
        _logger.LogInformation("Min pool size: {MinPoolSize}", _config.MinPoolSize);
        _logger.LogInformation("Connection timeout: {ConnectionTimeout}s", _config.ConnectionTimeoutSeconds);
        _logger.LogInformation("Pool cleanup interval: {CleanupInterval}s", _config.PoolCleanupIntervalSeconds);
        
        // Pre-warm connection pools if configured
        if (_config.PreWarmConnections)
        {
            await PreWarmConnectionPoolsAsync();
        }
    }

    public HttpClient GetHttpClient(string targetHost, int targetPort, bool useHttps = false)
    {
        // The flag's text is part of the key, e.g. "http_api_8443_True", so HTTP and HTTPS to the
        // same host and port get separate clients.
        var key = $"http_{targetHost}_{targetPort}_{useHttps}";
        
        // Under concurrent first calls ConcurrentDictionary.GetOrAdd may run the factory more than
        // once while storing only one result, so HttpClientsCreated can count clients that are
        // never used.
        return _httpClientPool.GetOrAdd(key, _ =>
        {
            return CreateOptimizedHttpClient(targetHost, targetPort, useHttps);
        });
    }

    public async Task<PooledConnection?> GetConnectionAsync(string targetHost, int targetPort, string protocol = "tcp")
    {
        // The layout must stay "protocol_host_port" because ConnectionPool parses host and port
        // back out of it; "tcp", "cache" and 6379 give "tcp_cache_6379".
        var poolKey = $"{protocol}_{targetHost}_{targetPort}";
        var pool = _connectionPools.GetOrAdd(poolKey, _ => new ConnectionPool(poolKey, _config, _logger));

        try
        {
            // Null, from a permit timeout or a failed open, counts as a rejection; a thrown
            // exception counts as an error instead.
            var connection = await pool.GetConnectionAsync();
            if (connection != null)
            {
                lock (_statistics) _statistics.ConnectionsAcquired++;
                _logger.LogDebug("Connection acquired from pool {PoolKey}", poolKey);
            }
            else
            {
                lock (_statistics) _statistics.ConnectionsRejected++;
                _logger.LogWarning("Failed to acquire connection from pool {PoolKey}", poolKey);
            }

            // A non-null connection holds a pool permit until it is passed back to
            // ReturnConnectionAsync.
            return connection;
        }
        catch (Exception ex)
        {
            lock (_statistics) _statistics.ConnectionErrors++;
            _logger.LogError(ex, "Error acquiring connection from pool {PoolKey}", poolKey);
            return null;
        }
    }

    public async Task ReturnConnectionAsync(PooledConnection connection)
    {
        // Connections without an owning pool are ignored and not counted. The returned counter
        // rises even when the pool did not find the connection among its active ones.
        if (connection.Pool != null)
        {
            await connection.Pool.ReturnConnectionAsync(connection);
            lock (_statistics) _statistics.ConnectionsReturned++;
            _logger.LogDebug("Connection returned to pool {PoolKey}", connection.Pool.PoolKey);
        }
    }

    public async Task<TcpConnection?> CreateTcpConnectionAsync(string targetHost, int targetPort)
    {
        TcpClient? tcpClient = null;
        try
        {
            // The timeouts set below, e.g. 30 becoming 30000 ms, govern blocking reads and writes
            // on the stream; the ConnectAsync call is not bounded by them.
            tcpClient = new TcpClient();
            
            // Configure TCP client for optimal performance
            tcpClient.ReceiveTimeout = _config.ConnectionTimeoutSeconds * 1000;
            tcpClient.SendTimeout = _config.ConnectionTimeoutSeconds * 1000;
            
            await tcpClient.ConnectAsync(targetHost, targetPort);
            
            // The resulting TcpConnection belongs to no pool, so the caller owns and must dispose
            // it; if the client is not connected it is disposed here and null is returned.
            if (tcpClient.Connected)
            {
                var connection = new TcpConnection
                {
                    TcpClient = tcpClient,
                    TargetHost = targetHost,
                    TargetPort = targetPort,
                    EstablishedAt = DateTime.UtcNow,
                    LastUsed = DateTime.UtcNow
                };

                lock (_statistics) _statistics.TcpConnectionsCreated++;
                _logger.LogDebug("TCP connection established to {TargetHost}:{TargetPort}", targetHost, targetPort);
                
                return connection;
            }

            tcpClient.Dispose();
            return null;
        }
        catch (Exception ex)
        {
            // Disposing in the catch closes the socket when the connect fails, for example on a
            // refused or unreachable endpoint.
            tcpClient?.Dispose();
            lock (_statistics) _statistics.ConnectionErrors++;
            _logger.LogError(ex, "Failed to create TCP connection to {TargetHost}:{TargetPort}", targetHost, targetPort);
            return null;
        }
    }

    public ConnectionPoolStatistics GetStatistics()
    {
        // Returns the live shared object, not a copy, so its values keep changing and callers read
        // them without the lock.
        return _statistics;
    }

    public List<ConnectionPoolInfo> GetPoolInformation()
    {
        var pools = new List<ConnectionPoolInfo>();

        foreach (var kvp in _connectionPools)
        {
            var pool = kvp.Value;
            pools.Add(new ConnectionPoolInfo
            {
                PoolKey = kvp.Key,
                ActiveConnections = pool.ActiveConnections,
                IdleConnections = pool.IdleConnections,
                TotalConnections = pool.TotalConnections,
                MaxPoolSize = pool.MaxPoolSize,
                CreatedAt = pool.CreatedAt,
                LastActivity = pool.LastActivity
            });
        }

        // Most recently active pools come first; the entries are a point-in-time copy of each
        // pool's counts.
        return pools.OrderByDescending(p => p.LastActivity).ToList();
    }

    private HttpClient CreateOptimizedHttpClient(string targetHost, int targetPort, bool useHttps)
    {
        // Pooling at the handler level: each client keeps up to MaxHttpConnectionsPerServer
        // sockets per server, recycles them after the lifetime and drops them after the idle
        // timeout, and uses no cookies and no system proxy.
        var handler = new SocketsHttpHandler
        {
            // Connection pooling settings
            PooledConnectionLifetime = TimeSpan.FromMinutes(_config.HttpConnectionLifetimeMinutes),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(_config.HttpConnectionIdleTimeoutMinutes),
            MaxConnectionsPerServer = _config.MaxHttpConnectionsPerServer,
            
            // Performance settings
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(_config.ConnectionTimeoutSeconds),
            
            // HTTP/2 support
            EnableMultipleHttp2Connections = true
        };

        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(_config.HttpRequestTimeoutSeconds)
        };

        // Set default headers for optimal performance
        client.DefaultRequestVersion = new Version(2, 0);
        // Requests ask for HTTP/2 but fall back to HTTP/1.1 when the server does not negotiate it.
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        
        // Configure base address
        var protocol = useHttps ? "https" : "http";
        var defaultPort = useHttps ? 443 : 80;
        if (targetPort != defaultPort)
        {
            client.BaseAddress = new Uri($"{protocol}://{targetHost}:{targetPort}");
        }
        else
        {
            client.BaseAddress = new Uri($"{protocol}://{targetHost}");
        }

        // Set keep-alive headers
        client.DefaultRequestHeaders.Connection.Add("keep-alive");
        // These headers go out on every request through this client, which all callers for the key
        // share.
        client.DefaultRequestHeaders.Add("User-Agent", "TorroZo-Kortex/1.0");

        lock (_statistics) _statistics.HttpClientsCreated++;
        _logger.LogDebug("HTTP client created for {TargetHost}:{TargetPort} (HTTPS: {UseHttps})", 
            targetHost, targetPort, useHttps);

        return client;
    }

    private async Task PreWarmConnectionPoolsAsync()
    {
        var preWarmTargets = _config.PreWarmTargets;
        
        foreach (var target in preWarmTargets)
        {
            try
            {
                // The "tcp_" prefix matches GetConnectionAsync's default protocol, so ordinary tcp
                // requests find these pre-warmed pools.
                var poolKey = $"tcp_{target.Host}_{target.Port}";
                var pool = _connectionPools.GetOrAdd(poolKey, _ => new ConnectionPool(poolKey, _config, _logger));
                
                // The pool caps the count at MaxPoolSize and skips failed opens, so the count
                // logged next is the number requested, not the number opened.
                await pool.PreWarmAsync(target.Host, target.Port, target.PreWarmCount);
                
                _logger.LogInformation("Pre-warmed {Count} connections for {Host}:{Port}", 
                    target.PreWarmCount, target.Host, target.Port);
            }
            catch (Exception ex)
            {
                // A failure for one target is logged and the loop moves on to the next target.
                _logger.LogError(ex, "Failed to pre-warm connections for {Host}:{Port}", target.Host, target.Port);
            }
        }
    }

    /// <summary>
    /// It is async void to fit the timer callback signature; the try/catch keeps exceptions from
    /// escaping, because an unhandled one from an async void method is raised on a thread-pool
    /// thread. Ticks are not serialized, so a slow run can overlap the next.
    /// </summary>
    private async void PerformMaintenance(object? state)
    {
        try
        {
            // Cleanup expired connections in pools
            await Task.WhenAll(_connectionPools.Values.Select(pool => pool.PerformMaintenanceAsync()));
            
            // Cleanup old HTTP clients
            await CleanupHttpClientsAsync();
            
            _logger.LogDebug("Connection pool maintenance completed for {PoolCount} pools", _connectionPools.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during connection pool maintenance");
        }
    }

    private async Task CleanupHttpClientsAsync()
    {
        // Clients older than the HTTP connection lifetime fall before this cutoff.
        var expiredTime = DateTime.UtcNow.AddMinutes(-_config.HttpConnectionLifetimeMinutes);
        var clientsToRemove = new List<string>();

        foreach (var kvp in _httpClientPool)
        {
        }

        foreach (var key in clientsToRemove)
        {
            // Removal precedes disposal so later GetHttpClient calls build a fresh client instead
            // of receiving the disposed one; keys already removed are skipped.
            if (_httpClientPool.TryRemove(key, out var client))
            {
                client.Dispose();
                lock (_statistics) _statistics.HttpClientsDisposed++;
            }
        }
    }

    private void CollectMetrics(object? state)
    {
        try
        {
            // These snapshot fields are written without the lock that guards the counters, and the
            // sums read live pool counts, so the totals are approximate.
            _statistics.TotalPools = _connectionPools.Count;
            _statistics.TotalHttpClients = _httpClientPool.Count;
            _statistics.LastMetricsCollection = DateTime.UtcNow;
            
            var totalActive = _connectionPools.Values.Sum(p => p.ActiveConnections);
            var totalIdle = _connectionPools.Values.Sum(p => p.IdleConnections);
            
            _statistics.TotalActiveConnections = totalActive;
            _statistics.TotalIdleConnections = totalIdle;

            _logger.LogDebug("Pool metrics: {TotalPools} pools, {ActiveConnections} active, {IdleConnections} idle connections", 
                _statistics.TotalPools, totalActive, totalIdle);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting pool metrics");
        }
    }

    private PoolingConfig LoadPoolingConfiguration()
    {
        // GetValue returns the given default when a key is missing, so an absent MaxPoolSize
        // setting yields 100.
        var config = new PoolingConfig
        {
            // Connection Pool Settings
            MaxPoolSize = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:MaxPoolSize", 100),
            MinPoolSize = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:MinPoolSize", 5),
            ConnectionTimeoutSeconds = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:ConnectionTimeoutSeconds", 30),
            IdleTimeoutMinutes = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:IdleTimeoutMinutes", 5),
            PoolCleanupIntervalSeconds = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:PoolCleanupIntervalSeconds", 60),
            
            // HTTP Client Settings
            MaxHttpConnectionsPerServer = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:MaxHttpConnectionsPerServer", 20),
            HttpConnectionLifetimeMinutes = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:HttpConnectionLifetimeMinutes", 30),
            HttpConnectionIdleTimeoutMinutes = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:HttpConnectionIdleTimeoutMinutes", 5),
            HttpRequestTimeoutSeconds = _configuration.GetValue<int>("TorroZo:Kortex:ConnectionPooling:HttpRequestTimeoutSeconds", 30),
            
            // Pre-warming
            PreWarmConnections = _configuration.GetValue<bool>("TorroZo:Kortex:ConnectionPooling:PreWarmConnections", false)
        };

        // Load pre-warm targets
        var preWarmSection = _configuration.GetSection("TorroZo:Kortex:ConnectionPooling:PreWarmTargets");
        // Binds a list of Host, Port and PreWarmCount entries; a missing section yields null,
        // which is replaced by an empty list so pre-warming has nothing to loop over.
        config.PreWarmTargets = preWarmSection.Get<List<PreWarmTarget>>() ?? new List<PreWarmTarget>();

        return config;
    }

    public void Dispose()
    {
        // Timers are disposed first so no new tick starts against pools being disposed; a tick
        // already running is not waited for.
        _maintenanceTimer?.Dispose();
        _metricsTimer?.Dispose();

        // Dispose all connection pools
        foreach (var pool in _connectionPools.Values)
        {
            pool.Dispose();
        }

        // Dispose HTTP clients
        foreach (var client in _httpClientPool.Values)
        {
            client.Dispose();
        }

        // Clearing after disposal empties both maps, so later lookups create new pools and clients
        // instead of returning disposed ones.
        _connectionPools.Clear();
        _httpClientPool.Clear();
    }
}
