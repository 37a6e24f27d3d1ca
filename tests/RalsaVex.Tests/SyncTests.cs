/*
 * Runs each CRM sync and checks the client records it produces. SyncedIds takes the full path: it
 * sets the static Worker._mqttClient to a connected broker client, runs CRMSync and reads the ids
 * from the first bulk-add message. RunSync leaves out the broker and calls the client from
 * SyncClientFactory directly. The class is in the service collection, so it never runs alongside
 * the host tests while it changes the static client.
 */
using Garvaria.Core.DatabaseModels;
using RalsaVex.CRMSync;

namespace RalsaVex.Tests
{
    /// <summary>
    /// Syncs as Worker runs them, through CRMSync and the broker client it publishes with; the
    /// Cornerstone and Impromed ones on their stand-ins in stubs/.
    /// </summary>
    [Collection("service")]
    public class SyncTests
    {
        private const string BulkAdd = "lookupservice/clients/bulkadd";
        /// <summary>
        /// CRM settings objects in the shape Settings.WithSecret and Settings.Configuration take,
        /// pointed at servers on localhost.
        /// </summary>
        private const string Cornerstone = """{"CRM":"Cornerstone","Cornerstone":{"Server":"localhost","UID":"cornerstone","PWD":"c2VjcmV0"}}""";
        private const string Impromed = """{"CRM":"Impromed","Impromed":{"Server":"localhost","Database":"ImpromedDB","Username":"sa","Password":"c2VjcmV0"}}""";

        private static async Task<List<string>> SyncedIds(string clientId, string crmSettings)
        {
            await using var watch = await BrokerWatch.StartAsync(BulkAdd);
            var configuration = Settings.WithSecret(clientId, crmSettings);
            // Must be set before Run, because CRMSync publishes through this static client.
            Worker._mqttClient = Settings.ConnectedClient(configuration);
            new CRMSync.CRMSync(configuration, new ListLogger()).Run();
            // Waits for a single message, so only the first bulk-add message's ids are returned.
            return Settings.Ids(await watch.WaitAsync(BulkAdd, "ClientId", clientId, 1));
        }

        /// <summary>
        /// Syncs twice with one client, as a second pass must give the records of the first again.
        /// </summary>
        private static List<PhoneClient> RunSync(string crmSettings, ListLogger log)
        {
            var configuration = Settings.Configuration(crmSettings);
            // The value of "CRM" picks which sync client the factory returns.
            var client = new SyncClientFactory().Create(configuration["CRM"], log);
            client.SetupConfiguration(configuration);
            client.RunSync();
            // Returns the second pass, sorted by ClientId, so the tests can take records by index.
            return client.RunSync().OrderBy(c => c.ClientId).ToList();
        }

        [Fact]
        public async Task CornerstoneSyncPublishesTheActiveClients()
        {
            // Only active clients are published, so C102 is left out.
            Assert.Equal(new[] { "C100", "C101", "C103" }, await SyncedIds("cornerstone-test", Cornerstone));
        }

        [Fact]
        public void CornerstoneDescriptionsPickTheFieldsAndOverflowIntoUserFields()
        {
            // Uses the DSN form of the Server setting.
            var clients = RunSync("""{"CRM":"Cornerstone","Cornerstone":{"Server":"DSN:Cornerstone","UID":"cornerstone"}}""", new ListLogger());
            var (smith, jones, many) = (clients[0], clients[1], clients[2]);
            Assert.Equal("770-263-7111 770-263-7112 770-263-7113 770-263-7114", $"{smith.Phone} {smith.CellPhone} {smith.WorkPhone} {smith.FaxNo}");
            Assert.Equal("404-555-0101", jones.CellPhone);
            Assert.Null(jones.CellPhone2);

            var cells = new[] { many.CellPhone, many.CellPhone2, many.SpouseCell };
            // Which of several numbers of one kind fills a named field is not fixed, so only
            // membership is checked. The rest must land in USERDEF1 to USERDEF5 with none lost or
            // repeated, for 11 distinct numbers in all.
            Assert.Equal(3, cells.Intersect(new[] { "678-555-0001", "678-555-0002", "678-555-0003", "678-555-0004" }).Count());
            Assert.Contains(many.WorkPhone, new[] { "678-555-0005", "678-555-0006" });
            Assert.Contains(many.FaxNo, new[] { "678-555-0008", "678-555-0009" });
            Assert.Equal("678-555-0010", many.Phone);
            var stored = cells.Concat(new[] { many.WorkPhone, many.FaxNo, many.Phone, many.USERDEF1, many.USERDEF2, many.USERDEF3, many.USERDEF4, many.USERDEF5 });
            Assert.Equal(11, stored.Where(n => n != null).Distinct().Count());

            var log = new ListLogger();
            // An unreachable server gives an empty list and a logged error, not an exception.
            Assert.Empty(RunSync("""{"CRM":"Cornerstone","Cornerstone":{"Server":"127.0.0.2","UID":"cornerstone"}}""", log));
            Assert.True(log.Has("Failed to execute query"));
        }

        [Fact]
        public async Task ImpromedSyncPublishesTheClientsNotDeleted()
        {
            // Clients marked deleted are left out.
            Assert.Equal(new[] { "1001", "1002" }, await SyncedIds("impromed-test", Impromed));
        }

        [Fact]
        public void ImpromedColumnMappingPicksTheFieldsAndFormatsTheNumbers()
        {
            var clients = RunSync(Impromed, new ListLogger());
            var (smith, jones) = (clients[0], clients[1]);
            // Numbers come back as digits only, with no separators.
            Assert.Equal("7702637111 7702637112 7702637113 4045550101 7702637114",
                $"{smith.HomePhone} {smith.CellPhone2} {smith.WorkPhone} {smith.CellPhone} {smith.FaxNo}");
            Assert.Equal("6785550008 6785550007 6785550006 6785550005 6785550004",
                $"{smith.USERDEF1} {smith.USERDEF2} {smith.USERDEF3} {smith.USERDEF4} {smith.USERDEF5}");
            // Interpolation prints null and empty the same way, so this shows only that the
            // missing work phone and fax come out as null or empty.
            Assert.Equal("4045550200||4045550201|", $"{jones.HomePhone}|{jones.WorkPhone}|{jones.CellPhone}|{jones.FaxNo}");

            var log = new ListLogger();
            // A wrong database name gives an empty list, and the server's own error text is
            // logged.
            Assert.Empty(RunSync(Impromed.Replace("ImpromedDB", "NoSuchDB"), log));
            Assert.True(log.Has("Cannot open database \"NoSuchDB\""));
        }

        [Fact]
        public void CrmNoneRunsNoSync()
        {
            var log = new ListLogger();
            // Cleared so that any attempt to publish would fail; with CRM None nothing runs and
            // nothing is logged.
            Worker._mqttClient = null;
            new CRMSync.CRMSync(Settings.WithSecret("none-test", """{"CRM":"None"}"""), log).Run();
            Assert.Empty(log.Lines);
        }
    }
}
