/*
 * Handles the add-in's ribbon: importing, removing, running and stopping the Python scripts listed
 * for each workbook, plus opening the Python shell, the editor, help pages and the settings form.
 * Each button first increments a Stats counter, then works through ScriptManager and
 * Globals.EvreRelMain against the current active workbook. Run and stop resolve the selected
 * drop-down label to a script path. Import and remove change the stored list, save it and rebuild
 * the drop-down. Ribbon1_Load creates the editor process list that buttonEditor_Click appends to,
 * so the ribbon must load before an editor is opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace AlveNo  
{
    public partial class EvreRelRibbon : RibbonBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        internal RibbonGroup group1;
        internal RibbonButton buttonRunScript;
        internal RibbonButton buttonStopScript;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        internal RibbonButton buttonPythonShell;
        internal RibbonGroup group3;
        internal RibbonButton buttonDocs;
        internal RibbonButton liveHelp;
        internal RibbonButton buttonEditor;
        internal RibbonDropDown dropDown1;
        internal RibbonGroup group2;
        internal RibbonButton importButton;
        internal RibbonButton removeButton;
        internal RibbonBox box1;
        internal RibbonButton buttonSettings;
        /// <summary>
        /// True until a script is run or imported. While true, the import dialog starts in the
        /// examples folder; afterwards it starts at prevPath.
        /// </summary>
        private bool firstScriptRun = true;
        /// <summary>
        /// The folder of the script last imported or run; it becomes the import dialog's
        /// InitialDirectory.
        /// </summary>
        private String prevPath = "";

        public EvreRelRibbon() : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
            //Get rid of stupid giant ribbon
            dropDown1.SizeString = "xxxxxxxxxxxxxxxxxxxxx";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void Ribbon1_Load(object sender, RibbonUIEventArgs e)
        {
            // Created afresh on every load. Editors started from the ribbon are added to this
            // list.
            Globals.EvreRelMain.editorProcesses = new List<Process>();
        }

        private void buttonPythonShell_Click(object sender, RibbonControlEventArgs e)
        {
            Stats.hitsShell++;
            Globals.EvreRelMain.startPythonShell();
        }


        private void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void buttonStopScript_Click(object sender, RibbonControlEventArgs e)
        {
            Stats.hitsStop++;
            try
            {
                String scriptName = this.dropDown1.SelectedItem.Label;
                String scriptPath = ScriptManager.GetScriptPath(Globals.EvreRelMain.currentActiveWorkbook, scriptName);
                // Compares against the exact label updateScriptList adds for an empty list, so the
                // two texts must stay identical.
                if (scriptName == "No scripts imported")
                {
                    MessageBox.Show("No imported scripts to stop");
                    return;
                }

                // A false result covers both a failed stop and a script that is not running. A
                // null SelectedItem or a lookup error ends in the catch instead.
                bool success = ScriptManager.StopScript(scriptPath);
                if (!success)
                {
                    MessageBox.Show("Failed to stop the script or the script is not running");
                }
            }
            catch (Exception except)
            {
                MessageBox.Show("Failed to stop the script");
            }
        }


        private void buttonRunScript_Click(object sender, RibbonControlEventArgs e)
        {
            Stats.hitsRun++;
            try
            {
                String scriptName = this.dropDown1.SelectedItem.Label;
                String scriptPath = ScriptManager.GetScriptPath(Globals.EvreRelMain.currentActiveWorkbook, scriptName);
                if (scriptName == "No scripts imported")
                {
                    MessageBox.Show("Please import a script first");
                    return;
                }
                // Marks the dialog as used, so later imports start from prevPath, which here holds
                // the script's folder.
                firstScriptRun = false;
                prevPath = System.IO.Path.GetDirectoryName(scriptPath);

                // A false result means the start failed or the same script is already running.
                bool success = ScriptManager.StartScript(scriptPath);
                if (!success)
                {
                    MessageBox.Show("Failed to start the script or the script is already running");
                }
            }
            catch (Exception except)
            {
                MessageBox.Show("Failed to open the script ex = " + except.ToString());
            }

        }

        /// <summary>
        /// Clicking docs button open up webpage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonDocs_Click(object sender, RibbonControlEventArgs e)
        {
            Stats.hitsDocs++;
            try
            {
                System.Diagnostics.Process.Start("http://www.alveno.example/docs.html");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open documentation");
            }
        }

        /// <summary>
        /// If user clicks on liveHelp button they will be able to open up a chat window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void liveHelp_Click(object sender, RibbonControlEventArgs e)
        {
            Stats.hitsLive++;
            try
            {
                System.Diagnostics.Process.Start("http://www.alveno.example/customintegration.html");
            }
            catch (Exception excep)
            {
                MessageBox.Show("Failed to open live help");
            }
        }

        private void buttonEditor_Click(object sender, RibbonControlEventArgs e)
        {
            Stats.hitsEditor++;
            string shellExec1 = Settings.ISPYTHONEXECW;

            // ISEDITORPATH already ends in a quote and a space. Passing -e with the quoted
            // instructions file makes IDLE open that file in an editor window, and running it
            // under pythonw.exe avoids a console window.
            string arguments = Settings.ISEDITORPATH + " -e \"" + Settings.ISEXAMPLES + "_instructions.py\"";
            var procStartInfo = new System.Diagnostics.ProcessStartInfo(shellExec1, arguments);
            var proc = new System.Diagnostics.Process();
            proc.StartInfo = procStartInfo;
            procStartInfo.UseShellExecute = false;
            try
            {
                proc.Start();
                // Only processes that actually started are tracked. If the list was never created,
                // this line throws and the catch reports it as an editor failure.
                Globals.EvreRelMain.editorProcesses.Add(proc);
            }
            catch (Exception f2)
            {
                MessageBox.Show("Failed to open the editor" + "\nPath: " + shellExec1 + "\n" + f2.ToString());
            }

        }

        private void dropDown1_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            
        }

        private void importButton_Click(object sender, RibbonControlEventArgs e)
        {
            Stats.hitsImport++;
            if (firstScriptRun)
            {
                //Script dialog is given an initial folder so we run it by examples folder
                this.openFileDialog1.InitialDirectory = Settings.ISEXAMPLES;
            }
            else
            {
                this.openFileDialog1.InitialDirectory = prevPath;
            }
            this.openFileDialog1.Filter = "py files (*.py)|*.py";
            // RestoreDirectory resets the process's working directory after the dialog closes, so
            // browsing doesn't change it.
            this.openFileDialog1.RestoreDirectory = true;
            this.openFileDialog1.FileName = "";
            if (this.openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    String scriptPath = openFileDialog1.FileName;
                    if (openFileDialog1.CheckPathExists)
                    {
                        firstScriptRun = false;
                        prevPath = System.IO.Path.GetDirectoryName(scriptPath);
                        // The save follows the add so that the stored list includes the new
                        // script. The drop-down is then rebuilt from ScriptManager rather than
                        // edited in place.
                        ScriptManager.AddScript(Globals.EvreRelMain.currentActiveWorkbook, scriptPath);
                        Globals.EvreRelMain.saveScriptList();
                        updateScriptList(ScriptManager.GetScriptNames(Globals.EvreRelMain.currentActiveWorkbook));
                    }
                }
                catch (Exception except)
                {
                    MessageBox.Show("Failed to open the script ex = " + except.ToString());
                }
            }
        }

        private void removeButton_Click(object sender, RibbonControlEventArgs e)
        {
            Stats.hitsRemove++;
            RibbonDropDownItem selectedItem = dropDown1.SelectedItem;
            // Removal works by label. With nothing selected nothing is removed, but the list is
            // still saved and the drop-down rebuilt.
            if (selectedItem != null)
            {
                ScriptManager.RemoveScript(Globals.EvreRelMain.currentActiveWorkbook, selectedItem.Label);
            }

            Globals.EvreRelMain.saveScriptList();
            updateScriptList(ScriptManager.GetScriptNames(Globals.EvreRelMain.currentActiveWorkbook));
        }

        public void updateScriptList(String[] scriptName)
        {
            // Replaces all items. A null or empty array yields the single placeholder item that
            // run and stop test for, so the drop-down always has at least one entry.
            dropDown1.Items.Clear();
            if (scriptName == null || scriptName.Length == 0)
            {
                RibbonDropDownItem dropdownitm = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();
                dropdownitm.Label = "No scripts imported";
                dropDown1.Items.Add(dropdownitm);
                return;
            }

            for (int i = 0; i < scriptName.Length; i++)
            {
                RibbonDropDownItem dropdownitm = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();
                dropdownitm.Label = scriptName[i];
                dropDown1.Items.Add(dropdownitm);
            }
        }

        private void dropDown1_ButtonClick(object sender, RibbonControlEventArgs e)
        {
            // Both refresh handlers go through EvreRelMain.updateScriptList, so the items come
            // from the current active workbook.
            Globals.EvreRelMain.updateScriptList();
        }

        private void dropDown1_ItemsLoading(object sender, RibbonControlEventArgs e)
        {
            Globals.EvreRelMain.updateScriptList();
        }

        /// <summary>
        /// Created on the first click and reused afterwards, so repeated clicks show the same form
        /// instance.
        /// </summary>
        private SettingForm settingsForm;
        private void buttonUpdates_Click(object sender, RibbonControlEventArgs e)
        {
            if (settingsForm == null)
            {
                settingsForm = new SettingForm();
            }

            settingsForm.Show();
        }
    }
}
