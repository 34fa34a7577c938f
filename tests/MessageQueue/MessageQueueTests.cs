/*
 * Tests that configuration updates reach the program over a RabbitMQ broker and that polling takes
 * over when there is no broker. Publish sends an update on the same exchange, queue and routing
 * key the handler consumes. Served is the check most tests poll: it passes only once a proxy is
 * stored active and its port is live in both DynamicPortManager and DynamicKestrelService. Handler
 * builds a private ConfigurationUpdateMessageHandler from the shared services, with its own
 * configuration and an optional queue, so the fallback tests can start and stop it alone. All
 * tests read log lines through KortexFactory.Logs.Messages, so each message carries a fresh id or
 * domain.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Data.Repositories.Core.Infrastructure;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.LoadBalancing;
using TorroZo.Services.Kortex.Cdn;
using TorroZo.Services.Kortex.Dns;
using TorroZo.Services.Kortex.LoadBalancing;
using TorroZo.Services.Kortex.MessageQueue;
using TorroZo.Services.Kortex.Proxy;
using Messages = TorroZo.Services.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Tests.MessageQueue;

/// <summary>The configuration-update handler against the broker .ci/run starts (TorroZo:Kortex:RabbitMQ), and polling without one.</summary>
[Collection(ProgramCollection.Name)]
public class MessageQueueTests(KortexFactory factory)
{
    /// <summary>
    /// Exchange shared by Publish and by the queue the broker test binds.
    /// </summary>
    private const string Exchange = "torrozo.kortex.config";

    /// <summary>Publishes an update to the broker on the handler's exchange, queue and routing key of its kind.</summary>
    private async Task Publish(ConfigurationUpdateType type, string entityId, object? data = null)
    {
        // The type name loses its last seven characters and is lowercased: ProxyCreated gives
        // "proxy" and DnsUpdated gives "dns". "Updated" and "Deleted" are also seven letters, so
        // every suffix is cut the same way. The result is the queue name and the end of the
        // routing key, for example "kortex.config.dns".
        var area = type.ToString()[..^"Created".Length].ToLowerInvariant();
        // Data is JSON text, or an empty string when no payload is given, as for deletions.
        var message = new ConfigurationUpdateMessage { Type = type, EntityId = entityId, Data = data is null ? "" : JsonSerializer.Serialize(data) };
        // The publish call must report success, or the test fails before it waits for any effect.
        Assert.True(await factory.Get<TorroZo.Rest>().QueuemeAsync(message, $"kortex.config.{area}", area, Exchange, true, false, false, "direct", true));
    }

    /// <summary>
    /// All four conditions must hold: an active stored record, the same stored port, an active port
    /// in DynamicPortManager and a Kestrel endpoint. A record that is stored but not listening does
    /// not count as served.
    /// </summary>
    private async Task<bool> Served(ProxyConfiguration configuration)
        => (await factory.Get<ProxyRepository>().GetByIdAsync(configuration.Id)) is { Status: EntityStatus.Active } stored
           && stored.ListenPort == configuration.ListenPort
           && factory.Get<DynamicPortManager>().IsPortActive(configuration.ListenPort)
           && factory.Get<DynamicKestrelService>().GetDynamicEndpoints().ContainsKey(configuration.ListenPort);

    /// <summary>
    /// A null queue gives a handler with no broker connection, which the polling tests rely on.
    /// </summary>
    private ConfigurationUpdateMessageHandler Handler(IConfiguration configuration, TorroZo.Rest? queue = null) => new(
        factory.Get<ILogger<ConfigurationUpdateMessageHandler>>(), configuration, factory.Get<ProxyService>(), factory.Get<DnsService>(),
        factory.Get<CdnService>(), factory.Get<LoadBalancingService>(), factory.Get<ProxyRepository>(), queue);

    [Fact]
    public async Task A_proxy_configuration_published_to_the_broker_is_stored_and_served_on_its_port()
    {
        // FreePort supplies the listen port so the listener does not collide with other tests'
        // ports.
        var configuration = new ProxyConfiguration { Domain = "created.mq.test", ListenPort = LiveHttpServer.FreePort() };
        await Publish(ConfigurationUpdateType.ProxyCreated, configuration.Id, configuration);
        // Until keeps re-running Served until it passes, with 10 as the bound, because the
        // consumer handles the message asynchronously.
        await LiveHttpServer.Until(() => Served(configuration), 10);
    }

    [Fact]
    public async Task An_update_that_cannot_be_handled_is_reported_to_the_consumer_as_failed()
    {
        var id = DbObjectId.NewId().ToString();
        // The payload serializes to a JSON string, not an object, so it cannot be read as a proxy
        // configuration.
        await Publish(ConfigurationUpdateType.ProxyUpdated, id, "not a proxy configuration");
        await LiveHttpServer.Until(() => Task.FromResult(KortexFactory.Logs.Messages.Contains($"Error processing configuration message: ProxyUpdated for {id}")), 10);
        // This is checked only after the error line has appeared, so the handler has already given
        // up on the message and cannot log success later.
        Assert.DoesNotContain($"Processed configuration update: ProxyUpdated for {id}", KortexFactory.Logs.Messages);
    }

    [Fact]
    public async Task An_update_that_changes_the_port_stops_the_old_listener_and_serves_the_new_port()
    {
        var proxies = factory.Get<ProxyService>();
        var configuration = new ProxyConfiguration { Domain = "moved.mq.test", ListenPort = LiveHttpServer.FreePort() };
        // The proxy is created and started through the service directly, so a listener is running
        // on the old port before any message is sent.
        await proxies.CreateProxyConfigurationAsync(configuration);
        await proxies.StartProxyListenerAsync(configuration);
        var oldPort = configuration.ListenPort;
        await LiveHttpServer.Until(() => Served(configuration), 10);

        // The same configuration object with only its port changed becomes the update payload, so
        // the id matches the stored proxy.
        configuration.ListenPort = LiveHttpServer.FreePort();
        await Publish(ConfigurationUpdateType.ProxyUpdated, configuration.Id, configuration);
        await LiveHttpServer.Until(() => Served(configuration), 10);
        // By the time the new port is served, the port manager has already released the old one.
        Assert.False(factory.Get<DynamicPortManager>().IsPortActive(oldPort));
        // The old Kestrel endpoint is polled rather than asserted once, so its removal may finish
        // after the new port is served.
        await LiveHttpServer.Until(() => Task.FromResult(!factory.Get<DynamicKestrelService>().GetDynamicEndpoints().ContainsKey(oldPort)), 10);
    }

    [Fact]
    public async Task Each_message_type_reaches_its_service_and_the_change_is_served()
    {
        // DNS: a record changed in the store is answered once the update reloads the zones.
        var zone = new Zone { Name = "zone.mq.test", DefaultTtl = 60 };
        // The zone is registered with the resolver before the record is saved, so the first query
        // already finds it.
        await factory.Get<IDnsZoneResolver>().AddOrUpdateZoneAsync(zone);
        var record = new DnsRecord { ZoneId = zone.Id, Name = "www.zone.mq.test", Type = DnsRecordType.A, Value = "192.0.2.1", Ttl = 60 };
        await factory.Get<DnsRepository>().SaveRecordAsync(record);
        async Task<string?> Answer() => (await factory.Get<DnsService>().ProcessDnsQueryAsync(
            new DnsQuery { Id = 1, Name = "www.zone.mq.test", Type = DnsRecordType.A }, IPAddress.Parse("192.0.2.40"))).Records.SingleOrDefault()?.Value;
        // The first answer confirms the original value is served, so the later change can only
        // come from the reload.
        Assert.Equal("192.0.2.1", await Answer());
        record.Value = "192.0.2.2";
        // Saving straight to the repository sends no message, so without the published update the
        // old answer would remain.
        await factory.Get<DnsRepository>().SaveRecordAsync(record);
        await Publish(ConfigurationUpdateType.DnsUpdated, zone.Id, new Messages.DnsConfiguration { Id = zone.Id, Zone = zone.Name });
        await LiveHttpServer.Until(async () => await Answer() == "192.0.2.2", 10);

        // CDN: an endpoint is stored and served, then removed.
        var cdn = factory.Get<CdnService>();
        var endpointId = DbObjectId.NewId().ToString();
        await Publish(ConfigurationUpdateType.CdnCreated, endpointId, new Messages.CdnConfiguration { Id = endpointId, Endpoint = "cdn.mq.test", Origin = "http://origin.mq.test" });
        // ContinueWith turns a failed lookup into null, so the wait keeps polling while the
        // endpoint is not yet stored instead of throwing.
        await LiveHttpServer.Until(async () => (await cdn.GetCdnConfigurationAsync("cdn.mq.test").ContinueWith(t => t.IsCompletedSuccessfully ? t.Result.Origin : null)) == "http://origin.mq.test", 10);
        await Publish(ConfigurationUpdateType.CdnDeleted, endpointId);
        // Removal shows up as a lookup that fails with KeyNotFoundException, unwrapped from the
        // task's AggregateException.
        await LiveHttpServer.Until(() => cdn.GetCdnConfigurationAsync("cdn.mq.test").ContinueWith(t => t.Exception?.InnerException is KeyNotFoundException), 10);

        // Load balancing: targets changed in the store are handed out once the update reloads the configurations.
        var balancer = factory.Get<LoadBalancingService>();
        var balancing = new TorroZo.Common.Kortex.LoadBalancing.LoadBalancingConfiguration { Domain = "lb.mq.test", Targets = { new() { Host = "old.mq.test", Port = 80 } } };
        await factory.Get<LoadBalancingRepository>().SaveAsync(balancing);
        // The balancer serves the stored target before any update message is sent.
        Assert.Equal("old.mq.test", (await balancer.GetTargetsForDomainAsync("lb.mq.test"))!.Single().Host);
        balancing.Targets = [new() { Host = "new.mq.test", Port = 80 }];
        // The new target list goes only to the repository, so the balancer hands it out only after
        // the published update reloads it.
        await factory.Get<LoadBalancingRepository>().SaveAsync(balancing);
        await Publish(ConfigurationUpdateType.LoadBalancingUpdated, balancing.Id, new Messages.LoadBalancingConfiguration { Id = balancing.Id, Name = "lb.mq.test" });
        await LiveHttpServer.Until(async () => (await balancer.GetTargetsForDomainAsync("lb.mq.test"))!.Single().Host == "new.mq.test", 10);

        // Proxy deletion: the listener stops and the configuration is gone.
        var proxy = new ProxyConfiguration { Domain = "deleted.mq.test", ListenPort = LiveHttpServer.FreePort() };
        // A listener is started so there is something for the deletion to stop.
        await factory.Get<ProxyService>().StartProxyListenerAsync(proxy);
        await Publish(ConfigurationUpdateType.ProxyDeleted, proxy.Id);
        // The wait ends when the repository no longer returns the proxy; the port check after it
        // expects the listener to be gone by then.
        await LiveHttpServer.Until(async () => await factory.Get<ProxyRepository>().GetByIdAsync(proxy.Id) is null, 10);
        Assert.False(factory.Get<DynamicPortManager>().IsPortActive(proxy.ListenPort));
    }

    [Fact]
    public async Task A_sent_update_is_handled_from_the_local_channel_and_received_from_the_broker()
    {
        // The test connects to the broker with the same host, port and credentials the program
        // reads.
        var settings = factory.Get<IConfiguration>().GetSection("TorroZo:Kortex:RabbitMQ");
        await using var connection = await new ConnectionFactory
        {
            HostName = settings["Host"]!, Port = settings.GetValue<int>("Port"), UserName = settings["Username"]!, Password = settings["Password"]!
        }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // A declare with no name gets a queue named by the server. Binding it to the dns routing
        // key gives the test its own copy of each dns update, alongside the program's consumer.
        var queue = (await channel.QueueDeclareAsync()).QueueName;
        // The exchange is declared as direct and durable.
        await channel.ExchangeDeclareAsync(Exchange, "direct", true);
        await channel.QueueBindAsync(queue, Exchange, "kortex.config.dns");

        var id = DbObjectId.NewId().ToString();
        // The shared handler from the container sends the update, so it is the program's own
        // sending path under test.
        await factory.Get<ConfigurationUpdateMessageHandler>().SendConfigurationUpdateAsync(new ConfigurationUpdateMessage
        {
            Type = ConfigurationUpdateType.DnsUpdated, EntityId = id, Data = JsonSerializer.Serialize(new Messages.DnsConfiguration { Id = id, Zone = "sent.mq.test" })
        });

        BasicGetResult? delivery = null;
        // BasicGetAsync acknowledges on fetch and returns null while the queue is empty. The
        // assignment inside the lambda keeps the delivery that ended the wait.
        await LiveHttpServer.Until(async () => (delivery = await channel.BasicGetAsync(queue, true)) != null, 10);
        var received = JsonSerializer.Deserialize<ConfigurationUpdateMessage>(delivery!.Body.Span)!;
        Assert.Equal((ConfigurationUpdateType.DnsUpdated, id), (received.Type, received.EntityId));
        // Handled twice: once from the local channel, once by the program's consumer of the broker's dns queue.
        await LiveHttpServer.Until(() => Task.FromResult(
            KortexFactory.Logs.Messages.Count(m => m == $"Processing configuration update: DnsUpdated for {id}") == 2), 10);
    }

    [Fact]
    public async Task Without_a_broker_pending_proxy_configurations_are_applied_on_the_polling_interval()
    {
        // The configuration is saved as Pending straight to the repository, so no message
        // announces it.
        var configuration = new ProxyConfiguration { Domain = "pending.mq.test", ListenPort = LiveHttpServer.FreePort(), Status = EntityStatus.Pending };
        await factory.Get<ProxyRepository>().SaveAsync(configuration);
        // An empty host (an environment variable switching the setting off) names no broker, as the program decides.
        var emptyHost = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["TorroZo:Kortex:RabbitMQ:Host"] = "" }).Build();
        // NamesBrokerHost decides, as the program does, whether the handler gets a queue. With an
        // empty host it gets none.
        using var handler = Handler(emptyHost, Program.NamesBrokerHost(emptyHost) ? factory.Get<TorroZo.Rest>() : null);
        await handler.StartAsync(CancellationToken.None);
        // Checked right after StartAsync: the configuration is not yet served, so the later
        // success comes from a polling pass.
        Assert.False(await Served(configuration));
        // The bound is 40 here, larger than the 10 used elsewhere.
        await LiveHttpServer.Until(() => Served(configuration), 40);
        Assert.Contains("RabbitMQ not configured, falling back to polling mode", KortexFactory.Logs.Messages);
        // The handler is stopped so its polling loop does not outlive the test.
        await handler.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task A_broker_that_cannot_be_reached_falls_back_to_polling()
    {
        // The host is local and the port is a free one, so nothing listens there and connecting
        // fails.
        var unreachable = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["TorroZo:Kortex:RabbitMQ:Host"] = "127.0.0.1", ["TorroZo:Kortex:RabbitMQ:Port"] = LiveHttpServer.FreePort().ToString()
        }).Build();
        // The queue client is built from the unreachable settings, so the handler's consumers
        // cannot start.
        await using var queue = new TorroZo.Rest(unreachable, factory.Get<ILogger<TorroZo.Rest>>());
        using var handler = Handler(unreachable, queue);
        await handler.StartAsync(CancellationToken.None);
        // Success is the fallback log line; nothing else of the polling pass is checked here.
        await LiveHttpServer.Until(() => Task.FromResult(
            KortexFactory.Logs.Messages.Contains("Failed to start RabbitMQ consumers, falling back to polling mode")), 10);
        await handler.StopAsync(CancellationToken.None);
    }
}
