/*
 * Drives the configurator window through the Configurator helper and checks what it loads, which
 * fields it shows, what Save refuses or writes, and how Test Connection answers. Each test starts
 * with the Config folder present and no settings file. Message-box text comes from
 * Configurator.Messages or from Click's return and is compared exactly. The theory at the end
 * calls ValidateConnectionSecret directly with encoded secrets.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RalsaVex.Helper;

namespace quaneTia.Tests
{
    [Collection("settings file")]
    public class ConfiguratorTests
    {
        /// <summary>
        /// The sample data folder copied next to the test binaries, also used by the service tests.
        /// </summary>
        private static readonly string SampleFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "avimark");
        /// <summary>
        /// The secret is Base64 of a JSON object holding all five fields the form requires.
        /// </summary>
        private static readonly string Secret = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            "{\"ClientId\":\"c1\",\"LocationId\":\"l1\",\"UserName\":\"u\",\"Password\":\"p\",\"Broker\":\"localhost\"}"));

        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test.
        /// </summary>
        public ConfiguratorTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Configurator.SettingsFile));
            // File.Delete does not throw when the file is missing, but the folder must exist,
            // hence the line above.
            File.Delete(Configurator.SettingsFile);
        }

        [Fact]
        public void OpensWithTheSavedSettingsAndAnswersABrokenFile()
        {
            File.WriteAllText(Configurator.SettingsFile, new JObject(
                new JProperty("ConnectionSecret", new JObject(new JProperty("Key", Secret))),
                new JProperty("CRMSettings", JObject.Parse("{\"CRM\":\"AVIMark\",\"AVIMark\":{\"Path\":\"/srv/avimark\",\"NetworkUsername\":\"vet\"}}")),
                new JProperty("PhoneSettings", JObject.Parse("{\"PhoneSystem\":\"CallerIDBox\",\"CallerIDBox\":{\"ListeningIP\":\"0.0.0.0\",\"ListeningPort\":\"3520\"}}"))).ToString());
            using (var configurator = new Configurator())
            {
                // The combo item, the path into txtCRM1, the network user into txtCRM2, the port
                // into txtPhone2 and the first CRM label text.
                Assert.Equal("AVIMark /srv/avimark vet 3520 AVIMark Path", string.Join(" ", configurator.Get<ComboBox>("comboCRM").SelectedItem,
                    configurator.Get<TextBox>("txtCRM1").Text, configurator.Get<TextBox>("txtCRM2").Text, configurator.Get<TextBox>("txtPhone2").Text,
                    configurator.Get<Label>("lblCRM1").Text));
                Assert.Equal(Secret, configurator.Get<TextBox>("txtConnectionSecret").Text);
            }

            // A file that is not valid JSON.
            File.WriteAllText(Configurator.SettingsFile, "{ broken");
            using (var configurator = new Configurator())
            {
                // The box text is matched exactly as the form shows it; the form still opens, with
                // its fields empty.
                Assert.Equal(new[] { "Error Loading Setting Ignoring settigns file." }, configurator.Messages);
                Assert.Equal("", configurator.Get<TextBox>("txtConnectionSecret").Text);
            }
        }

        [Fact]
        public void EachCrmAndPhoneSystemShowsItsFields()
        {
            using (var configurator = new Configurator())
            {
                // Lists the texts of the visible labels in a fixed order, so both hidden fields
                // and their order show in one string.
                string Shown() => string.Join(",", new[] { "lblCRM1", "lblCRM2", "lblCRM3", "lblCRM4", "lblPhone1", "lblPhone2" }
                    .Select(name => configurator.Get<Label>(name)).Where(label => label.Visible).Select(label => label.Text));
                configurator.Pick("comboCRM", "Impromed");
                Assert.Equal("Impromed Server,Impromed Database,Username,Password", Shown());
                // The password field is masked.
                Assert.True(configurator.Get<TextBox>("txtCRM4").UseSystemPasswordChar);
                configurator.Pick("comboCRM", "Cornerstone");
                Assert.Equal("Cornerstone Server,Username,Password", Shown());
                configurator.Pick("comboCRM", "AVIMark");
                Assert.True(configurator.Get<Button>("btnSelectFolder").Visible);
                Assert.Equal("AVIMark Path,Network Username (optional),Network Password (optional)", Shown());
                configurator.Pick("comboPhoneSystems", "CallerIDBox");
                // EndsWith, because the CRM labels chosen before stay visible.
                Assert.EndsWith("Listening IP,Listening Port", Shown());
                configurator.Pick("comboCRM", "None");
                configurator.Pick("comboPhoneSystems", "None");
                Assert.Equal("", Shown());
            }
        }

        [Fact]
        public void SaveRefusesMissingFieldsABadSecretAndAFolderWithoutTheFiles()
        {
            using (var configurator = new Configurator())
            {
                configurator.Pick("comboCRM", "AVIMark");
                configurator.Pick("comboPhoneSystems", "None");
                configurator.Type("txtConnectionSecret", Secret);
                Assert.Equal("Please correct validation errors.", configurator.Click("btnSave"));
                // The missing path is also marked on txtCRM1 through the error provider.
                Assert.Equal("This is required", configurator.Get<ErrorProvider>("errorProvider1").GetError(configurator.Get<TextBox>("txtCRM1")));

                configurator.Type("txtCRM1", Path.GetTempPath());
                // The path now exists, so the invalid secret is the next error reported.
                configurator.Type("txtConnectionSecret", "not a secret");
                Assert.Equal("Connection secret is not a valid.", configurator.Click("btnSave"));

                configurator.Type("txtConnectionSecret", Secret);
                // The folder exists but lacks both required files, and each one is listed.
                Assert.Equal("Required files not found in selected folder.\n\nMissing:\n• CLIENT.V2$\n• PHRASE.V2$", configurator.Click("btnSave"));
                // No file is written when Save refuses.
                Assert.False(File.Exists(Configurator.SettingsFile));
            }
        }

        [Fact]
        public void SaveWritesTheSettingsTheServiceReads()
        {
            using (var configurator = new Configurator())
            {
                configurator.Type("txtConnectionSecret", Secret);
                configurator.Pick("comboCRM", "Impromed");
                configurator.Type("txtCRM1", "localhost");
                configurator.Type("txtCRM2", "ImpromedDB");
                configurator.Type("txtCRM3", "sa");
                configurator.Type("txtCRM4", "s3cret");
                configurator.Pick("comboPhoneSystems", "CallerIDBox");
                configurator.Type("txtPhone1", "0.0.0.0");
                configurator.Type("txtPhone2", "3520");
                // A settings file that cannot be written is reported, and the window stays open.
                Directory.CreateDirectory(Configurator.SettingsFile);
                Assert.StartsWith("Access to the path", configurator.Click("btnSave"));
                Directory.Delete(Configurator.SettingsFile);
                // With the folder removed, the same click now saves.
                Assert.Equal("Settings saved successfully!", configurator.Click("btnSave"));
            }
            var saved = JObject.Parse(File.ReadAllText(Configurator.SettingsFile));
            Assert.Equal("Impromed localhost ImpromedDB sa CallerIDBox 3520 " + Secret, string.Join(" ", saved.SelectToken("CRMSettings.CRM"),
                saved.SelectToken("CRMSettings.Impromed.Server"), saved.SelectToken("CRMSettings.Impromed.Database"), saved.SelectToken("CRMSettings.Impromed.Username"),
                saved.SelectToken("PhoneSettings.PhoneSystem"), saved.SelectToken("PhoneSettings.CallerIDBox.ListeningPort"), saved.SelectToken("ConnectionSecret.Key")));
            // The password is stored encrypted and comes back unchanged through
            // CredentialProtector.
            var password = (string)saved.SelectToken("CRMSettings.Impromed.Password");
            Assert.NotEqual("s3cret", password);
            Assert.Equal("s3cret", CredentialProtector.Decrypt(password));
        }

        [Fact]
        public void TestConnectionAnswersForEachCrm()
        {
            using (var configurator = new Configurator())
            {
                configurator.Pick("comboCRM", "None");
                // With no CRM chosen the test only prompts for a choice.
                Assert.Equal("Please select a CRM system first.", configurator.Click("btnTestConnection"));

                configurator.Pick("comboCRM", "AVIMark");
                configurator.Type("txtCRM1", SampleFolder);
                Assert.Equal("Path is accessible.", configurator.Click("btnTestConnection"));
                configurator.Type("txtCRM1", SampleFolder + "-missing");
                Assert.Equal("Path does not exist.", configurator.Click("btnTestConnection"));

                configurator.Pick("comboCRM", "Cornerstone");
                configurator.Type("txtCRM1", "localhost");
                configurator.Type("txtCRM2", "cornerstone");
                Assert.Equal("Connection successful!", configurator.Click("btnTestConnection"));
                configurator.Type("txtCRM1", "127.0.0.2");
                // A failed connection is reported with this prefix followed by the error text.
                Assert.StartsWith("Connection failed: ", configurator.Click("btnTestConnection"));

                configurator.Pick("comboCRM", "Impromed");
                configurator.Type("txtCRM1", "localhost");
                configurator.Type("txtCRM2", "ImpromedDB");
                configurator.Type("txtCRM3", "sa");
                Assert.Equal("Connection successful!", configurator.Click("btnTestConnection"));
                configurator.Type("txtCRM2", "NoSuchDB");
                Assert.StartsWith("Connection failed: Cannot open database \"NoSuchDB\"", configurator.Click("btnTestConnection"));
            }
        }

        [Fact]
        public void CloseClosesTheWindow()
        {
            using (var configurator = new Configurator())
            {
                // Mono validates every field when a window closes, whatever AutoValidate says.
                configurator.Type("txtConnectionSecret", Secret);
                // With both lists at None no CRM or phone field is required, so validation does
                // not stop the window from closing.
                configurator.Pick("comboCRM", "None");
                configurator.Pick("comboPhoneSystems", "None");
                configurator.Click("btnCancel");
                // A form opened with Show is disposed when it closes.
                Assert.True(configurator.Form.IsDisposed);
            }
        }

        /// <summary>
        /// A complete secret gives an empty message; each one missing a field names that field.
        /// </summary>
        [Theory]
        [InlineData("{\"ClientId\":\"c\",\"LocationId\":\"l\",\"UserName\":\"u\",\"Password\":\"p\",\"Broker\":\"b\"}", "")]
        [InlineData("null", "Connection secret JSON is invalid.")]
        [InlineData("{\"ClientId\":\"c\",\"LocationId\":\"l\",\"UserName\":\"u\",\"Password\":\"p\"}", "Broker is missing in connection secret.")]
        [InlineData("{\"Broker\":\"b\",\"LocationId\":\"l\",\"UserName\":\"u\",\"Password\":\"p\"}", "ClientId is missing in connection secret.")]
        [InlineData("{\"Broker\":\"b\",\"ClientId\":\"c\",\"UserName\":\"u\",\"Password\":\"p\"}", "LocationId is missing in connection secret.")]
        [InlineData("{\"Broker\":\"b\",\"ClientId\":\"c\",\"LocationId\":\"l\",\"Password\":\"p\"}", "UserName is missing in connection secret.")]
        [InlineData("{\"Broker\":\"b\",\"ClientId\":\"c\",\"LocationId\":\"l\",\"UserName\":\"u\"}", "Password is missing in connection secret.")]
        [InlineData("{ not json", "Connection secret format is invalid.")]
        public void ValidateConnectionSecretNamesWhatIsWrong(string json, string message)
        {
            using (var form = new frmServiceConfigurator())
            {
                // The form returns a pair whose flag is true exactly when its message is empty;
                // "null" is valid JSON but gives no object, so it gets its own message.
                Assert.Equal((message == "", message), form.ValidateConnectionSecret(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json))));
            }
        }
    }
}
