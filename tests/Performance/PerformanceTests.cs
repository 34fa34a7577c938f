/*
 * Tests the performance services the shared program resolves: the background task scheduler, the
 * object pools, the connection pool, and content and image optimization. Each test takes a service
 * from the factory, drives it through its public methods, and checks the result through the
 * service's own statistics. The program is shared by the whole collection, so counts that other
 * tests also move are compared against a value read first. WaitFor polls a condition for tests
 * whose effect arrives on the scheduler's own threads.
 */
using System.Net;
using System.Net.Sockets;
using SkiaSharp;
using TorroZo.Services.Kortex.Performance;

namespace TorroZo.Services.Kortex.Tests.Performance;

[Collection(ProgramCollection.Name)]
public class PerformanceTests(KortexFactory factory)
{
    [Fact]
    public async Task Scheduler_runs_registered_tasks_and_stops_disabled_and_unregistered_ones()
    {
        var scheduler = factory.Get<UnifiedBackgroundTaskService>();
        var runs = 0;
        // The callback runs on scheduler threads while the test reads the counter, hence
        // Interlocked. A zero initial delay and a 100 ms interval give at least two runs well
        // inside WaitFor's limit.
        scheduler.RegisterTask("test-tick", _ => { Interlocked.Increment(ref runs); return Task.CompletedTask; },
            TimeSpan.FromMilliseconds(100), TimeSpan.Zero);
        // A run ended by its own timeout waits out its hour like any other run.
        var timedOut = 0;
        // Each run counts itself and then awaits a 1 s delay whose token cancels after 10 ms, so
        // every run ends by cancellation. With a one-hour interval, the assertion at the end can
        // demand exactly one run.
        scheduler.RegisterTask("test-timeout", async _ => { Interlocked.Increment(ref timedOut); await Task.Delay(1000, new CancellationTokenSource(10).Token); },
            TimeSpan.FromHours(1), TimeSpan.Zero);

        await WaitFor(() => runs >= 2);
        // Single also proves the task id appears exactly once in the statistics after
        // registration.
        var detail = scheduler.GetStats().TaskDetails.Single(t => t.TaskId == "test-tick");
        Assert.True(detail.ExecutionCount >= 2);

        scheduler.SetTaskEnabled("test-tick", false);
        Assert.Contains(scheduler.GetStats().TaskDetails, t => t.TaskId == "test-tick" && !t.IsEnabled);
        // The first wait lets any run already in flight when the task was disabled finish. Only
        // the second 1.5 s window must show no new runs.
        await Task.Delay(1500);
        var frozen = runs;
        await Task.Delay(1500);
        Assert.Equal(frozen, runs);

        scheduler.UnregisterTask("test-tick");
        scheduler.UnregisterTask("test-timeout");
        // Exactly one run means the cancelled run was counted and was not repeated within its
        // interval.
        Assert.Equal(1, timedOut);
        // An unregistered task leaves the statistics entirely, unlike a disabled one, which stays
        // listed with IsEnabled false.
        Assert.DoesNotContain(scheduler.GetStats().TaskDetails, t => t.TaskId == "test-tick");
    }

    [Fact]
    public void Object_pools_lend_and_take_back_builders_buffers_and_streams()
    {
        var pooling = factory.Get<ObjectPoolingService>();
        // WithStringBuilder lends a builder for the delegate's duration and passes back whatever
        // the delegate returns.
        var text = pooling.WithStringBuilder(sb => sb.Append("a").Append(1).ToString());
        Assert.Equal("a1", text);
        // The lent buffer is 64 * 1024 = 65536 bytes long.
        Assert.Equal(64 * 1024, pooling.WithBuffer(buffer => buffer.Length));

        // The count is read first because the pool is shared with the rest of the program.
        var before = pooling.GetStats().MemoryStreamPoolCount;
        var stream = pooling.GetMemoryStream();
        stream.WriteByte(7);
        pooling.ReturnMemoryStream(stream);
        Assert.Equal(before + 1, pooling.GetStats().MemoryStreamPoolCount);
        var again = pooling.GetMemoryStream();
        // The pool hands back the very instance that was returned. It arrives with Length 0
        // although a byte was written, so returning the stream resets it.
        Assert.Same(stream, again);
        Assert.Equal(0, again.Length);
        // Lending the stream again takes it out of the idle count.
        Assert.Equal(before, pooling.GetStats().MemoryStreamPoolCount);
    }

    [Fact]
    public async Task Connection_pool_reuses_a_returned_connection_and_refuses_past_its_limit()
    {
        var pooling = factory.Get<ConnectionPoolingService>();
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // This fire-and-forget loop accepts every connection so that the pool's connects complete.
        // Accepted clients are never read.
        _ = Task.Run(async () => { while (true) (await listener.AcceptTcpClientAsync()).NoDelay = true; });

        var first = await pooling.GetConnectionAsync("127.0.0.1", port);
        Assert.NotNull(first);
        await pooling.ReturnConnectionAsync(first!);
        var reused = await pooling.GetConnectionAsync("127.0.0.1", port);
        // A returned connection is handed out again as the same object for the same host and port.
        Assert.Same(first, reused);

        // MaxPoolSize is 2 in the test settings: a third connection waits out the timeout and is refused.
        var second = await pooling.GetConnectionAsync("127.0.0.1", port);
        Assert.NotNull(second);
        Assert.Null(await pooling.GetConnectionAsync("127.0.0.1", port));

        // Pools are keyed "tcp_HOST_PORT", so this test's random port gives it a pool of its own
        // and allows absolute counts.
        var pool = pooling.GetPoolInformation().Single(p => p.PoolKey == $"tcp_127.0.0.1_{port}");
        Assert.Equal(2, pool.ActiveConnections);
        // The rejection counter is program-wide and cumulative, so only a lower bound holds.
        Assert.True(pooling.GetStatistics().ConnectionsRejected >= 1);

        // HTTP clients are cached per host and port, and the scheme is part of the key.
        Assert.Same(pooling.GetHttpClient("example.test", 80), pooling.GetHttpClient("example.test", 80));
        Assert.NotSame(pooling.GetHttpClient("example.test", 80), pooling.GetHttpClient("example.test", 80, useHttps: true));
        listener.Stop();
    }

    [Fact]
    public async Task Content_is_compressed_with_the_smallest_algorithm_and_small_content_is_left_alone()
    {
        var optimizer = factory.Get<ContentOptimizationService>();
        // 200 copies of the 17-character fragment make 3400 bytes of highly repetitive HTML.
        var text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("<p>hello edge</p>", 200)));

        var result = await optimizer.OptimizeContentAsync(text, "text/html");
        Assert.True(result.WasOptimized);
        // With 3400 input bytes, this requires fewer than 850 compressed bytes.
        Assert.True(result.OptimizedSize < text.Length / 4);
        // Each algorithm is run separately on the same input. The optimizer's choice must be the
        // one with the smallest output.
        var sizes = new[] { "gzip", "deflate", "br" }
            .Select(a => (a, optimizer.CompressContentAsync(text, a).Result.CompressedSize)).ToList();
        Assert.Equal(sizes.MinBy(s => s.CompressedSize).a, result.CompressionAlgorithm);
        // A charset parameter keeps the type compressible; a gzip-only client gets gzip.
        Assert.True((await optimizer.OptimizeContentAsync(text, "text/html; charset=utf-8")).WasOptimized);
        // Restricting Accept-Encoding to gzip limits the choice even when another algorithm would
        // be smaller.
        var gzipOnly = await optimizer.OptimizeContentAsync(text, "text/html", clientHeaders: new() { ["Accept-Encoding"] = "gzip" });
        Assert.Equal("gzip", gzipOnly.CompressionAlgorithm);

        // A 100-byte body is returned unoptimized and at its full length.
        var small = await optimizer.OptimizeContentAsync(new byte[100], "text/html");
        Assert.False(small.WasOptimized);
        Assert.Equal(100, small.OptimizedContent.Length);
    }

    [Fact]
    public async Task Images_are_reencoded_and_turned_into_webp_when_the_client_accepts_it()
    {
        var optimizer = factory.Get<ContentOptimizationService>();
        using var bitmap = new SKBitmap(64, 64);
        // The bitmap is a 64x64 single colour, encoded as PNG at quality 100.
        bitmap.Erase(SKColors.CornflowerBlue);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);

        var webp = await optimizer.OptimizeImageAsync(png.ToArray(), "image/png",
            new Dictionary<string, string> { ["Accept"] = "image/webp,*/*" });
        Assert.True(webp.Success);
        Assert.True(webp.ConvertedToWebP);
        Assert.Equal("image/webp", webp.OutputContentType);
        // SKCodec reads the format from the bytes themselves, so the check does not depend on
        // OutputContentType.
        Assert.Equal(SKEncodedImageFormat.Webp, SKCodec.Create(new MemoryStream(webp.OptimizedData)).EncodedFormat);

        // Without an Accept header naming WebP, the image is re-encoded but stays PNG.
        var plain = await optimizer.OptimizeImageAsync(png.ToArray(), "image/png");
        Assert.False(plain.ConvertedToWebP);
        Assert.Equal(SKEncodedImageFormat.Png, SKCodec.Create(new MemoryStream(plain.OptimizedData)).EncodedFormat);

        // A GIF of two 1x1 frames is left as it is, animation and all.
        const string frame = "21F904000A000000" + "2C000000000100010000" + "0202440100";
        var gif = Convert.FromHexString("4749463839610100010080" + "0000000000FFFFFF" + frame + frame + "3B");
        var animated = await optimizer.OptimizeImageAsync(gif, "image/gif", new() { ["Accept"] = "image/webp" });
        Assert.False(animated.Success);
        // The output equals the input byte for byte, even though the client accepts WebP.
        Assert.Equal(gif, animated.OptimizedData);
    }

    /// <summary>
    /// Polls every 100 ms for up to 100 tries, about 10 s. It then asserts the condition once more,
    /// so a timeout fails the test instead of passing silently.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
