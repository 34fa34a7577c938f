/*
 * Runs DNS over TCP against a small Kestrel app that each test starts for itself. Its single
 * listener turns off HTTP and passes raw connections to DnsTcpConnectionHandler, and it is given
 * the factory's own DnsService and DnsForwarderService instances, so zones and records saved
 * through the factory are what it serves. Ask frames each request with a two-byte big-endian
 * length prefix and reads the reply the same way, which lets several questions share one
 * connection. The tests cover authoritative answers and empty answers for hosted zones, then
 * forwarding to a stand-up UDP resolver and the NXDOMAIN answer when no upstream replies.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Services.Kortex.Dns;

namespace TorroZo.Services.Kortex.Tests.Dns;

/// <summary>DNS over TCP through a Kestrel listener set up as the program's DNS core port, with the program's DNS services.</summary>
[Collection(ProgramCollection.Name)]
public class DnsTcpTests(KortexFactory factory)
{
    private async Task<NetworkStream> Connect()
    {
        // A fresh free port per call, so each test gets its own listener and connection.
        var port = LiveHttpServer.FreePort();
        var builder = WebApplication.CreateSlimBuilder();
        // Registers the factory's existing instances rather than new ones, so the listener shares
        // the zone and record data already loaded by the factory.
        builder.Services.AddSingleton(factory.Get<DnsService>()).AddSingleton(factory.Get<DnsForwarderService>());
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenAnyIP(port, listenOptions =>
        {
            // With no HTTP protocol Kestrel does no HTTP parsing, and the connection handler reads
            // and writes the raw TCP stream.
            listenOptions.Protocols = HttpProtocols.None;
            listenOptions.UseConnectionHandler<DnsTcpConnectionHandler>();
        }));
        var app = builder.Build();
        await app.StartAsync();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        return client.GetStream();
    }

    internal static async Task<Response> Ask(NetworkStream stream, string name, RecordType type = RecordType.A)
    {
        // The fixed Id 4321 lets the tests check that the reply echoes the request's transaction
        // ID.
        var request = new Request { Id = 4321, RecursionDesired = true };
        request.Questions.Add(new Question(Domain.FromString(name), type));
        var message = request.ToArray();
        // The two-byte prefix carries the message length high byte first; a 29-byte message gets
        // the bytes 0x00, 0x1D. Prefix and message go out in a single write.
        await stream.WriteAsync(new byte[] { (byte)(message.Length >> 8), (byte)message.Length }.Concat(message).ToArray());
        var prefix = new byte[2];
        await stream.ReadExactlyAsync(prefix);
        // Reads exactly the two prefix bytes, then exactly the announced length, so one reply is
        // consumed and the stream stays aligned for the next question.
        var reply = new byte[BinaryPrimitives.ReadUInt16BigEndian(prefix)];
        await stream.ReadExactlyAsync(reply);
        return Response.FromArray(reply);
    }

    [Fact]
    public async Task Names_in_hosted_zones_are_answered_over_one_connection()
    {
        var zone = new Zone { Name = "wire.test", DefaultTtl = 120 };
        await factory.Get<IDnsZoneResolver>().AddOrUpdateZoneAsync(zone);
        await factory.Get<DnsRepository>().SaveRecordAsync(new() { ZoneId = zone.Id, Name = "www.wire.test", Type = DnsRecordType.A, Value = "192.0.2.8", Ttl = 60 });
        await factory.Get<DnsRepository>().SaveRecordAsync(new() { ZoneId = zone.Id, Name = "wire.test", Type = DnsRecordType.TXT, Value = "v=spf1 -all", Ttl = 60 });
        var stream = await Connect();

        var answer = await Ask(stream, "www.wire.test");
        // A hosted name gets NoError with the authoritative flag set, and the reply keeps the
        // request's ID.
        Assert.Equal((ResponseCode.NoError, true, 4321), (answer.ResponseCode, answer.AuthorativeServer, answer.Id));
        var address = Assert.IsType<IPAddressResourceRecord>(Assert.Single(answer.AnswerRecords));
        Assert.Equal((IPAddress.Parse("192.0.2.8"), TimeSpan.FromSeconds(60)), (address.IPAddress, address.TimeToLive));

        // The raw answer record is wrapped as a TextResourceRecord so its text data can be read
        // back.
        var text = new TextResourceRecord(Assert.Single((await Ask(stream, "wire.test", RecordType.TXT)).AnswerRecords));
        Assert.Equal("v=spf1 -all", text.ToStringTextData());

        // The name exists but has no AAAA record, so the answer is NoError and authoritative with
        // no records, not a name error.
        var noData = await Ask(stream, "www.wire.test", RecordType.AAAA);
        Assert.Equal((ResponseCode.NoError, true), (noData.ResponseCode, noData.AuthorativeServer));
        Assert.Empty(noData.AnswerRecords);
    }

    [Fact]
    public async Task Names_outside_every_zone_are_forwarded_else_answered_nxdomain()
    {
        var stream = await Connect();
        // A resolver on the address configs/dns-init.json names: it answers one question with an A record.
        var resolver = new UdpClient(new IPEndPoint(factory.Get<DnsForwarderService>().Forwarders[0], 53));
        _ = Task.Run(async () =>
        {
            // Answers only the first datagram it receives, echoing the question back with one A
            // record.
            var received = await resolver.ReceiveAsync();
            var reply = Response.FromRequest(Request.FromArray(received.Buffer));
            reply.AnswerRecords.Add(new IPAddressResourceRecord(reply.Questions[0].Name, IPAddress.Parse("192.0.2.77"), TimeSpan.FromSeconds(30)));
            await resolver.SendAsync(reply.ToArray(), received.RemoteEndPoint);
        });

        // The client connects over IPv4 to the dual-mode listener, and loopback may forward.
        var forwarded = await Ask(stream, "www.outside.test");
        // After the first answer the resolver socket is closed, so the next forwarded query goes
        // unanswered.
        resolver.Dispose();
        // The forwarded answer still carries the client's transaction ID 4321.
        Assert.Equal((ResponseCode.NoError, 4321), (forwarded.ResponseCode, forwarded.Id));
        Assert.Equal(IPAddress.Parse("192.0.2.77"), Assert.IsType<IPAddressResourceRecord>(Assert.Single(forwarded.AnswerRecords)).IPAddress);

        // No upstream answers (within the forwarder's 5 s): DnsService's own answer for a name no zone covers.
        var unanswered = await Ask(stream, "gone.outside.test");
        // Once forwarding times out, DnsService answers by itself: NameError with the
        // authoritative flag.
        Assert.Equal((ResponseCode.NameError, true), (unanswered.ResponseCode, unanswered.AuthorativeServer));
    }
}
