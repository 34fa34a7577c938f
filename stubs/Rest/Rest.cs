// Stand-in for the maker's queue client TorroZo.Rest (not served): only the two members that
// ConfigurationUpdateMessageHandler calls, written over RabbitMQ.Client. It connects to the broker named by
// the settings TorroZo:Kortex:RabbitMQ (Host, Port, Username, Password); messages travel as JSON.
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace TorroZo;

public class Rest(IConfiguration configuration, ILogger<Rest> logger) : IAsyncDisposable
{
    private readonly SemaphoreSlim _connecting = new(1, 1);
    private IConnection? _connection;

    /// <summary>
    /// Consumes the queue, bound to the exchange with the routing key (all declared if missing), handing each
    /// message to the handler: acknowledged when it returns true, else dropped. Runs until stop returns true or
    /// the token is cancelled; an unreachable broker throws.
    /// </summary>
    public async Task DomeAsync<T>(Func<T, Task<bool>> handler, Func<Task<bool>> stop, string exchange, string queue,
        string routingKey, ushort prefetchCount, bool durable, bool exclusive, bool autoDelete, string exchangeType,
        CancellationToken cancellationToken)
    {
        var connection = await ConnectAsync(cancellationToken);
        await using var channel = await connection.CreateChannelAsync(cancellationToken: cancellationToken);
        await DeclareAsync(channel, exchange, queue, routingKey, durable, exclusive, autoDelete, exchangeType);
        await channel.BasicQosAsync(0, prefetchCount, false, cancellationToken);

        var consumer = new AsyncEventingBasicConsumer(channel);
        consumer.ReceivedAsync += async (_, delivery) =>
        {
            var handled = false;
            try
            {
                var message = JsonSerializer.Deserialize<T>(delivery.Body.Span);
                handled = message != null && await handler(message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Message from queue {Queue} could not be handled", queue);
            }
            if (handled)
                await channel.BasicAckAsync(delivery.DeliveryTag, false);
            else
                await channel.BasicNackAsync(delivery.DeliveryTag, false, requeue: false);
        };
        await channel.BasicConsumeAsync(queue, autoAck: false, consumer, cancellationToken);

        while (!cancellationToken.IsCancellationRequested && !await stop())
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }

    /// <summary>
    /// Publishes the message to the exchange with the routing key, after declaring the exchange and the queue
    /// bound to it, so that it waits there for a consumer. True once the broker has confirmed it.
    /// </summary>
    public async Task<bool> QueuemeAsync(object message, string routingKey, string queue, string exchange,
        bool durable, bool exclusive, bool autoDelete, string exchangeType, bool persistent)
    {
        try
        {
            var connection = await ConnectAsync(CancellationToken.None);
            await using var channel = await connection.CreateChannelAsync(new CreateChannelOptions(true, true));
            await DeclareAsync(channel, exchange, queue, routingKey, durable, exclusive, autoDelete, exchangeType);
            var properties = new BasicProperties { ContentType = "application/json", Persistent = persistent };
            await channel.BasicPublishAsync(exchange, routingKey, false, properties,
                JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()));
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Message to exchange {Exchange} with routing key {RoutingKey} could not be published",
                exchange, routingKey);
            return false;
        }
    }

    private static async Task DeclareAsync(IChannel channel, string exchange, string queue, string routingKey,
        bool durable, bool exclusive, bool autoDelete, string exchangeType)
    {
        await channel.ExchangeDeclareAsync(exchange, exchangeType, durable);
        await channel.QueueDeclareAsync(queue, durable, exclusive, autoDelete);
        await channel.QueueBindAsync(queue, exchange, routingKey);
    }

    private async Task<IConnection> ConnectAsync(CancellationToken cancellationToken)
    {
        await _connecting.WaitAsync(cancellationToken);
        try
        {
            var settings = configuration.GetSection("TorroZo:Kortex:RabbitMQ");
            return _connection ??= await new ConnectionFactory
            {
                HostName = settings["Host"] ?? "localhost",
                Port = settings.GetValue("Port", 5672),
                UserName = settings["Username"] ?? ConnectionFactory.DefaultUser,
                Password = settings["Password"] ?? ConnectionFactory.DefaultPass
            }.CreateConnectionAsync(cancellationToken);
        }
        finally
        {
            _connecting.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection != null)
            await _connection.DisposeAsync();
    }
}
