/*
 * Lays out a fixed-size window in code: one label, one check box and two buttons. Only the two
 * button handlers act, and like all Windows Forms events they run on the UI thread.
 */
using System;
using System.Windows.Forms;

namespace JalleRa
{
    /// <summary>
    /// The first window: Install hides it and opens the installation window, Cancel quits. The
    /// check box sets State.checkUpdates.
    /// </summary>
    public partial class IntroForm : Form
    {
        internal Label label1;
        internal CheckBox checkUpdates;
        internal Button installButton;
        internal Button cancelButton;

        public IntroForm()
        {
            this.label1 = new Label();
            this.checkUpdates = new CheckBox();
            this.installButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Size = new System.Drawing.Size(360, 40);
            this.label1.Text = "AlveNo runs Python scripts on your Excel workbooks. Click Install to install it.";
            this.checkUpdates.Location = new System.Drawing.Point(12, 60);
            this.checkUpdates.Size = new System.Drawing.Size(360, 24);
            this.checkUpdates.Text = "Check for updates automatically";
            // Ticked by default, matching the starting value 1 of State.checkUpdates, so leaving
            // the box alone keeps updates on.
            this.checkUpdates.Checked = true;
            this.installButton.Location = new System.Drawing.Point(196, 96);
            this.installButton.Size = new System.Drawing.Size(85, 28);
            this.installButton.Text = "Install";
            this.installButton.Click += new System.EventHandler(this.installButton_Click);
            this.cancelButton.Location = new System.Drawing.Point(287, 96);
            this.cancelButton.Size = new System.Drawing.Size(85, 28);
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            this.ClientSize = new System.Drawing.Size(384, 136);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.checkUpdates);
            this.Controls.Add(this.installButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Text = "AlveNo";
            this.ResumeLayout(false);
        }

        private void installButton_Click(object sender, EventArgs e)
        {
            // The choice is stored as 1 or 0 before Progress is created, so it is already set when
            // that window starts.
            State.checkUpdates = this.checkUpdates.Checked ? 1 : 0;
            // Hidden rather than closed, so this form stays alive while Progress is shown.
            this.Hide();
            new Progress().Show();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // This is the Windows Forms Application, so it ends the message loop and closes every
            // open window.
            Application.Exit();
        }
    }
}
