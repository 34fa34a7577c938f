using System;
using System.IO;
using System.Threading.Tasks;
using TorroZo.Services.Kortex.Performance;

namespace TorroZo.Services.Kortex.Performance;

/// <summary>
/// Extension methods for object pooling service
/// </summary>
public static class ObjectPoolingExtensions
{
    /// <summary>
    /// Execute an action with a pooled StringBuilder
    /// </summary>
    public static T WithStringBuilder<T>(this ObjectPoolingService pooling, Func<System.Text.StringBuilder, T> action)
    {
        // The builder is taken before the try so the finally only returns an object this call
        // actually borrowed; a throw inside the action still returns it.
        var builder = pooling.GetStringBuilder();
        try
        {
            return action(builder);
        }
        finally
        {
            pooling.ReturnStringBuilder(builder);
        }
    }

    /// <summary>
    /// Execute an action with a pooled buffer
    /// </summary>
    public static T WithBuffer<T>(this ObjectPoolingService pooling, Func<byte[], T> action)
    {
        // Whatever the action writes stays in the buffer when it goes back to the pool, so the
        // action must not keep a reference to it after returning.
        var buffer = pooling.GetBuffer();
        try
        {
            return action(buffer);
        }
        finally
        {
            pooling.ReturnBuffer(buffer);
        }
    }

    /// <summary>
    /// Execute an action with a pooled MemoryStream
    /// </summary>
    public static T WithMemoryStream<T>(this ObjectPoolingService pooling, Func<MemoryStream, T> action)
    {
        // The stream goes back to the pool even when the action throws; a stream returned by the
        // action would point to a pooled object.
        var stream = pooling.GetMemoryStream();
        try
        {
            return action(stream);
        }
        finally
        {
            pooling.ReturnMemoryStream(stream);
        }
    }

    /// <summary>
    /// Execute an async action with a pooled MemoryStream
    /// </summary>
    public static async Task<T> WithMemoryStreamAsync<T>(this ObjectPoolingService pooling, Func<MemoryStream, Task<T>> action)
    {
        // The stream is returned only after the awaited action completes, so asynchronous work
        // finishes before the stream is pooled.
        var stream = pooling.GetMemoryStream();
        try
        {
            return await action(stream).ConfigureAwait(false);
        }
        finally
        {
            pooling.ReturnMemoryStream(stream);
        }
    }
}
