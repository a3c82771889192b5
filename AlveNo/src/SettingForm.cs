/*
 * Builds the settings window in code and handles its two buttons. The update check asks Stats for
 * the server's build string and compares it with the installed one. Save checks the folder through
 * Settings before storing it. A close by the user only hides the window, so the same instance and
 * the texts its labels were given stay in place between showings.
 */
using System;
using System.Windows.Forms;

namespace AlveNo
{
    /// <summary>
    /// The settings window: the installed version with a check for a newer one, and the custom
    /// Python folder, which the add-in uses from its next start.
    /// </summary>
    public partial class SettingForm : Form
    {
        internal Label versionLabel;
        internal Button checkButton;
        internal Label serverLabel;
        internal CheckBox useCustomBox;
        internal TextBox pythonPathBox;
        internal Button saveButton;
        internal Label pythonLabel;

        public SettingForm()
        {
            this.versionLabel = new Label();
            this.checkButton = new Button();
            this.serverLabel = new Label();
            this.useCustomBox = new CheckBox();
            this.pythonPathBox = new TextBox();
            this.saveButton = new Button();
            this.pythonLabel = new Label();
            this.SuspendLayout();
            this.versionLabel.Location = new System.Drawing.Point(12, 12);
            this.versionLabel.Size = new System.Drawing.Size(300, 20);
            // The version text is read only here; a later update check changes serverLabel and
            // never this label.
            this.versionLabel.Text = "Version: " + Stats.GetVersionNumber();
            this.checkButton.Location = new System.Drawing.Point(318, 8);
            this.checkButton.Size = new System.Drawing.Size(130, 26);
            this.checkButton.Text = "Check for updates";
            this.checkButton.Click += new EventHandler(this.checkButton_Click);
            this.serverLabel.Location = new System.Drawing.Point(12, 40);
            this.serverLabel.Size = new System.Drawing.Size(436, 20);
            this.useCustomBox.Location = new System.Drawing.Point(12, 72);
            this.useCustomBox.Size = new System.Drawing.Size(436, 22);
            this.useCustomBox.Text = "Use this Python folder (python.exe and pythonw.exe):";
            this.useCustomBox.Checked = Settings.USECUSTOM;
            this.pythonPathBox.Location = new System.Drawing.Point(12, 98);
            this.pythonPathBox.Size = new System.Drawing.Size(350, 22);
            // The box starts with the custom folder when one is in use, and otherwise with the
            // default Python folder. Trailing slashes and backslashes are removed, just as Save
            // removes them before storing.
            this.pythonPathBox.Text = (Settings.USECUSTOM ? Settings.CUSTOMPATH : Settings.DEFAULTPYTHON).TrimEnd('\\', '/');
            this.saveButton.Location = new System.Drawing.Point(368, 96);
            this.saveButton.Size = new System.Drawing.Size(80, 26);
            this.saveButton.Text = "Save";
            this.saveButton.Click += new EventHandler(this.saveButton_Click);
            this.pythonLabel.Location = new System.Drawing.Point(12, 128);
            this.pythonLabel.Size = new System.Drawing.Size(436, 20);
            this.ClientSize = new System.Drawing.Size(460, 156);
            this.Controls.AddRange(new Control[] { versionLabel, checkButton, serverLabel, useCustomBox, pythonPathBox, saveButton, pythonLabel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Text = "AlveNo settings";
            this.FormClosing += new FormClosingEventHandler(this.SettingForm_FormClosing);
            this.ResumeLayout(false);
        }

        private void checkButton_Click(object sender, EventArgs e)
        {
            // A null or empty reply counts as the server not being reached. Only the first eight
            // characters are compared, and only when the reply has at least 12. With 202405011230
            // from the server and 202403150900 installed, 20240501 sorts after 20240315, so a new
            // version is announced. A later build on the same day, or a shorter reply, reports the
            // newest version instead.
            string serverVersion = Stats.ReadServerVersion();
            if (serverVersion == null || serverVersion == "")
                serverLabel.Text = "Could not reach the update server";
            // Build strings start yyyyMMdd, so a later build's date sorts after this one's.
            else if (serverVersion.Length >= 12 && string.CompareOrdinal(serverVersion.Substring(0, 8), Stats.GetVersionNumber().Substring(0, 8)) > 0)
                serverLabel.Text = "A new version is available: " + serverVersion;
            else
                serverLabel.Text = "You have the newest version (" + serverVersion + ")";
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            // Separators are trimmed before both the check and the save, so C:\Python\ and
            // C:\Python are stored alike.
            string path = pythonPathBox.Text.TrimEnd('\\', '/');
            // The folder is tested only when the custom box is ticked. When it is unticked, the
            // path still goes to SaveCustomPath, untested, with false.
            if (useCustomBox.Checked && !Settings.isValidPythonPath(path))
                pythonLabel.Text = "python.exe and pythonw.exe are not both in " + path;
            else if (Settings.SaveCustomPath(path, useCustomBox.Checked))
                pythonLabel.Text = "Saved. AlveNo uses it from its next start.";
            else
                pythonLabel.Text = "Failed to save the Python folder";
        }

        /// <summary>
        /// The ribbon keeps this window and shows it again, so closing only hides it.
        /// </summary>
        private void SettingForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close started by the user is cancelled. Closes for other reasons, such as
            // Windows shutting down or the application exiting, go ahead.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
