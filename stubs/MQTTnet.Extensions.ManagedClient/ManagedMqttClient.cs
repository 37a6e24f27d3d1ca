/*
 * Stand-in for the MQTTnet 4 package MQTTnet.Extensions.ManagedClient, which is not served for
 * MQTTnet 5. It holds only the members RalsaVex calls and hands the work on to the served MQTTnet 5
 * client: StartAsync connects in the background and tries again after the reconnect delay while
 * the connection is down; enqueued messages wait in a queue and are published while connected;
 * subscriptions are kept and made again at each connect. The queue has no size limit, as in the
 * package by default, so the overflow strategy is kept but never comes into play.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace MQTTnet.Extensions.ManagedClient
{
    public class MqttFactory
    {
        public IManagedMqttClient CreateManagedMqttClient()
        {
            return new ManagedMqttClient(new MqttClientFactory().CreateMqttClient());
        }
    }

    public interface IManagedMqttClient
    {
        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        bool IsConnected { get; }
        bool IsStarted { get; }
        Task StartAsync(ManagedMqttClientOptions options);
        Task StopAsync();
        Task EnqueueAsync(MqttApplicationMessage applicationMessage);
        Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel);
    }

    public class ManagedMqttClientOptions
    {
        public MqttClientOptions ClientOptions { get; set; }
        public TimeSpan AutoReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
        public MqttPendingMessagesOverflowStrategy PendingMessagesOverflowStrategy { get; set; } = MqttPendingMessagesOverflowStrategy.DropNewMessage;
    }

    public class ManagedMqttClientOptionsBuilder
    {
        private readonly ManagedMqttClientOptions _options = new ManagedMqttClientOptions();

        public ManagedMqttClientOptionsBuilder WithClientOptions(MqttClientOptions options)
        {
            _options.ClientOptions = options;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithAutoReconnectDelay(TimeSpan delay)
        {
            _options.AutoReconnectDelay = delay;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithPendingMessagesOverflowStrategy(MqttPendingMessagesOverflowStrategy strategy)
        {
            _options.PendingMessagesOverflowStrategy = strategy;
            return this;
        }

        public ManagedMqttClientOptions Build()
        {
            return _options;
        }
    }

    public class ManagedMqttClient : IManagedMqttClient
    {
        private readonly IMqttClient _client;
        private readonly ConcurrentQueue<MqttApplicationMessage> _pending = new ConcurrentQueue<MqttApplicationMessage>();
        private readonly ConcurrentDictionary<string, MqttQualityOfServiceLevel> _subscriptions = new ConcurrentDictionary<string, MqttQualityOfServiceLevel>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private ManagedMqttClientOptions _options;
        private CancellationTokenSource _cancellation;
        private Task _loop;
        private volatile bool _subscriptionsChanged;

        public ManagedMqttClient(IMqttClient client)
        {
            _client = client;
        }

        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync
        {
            add { _client.ConnectedAsync += value; }
            remove { _client.ConnectedAsync -= value; }
        }

        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync
        {
            add { _client.DisconnectedAsync += value; }
            remove { _client.DisconnectedAsync -= value; }
        }

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync
        {
            add { _client.ApplicationMessageReceivedAsync += value; }
            remove { _client.ApplicationMessageReceivedAsync -= value; }
        }

        public bool IsConnected => _client.IsConnected;

        public bool IsStarted => _cancellation != null;

        /// <summary>
        /// Options are not checked here, unlike the package, which throws ArgumentNullException for
        /// null options and ArgumentException when ClientOptions is not set; in this stub
        /// StartAsync returns normally and a missing value shows up only inside the background
        /// loop.
        /// </summary>
        public Task StartAsync(ManagedMqttClientOptions options)
        {
            if (_cancellation != null)
            {
                throw new InvalidOperationException("The managed client is already started.");
            }
            _options = options;
            _cancellation = new CancellationTokenSource();
            _loop = Task.Run(() => RunAsync(_cancellation.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            var cancellation = _cancellation;
            if (cancellation == null)
            {
                return;
            }
            cancellation.Cancel();
            await _loop;
            _cancellation = null;
            if (_client.IsConnected)
            {
                await _client.DisconnectAsync(new MqttClientDisconnectOptions(), CancellationToken.None);
            }
        }

        public Task EnqueueAsync(MqttApplicationMessage applicationMessage)
        {
            _pending.Enqueue(applicationMessage);
            _signal.Release();
            return Task.CompletedTask;
        }

        public Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            _subscriptions[topic] = qualityOfServiceLevel;
            _subscriptionsChanged = true;
            _signal.Release();
            return Task.CompletedTask;
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!_client.IsConnected)
                    {
                        await _client.ConnectAsync(_options.ClientOptions, token);
                        _subscriptionsChanged = true;
                    }
                    if (_subscriptionsChanged && !_subscriptions.IsEmpty)
                    {
                        _subscriptionsChanged = false;
                        var subscribe = new MqttClientSubscribeOptionsBuilder();
                        foreach (var subscription in _subscriptions)
                        {
                            subscribe.WithTopicFilter(subscription.Key, subscription.Value);
                        }
                        await _client.SubscribeAsync(subscribe.Build(), token);
                    }
                    while (_client.IsConnected && _pending.TryPeek(out var message))
                    {
                        await _client.PublishAsync(message, token);
                        _pending.TryDequeue(out _);
                    }
                    await _signal.WaitAsync(TimeSpan.FromSeconds(1), token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception)
                {
                    try
                    {
                        await Task.Delay(_options.AutoReconnectDelay, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }
    }
}

namespace MQTTnet.Client
{
    /// <summary>
    /// The MQTTnet 4 option shortcuts that MQTTnet 5 no longer has, mapped onto its builders.
    /// </summary>
    public static class MqttClientOptionsBuilderExtensions
    {
        public static MqttClientOptionsBuilder WithTls(this MqttClientOptionsBuilder builder)
        {
            return builder.WithTlsOptions(tls => tls.UseTls());
        }

        public static MqttClientOptionsBuilder WithWebSocketServer(this MqttClientOptionsBuilder builder, string uri)
        {
            return builder.WithWebSocketServer(webSocket => webSocket.WithUri(uri));
        }
    }
}
