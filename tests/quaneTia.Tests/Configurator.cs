using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using quaneTia;

namespace quaneTia.Tests
{
    /// <summary>
    /// The configurator's window, shown, with its message boxes answered and recorded as they open,
    /// so that no box waits for a person.
    /// </summary>
    sealed class Configurator : System.IDisposable
    {
        internal static readonly string SettingsFile = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Garvaria", "RalsaVex", "Config", "appsettings.json");
        public readonly frmServiceConfigurator Form = new frmServiceConfigurator();
        public readonly List<string> Messages = new List<string>();
        private readonly Timer _answer = new Timer { Interval = 50 };

        public Configurator()
        {
            _answer.Tick += (sender, e) =>
            {
                foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>()))
                {
                    if (open.GetType().Name == "MessageBoxForm")
                    {
                        Messages.Add((string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open));
                        open.Close();
                    }
                }
            };
            _answer.Start();
            Form.Show();
            Application.DoEvents();
        }

        public T Get<T>(string field) =>
            (T)typeof(frmServiceConfigurator).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public void Type(string textBox, string text) => Get<TextBox>(textBox).Text = text;

        /// <summary>
        /// Picks the item and commits it, as a person choosing it in the list does.
        /// </summary>
        public void Pick(string comboBox, string item)
        {
            Get<ComboBox>(comboBox).SelectedItem = item;
            typeof(frmServiceConfigurator).GetMethod(comboBox + "_SelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Form, new object[] { Get<ComboBox>(comboBox), System.EventArgs.Empty });
        }

        /// <summary>
        /// Clicks the button and returns the last message box it opened.
        /// </summary>
        public string Click(string button)
        {
            Messages.Clear();
            Get<Button>(button).PerformClick();
            Application.DoEvents();
            return Messages.Count > 0 ? Messages[Messages.Count - 1] : null;
        }

        public void Dispose()
        {
            _answer.Dispose();
            Form.Dispose();
        }
    }
}
