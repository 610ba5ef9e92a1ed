// Stand-in for MQTTnet.Extensions.ManagedClient: a client that keeps itself connected on top of an
// MQTTnet 5 client. After StartAsync it connects, retries every AutoReconnectDelay after a failure or
// a lost connection, sends its subscriptions again on every connect, and publishes queued messages
// whenever a connection is up.
using System.Collections.Concurrent;

namespace MQTTnet.Extensions.ManagedClient
{
    /// <summary>
    /// Offers fewer members than the library's IManagedMqttClient, which also has UnsubscribeAsync
    /// and events such as ApplicationMessageProcessedAsync; here EnqueueAsync and SubscribeAsync
    /// take plain strings, where the library's interface takes message and topic filter objects.
    /// </summary>
    public interface IManagedMqttClient : IDisposable
    {
        IMqttClient InternalClient { get; }
        bool IsConnected { get; }
        bool IsStarted { get; }
        int PendingApplicationMessagesCount { get; }

        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        event Func<ConnectingFailedEventArgs, Task> ConnectingFailedAsync;
        event Func<EventArgs, Task> ConnectionStateChangedAsync;

        Task StartAsync(ManagedMqttClientOptions options);
        Task StopAsync(bool cleanDisconnect = true);
        Task EnqueueAsync(string topic, string payload);
        Task SubscribeAsync(string topic);
    }

    /// <summary>
    /// Carries only the exception, while the library's ConnectingFailedEventArgs also holds the
    /// ConnectResult of the failed attempt.
    /// </summary>
    public class ConnectingFailedEventArgs : EventArgs
    {
        public ConnectingFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Holds only the client options and the reconnect delay, with the library's 5-second default.
    /// The library's options also cover pending-message storage, a queue limit with an overflow
    /// strategy and a connection check interval, so here the queue lives only in memory and has no
    /// limit.
    /// </summary>
    public class ManagedMqttClientOptions
    {
        public MqttClientOptions ClientOptions { get; set; }
        public TimeSpan AutoReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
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

        public ManagedMqttClientOptions Build() =>
            _options.ClientOptions == null ? throw new InvalidOperationException("The client options are not set.") : _options;
    }

    public static class MqttFactoryExtensions
    {
        public static IManagedMqttClient CreateManagedMqttClient(this MqttClientFactory factory) =>
            new ManagedMqttClient(factory.CreateMqttClient());
    }

    public class ManagedMqttClient : IManagedMqttClient
    {
        private readonly ConcurrentQueue<MqttApplicationMessage> _pending = new ConcurrentQueue<MqttApplicationMessage>();
        private readonly HashSet<string> _subscriptions = new HashSet<string>();
        private readonly ConcurrentQueue<string> _newSubscriptions = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0);
        private ManagedMqttClientOptions _options;
        private CancellationTokenSource _stop;
        private Task _loop;

        public ManagedMqttClient(IMqttClient internalClient)
        {
            InternalClient = internalClient;
            InternalClient.ApplicationMessageReceivedAsync += e => RaiseAsync(ApplicationMessageReceivedAsync, e);
            InternalClient.ConnectedAsync += async e =>
            {
                await RaiseAsync(ConnectedAsync, e);
                await RaiseAsync(ConnectionStateChangedAsync, EventArgs.Empty);
            };
            InternalClient.DisconnectedAsync += async e =>
            {
                _wake.Release();
                await RaiseAsync(DisconnectedAsync, e);
                if (e.ClientWasConnected) await RaiseAsync(ConnectionStateChangedAsync, EventArgs.Empty);
            };
        }

        public IMqttClient InternalClient { get; }
        public bool IsConnected => InternalClient.IsConnected;
        public bool IsStarted => _loop != null && !_loop.IsCompleted;
        public int PendingApplicationMessagesCount => _pending.Count;

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        public event Func<ConnectingFailedEventArgs, Task> ConnectingFailedAsync;
        public event Func<EventArgs, Task> ConnectionStateChangedAsync;

        public Task StartAsync(ManagedMqttClientOptions options)
        {
            if (IsStarted) throw new InvalidOperationException("The managed client is already started.");
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _loop = Task.Run(() => RunAsync(token));
            return Task.CompletedTask;
        }

        public async Task StopAsync(bool cleanDisconnect = true)
        {
            if (_stop == null) return;
            _stop.Cancel();
            try
            {
                await _loop;
            }
            catch (OperationCanceledException)
            {
            }
            _stop.Dispose();
            _stop = null;
            if (cleanDisconnect && InternalClient.IsConnected)
            {
                // A clean stop sends what is queued before it says goodbye.
                await PublishPendingAsync(CancellationToken.None);
                await InternalClient.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().Build(), CancellationToken.None);
            }
        }

        public Task EnqueueAsync(string topic, string payload)
        {
            _pending.Enqueue(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build());
            _wake.Release();
            return Task.CompletedTask;
        }

        public Task SubscribeAsync(string topic)
        {
            _newSubscriptions.Enqueue(topic);
            _wake.Release();
            return Task.CompletedTask;
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!InternalClient.IsConnected)
                    {
                        await InternalClient.ConnectAsync(_options.ClientOptions, token);
                        lock (_subscriptions)
                        {
                            foreach (var topic in _subscriptions) _newSubscriptions.Enqueue(topic);
                        }
                    }
                    while (_newSubscriptions.TryPeek(out var topic))
                    {
                        // A failed subscription lands in the general catch below. That catch
                        // raises ConnectingFailedAsync only when the connection is down and then
                        // waits AutoReconnectDelay. The library reports such failures through
                        // SynchronizingSubscriptionsFailedAsync, an event this stub does not have.
                        await InternalClient.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topic).Build(), token);
                        lock (_subscriptions) _subscriptions.Add(topic);
                        _newSubscriptions.TryDequeue(out _);
                    }
                    await PublishPendingAsync(token);
                    await _wake.WaitAsync(TimeSpan.FromSeconds(1), token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (!InternalClient.IsConnected)
                    {
                        await RaiseAsync(ConnectingFailedAsync, new ConnectingFailedEventArgs(ex));
                    }
                    try
                    {
                        await Task.Delay(_options.AutoReconnectDelay, token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }

        private async Task PublishPendingAsync(CancellationToken token)
        {
            // A message leaves the queue only once it has been published.
            while (InternalClient.IsConnected && _pending.TryPeek(out var message))
            {
                await InternalClient.PublishAsync(message, token);
                _pending.TryDequeue(out _);
            }
        }

        private static async Task RaiseAsync<T>(Func<T, Task> handlers, T args)
        {
            if (handlers == null) return;
            foreach (Func<T, Task> handler in handlers.GetInvocationList())
            {
                try
                {
                    await handler(args);
                }
                catch (Exception)
                {
                    // A failing handler does not stop the client or the other handlers.
                }
            }
        }

        public void Dispose()
        {
            _stop?.Cancel();
            InternalClient.Dispose();
            _wake.Dispose();
        }
    }
}
