using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace TorroZo.Services.Kortex.Tests.Cdn;

/// <summary>
/// moto's S3 server (<c>moto_server</c>), started once for the test run on a free loopback port and
/// stopped when the run ends, with the public bucket kortex-cdn.
/// </summary>
public static class MotoServer
{
    public static readonly string Endpoint = Start();

    /// <summary>
    /// The program's S3 endpoints, listed out of order: a dead one, an unhealthy one (its URL answers 404),
    /// then healthy ones of priority 1 and 0 (the last in another region, with no bucket).
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string?>> Settings()
    {
        (string Name, string Url, string Bucket, string Region, int Priority)[] endpoints =
        [
            ("dead", $"http://127.0.0.1:{LiveHttpServer.FreePort()}", "kortex-cdn", "s3-region", 0),
            ("unhealthy", $"{Endpoint}/missing-bucket", "kortex-cdn", "s3-region", 0),
            ("main", Endpoint, "kortex-cdn", "s3-region", 1),
            ("no-bucket", Endpoint, "no-such-bucket", "no-bucket-region", 0),
        ];
        return endpoints.SelectMany((e, i) => new Dictionary<string, string?>
        {
            [$"TorroZo:Kortex:Cdn:S3Endpoints:{i}:Name"] = e.Name,
            [$"TorroZo:Kortex:Cdn:S3Endpoints:{i}:Endpoint"] = e.Url,
            [$"TorroZo:Kortex:Cdn:S3Endpoints:{i}:Bucket"] = e.Bucket,
            [$"TorroZo:Kortex:Cdn:S3Endpoints:{i}:Region"] = e.Region,
            [$"TorroZo:Kortex:Cdn:S3Endpoints:{i}:Priority"] = e.Priority.ToString(),
        });
    }

    private static string Start()
    {
        var endpoint = $"http://127.0.0.1:{LiveHttpServer.FreePort()}";
        var process = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {new Uri(endpoint).Port}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill(true);
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Put, $"{endpoint}/kortex-cdn") { Headers = { { "x-amz-acl", "public-read-write" } } };
                http.Send(request).EnsureSuccessStatusCode();
                return endpoint;
            }
            catch (HttpRequestException) when (attempt < 150)
            {
                Thread.Sleep(200);
            }
        }
    }
}

/// <summary>An HTTPS server on localhost that serves /cdn-test-content.jpg with a certificate the program's HTTP clients trust in tests.</summary>
public sealed class TlsContentServer : IAsyncDisposable
{
    public static readonly X509Certificate2 Certificate = CreateCertificate();
    private readonly WebApplication _app;

    public TlsContentServer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(Certificate)));
        _app = builder.Build();
        _app.MapGet("/cdn-test-content.jpg", () => Results.Bytes([0xFF, 0xD8, 0xFF], "image/jpeg"));
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public string Domain => $"localhost:{new Uri(_app.Urls.First()).Port}";

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
