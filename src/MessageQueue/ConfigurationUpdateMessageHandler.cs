/*
 * Applies configuration changes for proxies, DNS zones, CDN endpoints and load balancing by
 * dispatching update messages to the matching service. As a hosted background service,
 * ExecuteAsync runs two loops side by side: one drains an in-process bounded channel, and the
 * other consumes four broker queues through the optional queue client. When that client is absent,
 * or a consumer fails, the second loop instead polls the proxy repository every 30 seconds. Every
 * path ends in HandleConfigurationUpdateAsync, which picks a create/update or delete handler by
 * message type. SendConfigurationUpdateAsync is the producer side: it writes to the channel and,
 * when a queue client exists, also publishes to the exchange with a routing key chosen by type.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Data.Repositories.Core.Infrastructure;
using TorroZo.Services.Kortex.Cdn;
using TorroZo.Services.Kortex.Dns;
using TorroZo.Services.Kortex.LoadBalancing;
using TorroZo.Services.Kortex.Proxy;
using System.Threading.Channels;

namespace TorroZo.Services.Kortex.MessageQueue;

/// <summary>
/// Message handler for configuration updates using polling or RabbitMQ
/// </summary>
public class ConfigurationUpdateMessageHandler : BackgroundService, IOEliteService
{
    private readonly ILogger<ConfigurationUpdateMessageHandler> _logger;
    private readonly IConfiguration _configuration;
    private readonly ProxyService _proxyService;
    private readonly DnsService _dnsService;
    private readonly CdnService _cdnService;
    private readonly LoadBalancingService _loadBalancingService;
    private readonly ProxyRepository _proxyRepository;
    /// <summary>
    /// Bounded to 10,000 queued messages; with FullMode.Wait a writer awaits free space instead of
    /// dropping, so SendConfigurationUpdateAsync can stall when the reader falls behind. Only
    /// ProcessMessagesAsync reads it, and nothing in this class completes the writer, so the read
    /// loop ends only on cancellation.
    /// </summary>
    private readonly Channel<ConfigurationUpdateMessage> _messageChannel;
    private readonly ChannelWriter<ConfigurationUpdateMessage> _messageWriter;
    /// <summary>
    /// Optional queue client; when null, consumption uses polling and SendConfigurationUpdateAsync
    /// only writes to the local channel.
    /// </summary>
    private readonly TorroZo.Rest? _restmeQueue;
    
    /// <summary>
    /// The channel is created here rather than in ExecuteAsync, so SendConfigurationUpdateAsync can
    /// be called before reading starts; messages wait in the channel until then. restmeQueue
    /// defaults to null, which selects polling mode.
    /// </summary>
    public ConfigurationUpdateMessageHandler(
        ILogger<ConfigurationUpdateMessageHandler> logger,
        IConfiguration configuration,
        ProxyService proxyService,
        DnsService dnsService,
        CdnService cdnService,
        LoadBalancingService loadBalancingService,
        ProxyRepository proxyRepository,
        TorroZo.Rest? restmeQueue = null)
    {
        _logger = logger;
        _configuration = configuration;
        _proxyService = proxyService;
        _dnsService = dnsService;
        _cdnService = cdnService;
        _loadBalancingService = loadBalancingService;
        _proxyRepository = proxyRepository;
        _restmeQueue = restmeQueue;
        
        // Create a channel for message processing
        var channelOptions = new BoundedChannelOptions(10000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        };
        _messageChannel = Channel.CreateBounded<ConfigurationUpdateMessage>(channelOptions);
        _messageWriter = _messageChannel.Writer;
    }
    
    /// <summary>
    /// Only writes two log lines and touches no state, so it has no ordering requirement relative
    /// to ExecuteAsync.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Configuration Update Message Handler...");
        _logger.LogInformation("Configuration Update Message Handler initialized successfully");
        await Task.CompletedTask;
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Configuration Update Message Handler started");
        
        // Start both local channel processing and RabbitMQ consumer tasks
        var channelTask = ProcessMessagesAsync(stoppingToken);
        var rabbitMqTask = StartRabbitMqConsumerAsync(stoppingToken);
        
        // WhenAny completes as soon as either loop ends and does not rethrow that loop's
        // exception; the other task keeps running and is not awaited here. The channel loop ends
        // only on cancellation, while the queue loop can also end when all four consumers return
        // normally.
        await Task.WhenAny(channelTask, rabbitMqTask);
    }
    
    /// <summary>
    /// Process configuration update messages
    /// </summary>
    private async Task ProcessMessagesAsync(CancellationToken cancellationToken)
    {
        // ReadAllAsync waits for items and throws OperationCanceledException when the token fires,
        // which ends this loop as a cancelled task.
        await foreach (var message in _messageChannel.Reader.ReadAllAsync(cancellationToken))
        {
            // Each message is isolated: a failure is logged and the loop moves on. The handlers
            // log and rethrow, so one failure produces two error entries, the handler's and this
            // one.
            try
            {
                await HandleConfigurationUpdateAsync(message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing configuration update message: {MessageType}", message.Type);
            }
        }
    }
    
    /// <summary>
    /// Start RabbitMQ consumer for configuration updates
    /// </summary>
    private async Task StartRabbitMqConsumerAsync(CancellationToken cancellationToken)
    {
        // Without a queue client this call does not return until polling stops at cancellation,
        // which keeps ExecuteAsync's WhenAny pending.
        if (_restmeQueue == null)
        {
            _logger.LogWarning("RabbitMQ not configured, falling back to polling mode");
            await StartPollingModeAsync(cancellationToken);
            return;
        }
        
        try
        {
            _logger.LogInformation("Starting RabbitMQ consumer for configuration updates using Restme pattern");
            
            // With QueuePrefix unset the prefix is "kortex", giving routing keys such as
            // kortex.config.proxy; all four queues share one exchange and differ only in queue
            // name and routing key.
            var rabbitMqConfig = _configuration.GetSection("TorroZo:Kortex:RabbitMQ");
            var queuePrefix = rabbitMqConfig.GetValue("QueuePrefix", "kortex");
            
            // All four consumers start at once, and this await only completes when every one has
            // returned. A failure in one consumer is logged inside its own lambda and does not
            // stop the others; it is then rethrown, so that the set ends in the fallback below.
            await Task.WhenAll(new[]
            {
                (RoutingKey: $"{queuePrefix}.config.proxy", ExchangeName: "torrozo.kortex.config", QueueName: "proxy"),
                (RoutingKey: $"{queuePrefix}.config.dns", ExchangeName: "torrozo.kortex.config", QueueName: "dns"),
                (RoutingKey: $"{queuePrefix}.config.cdn", ExchangeName: "torrozo.kortex.config", QueueName: "cdn"),
                (RoutingKey: $"{queuePrefix}.config.loadbalancing", ExchangeName: "torrozo.kortex.config", QueueName: "loadbalancing")
            }.Select(async config =>
            {
                try
                {
                    _logger.LogInformation("Starting consumer for queue: {QueueName}", config.QueueName);
                    
                    // The first delegate passes each received message to
                    // ProcessConfigurationMessage and hands back its true/false result; the second
                    // reports whether the stop token has fired. These routing keys and queue names
                    // line up with the ones SendConfigurationUpdateAsync publishes with, apart
                    // from its general fallback.
                    await _restmeQueue.DomeAsync<ConfigurationUpdateMessage>(
                        async message => await ProcessConfigurationMessage(message),
                        () => Task.FromResult(cancellationToken.IsCancellationRequested),
                        config.ExchangeName,
                        config.QueueName,
                        config.RoutingKey,
                        10, // Low prefetch for real-time processing
                        true,
                        false,
                        false,
                        "direct",
                        cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in consumer for queue: {QueueName}", config.QueueName);
                    // Rethrowing faults the WhenAll task, which is what sends control to the
                    // polling fallback once the other consumers have also ended.
                    throw;
                }
            }));
        }
        catch (Exception ex)
        {
            // Reached when a consumer failed (e.g. the broker cannot be reached). The handler then
            // switches to polling for the rest of the service's lifetime.
            _logger.LogError(ex, "Failed to start RabbitMQ consumers, falling back to polling mode");
            // Awaiting WhenAll rethrows only the first consumer exception, so the log above
            // records one failure while the rest were logged in their own lambdas. If all four
            // consumers return without error, the method ends and no polling starts.
            await StartPollingModeAsync(cancellationToken);
        }
    }
    
    /// <summary>
    /// Process a single configuration message
    /// </summary>
    private async Task<bool> ProcessConfigurationMessage(ConfigurationUpdateMessage message)
    {
        // Turns exceptions into a false result so the consumer receives a status rather than an
        // exception; a payload that deserializes to null is logged by its handler but still counts
        // as true here.
        try
        {
            _logger.LogDebug("Processing configuration update message: {Type} for {EntityId}", 
                message.Type, message.EntityId);
            
            await HandleConfigurationUpdateAsync(message);
            
            _logger.LogInformation("Processed configuration update: {Type} for {EntityId}", 
                message.Type, message.EntityId);
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing configuration message: {Type} for {EntityId}", 
                message.Type, message.EntityId);
            return false;
        }
    }
    
    /// <summary>
    /// Start polling mode as fallback
    /// </summary>
    private async Task StartPollingModeAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting polling mode for configuration updates");
        
        while (!cancellationToken.IsCancellationRequested)
        {
            // Each cycle waits 30 seconds before checking, so the first check runs 30 seconds
            // after polling starts; cancellation during that wait throws
            // OperationCanceledException and breaks the loop.
            try
            {
                // Check for pending configuration updates in the database
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                await CheckForPendingUpdatesAsync();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in polling mode");
                // This 60-second back-off sits outside the try, so cancellation during it leaves
                // the method with OperationCanceledException instead of through the break above.
                await Task.Delay(TimeSpan.FromSeconds(60), cancellationToken);
            }
        }
    }
    
    /// <summary>
    /// Handle configuration update message
    /// </summary>
    private async Task HandleConfigurationUpdateAsync(ConfigurationUpdateMessage message)
    {
        _logger.LogInformation("Processing configuration update: {Type} for {EntityId}", 
            message.Type, message.EntityId);
            
        // Created and Updated share one handler per entity kind, so for proxies the type does not
        // decide whether to create; the handler decides from the repository. Unknown types are
        // logged and ignored without throwing, which ProcessConfigurationMessage then reports as
        // success.
        switch (message.Type)
        {
            case ConfigurationUpdateType.ProxyCreated:
            case ConfigurationUpdateType.ProxyUpdated:
                await HandleProxyUpdateAsync(message);
                break;
                
            case ConfigurationUpdateType.ProxyDeleted:
                await HandleProxyDeletionAsync(message);
                break;
                
            case ConfigurationUpdateType.DnsCreated:
            case ConfigurationUpdateType.DnsUpdated:
                await HandleDnsUpdateAsync(message);
                break;
                
            case ConfigurationUpdateType.DnsDeleted:
                await HandleDnsDeletionAsync(message);
                break;
                
            case ConfigurationUpdateType.CdnCreated:
            case ConfigurationUpdateType.CdnUpdated:
                await HandleCdnUpdateAsync(message);
                break;
                
            case ConfigurationUpdateType.CdnDeleted:
                await HandleCdnDeletionAsync(message);
                break;
                
            case ConfigurationUpdateType.LoadBalancingCreated:
            case ConfigurationUpdateType.LoadBalancingUpdated:
                await HandleLoadBalancingUpdateAsync(message);
                break;
                
            case ConfigurationUpdateType.LoadBalancingDeleted:
                await HandleLoadBalancingDeletionAsync(message);
                break;
                
            default:
                _logger.LogWarning("Unknown configuration update type: {Type}", message.Type);
                break;
        }
    }
    
    /// <summary>
    /// Handle proxy configuration update
    /// </summary>
    private async Task HandleProxyUpdateAsync(ConfigurationUpdateMessage message)
    {
        try
        {
            // Malformed Data throws JsonException, which the catch below logs and rethrows; a JSON
            // null yields null and returns without raising an error.
            var proxyConfig = System.Text.Json.JsonSerializer.Deserialize<ProxyConfiguration>(message.Data);
            if (proxyConfig == null)
            {
                _logger.LogError("Failed to deserialize proxy configuration from message");
                return;
            }
            
            // Get existing configuration to check if port changed
            var existingConfig = await _proxyRepository.GetByIdAsync(proxyConfig.Id);
            
            // The lookup uses the Id inside the payload, not message.EntityId. No stored record
            // means a create followed by starting its listener, whatever the message type said.
            if (existingConfig == null)
            {
                // New configuration
                await _proxyService.CreateProxyConfigurationAsync(proxyConfig);
                await _proxyService.StartProxyListenerAsync(proxyConfig);
                _logger.LogInformation("Created new proxy configuration for {Domain}:{Port}", 
                    proxyConfig.Domain, proxyConfig.ListenPort);
            }
            else
            {
                // Update existing configuration
                if (existingConfig.ListenPort != proxyConfig.ListenPort)
                {
                    // The old listener is stopped using the stored record, so the old port is the
                    // one released. Example: stored 8080 and incoming 8443 stops 8080, saves, then
                    // starts 8443. With an unchanged port the running listener is not stopped, and
                    // StartProxyListenerAsync is still called with the new configuration.
                    await _proxyService.StopProxyListenerAsync(existingConfig);
                }
                
                await _proxyService.UpdateProxyConfigurationAsync(proxyConfig);
                await _proxyService.StartProxyListenerAsync(proxyConfig);
                _logger.LogInformation("Updated proxy configuration for {Domain}:{Port}", 
                    proxyConfig.Domain, proxyConfig.ListenPort);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling proxy update for {EntityId}", message.EntityId);
            throw;
        }
    }
    
    /// <summary>
    /// Handle proxy configuration deletion
    /// </summary>
    private async Task HandleProxyDeletionAsync(ConfigurationUpdateMessage message)
    {
        try
        {
            // Deletion has no payload to read, so it uses message.EntityId; a record that is not
            // found is skipped without logging, so a repeated delete message does nothing.
            var configId = new DbObjectId(message.EntityId);
            var existingConfig = await _proxyRepository.GetByIdAsync(configId);
            
            if (existingConfig != null)
            {
                // The listener is stopped before the record is deleted, using the stored domain
                // and port.
                await _proxyService.StopProxyListenerAsync(existingConfig);
                await _proxyService.DeleteProxyConfigurationAsync(configId);
                _logger.LogInformation("Deleted proxy configuration for {Domain}:{Port}", 
                    existingConfig.Domain, existingConfig.ListenPort);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling proxy deletion for {EntityId}", message.EntityId);
            throw;
        }
    }
    
    /// <summary>
    /// Handle DNS configuration update
    /// </summary>
    private async Task HandleDnsUpdateAsync(ConfigurationUpdateMessage message)
    {
        try
        {
            _logger.LogInformation("DNS configuration update received for {EntityId}", message.EntityId);
            
            // No existing-record lookup is done here; create and update messages both go straight
            // to UpdateZoneConfigurationAsync.
            var dnsConfig = System.Text.Json.JsonSerializer.Deserialize<Configuration.DnsConfiguration>(message.Data);
            
            if (dnsConfig == null)
            {
                _logger.LogError("Failed to deserialize DNS configuration from message");
                return;
            }
            
            // Update DNS configuration through the service
            await _dnsService.UpdateZoneConfigurationAsync(dnsConfig);
            
            // The refresh below runs only after the update succeeded; if the update throws, the
            // refresh is skipped and the exception is rethrown.
            _logger.LogInformation("Updated DNS configuration for zone {Zone}", dnsConfig.Zone);
            
            // Trigger configuration refresh to ensure all components are updated
            await _dnsService.RefreshConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling DNS update for {EntityId}", message.EntityId);
            throw;
        }
    }
    
    /// <summary>
    /// Handle DNS configuration deletion
    /// </summary>
    private async Task HandleDnsDeletionAsync(ConfigurationUpdateMessage message)
    {
        try
        {
            _logger.LogInformation("DNS configuration deletion received for {EntityId}", message.EntityId);
            
            // The raw EntityId string is passed as is, unlike proxy deletion, which wraps it in
            // DbObjectId; no existence check is made, and the refresh below runs only if removal
            // did not throw.
            await _dnsService.RemoveZoneConfigurationAsync(message.EntityId);
            
            _logger.LogInformation("Removed DNS configuration for entity {EntityId}", message.EntityId);
            
            // Trigger configuration refresh to ensure all components are updated
            await _dnsService.RefreshConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling DNS deletion for {EntityId}", message.EntityId);
            throw;
        }
    }
    
    /// <summary>
    /// Handle CDN configuration update
    /// </summary>
    private async Task HandleCdnUpdateAsync(ConfigurationUpdateMessage message)
    {
        try
        {
            _logger.LogInformation("CDN configuration update received for {EntityId}", message.EntityId);
            
            // Same sequence as the DNS update: deserialize, update, then refresh; a JSON null
            // returns before either service call.
            var cdnConfig = System.Text.Json.JsonSerializer.Deserialize<Configuration.CdnConfiguration>(message.Data);
            
            if (cdnConfig == null)
            {
                _logger.LogError("Failed to deserialize CDN configuration from message");
                return;
            }
            
            // Update CDN configuration through the service
            await _cdnService.UpdateEndpointConfigurationAsync(cdnConfig);
            
            _logger.LogInformation("Updated CDN configuration for endpoint {Endpoint}", cdnConfig.Endpoint);
            
            // Trigger configuration refresh to ensure all components are updated
            await _cdnService.RefreshConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling CDN update for {EntityId}", message.EntityId);
            throw;
        }
    }
    
    /// <summary>
    /// Handle CDN configuration deletion
    /// </summary>
    private async Task HandleCdnDeletionAsync(ConfigurationUpdateMessage message)
    {
        try
        {
            _logger.LogInformation("CDN configuration deletion received for {EntityId}", message.EntityId);
            
            // As with DNS deletion, removal uses the raw EntityId and the refresh runs only if
            // removal succeeded.
            await _cdnService.RemoveEndpointConfigurationAsync(message.EntityId);
            
            _logger.LogInformation("Removed CDN configuration for entity {EntityId}", message.EntityId);
            
            // Trigger configuration refresh to ensure all components are updated
            await _cdnService.RefreshConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling CDN deletion for {EntityId}", message.EntityId);
            throw;
        }
    }
    
    /// <summary>
    /// Handle Load Balancing configuration update
    /// </summary>
    private async Task HandleLoadBalancingUpdateAsync(ConfigurationUpdateMessage message)
    {
        try
        {
            _logger.LogInformation("Load Balancing configuration update received for {EntityId}", message.EntityId);
            
            // Same deserialize, update, refresh sequence as DNS and CDN; a JSON null returns
            // before either service call.
            var lbConfig = System.Text.Json.JsonSerializer.Deserialize<Configuration.LoadBalancingConfiguration>(message.Data);
            
            if (lbConfig == null)
            {
                _logger.LogError("Failed to deserialize Load Balancing configuration from message");
                return;
            }
            
            // Update Load Balancing configuration through the service
            await _loadBalancingService.UpdateConfigurationAsync(lbConfig);
            
            _logger.LogInformation("Updated Load Balancing configuration for {ConfigName}", lbConfig.Name);
            
            // Trigger configuration refresh to ensure all components are updated
            await _loadBalancingService.RefreshConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Load Balancing update for {EntityId}", message.EntityId);
            throw;
        }
    }
    
    /// <summary>
    /// Handle Load Balancing configuration deletion
    /// </summary>
    private async Task HandleLoadBalancingDeletionAsync(ConfigurationUpdateMessage message)
    {
        try
        {
            _logger.LogInformation("Load Balancing configuration deletion received for {EntityId}", message.EntityId);
            
            // Removal by the raw EntityId, with the refresh skipped if removal throws.
            await _loadBalancingService.RemoveConfigurationAsync(message.EntityId);
            
            _logger.LogInformation("Removed Load Balancing configuration for entity {EntityId}", message.EntityId);
            
            // Trigger configuration refresh to ensure all components are updated
            await _loadBalancingService.RefreshConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Load Balancing deletion for {EntityId}", message.EntityId);
            throw;
        }
    }
    
    /// <summary>
    /// Check for pending configuration updates (polling mode)
    /// </summary>
    private async Task CheckForPendingUpdatesAsync()
    {
        try
        {
            // Only proxy records are polled; DNS, CDN and load-balancing changes reach this
            // instance only through the channel or the queue consumers.
            _logger.LogTrace("Checking for pending configuration updates");
            
            // Check for any pending proxy configuration updates
            var pendingProxyUpdates = await _proxyRepository.GetPendingUpdatesAsync();
            
            foreach (var update in pendingProxyUpdates)
            {
                // Each pending record is serialized to JSON as a ProxyUpdated message, which
                // HandleProxyUpdateAsync deserializes back into ProxyConfiguration; whether it
                // creates or updates is decided by the repository lookup there.
                var message = new ConfigurationUpdateMessage
                {
                    Type = ConfigurationUpdateType.ProxyUpdated,
                    EntityId = (string)update.Id,
                    Data = System.Text.Json.JsonSerializer.Serialize(update),
                    Timestamp = DateTime.UtcNow
                };
                
                try
                {
                    await HandleConfigurationUpdateAsync(message);
                }
                catch (Exception)
                {
                    // Logged by its handler; the remaining pending updates still run.
                }
            }
            
            // The count covers every record fetched, including any whose handler threw, so 5
            // fetched with 1 failure still logs 5.
            if (pendingProxyUpdates.Any())
            {
                _logger.LogInformation("Processed {Count} pending configuration updates", 
                    pendingProxyUpdates.Count());
            }
        }
        catch (Exception ex)
        {
            // Errors from fetching are logged and swallowed, so the polling loop just waits for
            // its next cycle.
            _logger.LogError(ex, "Error checking for pending configuration updates");
        }
    }
    
    /// <summary>
    /// Send a configuration update message
    /// </summary>
    public async Task SendConfigurationUpdateAsync(ConfigurationUpdateMessage message)
    {
        // Always write to local channel for immediate processing
        await _messageWriter.WriteAsync(message);
        
        // Also send to RabbitMQ if available
        if (_restmeQueue != null)
        {
            // The channel write above completes before publishing, so local processing is queued
            // even when publishing fails; with 10,000 messages already waiting, that write awaits
            // free space.
            var rabbitMqConfig = _configuration.GetSection("TorroZo:Kortex:RabbitMQ");
            var queuePrefix = rabbitMqConfig.GetValue("QueuePrefix", "kortex");
            
            // Determine routing key based on message type
            var (routingKey, queueName) = message.Type switch
            {
                ConfigurationUpdateType.ProxyCreated or ConfigurationUpdateType.ProxyUpdated or ConfigurationUpdateType.ProxyDeleted 
                    => ($"{queuePrefix}.config.proxy", "proxy"),
                ConfigurationUpdateType.DnsCreated or ConfigurationUpdateType.DnsUpdated or ConfigurationUpdateType.DnsDeleted 
                    => ($"{queuePrefix}.config.dns", "dns"),
                ConfigurationUpdateType.CdnCreated or ConfigurationUpdateType.CdnUpdated or ConfigurationUpdateType.CdnDeleted 
                    => ($"{queuePrefix}.config.cdn", "cdn"),
                ConfigurationUpdateType.LoadBalancingCreated or ConfigurationUpdateType.LoadBalancingUpdated or ConfigurationUpdateType.LoadBalancingDeleted 
                    => ($"{queuePrefix}.config.loadbalancing", "loadbalancing"),
                _ => ($"{queuePrefix}.config.general", "general")
            };
            
            // Example: with prefix kortex, DnsDeleted maps to (kortex.config.dns, dns). Types
            // outside the four families go to the general queue, for which
            // StartRabbitMqConsumerAsync starts no consumer. A false result is only logged as a
            // warning, while an exception from this call is not caught here and reaches the
            // caller.
            var success = await _restmeQueue.QueuemeAsync(
                message, 
                routingKey,
                queueName,
                "torrozo.kortex.config",
                true,
                false,
                false,
                "direct",
                true);
            
            if (success)
            {
                _logger.LogDebug("Configuration update message sent to RabbitMQ: {Type} for {EntityId}", 
                    message.Type, message.EntityId);
            }
            else
            {
                _logger.LogWarning("Failed to send configuration update message to RabbitMQ: {Type} for {EntityId}", 
                    message.Type, message.EntityId);
            }
        }
    }
}

/// <summary>
/// Payload for both the channel and the queue. Data holds JSON whose shape depends on Type: a
/// ProxyConfiguration for proxy create/update, and the DNS, CDN or load-balancing configuration for
/// theirs; deletion handlers read only EntityId.
/// </summary>
public class ConfigurationUpdateMessage
{
    /// <summary>
    /// required makes object initializers set EntityId and Data; the compiler enforces this, not a
    /// runtime check.
    /// </summary>
    public required string EntityId { get; set; }
    public ConfigurationUpdateType Type { get; set; }
    public required string Data { get; set; }
    /// <summary>
    /// Defaults to the construction time in UTC; the polling path also sets it to UtcNow
    /// explicitly.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Source { get; set; } = "MessageQueue";
}
