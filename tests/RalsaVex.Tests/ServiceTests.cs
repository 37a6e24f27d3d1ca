/*
 * Runs the service host as Program builds it and checks, through a BrokerWatch subscribed to the
 * broker, what the service publishes. It covers client uploads at start and on a queuesync
 * request, incoming calls from UDP caller-ID datagrams, and status messages. RunningService is the
 * class fixture: InitializeAsync starts the watch before the host so the start-up upload is not
 * missed, and DisposeAsync stops the host, deletes the settings file and closes the watch. The
 * classes in the "service" collection run one after another, which they need because two of them
 * write and delete the same settings file. BrokerClientTests use the broker client directly,
 * without a host.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RalsaVex.Tests
{
    /// <summary>
    /// The service as Program builds it, with its settings file in CommonApplicationData.
    /// </summary>
    public sealed class RunningService : IAsyncLifetime
    {
        /// <summary>
        /// Written into the connection secret; published messages are picked out by this value in
        /// their ClientId or ClientID field.
        /// </summary>
        public const string ClientId = "host-test";
        /// <summary>
        /// Kept apart from ports 35301 and 35401, which the other listener tests use.
        /// </summary>
        public const int CallerIdPort = 35201;
        /// <summary>
        /// Must be the path the service reads; the late-start test checks that the service's log
        /// names exactly this path.
        /// </summary>
        internal static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garvaria", "RalsaVex", "Config", "appsettings.json");
        /// <summary>
        /// Subscribed to every lookupservice topic before the host starts, so it holds every
        /// message from start-up on.
        /// </summary>
        internal BrokerWatch Watch;
        /// <summary>
        /// Added to the host's logging as an extra provider, so tests can search what the service
        /// logged.
        /// </summary>
        internal readonly ListLogger Log = new();
        private IHost _host;

        /// <summary>
        /// Returns once the host has started, not once the worker has done anything, so callers
        /// wait on broker messages or log lines instead.
        /// </summary>
        internal static async Task<IHost> StartHost(ListLogger log)
        {
            var host = Program.CreateHostBuilder(Array.Empty<string>()).ConfigureLogging(l => l.AddProvider(log)).Build();
            await host.StartAsync();
            return host;
        }

        /// <summary>
        /// Writes the service's settings file for the sample AVIMark files.
        /// </summary>
        internal static void WriteSettings(string clientId, string phoneSettings)
        {
            // Creates the Config folder first, since File.WriteAllText fails when the folder is
            // missing; CreateDirectory does nothing if the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // The $$ raw string keeps single braces as literal JSON and fills only {{ }};
            // phoneSettings is inserted as a raw JSON object, not as a quoted string.
            File.WriteAllText(SettingsFile, $$"""
                {
                  "ConnectionSecret": { "Key": "{{Settings.Secret(clientId)}}" },
                  "CRMSettings": { "CRM": "AVIMark", "AVIMark": { "Path": "{{Path.Combine(AppContext.BaseDirectory, "data", "avimark")}}" } },
                  "PhoneSettings": {{phoneSettings}}
                }
                """);
        }

        public async Task InitializeAsync()
        {
            // Started before the host, because the host's first sync is published right after
            // start-up.
            Watch = await BrokerWatch.StartAsync("lookupservice/#");
            WriteSettings(ClientId, $$"""{ "PhoneSystem": "CallerIDBox", "CallerIDBox": { "ListeningIP": "127.0.0.1", "ListeningPort": "{{CallerIdPort}}" } }""");
            _host = await StartHost(Log);
            // The start-up sync arrives once the broker client and the caller-ID listener run.
            await Watch.WaitAsync("lookupservice/clients/bulkadd", "ClientId", ClientId, 2);
        }

        /// <summary>
        /// The host is stopped before its settings file is deleted, and the watch is closed last.
        /// </summary>
        public async Task DisposeAsync()
        {
            await _host.StopAsync();
            File.Delete(SettingsFile);
            await Watch.DisposeAsync();
        }
    }

    [Collection("service")]
    public class ServiceTests : IClassFixture<RunningService>
    {
        private const string BulkAdd = "lookupservice/clients/bulkadd";
        private readonly RunningService _service;

        public ServiceTests(RunningService service)
        {
            _service = service;
        }

        [Fact]
        public async Task AvimarkClientsArriveAtStartAndOnEachQueueSyncMessage()
        {
            // The watch keeps every message it has received, so the two start-up messages the
            // fixture already waited for are returned again here.
            var atStart = await _service.Watch.WaitAsync(BulkAdd, "ClientId", RunningService.ClientId, 2);
            // The 300 sample clients go out as one message of 250 and one of 50.
            Assert.Equal(new[] { 250, 50 }, atStart.Select(m => m.GetProperty("Data").GetArrayLength()));
            var first = atStart[0].GetProperty("Data")[0];
            Assert.Equal("1 MARY JONES 1 7702630001 7702639001 4045550001 6785550001", string.Join(" ",
                new[] { "ClientId", "FirstName", "LastName", "Phone", "WorkPhone", "CellPhone", "SpouseCell" }
                    .Select(name => first.GetProperty(name).GetString())));

            // An empty message on this client's queuesync topic makes the service run a full sync
            // again.
            await _service.Watch.PublishAsync($"/{RunningService.ClientId}/front/service/queuesync", "");
            var afterRequest = await _service.Watch.WaitAsync(BulkAdd, "ClientId", RunningService.ClientId, 4);
            Assert.Equal(4, afterRequest.Count);
            // The two messages after the start-up pair must hold each of the ids 1 to 300,
            // compared as sorted strings.
            Assert.Equal(Enumerable.Range(1, 300).Select(i => i.ToString()).Order(), Settings.Ids(afterRequest.Skip(2).ToList()));
        }

        [Fact]
        public async Task CallerIdDatagramArrivesOnceAsACall()
        {
            // The test relies only on the name, number and line that the listener takes from this
            // record, as asserted below.
            var datagram = Encoding.ASCII.GetBytes("^^<U>\x01\x02\x03\x04\x05\x06<S>\x10\x11\x12\x13\x14\x15$01 I S 0000 G A1 12/18 09:32 AM 770-263-7111 JOHN SMITH     ");
            using var udp = new UdpClient();
            udp.Send(datagram, datagram.Length, "127.0.0.1", RunningService.CallerIdPort);
            // Call messages spell the filter field ClientID, unlike ClientId in the upload
            // messages.
            var calls = await _service.Watch.WaitAsync("lookupservice/calls/incoming", "ClientID", RunningService.ClientId, 1);
            Assert.Equal("JOHN SMITH 770-263-7111 1", string.Join(" ",
                new[] { "CallerID", "Number", "Line" }.Select(name => calls.Single().GetProperty(name).GetString())));
            Assert.NotEqual(Guid.Empty, calls.Single().GetProperty("Guid").GetGuid());

            // A repeat of the same record and then a record the listener logs as "Not a call
            // record" must add no second call; the fixed three-second wait gives both time to be
            // handled.
            udp.Send(datagram, datagram.Length, "127.0.0.1", RunningService.CallerIdPort);
            var detail = Encoding.ASCII.GetBytes("^^<U>\x01\x02\x03\x04\x05\x06<S>\x10\x11\x12\x13\x14\x15$01 R");
            udp.Send(detail, detail.Length, "127.0.0.1", RunningService.CallerIdPort);
            await Task.Delay(3000);
            // Received counts what has arrived so far without waiting.
            Assert.Single(_service.Watch.Received("lookupservice/calls/incoming", "ClientID", RunningService.ClientId));
            Assert.True(_service.Log.Has("Not a call record"));
        }

        [Fact]
        public async Task CallerIdListenerLogsAnAddressThatIsNoIpOnceAndStops()
        {
            // Built in memory with a host name where the listener expects an IP address.
            var configuration = Settings.Configuration($$"""{"ConnectionSecret":{"Key":"{{Settings.Secret("noip-test")}}"},"PhoneSettings":{"CallerIDBox":{"ListeningIP":"callerid-box","ListeningPort":"35401"} } }""");
            var log = new ListLogger();
            new CallerIDBox.CallerIDBoxListener(configuration).Start(log, new MQTT.MQTTClient(new ListLogger(), configuration));
            await Task.Delay(2000);
            // Single shows that the error is logged once and not retried during the two seconds.
            Assert.Single(log.Lines, line => line.Contains("An invalid IP address was specified"));
        }
    }

    [Collection("service")]
    public class WaitingServiceTests
    {
        [Fact]
        public async Task WithoutTheSettingsFileTheServiceWaitsForItAndThenUsesIt()
        {
            // The service starts with its data folder, as Program.Main makes it, but no Config folder.
            var folder = Path.GetDirectoryName(RunningService.SettingsFile);
            // Removes the Config folder and all of its contents, so the service finds no settings
            // file.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            // Recreates only the parent data folder.
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            await using var watch = await BrokerWatch.StartAsync("lookupservice/#");
            var log = new ListLogger();
            var host = await RunningService.StartHost(log);
            // Polls at most 50 times, 100 ms apart, so about 5 s; the test goes on even if the
            // line never appears, and the assertion at the end catches that.
            for (var i = 0; i < 50 && !log.Has("Configuration file not found"); i++)
            {
                await Task.Delay(100);
            }

            // The configurator makes the folder when it opens and writes the file on Save.
            Directory.CreateDirectory(folder);
            await Task.Delay(1000);
            // Uses its own client id and port 35301, so messages from the running fixture cannot
            // satisfy the waits.
            RunningService.WriteSettings("late-test", """{ "PhoneSystem": "CallerIDBox", "CallerIDBox": { "ListeningIP": "127.0.0.1", "ListeningPort": "35301" } }""");
            // The worker looks for the file again a minute after its first check.
            await watch.WaitAsync("lookupservice/clients/bulkadd", "ClientId", "late-test", 2, 90);
            // Shows that the broker subscription made from the late file also answers queuesync
            // requests.
            await watch.PublishAsync("/late-test/front/service/queuesync", "");
            var messages = await watch.WaitAsync("lookupservice/clients/bulkadd", "ClientId", "late-test", 4);
            var datagram = Encoding.ASCII.GetBytes("^^<U>\x01\x02\x03\x04\x05\x06<S>\x10\x11\x12\x13\x14\x15$01 I S 0000 G A1 12/18 09:40 AM 770-263-7222 ANN LEE        ");
            using var udp = new UdpClient();
            // A call on the late file's port shows its phone settings were applied as well.
            udp.Send(datagram, datagram.Length, "127.0.0.1", 35301);
            var calls = await watch.WaitAsync("lookupservice/calls/incoming", "ClientID", "late-test", 1, 10);
            // Clean-up comes before the assertions, so a failed assertion leaves no running host
            // or settings file for the next test in the collection.
            await host.StopAsync();
            File.Delete(RunningService.SettingsFile);
            Assert.True(log.Has($"Configuration file not found at {RunningService.SettingsFile}"));
            Assert.Equal(4, messages.Count);
            Assert.Equal("770-263-7222", calls.Single().GetProperty("Number").GetString());
        }
    }

    public class BrokerClientTests
    {
        [Fact]
        public async Task StatusIsPublishedEveryMinuteOverWebSockets()
        {
            // Status messages are published every minute, so the wait below allows up to 75 s.
            await using var watch = await BrokerWatch.StartAsync("RalsaVex/Status");
            // Connects to a WebSocket broker address rather than the default one.
            Settings.ConnectedClient(Settings.WithSecret("status-test", broker: "wss://localhost:8884"));
            var status = await watch.WaitAsync("RalsaVex/Status", "serverId", "status-test", 1, 75);
            Assert.Equal(Environment.MachineName, status.Single().GetProperty("serverName").GetString());
        }

        [Fact]
        public async Task BulkUploadIsSplitIntoMessagesOf250()
        {
            await using var watch = await BrokerWatch.StartAsync("lookupservice/clients/bulkadd");
            var client = Settings.ConnectedClient(Settings.WithSecret("chunk-test"));
            // 500 clients with ids formatted as 000 to 499.
            var clients = Enumerable.Range(0, 500).Select(i => new Garvaria.Core.DatabaseModels.PhoneClient { ClientId = i.ToString("D3") }).ToList();
            await client.SendBulkClientUpload(new Garvaria.Core.RequestData { ClientId = "chunk-test", Data = clients });
            // Asks for three messages so the wait runs for the full ten seconds; a third message
            // would then show up in the count.
            var messages = await watch.WaitAsync("lookupservice/clients/bulkadd", "ClientId", "chunk-test", 3, 10);
            Assert.Equal(new[] { 250, 250 }, messages.Select(m => m.GetProperty("Data").GetArrayLength()));
            // Element 249 of the first message is id "249", so order is kept and the split falls
            // after exactly 250 records.
            Assert.Equal("249", messages[0].GetProperty("Data")[249].GetProperty("ClientId").GetString());
        }
    }
}
