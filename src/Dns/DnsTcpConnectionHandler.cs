using System.Buffers.Binary;
using System.Net;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Dns;

namespace TorroZo.Services.Kortex.Dns;

/// <summary>
/// DNS over TCP on the DNS core port: each message carries a 2-byte length prefix, and a connection
/// may carry several. Names in hosted zones are answered by DnsService; a name no hosted zone covers
/// (DnsService's NXDOMAIN) goes to DnsForwarderService, whose reply, when it gives one, is sent instead.
/// </summary>
public class DnsTcpConnectionHandler : ConnectionHandler
{
    private readonly DnsService _dnsService;
    private readonly DnsForwarderService _forwarder;
    private readonly ILogger<DnsTcpConnectionHandler> _logger;

    public DnsTcpConnectionHandler(DnsService dnsService, DnsForwarderService forwarder, ILogger<DnsTcpConnectionHandler> logger)
    {
        _dnsService = dnsService;
        _forwarder = forwarder;
        _logger = logger;
    }

    public override async Task OnConnectedAsync(ConnectionContext connection)
    {
        var client = (connection.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
        // A dual-mode listener shows IPv4 clients as ::ffff:a.b.c.d; the forwarder's networks are plain IPv4.
        if (client.IsIPv4MappedToIPv6) client = client.MapToIPv4();
        var input = connection.Transport.Input.AsStream();
        var output = connection.Transport.Output.AsStream();
        var prefix = new byte[2];
        try
        {
            while (await input.ReadAtLeastAsync(prefix, 2, throwOnEndOfStream: false) == 2)
            {
                var query = new byte[BinaryPrimitives.ReadUInt16BigEndian(prefix)];
                await input.ReadExactlyAsync(query);
                var reply = await AnswerAsync(query, client);
                BinaryPrimitives.WriteUInt16BigEndian(prefix, (ushort)reply.Length);
                await output.WriteAsync(prefix);
                await output.WriteAsync(reply);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DNS over TCP connection from {ClientIP} closed", client);
        }
    }

    private async Task<byte[]> AnswerAsync(byte[] raw, IPAddress client)
    {
        var request = Request.FromArray(raw);
        var question = request.Questions[0];
        var answer = await _dnsService.ProcessDnsQueryAsync(new DnsQuery
        {
            Id = (ushort)request.Id,
            Name = question.Name.ToString(),
            Type = (DnsRecordType)question.Type,
            RawQuery = raw
        }, client);

        if (answer.ResponseCode == DnsResponseCode.NxDomain && await _forwarder.ForwardQueryAsync(raw, client) is { } forwarded)
            return forwarded;

        var response = Response.FromRequest(request);
        response.ResponseCode = (ResponseCode)answer.ResponseCode;
        response.AuthorativeServer = answer.IsAuthoritative;
        foreach (var record in answer.Records)
            if (ToResourceRecord(record) is { } resourceRecord)
                response.AnswerRecords.Add(resourceRecord);
        return response.ToArray();
    }

    /// <summary>A record in wire form; types whose value is not one address, name or text are left out.</summary>
    private static IResourceRecord? ToResourceRecord(DnsResponseRecord record)
    {
        var name = Domain.FromString(record.Name);
        var ttl = TimeSpan.FromSeconds(record.Ttl);
        return record.Type switch
        {
            DnsRecordType.A or DnsRecordType.AAAA => new IPAddressResourceRecord(name, IPAddress.Parse(record.Value), ttl),
            DnsRecordType.CNAME => new CanonicalNameResourceRecord(name, Domain.FromString(record.Value), ttl),
            DnsRecordType.NS => new NameServerResourceRecord(name, Domain.FromString(record.Value), ttl),
            DnsRecordType.PTR => new ResourceRecord(name, Domain.FromString(record.Value).ToArray(), RecordType.PTR, RecordClass.IN, ttl),
            DnsRecordType.MX => new MailExchangeResourceRecord(name, record.Priority, Domain.FromString(record.Value), ttl),
            DnsRecordType.TXT => new TextResourceRecord(name, CharacterString.FromString(record.Value), ttl),
            _ => null
        };
    }
}
