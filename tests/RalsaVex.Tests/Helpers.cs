/*
 * Test plumbing around the service. BrokerWatch opens its own MQTT connection to a TLS broker on
 * localhost:8883, subscribes to the given topics and queues each message's topic with its JSON
 * payload, so tests can poll for what the service published and publish replies. Settings builds
 * in-memory configurations with a Base64 ConnectionSecret and starts a service MQTTClient from
 * one, and ListLogger keeps every formatted log line for searching.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MQTTnet;
using RalsaVex.MQTT;

namespace RalsaVex.Tests
{
    /// <summary>
    /// The lookup service's side of the stand-in broker: it records what arrives on the topics.
    /// </summary>
    sealed class BrokerWatch : IAsyncDisposable
    {
        private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
        /// <summary>
        /// Concurrent because the receive handler adds from the MQTT client's thread while test
        /// code reads.
        /// </summary>
        private readonly ConcurrentQueue<(string Topic, JsonElement Payload)> _messages = new();

        public static async Task<BrokerWatch> StartAsync(params string[] topics)
        {
            var watch = new BrokerWatch();
            watch._client.ApplicationMessageReceivedAsync += e =>
            {
                // Clone gives an element that no longer depends on the parsed document; a payload
                // that is not JSON makes Parse throw, and that message is not recorded.
                var payload = JsonDocument.Parse(e.ApplicationMessage.ConvertPayloadToString()).RootElement.Clone();
                watch._messages.Enqueue((e.ApplicationMessage.Topic, payload));
                return Task.CompletedTask;
            };
            await watch._client.ConnectAsync(new MqttClientOptionsBuilder()
                .WithTcpServer("localhost", 8883).WithTlsOptions(tls => tls.UseTls()).Build());
            var subscribe = new MqttClientSubscribeOptionsBuilder();
            foreach (var topic in topics)
            {
                subscribe.WithTopicFilter(topic);
            }
            await watch._client.SubscribeAsync(subscribe.Build());
            return watch;
        }

        /// <summary>
        /// Payloads on the topic whose property (ClientId or ClientID) holds the value.
        /// </summary>
        public List<JsonElement> Received(string topic, string property, string value) =>
            _messages.Where(m => m.Topic == topic && m.Payload.GetProperty(property).GetString() == value)
                .Select(m => m.Payload).ToList();

        /// <summary>
        /// Polls every 100 ms until at least count payloads match or the seconds run out, then
        /// returns what matched, which may be fewer than count, so callers check the count; any
        /// payload on the topic without the property makes GetProperty throw.
        /// </summary>
        public async Task<List<JsonElement>> WaitAsync(string topic, string property, string value, int count, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (Received(topic, property, value).Count < count && DateTime.UtcNow < until)
            {
                await Task.Delay(100);
            }
            return Received(topic, property, value);
        }

        public Task PublishAsync(string topic, string payload) => _client.PublishStringAsync(topic, payload);

        public async ValueTask DisposeAsync()
        {
            await _client.DisconnectAsync();
            _client.Dispose();
        }
    }

    static class Settings
    {
        /// <summary>
        /// Secret("rules") gives the Base64 of
        /// {"ClientId":"rules","LocationId":"front","UserName":"svc","Password":"pw","Broker":"localhost"},
        /// which RulesTests decodes back field by field.
        /// </summary>
        public static string Secret(string clientId, string broker = "localhost") =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                new { ClientId = clientId, LocationId = "front", UserName = "svc", Password = "pw", Broker = broker })));

        public static IConfiguration Configuration(string json) =>
            new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();

        /// <summary>
        /// $$ makes double braces the interpolation marks, so the JSON's single braces stay
        /// literal; crmSettings is pasted in as raw JSON and must be a valid value.
        /// </summary>
        public static IConfiguration WithSecret(string clientId, string crmSettings = "{}", string broker = "localhost") =>
            Configuration($$"""{"ConnectionSecret":{"Key":"{{Secret(clientId, broker)}}"},"CRMSettings":{{crmSettings}}}""");

        /// <summary>
        /// A broker client of the service, connecting in the background.
        /// </summary>
        public static MQTTClient ConnectedClient(IConfiguration configuration)
        {
            var client = new MQTTClient(new ListLogger(), configuration);
            client.Connect();
            return client;
        }

        /// <summary>
        /// Flattens the Data arrays of all messages to their ClientId values and sorts them, so
        /// tests compare ids without depending on arrival order.
        /// </summary>
        public static List<string> Ids(List<JsonElement> messages) =>
            messages.SelectMany(m => m.GetProperty("Data").EnumerateArray())
                .Select(c => c.GetProperty("ClientId").GetString()).Order().ToList();
    }

    /// <summary>
    /// One object serves as the Worker logger and as a provider that returns itself for every
    /// category, so all log lines land in Lines.
    /// </summary>
    class ListLogger : ILogger<Worker>, ILoggerProvider
    {
        public readonly ConcurrentQueue<string> Lines = new();

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Only the formatter's text is kept; level, event id and exception are dropped unless the
        /// formatter puts them in the text.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            Lines.Enqueue(formatter(state, exception));

        public ILogger CreateLogger(string categoryName) => this;

        public void Dispose()
        {
        }

        public bool Has(string text) => Lines.Any(line => line.Contains(text));
    }
}
