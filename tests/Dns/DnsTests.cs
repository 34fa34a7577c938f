/*
 * Checks DnsService and DnsForwarderService by calling them directly, without a network listener
 * in front. AddZone registers a zone through IDnsZoneResolver and saves its records through
 * DnsRepository; A builds A records, optionally with one load-balancing target carrying health,
 * response time and country. The tests cover picking the most specific zone and the response
 * codes, narrowing several records by the zone strategy, reloading cached zones and records after
 * direct store changes, and the forwarder's client allow-list together with its matching of
 * upstream replies.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Data.Sqlite;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.Dns;

namespace TorroZo.Services.Kortex.Tests.Dns;

[Collection(ProgramCollection.Name)]
public class DnsTests(KortexFactory factory)
{
    /// <summary>
    /// The default client address. The allow-list test below refuses it, so queries sent from this
    /// address may not be forwarded.
    /// </summary>
    private static readonly IPAddress Client = IPAddress.Parse("192.0.2.40");

    private async Task<Zone> AddZone(string name, LoadBalancingStrategy? strategy, params DnsRecord[] records)
    {
        // A null strategy leaves the zone with no load-balancing settings at all, which is
        // different from any explicit strategy.
        var zone = new Zone { Name = name, DefaultTtl = 120, LoadBalancing = strategy is { } s ? new() { Strategy = s } : null };
        await factory.Get<IDnsZoneResolver>().AddOrUpdateZoneAsync(zone);
        foreach (var record in records)
        {
            // Each record is bound to the zone's Id as it stands after the zone has been
            // registered, then saved.
            record.ZoneId = zone.Id;
            await factory.Get<DnsRepository>().SaveRecordAsync(record);
        }
        return zone;
    }

    /// <summary>An A record; with a health status it carries one load-balancing target at its address.</summary>
    private static DnsRecord A(string name, string value, int weight = 0, HealthStatus? health = null, double ms = 0, string? country = null) => new()
    {
        Name = name, Type = DnsRecordType.A, Value = value, Ttl = 60, Weight = weight,
        LoadBalancingTargets = health is { } status
            ? [new() { Host = value, HealthStatus = status, ResponseTime = { AverageMs = ms }, Location = new() { Country = country } }]
            : []
    };

    /// <summary>
    /// Every query uses Id 7 and, unless another address is given, the default client.
    /// </summary>
    private Task<DnsQueryResponse> Ask(string name, DnsRecordType type = DnsRecordType.A, IPAddress? client = null)
        => factory.Get<DnsService>().ProcessDnsQueryAsync(new DnsQuery { Id = 7, Name = name, Type = type }, client ?? Client);

    [Fact]
    public async Task A_query_is_answered_from_the_most_specific_zone_with_each_response_code()
    {
        await AddZone("answers.test", LoadBalancingStrategy.RoundRobin, A("www.sub.answers.test", "192.0.2.1"), A("answers.test", "192.0.2.9"));
        var sub = await AddZone("sub.answers.test", LoadBalancingStrategy.RoundRobin, A("www.sub.answers.test", "192.0.2.2"));

        // Mixed case and a trailing dot still match the lowercase stored names.
        var answer = await Ask("WWW.Sub.Answers.Test.");
        // A hit carries the record's TTL of 60, not the zone's default of 120.
        Assert.Equal((DnsResponseCode.NoError, true, (ushort)7, 60), (answer.ResponseCode, answer.IsAuthoritative, answer.Id, answer.Ttl));
        Assert.Equal("192.0.2.2", Assert.Single(answer.Records).Value);
        Assert.Equal("192.0.2.9", Assert.Single((await Ask("answers.test")).Records).Value);

        var noData = await Ask("www.sub.answers.test", DnsRecordType.TXT);
        // A name that exists but has no record of the asked type gets NoError with the zone's
        // default TTL of 120.
        Assert.Equal((DnsResponseCode.NoError, 120), (noData.ResponseCode, noData.Ttl));
        Assert.Empty(noData.Records);

        var nxDomain = await Ask("www.elsewhere.invalid");
        // A name outside every zone gets NxDomain with a TTL of 3600.
        Assert.Equal((DnsResponseCode.NxDomain, 3600), (nxDomain.ResponseCode, nxDomain.Ttl));

        // A stored row that cannot be read fails the lookup.
        var brokenId = DbObjectId.NewId();
        // Writes the row straight into SQLite, bypassing the repository, so its "Ttl" value "soon"
        // cannot be read back as a number.
        await using (var connection = new SqliteConnection(KortexFactory.Settings["ConnectionStrings:Database"]))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO dns_records (id, data) VALUES ($id, $data)";
            command.Parameters.AddWithValue("$id", brokenId.ToString());
            command.Parameters.AddWithValue("$data", $$"""{"ZoneId":"{{sub.Id}}","Name":"broken.sub.answers.test","Type":"A","Ttl":"soon"}""");
            await command.ExecuteNonQueryAsync();
        }
        var failure = await Ask("broken.sub.answers.test");
        // The unreadable row turns the lookup into ServFail, and the answer is not marked
        // authoritative.
        Assert.Equal((DnsResponseCode.ServFail, false), (failure.ResponseCode, failure.IsAuthoritative));
        // The broken row is deleted so later lookups in this shared store do not hit it.
        await factory.Get<DnsRepository>().DeleteRecordAsync(brokenId);
    }

    [Fact]
    public async Task Several_records_are_narrowed_by_the_zone_strategy()
    {
        async Task<List<string>> Values(string zone, LoadBalancingStrategy? strategy, params DnsRecord[] records)
        {
            await AddZone(zone, strategy, records);
            return (await Ask("www." + zone)).Records.Select(r => r.Value).ToList();
        }

        // Round robin returns exactly one of the two records; the test does not fix which one.
        Assert.Single(await Values("round-robin.test", LoadBalancingStrategy.RoundRobin,
            A("www.round-robin.test", "192.0.2.1"), A("www.round-robin.test", "192.0.2.2")));
        // Without a strategy both records come back, in the order they were saved.
        Assert.Equal(["192.0.2.1", "192.0.2.2"], await Values("no-strategy.test", null, A("www.no-strategy.test", "192.0.2.1"), A("www.no-strategy.test", "192.0.2.2")));
        // The record with weight 0 is dropped and the one with weight 5 is returned.
        Assert.Equal(["192.0.2.2"], await Values("weighted.test", LoadBalancingStrategy.Weighted,
            A("www.weighted.test", "192.0.2.1", weight: 0), A("www.weighted.test", "192.0.2.2", weight: 5)));
        // Records with targets go through the load-balancing service: the healthy, fastest, or nearest target's record.
        Assert.Equal(["192.0.2.2"], await Values("health.test", LoadBalancingStrategy.HealthBased,
            A("www.health.test", "192.0.2.1", health: HealthStatus.Unhealthy, ms: 1), A("www.health.test", "192.0.2.2", health: HealthStatus.Healthy, ms: 30),
            A("www.health.test", "192.0.2.3", health: HealthStatus.Healthy, ms: 50)));
        // For the default client the DE-located record is chosen over the US one.
        Assert.Equal(["192.0.2.3"], await Values("geo.test", LoadBalancingStrategy.Geographic,
            A("www.geo.test", "192.0.2.1", health: HealthStatus.Healthy, country: "US"), A("www.geo.test", "192.0.2.3", health: HealthStatus.Healthy, country: "DE")));
        // Without targets a health-based zone has no healthy record, so it answers with all.
        Assert.Equal(2, (await Values("health-plain.test", LoadBalancingStrategy.HealthBased,
            A("www.health-plain.test", "192.0.2.1"), A("www.health-plain.test", "192.0.2.2"))).Count);
    }

    [Fact]
    public async Task Zone_administration_reloads_the_zone_and_record_caches_from_the_store()
    {
        var repository = factory.Get<DnsRepository>();
        var service = factory.Get<DnsService>();
        var record = A("www.admin.test", "192.0.2.1");
        var zone = await AddZone("admin.test", LoadBalancingStrategy.RoundRobin, record);
        // The first query loads the record into the service's cache.
        Assert.Equal("192.0.2.1", Assert.Single((await Ask("www.admin.test")).Records).Value);

        // Zone lookup by name ignores case.
        Assert.Equal(zone.Id, (await service.GetZoneAsync("ADMIN.test"))!.Id);
        Assert.Contains(await service.GetAllZonesAsync(), z => z.Id == zone.Id);
        Assert.Equal(record.Id, Assert.Single(await service.GetZoneRecordsAsync(zone.Id)).Id);
        Assert.Single(await service.GetRecordsForDomainAsync(zone.Id, "www.admin.test", DnsRecordType.A));

        record.Value = "192.0.2.5";
        await repository.SaveRecordAsync(record);
        // A store change made through the repository alone is not visible yet: the cached value is
        // still answered.
        Assert.Equal("192.0.2.1", Assert.Single((await Ask("www.admin.test")).Records).Value);
        // Updating the zone's configuration by name reloads its records, and the new value is
        // answered.
        await service.UpdateZoneConfigurationAsync(new DnsConfiguration { Zone = "admin.test" });
        Assert.Equal("192.0.2.5", Assert.Single((await Ask("www.admin.test")).Records).Value);

        await repository.DeleteRecordAsync(record.Id);
        // A full refresh after the delete leaves the name without records while the zone itself
        // still answers.
        await service.RefreshConfigurationAsync();
        Assert.Empty((await Ask("www.admin.test")).Records);

        zone.Status = EntityStatus.Inactive;
        await repository.SaveZoneAsync(zone);
        // Marking the zone inactive and removing its configuration takes it out of the active
        // list, so its names fall to NxDomain.
        await service.RemoveZoneConfigurationAsync(zone.Id);
        Assert.DoesNotContain(await service.GetActiveZonesAsync(), z => z.Id == zone.Id);
        Assert.Equal(DnsResponseCode.NxDomain, (await Ask("www.admin.test")).ResponseCode);
    }

    [Fact]
    public async Task Queries_of_allowed_clients_are_forwarded_to_the_configured_resolver()
    {
        var forwarder = factory.Get<DnsForwarderService>();
        // Counts the questions that reach either fake resolver, so the final count shows which
        // calls actually sent one.
        var received = 0;
        // A resolver: it answers a question with an A record, after a datagram from another port and one with
        // another transaction id, neither of which is the answer.
        async Task Serve(UdpClient resolver)
        {
            // A separate socket on its own port, used to send a reply the forwarder should ignore.
            using var stray = new UdpClient(resolver.Client.AddressFamily);
            var request = await resolver.ReceiveAsync();
            received++;
            // The answer is the request bytes with a fixed block appended, so it ends in the four
            // bytes checked below.
            byte[] reply = [.. request.Buffer, 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 192, 0, 2, 77];
            reply[2] |= 0x80;
            reply[7] = 1;
            // The decoy from the other port has its last byte changed.
            await stray.SendAsync((byte[])[.. reply[..^1], 66], request.RemoteEndPoint);
            // The decoy from the right port has its first two bytes changed, so it no longer
            // matches the query.
            await resolver.SendAsync((byte[])[0x43, 0x21, .. reply[2..]], request.RemoteEndPoint);
            // Only this last datagram is the real answer.
            await resolver.SendAsync(reply, request.RemoteEndPoint);
        }
        // On the address configs/dns-init.json names, and on IPv6 loopback (a forwarder the file may name).
        using var resolver = new UdpClient(new IPEndPoint(forwarder.Forwarders[0], 53));
        // The second resolver listens on IPv6 loopback so the IPv6 send path can be tested.
        using var resolver6 = new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, 53));
        _ = Serve(resolver);
        _ = Serve(resolver6);
        byte[] query = [0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 3, (byte)'w', (byte)'w', (byte)'w', 4, (byte)'f', (byte)'w', (byte)'d', 0, 0, 0, 1, 0, 1];

        // A client outside the allowed networks gets null, and no question reaches either
        // resolver.
        Assert.Null(await forwarder.ForwardQueryAsync(query, IPAddress.Parse("192.0.2.40")));
        var answer = await forwarder.ForwardQueryAsync(query, IPAddress.Loopback);
        // Reflection calls the private per-server method directly, so the IPv6 resolver is queried
        // whichever forwarder the public call picks.
        var toServer = typeof(DnsForwarderService).GetMethod("ForwardToServerAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var answer6 = await (Task<byte[]?>)toServer.Invoke(forwarder, [IPAddress.IPv6Loopback, query])!;

        // Two questions arrive, one from each allowed call and none from the refused one.
        Assert.Equal(2, received);
        foreach (var reply in new[] { answer, answer6 })
        {
            Assert.NotNull(reply);
            // Each reply starts with the query's first two bytes and ends in the appended address
            // bytes, which shows that both decoys were skipped.
            Assert.Equal([0x12, 0x34], reply[..2]);
            Assert.Equal([192, 0, 2, 77], reply[^4..]);
        }
    }

    [Fact]
    public void Only_clients_in_the_allowed_networks_may_forward()
    {
        var forwarder = factory.Get<DnsForwarderService>();
        foreach (var allowed in new[] { "127.0.0.1", "10.1.2.3", "172.31.255.1", "192.168.0.9", "::1", "fd00::1" })
            Assert.True(forwarder.IsClientAllowed(IPAddress.Parse(allowed)), allowed);
        foreach (var denied in new[] { "192.0.2.40", "172.32.0.1", "11.0.0.1", "::ffff:127.0.0.1", "2001:db8::1" })
            Assert.False(forwarder.IsClientAllowed(IPAddress.Parse(denied)), denied);
    }
}
