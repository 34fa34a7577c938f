/*
 * Checks that the program, starting on an empty store, has seeded its init files. The proxy,
 * load-balancing, CDN and DNS repositories hold the seeded entries, and the DNS and proxy
 * listeners answer for them. Running BootstrapInitializationService again must leave the seeded
 * rows unchanged. StoreAsync snapshots those tables straight from the SQLite database, so the two
 * runs can be compared row by row.
 */
using System.Net;
using System.Net.Sockets;
using DNS.Protocol.ResourceRecords;
using Microsoft.Data.Sqlite;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Data.Repositories.Kortex.Cdn;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;
using TorroZo.Data.Repositories.Kortex.Proxy;
using TorroZo.Services.Kortex.Bootstrap;
using TorroZo.Services.Kortex.Tests.Dns;
using TorroZo.Services.Kortex.Tests.Proxy;

namespace TorroZo.Services.Kortex.Tests.Bootstrap;

/// <summary>The test program starts on an empty store, so the configs/*-init.json files are seeded at its start.</summary>
[Collection(ProgramCollection.Name)]
public class SeedingTests(KortexFactory factory)
{
    /// <summary>
    /// Each table keeps an id column and its entity as JSON in a data column, which the query reads
    /// with json_extract.
    /// </summary>
    private static readonly string[] Tables = ["proxy_configurations", "load_balancing_configurations", "dns_zones", "dns_records", "cdn_configurations", "certificates"];

    /// <summary>The ids of the seeded tables' rows, and the status of the seeded certificate request.</summary>
    private static async Task<List<string>> StoreAsync()
    {
        await using var connection = new SqliteConnection(KortexFactory.Settings["ConnectionStrings:Database"]);
        await connection.OpenAsync();
        var rows = new List<string>();
        foreach (var table in Tables)
        {
            var command = connection.CreateCommand();
            // Rows with a CommonName, the certificate requests, are written as name and status,
            // and all other rows as their id alone. Added rows or a changed certificate status
            // therefore change the list.
            command.CommandText = $"SELECT id, json_extract(data, '$.CommonName'), json_extract(data, '$.Status') FROM {table} ORDER BY id";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                rows.Add(reader.IsDBNull(1) ? $"{table} {reader.GetString(0)}" : $"{table} {reader.GetString(1)} {reader.GetString(2)}");
        }
        return rows;
    }

    [Fact]
    public async Task First_start_seeds_the_init_files_so_the_dns_port_and_the_proxy_port_answer_and_a_second_run_changes_nothing()
    {
        var proxy = Assert.Single(await factory.Get<ProxyConfigurationRepository>().GetAllAsync(), p => p.Domain == "www.kortex.test");
        Assert.Equal((ProxyType.Http, 8090, EntityStatus.Active), (proxy.Type, proxy.ListenPort, proxy.Status));
        Assert.Equal("www-1", Assert.Single((await factory.Get<LoadBalancingRepository>().GetByDomainAsync("www.kortex.test"))!.Targets).Name);
        Assert.Equal("http://127.0.0.1:8091", (await factory.Get<CdnRepository>().GetByDomainAsync("static.kortex.test"))!.Origin);
        var zone = (await factory.Get<DnsRepository>().GetZoneByNameAsync("kortex.test"))!;
        Assert.Equal(3, (await factory.Get<DnsRepository>().GetZoneRecordsAsync(zone.Id)).Count);

        // The program's listeners: the DNS core port answers the seeded zone, the seeded port proxies to its backend.
        await ProgramListeners.StartAsync(factory);
        using var dns = new TcpClient();
        await dns.ConnectAsync(IPAddress.Loopback, int.Parse(KortexFactory.Settings["TorroZo:neurons:kortex:corePorts:dns"]!));
        var answer = await DnsTcpTests.Ask(dns.GetStream(), "www.kortex.test");
        Assert.Equal(IPAddress.Loopback, Assert.IsType<IPAddressResourceRecord>(Assert.Single(answer.AnswerRecords)).IPAddress);
        // The backend listens on the seeded proxy's first backend port. The request goes to the
        // proxy's listen port with the seeded domain as Host, so the body can only arrive through
        // the proxy.
        using var backend = new LiveHttpServer("seeded backend"u8.ToArray(), proxy.Backends[0].Port);
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{proxy.ListenPort}/") { Headers = { Host = proxy.Domain } };
        Assert.Equal("seeded backend", await (await new HttpClient().SendAsync(request)).Content.ReadAsStringAsync());

        var store = await StoreAsync();
        Assert.Contains("certificates www.kortex.test Requested", store);
        // The snapshot taken before the second initialization must equal the one taken after it,
        // so seeding adds nothing and changes no status that is already there.
        await factory.Get<BootstrapInitializationService>().InitializeAsync();
        Assert.Equal(store, await StoreAsync());
    }
}
