/*
 * Hands out reusable StringBuilder, 64 KB byte array and MemoryStream instances. Builders and
 * buffers come from pools made by the injected ObjectPoolProvider, whose policies limit what is
 * kept. Streams sit in a concurrent queue whose size is tracked by a separate counter held to 100.
 * Callers pair each Get call with the matching Return call, and Dispose drains the stream queue.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;


namespace TorroZo.Services.Kortex.Performance;

public class ObjectPoolingService : IOEliteService, IDisposable
{
    private readonly ILogger<ObjectPoolingService> _logger;
    private readonly ObjectPool<StringBuilder> _stringBuilderPool;
    private readonly ObjectPool<byte[]> _bufferPool;
    private readonly System.Collections.Concurrent.ConcurrentQueue<MemoryStream> _memoryStreamPool;
    private readonly ObjectPoolProvider _poolProvider;
    /// <summary>
    /// Kept beside the queue and changed with Interlocked on every enqueue and dequeue;
    /// ReturnMemoryStream compares against it to bound the queue.
    /// </summary>
    private volatile int _memoryStreamPoolCount = 0;
    /// <summary>
    /// StringBuilder capacity is counted in characters; builders above this capacity are not handed
    /// back to the pool.
    /// </summary>
    private readonly int _maxStringBuilderCapacity = 16384; // 16KB
    private readonly int _maxBufferSize = 65536; // 64KB
    private readonly int _maxMemoryStreamPoolSize = 100;

    public ObjectPoolingService(ILogger<ObjectPoolingService> logger, ObjectPoolProvider poolProvider)
    {
        _logger = logger;
        _poolProvider = poolProvider;
        
        // StringBuilder pool
        var stringBuilderPolicy = new StringBuilderPooledObjectPolicy
        {
            InitialCapacity = 1024,
            MaximumRetainedCapacity = _maxStringBuilderCapacity
        };
        // The policy's own Return also clears the builder and drops any whose capacity exceeds
        // MaximumRetainedCapacity.
        _stringBuilderPool = _poolProvider.Create(stringBuilderPolicy);

        // Byte array pool with custom policy
        var bufferPolicy = new ByteArrayPooledObjectPolicy(_maxBufferSize);
        // Every array this pool holds is exactly 65,536 bytes long, because the policy creates
        // that size and refuses any other length on return.
        _bufferPool = _poolProvider.Create(bufferPolicy);

        // MemoryStream pool (custom implementation)
        _memoryStreamPool = new System.Collections.Concurrent.ConcurrentQueue<MemoryStream>();
    }

    public Task InitializeAsync()
    {
        _logger.LogInformation("Object pooling service initialized with:");
        _logger.LogInformation("- StringBuilder pool max capacity: {MaxCapacity} bytes", _maxStringBuilderCapacity);
        _logger.LogInformation("- Buffer pool max size: {MaxSize} bytes", _maxBufferSize);
        _logger.LogInformation("- MemoryStream pool max count: {MaxCount}", _maxMemoryStreamPoolSize);
        return Task.CompletedTask;
    }

    public StringBuilder GetStringBuilder()
    {
        var sb = _stringBuilderPool.Get();
        sb.Clear(); // Ensure it's clean
        return sb;
    }

    public void ReturnStringBuilder(StringBuilder? stringBuilder)
    {
        if (stringBuilder != null && stringBuilder.Capacity <= _maxStringBuilderCapacity)
        {
            _stringBuilderPool.Return(stringBuilder);
        }
    }

    /// <summary>
    /// Always 65,536 bytes long; a reused buffer comes back zeroed because ReturnBuffer clears it
    /// before pooling.
    /// </summary>
    public byte[] GetBuffer()
    {
        return _bufferPool.Get();
    }

    public void ReturnBuffer(byte[]? buffer)
    {
        // A shorter array passes this check and is zeroed, but the policy then discards it, since
        // only arrays of exactly 65,536 bytes are kept.
        if (buffer != null && buffer.Length <= _maxBufferSize)
        {
            // Clear sensitive data before returning to pool
            Array.Clear(buffer, 0, buffer.Length);
            _bufferPool.Return(buffer);
        }
    }

    public MemoryStream GetMemoryStream()
    {
        // A reused stream keeps its allocated capacity; only its position and length are reset.
        if (_memoryStreamPool.TryDequeue(out var stream))
        {
            Interlocked.Decrement(ref _memoryStreamPoolCount);
            stream.Position = 0;
            stream.SetLength(0);
            return stream;
        }
        
        return new MemoryStream();
    }

    public void ReturnMemoryStream(MemoryStream? stream)
    {
        // Setting Position on an already disposed stream throws, and the catch disposes it again
        // rather than pooling it.
        if (stream != null && _memoryStreamPoolCount < _maxMemoryStreamPoolSize)
        {
            try
            {
                stream.Position = 0;
                stream.SetLength(0);
                _memoryStreamPool.Enqueue(stream);
                Interlocked.Increment(ref _memoryStreamPoolCount);
            }
            catch
            {
                // Stream might be disposed
                stream.Dispose();
            }
        }
        else
        {
            stream?.Dispose();
        }
    }

    public ObjectPoolingStats GetStats()
    {
        return new ObjectPoolingStats
        {
            MemoryStreamPoolCount = _memoryStreamPoolCount,
            MaxMemoryStreamPoolSize = _maxMemoryStreamPoolSize,
            StringBuilderPoolMaxCapacity = _maxStringBuilderCapacity,
            BufferPoolMaxSize = _maxBufferSize
        };
    }

    /// <summary>
    /// Only queued streams are released here; pooled builders and buffers are left to the garbage
    /// collector.
    /// </summary>
    public void Dispose()
    {
        // Clear remaining MemoryStreams
        while (_memoryStreamPool.TryDequeue(out var stream))
        {
            stream.Dispose();
        }
        
        _logger.LogInformation("Object pooling service disposed");
    }
}

/// <summary>
/// Creates arrays of _size bytes and keeps a returned array only when its length equals _size, so
/// the pool never holds mixed sizes.
/// </summary>
public class ByteArrayPooledObjectPolicy : IPooledObjectPolicy<byte[]>
{
    private readonly int _size;

    public ByteArrayPooledObjectPolicy(int size)
    {
        _size = size;
    }

    public byte[] Create()
    {
        return new byte[_size];
    }

    public bool Return(byte[] obj)
    {
        return obj != null && obj.Length == _size;
    }
}

/// <summary>
/// MemoryStreamPoolCount is read once when the stats are built; the other three values are the
/// fixed limits.
/// </summary>
public class ObjectPoolingStats
{
    public int MemoryStreamPoolCount { get; set; }
    public int MaxMemoryStreamPoolSize { get; set; }
    public int StringBuilderPoolMaxCapacity { get; set; }
    public int BufferPoolMaxSize { get; set; }
}
