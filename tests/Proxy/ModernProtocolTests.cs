/*
 * Tests HTTP/2 and gRPC through the proxy. Streamed requests without Content-Length go through the
 * TLS-terminating Secure listener to an HTTP/2 backend, and ModernProtocolService must return a
 * server-streaming gRPC response before the backend has finished writing it. gRPC bodies follow
 * the standard framing: one compression flag byte and a four-byte big-endian length, so
 * [0,0,0,0,1,42] is one uncompressed message holding the single byte 42.
 */
using System.IO.Pipelines;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using TorroZo.Services.Kortex.Proxy;
using TorroZo.Services.Kortex.Tests.Cdn;

namespace TorroZo.Services.Kortex.Tests.Proxy;

[Collection(ProgramCollection.Name)]
public class ModernProtocolTests(KortexFactory factory)
{
    /// <summary>A body sent as a stream, without Content-Length (as HTTP/2 clients send one they do not measure).</summary>
    private static StreamContent Streamed(byte[] data, string? type = null)
        => new(PipeReader.Create(new MemoryStream(data)).AsStream()) { Headers = { ContentType = type == null ? null : new MediaTypeHeaderValue(type) } };

    [Fact]
    public async Task Streamed_bodies_of_uncompressed_gRPC_calls_and_HTTP2_requests_reach_the_backend()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        // The proxy presents a self-signed certificate, so the client accepts any server
        // certificate.
        using var client = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true } });
        var url = $"https://127.0.0.1:{listeners.Secure.ListenPort}";
        using var call = await client.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"{url}/echo.Echo/Say")
            { Version = HttpVersion.Version20, Headers = { Host = "secure.proxy.test" }, Content = Streamed([0, 0, 0, 0, 1, 42], "application/grpc") });
        // The frame comes back unchanged, which shows the backend received the full streamed body.
        Assert.Equal([0, 0, 0, 0, 1, 42], await call.Content.ReadAsByteArrayAsync());
        // grpc-status arrives as an HTTP/2 trailer, so the proxy must forward trailers as well as
        // the body.
        Assert.Equal(["0"], call.TrailingHeaders.GetValues("grpc-status"));
        using var post = await client.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"{url}/h2") { Version = HttpVersion.Version20, Headers = { Host = "secure.proxy.test" }, Content = Streamed("hello"u8.ToArray()) });
        // "tls HTTP/2" is the backend's name and protocol, so the request reached the backend over
        // HTTP/2 with its streamed body intact.
        Assert.Equal("tls HTTP/2 /h2 hello", await post.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_server_streaming_gRPC_response_is_handed_over_as_it_comes()
    {
        // Completing this source lets the backend write its second message. Until then, the
        // response stays open.
        var release = new TaskCompletionSource();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(TlsContentServer.Certificate)));
        await using var backend = builder.Build();
        backend.Run(async context =>
        {
            context.Response.ContentType = "application/grpc";
            // The first message is flushed at once, so it reaches the proxy while the backend is
            // still blocked.
            await context.Response.Body.WriteAsync(new byte[] { 0, 0, 0, 0, 1, 1 });
            await context.Response.Body.FlushAsync();
            // The delay bounds the wait to 10 s if the test never releases it.
            await Task.WhenAny(release.Task, Task.Delay(10000));
            await context.Response.Body.WriteAsync(new byte[] { 0, 0, 0, 0, 1, 2 });
            context.Response.AppendTrailer("grpc-status", "0");
        });
        await backend.StartAsync();

        var request = new DefaultHttpContext().Request;
        (request.Method, request.ContentType, request.Path, request.ContentLength, request.Body) = ("POST", "application/grpc", "/echo.Echo/Stream", 5, new MemoryStream(new byte[5]));
        // The backend stays blocked for up to 10 s, so returning within 5 s proves the service
        // handed the response over after its headers instead of buffering the whole body.
        var result = await factory.Get<ModernProtocolService>().HandleGrpcRequestAsync(request, "localhost", new Uri(backend.Urls.First()).Port).WaitAsync(TimeSpan.FromSeconds(5));
        using var response = result.Response!;
        var stream = await response.Content.ReadAsStreamAsync();
        var message = new byte[6];
        // This read completes only if the first message was passed through while the backend was
        // still waiting.
        await stream.ReadExactlyAsync(message);
        Assert.Equal([0, 0, 0, 0, 1, 1], message);
        // Releasing the backend lets it write the second message and the grpc-status trailer.
        release.SetResult();
        await stream.ReadExactlyAsync(message);
        Assert.Equal([0, 0, 0, 0, 1, 2], message);
    }
}
