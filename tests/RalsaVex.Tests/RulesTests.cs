/*
 * Unit tests that pin down the service's parsing rules without a broker or database: secret
 * decoding and its failure log, caller ID records, phone numbers, connection strings and the
 * AVIMark sync over client and phrase files. Most tests join several outputs into one string, so
 * one assertion checks every field and its formatting.
 */
using System.Text;
using Database.Core;
using RalsaVex.CallerIDBox;
using RalsaVex.Helper;

namespace RalsaVex.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ConnectionSecretDecodesOrGivesNull()
        {
            var log = new ListLogger();
            var secret = ClientSecretHelper.DecodeConnectionSecret(Settings.Secret("rules", "wss://localhost:8884"), log);
            Assert.Equal("rules front svc pw wss://localhost:8884", $"{secret.ClientId} {secret.LocationId} {secret.UserName} {secret.Password} {secret.Broker}");
            // Text that is not Base64 and Base64 that is not JSON are the two failures, each
            // giving null and one log line, which makes the count of 2 below.
            Assert.Null(ClientSecretHelper.DecodeConnectionSecret("not base64!", log));
            Assert.Null(ClientSecretHelper.DecodeConnectionSecret(Convert.ToBase64String(Encoding.UTF8.GetBytes("{not json")), log));
            Assert.Equal(2, log.Lines.Count(line => line.Contains("Failed to decode ConnectionSecret")));
        }

        [Fact]
        public void CallRecordReadsLineNumberAndNameAndRefusesDetailRecords()
        {
            // The line field 02 comes out as 2, and the name loses its trailing spaces.
            var record = new CallRecord("^^<U>\x01\x02\x03\x04\x05\x06<S>\x10\x11\x12\x13\x14\x15$02 O E 0031 G A1 12/18 09:32 AM 404-555-0101 MARY JONES     ", null);
            Assert.Equal("2 404-555-0101 MARY JONES", $"{record.Line} {record.PhoneNumber} {record.Name}");
            Assert.Throws<FormatException>(() => new CallRecord("^^<U>\x01\x02\x03\x04\x05\x06<S>\x10\x11\x12\x13\x14\x15$01 R", null));
        }

        [Fact]
        public void PhoneNumbersBecomeNationalDigitsAndNonNumbersEmpty()
        {
            // Punctuation and the +1 country code are dropped for region US; input with no digits,
            // or empty input, gives an empty string.
            Assert.Equal("7702637111", PhoneNumberUtils.FormatNumber("(770) 263-7111", "US"));
            Assert.Equal("4045550201", PhoneNumberUtils.FormatNumber("+1 404 555 0201", "US"));
            Assert.Equal("", PhoneNumberUtils.FormatNumber("none", "US"));
            Assert.Equal("", PhoneNumberUtils.FormatNumber("", "US"));
        }

        [Fact]
        public void DatabaseSettingsParseAndBuildConnectionStrings()
        {
            var settings = new DatabaseSettings("Data Source=db.local;Initial Catalog=Calls;User ID=app;Password=p;Integrated Security=false");
            Assert.Equal("db.local Calls app p False", $"{settings.Host} {settings.Database} {settings.User} {settings.Password} {settings.IntegratedSecurity}");
            settings.Database = "Other";
            // The rebuilt string has its own key order, Integrated Security ahead of User ID, and
            // writes False capitalized, so this assertion breaks if either changes.
            Assert.Equal("Data Source=db.local;Initial Catalog=Other;Integrated Security=False;User ID=app;Password=p", settings.ConnectionString);
        }

        [Fact]
        public void AvimarkPhraseLookupsSkipEmptyAndUnsetOffsets()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Two records of 93 bytes; the expected text below gives record one ClientId 1, name
            // ANN and the single phrase 123, and record two ClientId 2 with every text field
            // empty.
            var clients = new byte[2 * 93];
            Encoding.ASCII.GetBytes("ANN").CopyTo(clients, 0);
            BitConverter.GetBytes(1).CopyTo(clients, 85);
            BitConverter.GetBytes(3).CopyTo(clients, 89);
            BitConverter.GetBytes(2).CopyTo(clients, 93 + 85);
            File.WriteAllBytes(Path.Combine(folder, "CLIENT.V2$"), clients);
            File.WriteAllBytes(Path.Combine(folder, "PHRASE.V2$"), new byte[] { 9, 0, 3, (byte)'1', (byte)'2', (byte)'3' });

            var sync = new AVIMark.SyncClient();
            sync.SetupLogger(new ListLogger());
            // $$$ makes triple braces the interpolation marks, so the JSON's closing double brace
            // stays literal.
            sync.SetupConfiguration(Settings.Configuration($$$"""{"AVIMark":{"Path":"{{{folder}}}"}}"""));
            var read = sync.RunSync();
            Assert.Equal("1 ANN  123|2   ", string.Join("|", read.Select(c => $"{c.ClientId} {c.FirstName} {c.CellPhone} {c.SpouseCell}")));
            // The sync has closed the data files, so the practice software can open them alone.
            File.Open(Path.Combine(folder, "CLIENT.V2$"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            File.Open(Path.Combine(folder, "PHRASE.V2$"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            // With the phrase file gone, the whole sync gives no clients, not clients with empty
            // phone fields.
            File.Delete(Path.Combine(folder, "PHRASE.V2$"));
            Assert.Empty(sync.RunSync());
        }
    }
}
