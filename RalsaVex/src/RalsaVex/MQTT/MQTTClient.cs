/*
 * Wraps an MQTTnet managed client that carries all broker traffic for the service. The constructor
 * decodes the ConnectionSecret key to learn the client and location identifiers and starts a
 * one-minute status heartbeat; Connect decodes the key again to take those identifiers anew (the
 * settings file may have appeared since), build connection options and start the managed client.
 * Once the broker accepts the connection, the connected handler subscribes to
 * this client's queuesync topic, and any message on that topic queues a Sync command for Worker.
 * Client uploads, bulk uploads and call notifications are all enqueued on the managed client,
 * which delivers them while connected and drops the oldest pending message on overflow.
 */
using RalsaVex.Helper;
using Garvaria.Core;
using Garvaria.Core.DatabaseModels;
using Microsoft.Extensions.Configuration;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;

namespace RalsaVex.MQTT
{
    public class MQTTClient
    {
        private readonly ILogger<Worker> _logger;
        private readonly IConfiguration _configuration;
        private IManagedMqttClient _ManagedMqttClient;
        internal string ConnectionString { get { return connectionString; } set { connectionString = value; } }
        string connectionString;
        private MqttFactory _factory;
        string mqttLocation;
        private string ClientId;
        /// <summary>
        /// Maximum number of phone clients in one bulkadd message; SendBulkClientUpload splits
        /// larger lists into chunks of this size.
        /// </summary>
        int _MAX_CLIENTS_PER_MESSAGE = 250;

        public MQTTClient( 
           ILogger<Worker> logger,
            IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
            _factory = new MqttFactory();
            _ManagedMqttClient = _factory.CreateManagedMqttClient();

            _ManagedMqttClient.ConnectedAsync += MqttConnecthandler;
            _ManagedMqttClient.DisconnectedAsync += MqttDisconnectHandler;
            _ManagedMqttClient.ApplicationMessageReceivedAsync += MqttMessageReceivedHandler;

            var connSecretSection = _configuration.GetSection("ConnectionSecret");
            var connectionSecret = connSecretSection["Key"];

            // With no key, or one that fails to decode, mqttLocation and ClientId stay null.
            if (!string.IsNullOrEmpty(connectionSecret))
            {
                ClientSecretDecoded connectDetails = ClientSecretHelper.DecodeConnectionSecret(connectionSecret, _logger);
                if (connectDetails != null)
                {
                    mqttLocation = connectDetails.LocationId;
                    this.ClientId = connectDetails.ClientId;
                }
            }

            // Calls SendStatusUpdate every 60000 ms on a thread-pool thread; ticks that occur
            // while the client is disconnected send nothing.
            System.Timers.Timer timer = new()
            {
                AutoReset = true,
                Interval = 60000
            };
            timer.Elapsed += SendStatusUpdate;
            timer.Start();
        }

        private async void SendStatusUpdate(object? sender, ElapsedEventArgs e)
        {
            if (_ManagedMqttClient.IsConnected)
            {
                var messagePayload = new {
                    serverId = this.ClientId,
                    serverName = System.Environment.MachineName
                };                
                var payloadstring = JsonSerializer.Serialize(messagePayload);
                // Sent with QoS 0 to RalsaVex/Status, carrying the decoded client id and the
                // machine name.
                var messageToSend = new MqttApplicationMessageBuilder()
                        .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                        .WithPayload(payloadstring)
                        .WithTopic($"RalsaVex/Status")
                    .Build();


                await _ManagedMqttClient.EnqueueAsync(messageToSend);
            }
        }

        /// <summary>
        /// Publishes one batch of changed clients, as raised by a sync client's ClientUpdate event,
        /// to the add topic with QoS 2. EnqueueAsync only queues the message, so completing this
        /// task does not mean the broker has received it.
        /// </summary>
        internal async Task SendClientUpload(RequestData requestData)
        {
            string JsonMessage = JsonSerializer.Serialize(requestData);
            var messageToSend = new MqttApplicationMessageBuilder()
                        .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                        .WithTopic($"lookupservice/clients/add")
                        .WithPayload(JsonMessage)
                        .Build();


            await _ManagedMqttClient.EnqueueAsync(messageToSend);
        }

        /// <summary>
        /// Splits the list into consecutive slices of _MAX_CLIENTS_PER_MESSAGE and enqueues each
        /// one as its own bulkadd message with the same ClientId. For 600 clients, i takes 0, 250
        /// and 500, and endIdx becomes 249, 499 and then min(749, 599) = 599, giving slices of 250,
        /// 250 and 100. An empty list sends nothing.
        /// </summary>
        internal async Task SendBulkClientUpload(RequestData requestData)
        {
            for (int i = 0; i < requestData.Data.Count; i += _MAX_CLIENTS_PER_MESSAGE)
            {
                RequestData _requestData = new RequestData();
                // Ensure endIdx doesn't exceed requestData.Data.Count - 1
                int endIdx = Math.Min(i + _MAX_CLIENTS_PER_MESSAGE - 1, requestData.Data.Count - 1);

                try
                {
                    // Both bounds are inclusive, which is why endIdx subtracts one from the chunk
                    // size.
                    _requestData.Data = requestData.Data.Where((val, idx) => idx >= i && idx <= endIdx).ToList();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error chunking clients");
                    // A failure here stops all remaining chunks; chunks already enqueued are still
                    // delivered.
                    break;
                }
                var topic = $"lookupservice/clients/bulkadd";
                _requestData.ClientId = requestData.ClientId;
                string JsonMessage = JsonSerializer.Serialize(_requestData);
                var messageToSend = new MqttApplicationMessageBuilder()
                            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                            .WithTopic(topic)
                            .WithPayload(JsonMessage)
                            .Build();


                await _ManagedMqttClient.EnqueueAsync(messageToSend);
            }           
        }

        /// <summary>
        /// Restarts the managed client if it is already running, then starts it with options built
        /// from the decoded secret; with no key, or one that fails to decode, the client stays
        /// stopped. Because this is async void, callers (Worker and CallerIDBoxListener) cannot
        /// await it, and its exceptions are not passed back to them.
        /// </summary>
        internal async void Connect()
        {
            if (_ManagedMqttClient.IsConnected || _ManagedMqttClient.IsStarted)
            {
                await _ManagedMqttClient.StopAsync();

            }
            var processIdentifier = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            var machineName = Environment.MachineName;
            var connSecretSection = _configuration.GetSection("ConnectionSecret");
            var connectionSecret = connSecretSection["Key"];

            if (!string.IsNullOrEmpty(connectionSecret))
            {
                ClientSecretDecoded connectionDetails = ClientSecretHelper.DecodeConnectionSecret(connectionSecret, _logger);
                if (connectionDetails != null)
                {
                    // The settings file may have appeared after the constructor ran, so the ids
                    // are taken again from the secret read here.
                    mqttLocation = connectionDetails.LocationId;
                    this.ClientId = connectionDetails.ClientId;
                    // Combines the decoded ClientId, machine name, user name and the Windows session
                    // number of this process, e.g. RalsaVex_<ClientId>_<machine>_<user>_0 for a process in
                    // session 0.
                    var MqttClientId = $"RalsaVex_{this.ClientId}_{machineName}_{Environment.UserName}_{processIdentifier}";
                    var options = createClientOptions(MqttClientId, connectionDetails.Broker, connectionDetails.UserName, connectionDetails.Password);
                    await _ManagedMqttClient.StartAsync(options);
                }
                
            }

           
        }

        /// <summary>
        /// Called from the connected handler after each successful connect; SubscribeAsync is not
        /// awaited, so this returns before the request has been handled.
        /// </summary>
        internal void Subscribe()
        {
            var queueSyncTopic = $"/{this.ClientId}/{this.mqttLocation}/service/queuesync";
            _ManagedMqttClient.SubscribeAsync(queueSyncTopic, MqttQualityOfServiceLevel.AtMostOnce);
        }

        /// <summary>
        /// Compares the topic with the same string Subscribe builds; only an exact queuesync match
        /// has an effect, which is to queue a Sync command for the Worker loop. The payload is not
        /// read.
        /// </summary>
        private async Task MqttMessageReceivedHandler (MqttApplicationMessageReceivedEventArgs arg)
        {
            var topic = arg.ApplicationMessage.Topic;
            var queueSyncTopic = $"/{this.ClientId}/{this.mqttLocation}/service/queuesync";
            if (topic == queueSyncTopic)
            {
                Worker.commandsQueue.Enqueue(new QueueCommands { commandType = QueueCommandType.Sync });
            }

        }

        /// <summary>
        /// Publishes one call notification with QoS 1 to lookupservice/calls/incoming; the start
        /// time is the time argument and the end time is the current UTC time when this runs.
        /// </summary>
        internal async void  SendCallInfo(DateTime? time, DateTime? endTime, string name, string number, bool kown, string? line, string clientID)
        {
            var callInfo = new IncomingCallMQTT()
            {
                _startTime = time,
                _endTime = DateTime.UtcNow,
                Guid = Guid.NewGuid(),
                CallerID = name,
                ClientID = clientID,
                Line = line,
                Number = number
            };

            var jsonMessage = JsonSerializer.Serialize(callInfo);
            // Round-trips the JSON through Newtonsoft so the console shows it indented.
            Console.WriteLine((Newtonsoft.Json.JsonConvert.DeserializeObject(jsonMessage))?.ToString());

            var messageToSend = new MqttApplicationMessageBuilder()
                        .WithTopic($"lookupservice/calls/incoming")
                        .WithPayload(jsonMessage)
                        .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                    .Build();
            await _ManagedMqttClient.EnqueueAsync(messageToSend);
        }




        private async Task MqttDisconnectHandler(MqttClientDisconnectedEventArgs arg)
        {
            Console.WriteLine(arg.Reason);
        }

        private async Task MqttConnecthandler(MqttClientConnectedEventArgs arg)
        {
            // A result code of zero means a successful connect; only then is the sync topic
            // subscribed.
            if (arg.ConnectResult.ResultCode == 0)
            {
                Subscribe();
            }
        }
        private ManagedMqttClientOptions createClientOptions(string MqttClientId, string ConnectionUrl, string username = "", string password = "")
        {
            bool isUsingWebSockets = ConnectionUrl.StartsWith("ws");
            var mqttBuilder = new MqttClientOptionsBuilder()
                .WithClientId(MqttClientId)
                .WithCredentials(username, password)
                .WithTls()
                .WithCleanSession(true);
            if (isUsingWebSockets)
            {
                mqttBuilder.WithWebSocketServer(ConnectionUrl);
            }
            else
            {
                mqttBuilder.WithTcpServer(ConnectionUrl);
            }
            // After a drop the managed client retries the connection every 3 seconds, and when its
            // pending queue is full it discards the oldest queued message to make room.
            var options = new ManagedMqttClientOptionsBuilder()
                .WithClientOptions(mqttBuilder.Build())
                .WithAutoReconnectDelay(TimeSpan.FromSeconds(3))
                .WithPendingMessagesOverflowStrategy(MQTTnet.Server.MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage)
                .Build();

            return options;
        }
}
}
