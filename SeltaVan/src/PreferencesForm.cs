using SeltaVan.Properties;
using System;
using System.Windows.Forms;

namespace SeltaVan
{
    /// <summary>
    /// The agent's window for what needs no session: the log level, clearing the logs and
    /// exporting them.
    /// </summary>
    public class PreferencesForm : Form
    {
        /// <summary>
        /// Made with null arguments; this form calls only SetLogLevel, ClearLogs and ExportLogs on
        /// it.
        /// </summary>
        private readonly AppService appService = new AppService(null, null);

        public PreferencesForm()
        {
            Text = $"{Util.GetAppTitle()} - {Strings.preferencesTitle}";
            Icon = Resources.app;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            var levelRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var logLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            logLevel.Items.AddRange(new object[] { LogLevel.Info, LogLevel.Debug });
            // Clamps the stored byte so SelectedItem is always one of the two items: below Info
            // shows Info, above Debug shows Debug. This relies on Info being numerically below
            // Debug.
            logLevel.SelectedItem = (LogLevel)Math.Max((byte)LogLevel.Info, Math.Min((byte)LogLevel.Debug, Settings.Default.LogLevel));
            // Hooked after the initial selection, so opening the form writes no level back.
            logLevel.SelectedIndexChanged += (sender, e) => appService.SetLogLevel((LogLevel)logLevel.SelectedItem);
            levelRow.Controls.Add(new Label { Text = Strings.logLevel, AutoSize = true, Anchor = AnchorStyles.Left });
            levelRow.Controls.Add(logLevel);
            layout.Controls.Add(levelRow);

            var clearButton = new Button { Text = Strings.clearLogs, AutoSize = true };
            clearButton.Click += (sender, e) =>
            {
                appService.ClearLogs();
                MessageBox.Show(this, Strings.logsCleared, Text);
            };
            var exportButton = new Button { Text = Strings.exportLogs, AutoSize = true };
            exportButton.Click += (sender, e) => ExportLogs();
            var closeButton = new Button { Text = Strings.close, AutoSize = true, DialogResult = DialogResult.Cancel };
            closeButton.Click += (sender, e) => Close();
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
            buttons.Controls.AddRange(new Control[] { clearButton, exportButton, closeButton });
            layout.Controls.Add(buttons);

            Controls.Add(layout);
            // Escape closes the form through the same button.
            CancelButton = closeButton;
        }

        private void ExportLogs()
        {
            // The name uses local time as yyyyMMdd_at_HHmmss; the quotes keep "_at_" literal,
            // since "t" is otherwise a format letter.
            using (var dialog = new SaveFileDialog { Filter = "Zip (*.zip)|*.zip", FileName = $"SecureEndpointManager-{DateTime.Now:yyyyMMdd'_at_'HHmmss}.zip" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    appService.ExportLogs(dialog.FileName);
                    MessageBox.Show(this, string.Format(Strings.logsExported, dialog.FileName), Text);
                }
            }
        }
    }
}
