/*
 * Implements a Windows Forms dialog that edits a JSON settings file holding a connection secret,
 * one CRM choice with its connection fields, and one phone-system choice. The constructor fixes
 * the file path and hides every optional field. On Load, LoadData reads any existing file and
 * reveals the fields for the saved choices. Picking a combo item relabels and reveals a shared set
 * of generic text boxes, and records the choice in static fields that Save and Test Connection
 * later switch on. Saving runs control validation, checks the secret and, for CRM.AVIMark, the
 * folder contents, then writes everything back to the same file.
 */
using ConfiguratorHelper;
using frmServiceConfigurator.Settings;
using Newtonsoft.Json;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace quaneTia;

/// <summary>
/// The CRM and phone groups each reuse one fixed set of generic label/text-box pairs, so the
/// meaning of txtCRM1..4 and txtPhone1..2 depends on the current selection rather than on the
/// control.
/// </summary>
public class frmServiceConfigurator : Form
{
    /// <summary>
    /// Static, so the selection is shared by every instance of the form; it is written by the combo
    /// handlers and the load methods, and read by validation, saving and connection testing.
    /// </summary>
    private static CRM currentCrm;
    private static PhoneSystem currentPhone;
    private System.ComponentModel.IContainer components = null;
    private GroupBox grpMQTT;
    private Label label1;
    private TextBox txtConnectionSecret;
    private TableLayoutPanel tableLayoutPanel1;
    private GroupBox grpCRM;
    private TableLayoutPanel tableLayoutPanel3;
    private Label label7;
    private Label lblCRM1;
    private Label lblCRM4;
    private ComboBox comboCRM;
    private Label lblCRM2;
    private Label lblCRM3;
    private TextBox txtCRM2;
    private TextBox txtCRM3;
    private TextBox txtCRM4;
    private GroupBox groupBox1;
    private TableLayoutPanel tableLayoutPanel4;
    private TextBox txtPhone1;
    private Label label9;
    private Label lblPhone1;
    private ComboBox comboPhoneSystems;
    private Label lblPhone2;
    private TextBox txtPhone2;
    private Button btnCancel;
    private Button btnSave;
    private Button btnTestConnection;
    private ErrorProvider errorProvider1;
    private TextBox txtCRM1;
    private Panel panel1;
    private Button btnSelectFolder;
    /// <summary>
    /// Both paths are readonly and assigned once in the constructor, so every load and save in this
    /// form targets the same file.
    /// </summary>
    private readonly string ConfigurationFileName = "";
    private readonly string configPath = "";
    /// <summary>
    /// These lists let HideAllCRM and HideAllPhoneSystem reset every generic control in one pass; a
    /// control not added here would stay visible after switching to another choice.
    /// </summary>
    private List<TextBox> textBoxesCRM = new List<TextBox>();
    private List<Label> labelsCRM = new List<Label>();
    private List<TextBox> textBoxesPhone = new List<TextBox>();
    private List<Label> labelsPhone = new List<Label>();
    private bool isFormValid = true;

    public frmServiceConfigurator()
    {
        InitializeComponent();
        // CommonApplicationData is machine-wide rather than per-user, so the same settings file is
        // found whichever account runs the form; the folder is created up front so later writes do
        // not fail on a missing directory.
        var applicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        configPath = Path.Combine(applicationDataPath, "Garvaria", "RalsaVex", "Config");
        if (!Directory.Exists(configPath))
        {
            Directory.CreateDirectory(configPath);
        }
        ConfigurationFileName = Path.Combine(configPath, "appsettings.json");
        textBoxesCRM.AddRange(new List<TextBox>
        {
            txtCRM1,
            txtCRM2,
            txtCRM3,
            txtCRM4
        });
        labelsCRM.AddRange(new List<Label>
        {
            lblCRM1,
            lblCRM2,
            lblCRM3,
            lblCRM4
        });
        textBoxesPhone.AddRange(new List<TextBox>
        {
            txtPhone1,
            txtPhone2
        });
        labelsPhone.AddRange(new List<Label>
        {
            lblPhone1,
            lblPhone2
        });
        // The lists must be filled before these calls, because the Hide methods only touch
        // controls in the lists; with empty lists every placeholder "LabelN" control would show
        // until a selection is made.
        HideAllCRM();
        HideAllPhoneSystem();
    }

    /// <summary>
    /// SelectionChangeCommitted fires only for user picks, not for SelectedItem set in code, which
    /// is why the load methods call the Show methods themselves. The combo items are plain strings
    /// matched case-insensitively against the CRM enum names.
    /// </summary>
    private void comboCRM_SelectionChangeCommitted(object sender, EventArgs e)
    {
        if (Enum.TryParse((sender as ComboBox)?.SelectedItem.ToString(), true, out CRM enumResult))
        {
            // Every branch hides first so that fields and password masking left over from the
            // previous choice are cleared before the new layout is applied.
            switch (enumResult)
            {
                case CRM.None:
                    HideAllCRM();
                    break;
                case CRM.AVIMark:
                    HideAllCRM();
                    ShowAVIMark();
                    break;
                case CRM.Cornerstone:
                    HideAllCRM();
                    ShowCornerstone();
                    break;
                case CRM.Impromed:
                    HideAllCRM();
                    ShowImpromed();
                    break;
            }

            // Recorded after the layout switch; SaveSettings, btnTestConnection_Click and
            // txt_Validating all read this value instead of the combo.
            currentCrm = enumResult;
        }
    }

    /// <summary>
    /// Password masking is turned off as well, because each CRM case puts its password in a
    /// different box (txtCRM3 or txtCRM4) and a box reused for plain text must not stay masked.
    /// </summary>
    private void HideAllCRM()
    {
        this.btnSelectFolder.Visible = false;
        textBoxesCRM.ForEach(delegate(TextBox box)
        {
            box.Visible = false;
            box.UseSystemPasswordChar = false;
        });
        labelsCRM.ForEach(delegate(Label label)
        {
            label.Visible = false;
        });
    }

    /// <summary>
    /// The path box is narrowed to 294 so the folder button, placed at x=296 with width 29 inside
    /// panel1, fits beside it; 294 + 2 + 29 = 325, the width the other CRM cases give the box when
    /// the button is hidden.
    /// </summary>
    private void ShowAVIMark()
    {
        lblCRM1.SetLabel(isVisible: true, "AVIMark Path");
        txtCRM1.Visible = true;
        btnSelectFolder.Visible = true;
        this.txtCRM1.Width = 294;
        lblCRM2.SetLabel(isVisible: true, "Network Username (optional)");
        txtCRM2.Visible = true;
        lblCRM3.SetLabel(isVisible: true, "Network Password (optional)");
        txtCRM3.Visible = true;
        txtCRM3.UseSystemPasswordChar = true;
    }

    /// <summary>
    /// Only this case uses the fourth pair, with txtCRM4 as the masked password box; txtCRM1 is
    /// widened to 325 because the folder button is hidden here.
    /// </summary>
    private void ShowImpromed()
    {
        lblCRM1.SetLabel(isVisible: true, "Impromed Server");
        lblCRM2.SetLabel(isVisible: true, "Impromed Database");
        lblCRM3.SetLabel(isVisible: true, "Username");
        lblCRM4.SetLabel(isVisible: true, "Password");
        txtCRM1.Visible = true;
        txtCRM2.Visible = true;
        txtCRM3.Visible = true;
        txtCRM4.Visible = true;
        txtCRM4.UseSystemPasswordChar = true;
        txtCRM1.Width = 325;
    }

    /// <summary>
    /// Uses three pairs and masks txtCRM3; txtCRM4 remains hidden, so txt_Validating skips it and
    /// it is not required.
    /// </summary>
    private void ShowCornerstone()
    {
        lblCRM1.SetLabel(isVisible: true, "Cornerstone Server");
        txtCRM1.Visible = true;
        txtCRM1.Width = 325;
        lblCRM2.SetLabel(isVisible: true, "Username");
        txtCRM2.Visible = true;
        lblCRM3.SetLabel(isVisible: true, "Password");
        txtCRM3.Visible = true;
        txtCRM3.UseSystemPasswordChar = true;
    }

    /// <summary>
    /// Mirrors the CRM handler: the selected string is parsed into PhoneSystem, the phone fields
    /// are reset, and the choice is stored in the static currentPhone.
    /// </summary>
    private void comboPhoneSystems_SelectionChangeCommitted(object sender, EventArgs e)
    {
        if (Enum.TryParse((sender as ComboBox)?.SelectedItem.ToString(), true, out PhoneSystem enumResult))
        {
            switch (enumResult)
            {
                case PhoneSystem.None:
                    HideAllPhoneSystem();
                    break;
                case PhoneSystem.CallerIDBox:
                    HideAllPhoneSystem();
                    ShowCallerIdBox();
                    break;
            }

            currentPhone = enumResult;
        }
    }

    /// <summary>
    /// Only visibility is reset here, because no phone field is ever masked.
    /// </summary>
    private void HideAllPhoneSystem()
    {
        textBoxesPhone.ForEach(delegate(TextBox box)
        {
            box.Visible = false;
        });
        labelsPhone.ForEach(delegate(Label label)
        {
            label.Visible = false;
        });
    }

    /// <summary>
    /// Both fields are shown as plain text and are saved as strings, so the port is not checked to
    /// be numeric at this point.
    /// </summary>
    private void ShowCallerIdBox()
    {
        lblPhone1.SetLabel(isVisible: true, "Listening IP");
        txtPhone1.Visible = true;
        lblPhone2.SetLabel(isVisible: true, "Listening Port");
        txtPhone2.Visible = true;
    }

    /// <summary>
    /// Steps run in order and stop at the first failure: control validation, then secret decoding,
    /// then the folder file check, and only then SaveSettings.
    /// </summary>
    private void btnSave_Click(object sender, EventArgs e)
    {
        // ValidateChildren raises Validating on the child controls and returns false if any
        // handler set Cancel, so hidden fields and the optional network fields pass while any
        // other visible empty box fails.
        if (this.ValidateChildren())
        {
            // The secret box is always visible, so txt_Validating already rejects it when empty;
            // the decode check runs only on text that got past that.
            if (!string.IsNullOrEmpty(txtConnectionSecret.Text))
            {
                var result = ValidateConnectionSecret(txtConnectionSecret.Text);
                if (!result.Item1)
                {
                    MessageBox.Show(result.Item2, "Garvaria CalriBex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
            }

            // For CRM.AVIMark the chosen folder must contain both files; the message lists only
            // the missing ones, e.g. with just CLIENT.V2$ present it lists a single bullet for
            // PHRASE.V2$.
            if (currentCrm == CRM.AVIMark)
            {
                bool clientExists = File.Exists(Path.Combine(txtCRM1.Text, "CLIENT.V2$"));
                bool phraseExists = File.Exists(Path.Combine(txtCRM1.Text, "PHRASE.V2$"));
                if (!(clientExists && phraseExists))
                {
                    MessageBox.Show(
                        "Required files not found in selected folder.\n\n" +
                        "Missing:\n" +
                        (clientExists ? "" : "• CLIENT.V2$\n") +
                        (phraseExists ? "" : "• PHRASE.V2$"),
                        "Validation Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);

                    return;
                }
            }

            SaveSettings();

            return;
        }

        MessageBox.Show("Please correct validation errors.", "Garvaria CalriBex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }

    /// <summary>
    /// Returns (true, "") only when the text is valid Base64 whose UTF-8 content parses into
    /// ClientSecretDecoded with all five fields non-blank; otherwise returns false with a message
    /// for the first failing check, in the order shown.
    /// </summary>
    public (bool, string) ValidateConnectionSecret(string base64Secret)
    {
        try
        {
            // Convert.FromBase64String throws FormatException for text that is not Base64, which
            // lands in the first catch; a JSON parse error lands in the general catch below.
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64Secret));
            var secret = JsonConvert.DeserializeObject<ClientSecretDecoded>(json);

            // A JSON literal null deserializes to a null object rather than throwing, so it is
            // caught here.
            if (secret == null)
                return (false, "Connection secret JSON is invalid.");

            if (string.IsNullOrWhiteSpace(secret.Broker))
                return (false, "Broker is missing in connection secret.");

            if (string.IsNullOrWhiteSpace(secret.ClientId))
                return (false, "ClientId is missing in connection secret.");

            if (string.IsNullOrWhiteSpace(secret.LocationId))
                return (false, "LocationId is missing in connection secret.");

            if (string.IsNullOrWhiteSpace(secret.UserName))
                return (false, "UserName is missing in connection secret.");

            if (string.IsNullOrWhiteSpace(secret.Password))
                return (false, "Password is missing in connection secret.");

            return (true, "");
        }
        catch (FormatException)
        {
            return (false, "Connection secret is not a valid.");
        }
        catch (Exception)
        {
            return (false, "Connection secret format is invalid.");
        }
    }

    /// <summary>
    /// Builds a fresh Root each time, so the file holds only the current choices; the sub-object
    /// for the selected CRM is the only CRM one assigned here, and unsaved values from other cases
    /// are not written.
    /// </summary>
    private void SaveSettings()
    {
        Root settings = new Root();
        settings.CRMSettings = new CRMSettings();
        settings.PhoneSettings = new PhoneSettings();
        settings.ConnectionSecret = new ConnectionSecretConfig();
        switch (currentCrm)
        {
            case CRM.AVIMark:
                {
                    settings.CRMSettings.AVIMark = new AVIMark();
                    settings.CRMSettings.AVIMark.Path = txtCRM1.Text;
                    settings.CRMSettings.AVIMark.NetworkUsername = txtCRM2.Text;
                    // The password is passed through CredentialProtector.Encrypt before storing,
                    // and an empty password is stored as an empty string instead; LoadCRMSettings
                    // reverses this with Decrypt.
                    settings.CRMSettings.AVIMark.NetworkPassword = !string.IsNullOrEmpty(txtCRM3.Text) ? CredentialProtector.Encrypt(txtCRM3.Text) : "";
                    break;
                }
            case CRM.Cornerstone:
                {
                    settings.CRMSettings.Cornerstone = new Cornerstone()
                    {
                        Server = txtCRM1.Text,
                        UID = txtCRM2.Text,
                        PWD = !string.IsNullOrEmpty(txtCRM3.Text) ? CredentialProtector.Encrypt(txtCRM3.Text) : ""
                    };
                    break;
                }
            case CRM.Impromed:
                {
                    settings.CRMSettings.Impromed = new Impromed()
                    {
                        Server = txtCRM1.Text,
                        Database = txtCRM2.Text,
                        Username = txtCRM3.Text,
                        Password = CredentialProtector.Encrypt(txtCRM4.Text)
                    };
                    break;
                }
        }
        // The enum name is stored as text; LoadCRMSettings matches it against literal strings and
        // the combo items use the same names, so renaming an enum member would break loading of
        // existing files.
        settings.CRMSettings.CRM = currentCrm.ToString();
        // The secret is stored exactly as entered, still Base64-encoded.
        settings.ConnectionSecret.Key = txtConnectionSecret.Text;

        settings.PhoneSettings.PhoneSystem = currentPhone.ToString();
        if (currentPhone == PhoneSystem.CallerIDBox)
        {
            settings.PhoneSettings.CallerIDBox = new CallerIdBox();
            settings.PhoneSettings.CallerIDBox.ListeningIP = txtPhone1.Text;
            settings.PhoneSettings.CallerIDBox.ListeningPort = txtPhone2.Text;
        }

        // Serialized with System.Text.Json, the same library LoadData uses to read it back, so
        // property naming matches on both sides.
        string jsonString = System.Text.Json.JsonSerializer.Serialize(settings);
        try
        {
            if (!File.Exists(ConfigurationFileName))
            {
                // File.Create returns an open stream; closing it releases the handle before
                // WriteAllText opens the file again.
                File.Create(ConfigurationFileName).Close();
            }
            File.WriteAllText(ConfigurationFileName, jsonString);
            MessageBox.Show("Settings saved successfully!", "Garvaria CalriBex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Closes without saving or prompting; any edits since the last save are discarded.
    /// </summary>
    private void btnCancel_Click(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Shared Validating handler for every text box and both combos. A text box fails only when it
    /// is visible, empty and not one of the two optional network fields of CRM.AVIMark; a combo
    /// fails when nothing is selected.
    /// </summary>
    private void txt_Validating(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (sender is TextBox)
        {
            TextBox textBox = sender as TextBox;
            // For CRM.AVIMark, txtCRM2 and txtCRM3 carry the optional network username and
            // password, so they are exempt from the required check.
            var avimarkNetworkField = currentCrm == CRM.AVIMark &&
                       (textBox == txtCRM2 || textBox == txtCRM3);

            if (textBox.Visible && string.IsNullOrEmpty(textBox.Text) && !avimarkNetworkField)
            {
                errorProvider1.SetError(textBox, "This is required");
                e.Cancel = true;
            }
            else
            {
                // Setting an empty error string clears an earlier error icon on the control.
                errorProvider1.SetError(textBox, "");
            }
        }
        else if (sender is ComboBox)
        {
            if ((sender as ComboBox).SelectedItem == null)
            {
                errorProvider1.SetError(sender as ComboBox, "This is required");
                e.Cancel = true;
            }
            else
            {
                errorProvider1.SetError(sender as ComboBox, "");
            }
        }
    }

    /// <summary>
    /// Load fires after the constructor has hidden every optional field, so the Show methods called
    /// while loading reveal only what the saved choices need.
    /// </summary>
    private void frmServiceConfigurator_Load(object sender, EventArgs e)
    {
        LoadData();
    }

    /// <summary>
    /// A missing file leaves the form blank. Any exception while reading or mapping, including a
    /// null section in the JSON, is caught here and reported, and the form keeps whatever fields
    /// were filled before the failure.
    /// </summary>
    private void LoadData()
    {
        try
        {
            if (File.Exists(ConfigurationFileName))
            {
                string? content = File.ReadAllText(ConfigurationFileName);
                if (content != null)
                {
                    Root settings = System.Text.Json.JsonSerializer.Deserialize<Root>(content);
                    txtConnectionSecret.Text = settings.ConnectionSecret.Key;
                    // Phone settings are applied before CRM settings; an exception in the phone
                    // part skips the CRM part.
                    LoadPhoneSettings(settings);
                    LoadCRMSettings(settings);
                }
            }
        }
        catch (Exception)
        {
            MessageBox.Show("Error Loading Setting Ignoring settigns file.", "Garvaria CalriBex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }
    }

    /// <summary>
    /// Assigning SelectedItem in code does not raise SelectionChangeCommitted, so currentPhone is
    /// set and ShowCallerIdBox is called here directly.
    /// </summary>
    private void LoadPhoneSettings(Root settings)
    {
        this.comboPhoneSystems.SelectedItem = settings.PhoneSettings.PhoneSystem;
        if (settings.PhoneSettings.PhoneSystem == "CallerIDBox")
        {
            currentPhone = PhoneSystem.CallerIDBox;
            txtPhone1.Text = settings.PhoneSettings.CallerIDBox.ListeningIP;
            txtPhone2.Text = settings.PhoneSettings.CallerIDBox.ListeningPort;
            ShowCallerIdBox();
        }
    }

    /// <summary>
    /// Each case sets currentCrm, fills the generic boxes in the same order SaveSettings read them,
    /// then shows the layout. Only the Cornerstone case checks for a missing sub-object; in the
    /// other two a null sub-object throws and is reported by LoadData's catch.
    /// </summary>
    private void LoadCRMSettings(Root settings)
    {
        this.comboCRM.SelectedItem = settings.CRMSettings.CRM;
        switch (settings.CRMSettings.CRM)
        {
            case "None":
                break;
            case "AVIMark":
                currentCrm = CRM.AVIMark;
                txtCRM1.Text = settings.CRMSettings.AVIMark.Path;
                txtCRM2.Text = settings.CRMSettings.AVIMark.NetworkUsername ?? "";
                // Stored passwords are passed through CredentialProtector.Decrypt, and an empty
                // stored value is left empty, matching how SaveSettings wrote it.
                txtCRM3.Text = !string.IsNullOrEmpty(settings.CRMSettings.AVIMark.NetworkPassword) ? CredentialProtector.Decrypt(settings.CRMSettings.AVIMark.NetworkPassword) : "";
                ShowAVIMark();
                break;
            case "Cornerstone":
                currentCrm = CRM.Cornerstone;
                if (settings.CRMSettings.Cornerstone != null)
                {
                    txtCRM1.Text = settings.CRMSettings.Cornerstone.Server;
                    txtCRM2.Text = settings.CRMSettings.Cornerstone.UID ?? "";
                    txtCRM3.Text = !string.IsNullOrEmpty(settings.CRMSettings.Cornerstone.PWD) ? CredentialProtector.Decrypt(settings.CRMSettings.Cornerstone.PWD) : "";
                }
                ShowCornerstone();
                break;
            case "Impromed":
                currentCrm = CRM.Impromed;
                txtCRM1.Text = settings.CRMSettings.Impromed.Server;
                txtCRM2.Text = settings.CRMSettings.Impromed.Database;
                txtCRM3.Text = settings.CRMSettings.Impromed.Username;
                txtCRM4.Text = !string.IsNullOrEmpty(settings.CRMSettings.Impromed.Password) ? CredentialProtector.Decrypt(settings.CRMSettings.Impromed.Password) : "";
                ShowImpromed();
                break;
        }
    }

    /// <summary>
    /// Tests the values currently typed, not the saved file, and uses the password text boxes
    /// directly rather than anything encrypted. Each case reports its own outcome in a message box;
    /// the outer catch handles anything thrown outside the inner ones.
    /// </summary>
    private void btnTestConnection_Click(object sender, EventArgs e)
    {
        try
        {
            switch (currentCrm)
            {
                case CRM.AVIMark:
                    if (string.IsNullOrEmpty(txtCRM1.Text))
                    {
                        MessageBox.Show("Please enter the AVIMark path.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Both branches perform the same Directory.Exists check; only the message
                    // differs, pointing to network credentials when the path starts with two
                    // backslashes.
                    if (txtCRM1.Text.StartsWith("\\\\")) // UNC path
                    {
                        if (Directory.Exists(txtCRM1.Text))
                        {
                            MessageBox.Show("UNC path is accessible.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        else
                        {
                            MessageBox.Show("UNC path is not accessible. Verify the path and network credentials.",
                                "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else // Local path
                    {
                        if (Directory.Exists(txtCRM1.Text))
                        {
                            MessageBox.Show("Path is accessible.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        else
                        {
                            MessageBox.Show("Path does not exist.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    break;

                case CRM.Cornerstone:
                    try
                    {
                        using (var conn = new OdbcConnection())
                        {
                            // The server name is inserted into the connection string only if it
                            // consists of word characters, dots and hyphens; for example
                            // "db-01.local" passes, while "srv;x" fails and the fixed DSN is used
                            // instead.
                            if (!string.IsNullOrEmpty(txtCRM1.Text) && Regex.IsMatch(txtCRM1.Text, @"^[\w.\-]+$"))
                            {
                                conn.ConnectionString = $@"Driver={{Pervasive ODBC Client Interface}};ServerName={txtCRM1.Text};dbnames=CornerstoneDB;";
                            }
                            else
                            {
                                conn.ConnectionString = $@"Dsn=Cornerstone";
                            }

                            // Credentials go through OdbcConnectionStringBuilder, which quotes
                            // values as needed when rebuilding the string. UID and PWD are added
                            // only when a username is given; otherwise the driver or DSN defaults
                            // apply.
                            if (!string.IsNullOrEmpty(txtCRM2.Text))
                            {
                                var builder = new OdbcConnectionStringBuilder(conn.ConnectionString);
                                builder["UID"] = txtCRM2.Text;
                                builder["PWD"] = txtCRM3.Text;
                                conn.ConnectionString = builder.ConnectionString;
                            }

                            // A successful Open is the whole test; the connection is closed at
                            // once and the using block disposes it.
                            conn.Open();
                            conn.Close();
                        }
                        MessageBox.Show("Connection successful!", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Connection failed: {ex.Message}", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    break;
                case CRM.Impromed:
                    if (string.IsNullOrEmpty(txtCRM1.Text) || string.IsNullOrEmpty(txtCRM2.Text))
                    {
                        MessageBox.Show("Please enter the server and database.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    try
                    {
                        // SQL authentication with the typed user and password, and a 10-second
                        // connect timeout so an unreachable server fails quickly.
                        var connectionString = new SqlConnectionStringBuilder
                        {
                            IntegratedSecurity = false,
                            DataSource = txtCRM1.Text,
                            InitialCatalog = txtCRM2.Text,
                            UserID = txtCRM3.Text,
                            Password = txtCRM4.Text,
                            ConnectTimeout = 10
                        }.ConnectionString;

                        using (var conn = new SqlConnection(connectionString))
                        {
                            conn.Open();
                            conn.Close();
                        }

                        MessageBox.Show("Connection successful!", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Connection failed: {ex.Message}", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    break;
                default:
                    MessageBox.Show("Please select a CRM system first.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error testing connection: {ex.Message}", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// An OpenFileDialog is used to pick a folder: names and file existence are not checked, so the
    /// user can browse to a folder and confirm the placeholder name. Path.GetDirectoryName then
    /// strips that name, e.g. a returned path ending in "\Data\Select Folder" becomes "...\Data".
    /// </summary>
    private void btnSelectFolder_Click(object sender, EventArgs e)
    {
        using (var folderDialog = new OpenFileDialog())
        {
            folderDialog.ValidateNames = false;
            folderDialog.CheckFileExists = false;
            folderDialog.CheckPathExists = true;
            folderDialog.FileName = "Select Folder";

            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                txtCRM1.Text = Path.GetDirectoryName(folderDialog.FileName);
            }
        }
    }

    /// <summary>
    /// Disposes the designer's component container, which owns errorProvider1, before the base form
    /// releases its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout and wires events. Every text box and both combos share txt_Validating.
    /// AutoValidate.EnableAllowFocusChange lets focus leave an invalid field while the error icon
    /// stays. The combos are DropDownList, so SelectedItem is always one of the fixed strings the
    /// enum parsing expects. The placeholder label texts are replaced by SetLabel when a choice is
    /// shown.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmServiceConfigurator));
        grpMQTT = new GroupBox();
        tableLayoutPanel1 = new TableLayoutPanel();
        txtConnectionSecret = new TextBox();
        label1 = new Label();
        grpCRM = new GroupBox();
        tableLayoutPanel3 = new TableLayoutPanel();
        label7 = new Label();
        lblCRM1 = new Label();
        comboCRM = new ComboBox();
        lblCRM4 = new Label();
        lblCRM2 = new Label();
        lblCRM3 = new Label();
        txtCRM2 = new TextBox();
        txtCRM3 = new TextBox();
        txtCRM4 = new TextBox();
        panel1 = new Panel();
        btnSelectFolder = new Button();
        txtCRM1 = new TextBox();
        groupBox1 = new GroupBox();
        tableLayoutPanel4 = new TableLayoutPanel();
        txtPhone1 = new TextBox();
        label9 = new Label();
        lblPhone1 = new Label();
        comboPhoneSystems = new ComboBox();
        lblPhone2 = new Label();
        txtPhone2 = new TextBox();
        btnCancel = new Button();
        btnSave = new Button();
        btnTestConnection = new Button();
        errorProvider1 = new ErrorProvider(components);
        grpMQTT.SuspendLayout();
        tableLayoutPanel1.SuspendLayout();
        grpCRM.SuspendLayout();
        tableLayoutPanel3.SuspendLayout();
        panel1.SuspendLayout();
        groupBox1.SuspendLayout();
        tableLayoutPanel4.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)errorProvider1).BeginInit();
        SuspendLayout();
        // 
        // grpMQTT
        // 
        grpMQTT.Controls.Add(tableLayoutPanel1);
        grpMQTT.FlatStyle = FlatStyle.System;
        grpMQTT.Location = new Point(15, 10);
        grpMQTT.Name = "grpMQTT";
        grpMQTT.Size = new Size(507, 121);
        grpMQTT.TabIndex = 0;
        grpMQTT.TabStop = false;
        grpMQTT.Text = "Connection Secret";
        // 
        // tableLayoutPanel1
        // 
        tableLayoutPanel1.ColumnCount = 2;
        tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28.210526F));
        tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 71.789474F));
        tableLayoutPanel1.Controls.Add(txtConnectionSecret, 1, 0);
        tableLayoutPanel1.Controls.Add(label1, 0, 0);
        tableLayoutPanel1.Location = new Point(14, 22);
        tableLayoutPanel1.Name = "tableLayoutPanel1";
        tableLayoutPanel1.RowCount = 1;
        tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        tableLayoutPanel1.Size = new Size(475, 95);
        tableLayoutPanel1.TabIndex = 0;
        // 
        // txtConnectionSecret
        // 
        txtConnectionSecret.Location = new Point(137, 3);
        txtConnectionSecret.Multiline = true;
        txtConnectionSecret.Name = "txtConnectionSecret";
        txtConnectionSecret.ScrollBars = ScrollBars.Vertical;
        txtConnectionSecret.Size = new Size(324, 85);
        txtConnectionSecret.TabIndex = 0;
        txtConnectionSecret.Validating += txt_Validating;
        // 
        // label1
        // 
        label1.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        label1.AutoSize = true;
        label1.Location = new Point(3, 40);
        label1.Name = "label1";
        label1.Size = new Size(128, 15);
        label1.TabIndex = 0;
        label1.Text = "Key";
        // 
        // grpCRM
        // 
        grpCRM.Controls.Add(tableLayoutPanel3);
        grpCRM.FlatStyle = FlatStyle.System;
        grpCRM.Location = new Point(15, 140);
        grpCRM.Name = "grpCRM";
        grpCRM.Size = new Size(507, 178);
        grpCRM.TabIndex = 2;
        grpCRM.TabStop = false;
        grpCRM.Text = "CRM Settings";
        // 
        // tableLayoutPanel3
        // 
        tableLayoutPanel3.ColumnCount = 2;
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72F));
        tableLayoutPanel3.Controls.Add(label7, 0, 0);
        tableLayoutPanel3.Controls.Add(lblCRM1, 0, 1);
        tableLayoutPanel3.Controls.Add(comboCRM, 1, 0);
        tableLayoutPanel3.Controls.Add(lblCRM4, 0, 4);
        tableLayoutPanel3.Controls.Add(lblCRM2, 0, 2);
        tableLayoutPanel3.Controls.Add(lblCRM3, 0, 3);
        tableLayoutPanel3.Controls.Add(txtCRM2, 1, 2);
        tableLayoutPanel3.Controls.Add(txtCRM3, 1, 3);
        tableLayoutPanel3.Controls.Add(txtCRM4, 1, 4);
        tableLayoutPanel3.Controls.Add(panel1, 1, 1);
        tableLayoutPanel3.Location = new Point(14, 22);
        tableLayoutPanel3.Name = "tableLayoutPanel3";
        tableLayoutPanel3.RowCount = 6;
        tableLayoutPanel3.RowStyles.Add(new RowStyle());
        tableLayoutPanel3.RowStyles.Add(new RowStyle());
        tableLayoutPanel3.RowStyles.Add(new RowStyle());
        tableLayoutPanel3.RowStyles.Add(new RowStyle());
        tableLayoutPanel3.RowStyles.Add(new RowStyle());
        tableLayoutPanel3.RowStyles.Add(new RowStyle());
        tableLayoutPanel3.Size = new Size(475, 149);
        tableLayoutPanel3.TabIndex = 0;
        // 
        // label7
        // 
        label7.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        label7.AutoSize = true;
        label7.Location = new Point(3, 7);
        label7.Name = "label7";
        label7.Size = new Size(127, 15);
        label7.TabIndex = 0;
        label7.Text = "CRM";
        // 
        // lblCRM1
        // 
        lblCRM1.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblCRM1.AutoSize = true;
        lblCRM1.Location = new Point(3, 38);
        lblCRM1.Name = "lblCRM1";
        lblCRM1.Size = new Size(127, 15);
        lblCRM1.TabIndex = 1;
        lblCRM1.Text = "Label1";
        // 
        // comboCRM
        // 
        comboCRM.Anchor = AnchorStyles.Left;
        comboCRM.DropDownStyle = ComboBoxStyle.DropDownList;
        comboCRM.FormattingEnabled = true;
        comboCRM.Items.AddRange(new object[] { "None", "AVIMark", "Cornerstone", "Impromed" });
        comboCRM.Location = new Point(136, 3);
        comboCRM.Name = "comboCRM";
        comboCRM.Size = new Size(325, 23);
        comboCRM.TabIndex = 0;
        comboCRM.SelectionChangeCommitted += comboCRM_SelectionChangeCommitted;
        comboCRM.Validating += txt_Validating;
        // 
        // lblCRM4
        // 
        lblCRM4.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblCRM4.AutoSize = true;
        lblCRM4.Location = new Point(3, 128);
        lblCRM4.Name = "lblCRM4";
        lblCRM4.Size = new Size(127, 15);
        lblCRM4.TabIndex = 2;
        lblCRM4.Text = "Label4";
        // 
        // lblCRM2
        // 
        lblCRM2.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblCRM2.AutoSize = true;
        lblCRM2.Location = new Point(3, 70);
        lblCRM2.Name = "lblCRM2";
        lblCRM2.Size = new Size(127, 15);
        lblCRM2.TabIndex = 6;
        lblCRM2.Text = "Label2";
        // 
        // lblCRM3
        // 
        lblCRM3.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblCRM3.AutoSize = true;
        lblCRM3.Location = new Point(3, 99);
        lblCRM3.Name = "lblCRM3";
        lblCRM3.Size = new Size(127, 15);
        lblCRM3.TabIndex = 5;
        lblCRM3.Text = "Label3";
        // 
        // txtCRM2
        // 
        txtCRM2.Anchor = AnchorStyles.Left;
        txtCRM2.Location = new Point(136, 66);
        txtCRM2.Name = "txtCRM2";
        txtCRM2.Size = new Size(325, 23);
        txtCRM2.TabIndex = 2;
        txtCRM2.Validating += txt_Validating;
        // 
        // txtCRM3
        // 
        txtCRM3.Anchor = AnchorStyles.Left;
        txtCRM3.Location = new Point(136, 95);
        txtCRM3.Name = "txtCRM3";
        txtCRM3.Size = new Size(325, 23);
        txtCRM3.TabIndex = 3;
        txtCRM3.Validating += txt_Validating;
        // 
        // txtCRM4
        // 
        txtCRM4.Anchor = AnchorStyles.Left;
        txtCRM4.Location = new Point(136, 124);
        txtCRM4.Name = "txtCRM4";
        txtCRM4.Size = new Size(325, 23);
        txtCRM4.TabIndex = 4;
        txtCRM4.Validating += txt_Validating;
        // 
        // panel1
        // 
        panel1.AutoSize = true;
        panel1.Controls.Add(btnSelectFolder);
        panel1.Controls.Add(txtCRM1);
        panel1.Dock = DockStyle.Fill;
        panel1.Location = new Point(136, 32);
        panel1.Name = "panel1";
        panel1.Size = new Size(336, 28);
        panel1.TabIndex = 7;
        // 
        // btnSelectFolder
        // 
        btnSelectFolder.BackColor = Color.Transparent;
        btnSelectFolder.BackgroundImage = (Image)resources.GetObject("btnSelectFolder.BackgroundImage");
        btnSelectFolder.BackgroundImageLayout = ImageLayout.Zoom;
        btnSelectFolder.FlatAppearance.BorderSize = 0;
        btnSelectFolder.FlatStyle = FlatStyle.Flat;
        btnSelectFolder.Location = new Point(296, 1);
        btnSelectFolder.Name = "btnSelectFolder";
        btnSelectFolder.Size = new Size(29, 23);
        btnSelectFolder.TabIndex = 2;
        btnSelectFolder.UseVisualStyleBackColor = false;
        btnSelectFolder.Click += btnSelectFolder_Click;
        // 
        // txtCRM1
        // 
        txtCRM1.Anchor = AnchorStyles.Left;
        txtCRM1.Location = new Point(0, 2);
        txtCRM1.Name = "txtCRM1";
        txtCRM1.Size = new Size(294, 23);
        txtCRM1.TabIndex = 1;
        txtCRM1.Validating += txt_Validating;
        // 
        // btnTestConnection
        // 
        btnTestConnection.BackColor = Color.DarkSlateGray;
        btnTestConnection.FlatStyle = FlatStyle.Popup;
        btnTestConnection.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        btnTestConnection.ForeColor = Color.White;
        btnTestConnection.Location = new Point(15, 322);
        btnTestConnection.Name = "btnTestConnection";
        btnTestConnection.Size = new Size(150, 28);
        btnTestConnection.TabIndex = 6;
        btnTestConnection.Text = "TEST CONNECTION";
        btnTestConnection.UseVisualStyleBackColor = false;
        btnTestConnection.Click += btnTestConnection_Click;
        // 
        // groupBox1
        // 
        groupBox1.Controls.Add(tableLayoutPanel4);
        groupBox1.FlatStyle = FlatStyle.System;
        groupBox1.Location = new Point(15, 358);
        groupBox1.Name = "groupBox1";
        groupBox1.Size = new Size(507, 130);
        groupBox1.TabIndex = 3;
        groupBox1.TabStop = false;
        groupBox1.Text = "Phone System Settings";
        // 
        // tableLayoutPanel4
        // 
        tableLayoutPanel4.ColumnCount = 2;
        tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28.210526F));
        tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 71.789474F));
        tableLayoutPanel4.Controls.Add(txtPhone1, 1, 1);
        tableLayoutPanel4.Controls.Add(label9, 0, 0);
        tableLayoutPanel4.Controls.Add(lblPhone1, 0, 1);
        tableLayoutPanel4.Controls.Add(comboPhoneSystems, 1, 0);
        tableLayoutPanel4.Controls.Add(lblPhone2, 0, 2);
        tableLayoutPanel4.Controls.Add(txtPhone2, 1, 2);
        tableLayoutPanel4.Location = new Point(14, 22);
        tableLayoutPanel4.Name = "tableLayoutPanel4";
        tableLayoutPanel4.RowCount = 3;
        tableLayoutPanel4.RowStyles.Add(new RowStyle());
        tableLayoutPanel4.RowStyles.Add(new RowStyle());
        tableLayoutPanel4.RowStyles.Add(new RowStyle());
        tableLayoutPanel4.Size = new Size(475, 95);
        tableLayoutPanel4.TabIndex = 0;
        // 
        // txtPhone1
        // 
        txtPhone1.Anchor = AnchorStyles.Left;
        txtPhone1.Location = new Point(137, 32);
        txtPhone1.Name = "txtPhone1";
        txtPhone1.Size = new Size(324, 23);
        txtPhone1.TabIndex = 1;
        txtPhone1.Validating += txt_Validating;
        // 
        // label9
        // 
        label9.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        label9.AutoSize = true;
        label9.Location = new Point(3, 7);
        label9.Name = "label9";
        label9.Size = new Size(128, 15);
        label9.TabIndex = 0;
        label9.Text = "Phone System";
        // 
        // lblPhone1
        // 
        lblPhone1.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblPhone1.AutoSize = true;
        lblPhone1.Location = new Point(3, 36);
        lblPhone1.Name = "lblPhone1";
        lblPhone1.Size = new Size(128, 15);
        lblPhone1.TabIndex = 1;
        lblPhone1.Text = "Label1";
        // 
        // comboPhoneSystems
        // 
        comboPhoneSystems.Anchor = AnchorStyles.Left;
        comboPhoneSystems.DropDownStyle = ComboBoxStyle.DropDownList;
        comboPhoneSystems.FormattingEnabled = true;
        comboPhoneSystems.Items.AddRange(new object[] { "None", "CallerIDBox" });
        comboPhoneSystems.Location = new Point(137, 3);
        comboPhoneSystems.Name = "comboPhoneSystems";
        comboPhoneSystems.Size = new Size(324, 23);
        comboPhoneSystems.TabIndex = 0;
        comboPhoneSystems.SelectionChangeCommitted += comboPhoneSystems_SelectionChangeCommitted;
        comboPhoneSystems.Validating += txt_Validating;
        // 
        // lblPhone2
        // 
        lblPhone2.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblPhone2.AutoSize = true;
        lblPhone2.Location = new Point(3, 69);
        lblPhone2.Name = "lblPhone2";
        lblPhone2.Size = new Size(128, 15);
        lblPhone2.TabIndex = 6;
        lblPhone2.Text = "Label2";
        // 
        // txtPhone2
        // 
        txtPhone2.Anchor = AnchorStyles.Left;
        txtPhone2.Location = new Point(137, 65);
        txtPhone2.Name = "txtPhone2";
        txtPhone2.Size = new Size(324, 23);
        txtPhone2.TabIndex = 2;
        txtPhone2.Validating += txt_Validating;
        // 
        // btnCancel
        // 
        btnCancel.BackColor = Color.SteelBlue;
        btnCancel.FlatStyle = FlatStyle.Popup;
        btnCancel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnCancel.ForeColor = Color.Transparent;
        btnCancel.Location = new Point(400, 498);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(90, 34);
        btnCancel.TabIndex = 5;
        btnCancel.Text = "CLOSE";
        btnCancel.UseVisualStyleBackColor = false;
        btnCancel.Click += btnCancel_Click;
        // 
        // btnSave
        // 
        btnSave.BackColor = Color.SteelBlue;
        btnSave.FlatStyle = FlatStyle.Popup;
        btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnSave.ForeColor = Color.Transparent;
        btnSave.Location = new Point(291, 498);
        btnSave.Name = "btnSave";
        btnSave.Size = new Size(90, 34);
        btnSave.TabIndex = 4;
        btnSave.Text = "SAVE";
        btnSave.UseVisualStyleBackColor = false;
        btnSave.Click += btnSave_Click;
        // 
        // errorProvider1
        // 
        errorProvider1.BlinkStyle = ErrorBlinkStyle.NeverBlink;
        errorProvider1.ContainerControl = this;
        // 
        // frmServiceConfigurator
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        AutoValidate = AutoValidate.EnableAllowFocusChange;
        BackColor = Color.AliceBlue;
        ClientSize = new Size(534, 545);
        Controls.Add(btnCancel);
        Controls.Add(btnSave);
        Controls.Add(btnTestConnection);
        Controls.Add(groupBox1);
        Controls.Add(grpCRM);
        Controls.Add(grpMQTT);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Name = "frmServiceConfigurator";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Garvaria CalriBex";
        Load += frmServiceConfigurator_Load;
        grpMQTT.ResumeLayout(false);
        tableLayoutPanel1.ResumeLayout(false);
        tableLayoutPanel1.PerformLayout();
        grpCRM.ResumeLayout(false);
        tableLayoutPanel3.ResumeLayout(false);
        tableLayoutPanel3.PerformLayout();
        panel1.ResumeLayout(false);
        panel1.PerformLayout();
        groupBox1.ResumeLayout(false);
        tableLayoutPanel4.ResumeLayout(false);
        tableLayoutPanel4.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)errorProvider1).EndInit();
        ResumeLayout(false);
    }
}
