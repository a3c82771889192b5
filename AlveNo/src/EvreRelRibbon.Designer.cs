namespace AlveNo
{
    partial class EvreRelRibbon
    {
        internal Microsoft.Office.Tools.Ribbon.RibbonTab tab1;

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tab1 = this.Factory.CreateRibbonTab();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.box1 = this.Factory.CreateRibbonBox();
            this.dropDown1 = this.Factory.CreateRibbonDropDown();
            this.group2 = this.Factory.CreateRibbonGroup();
            this.group3 = this.Factory.CreateRibbonGroup();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.buttonRunScript = this.Factory.CreateRibbonButton();
            this.buttonStopScript = this.Factory.CreateRibbonButton();
            this.importButton = this.Factory.CreateRibbonButton();
            this.removeButton = this.Factory.CreateRibbonButton();
            this.buttonEditor = this.Factory.CreateRibbonButton();
            this.buttonPythonShell = this.Factory.CreateRibbonButton();
            this.buttonDocs = this.Factory.CreateRibbonButton();
            this.liveHelp = this.Factory.CreateRibbonButton();
            this.buttonSettings = this.Factory.CreateRibbonButton();
            // 
            // tab1
            // 
            this.tab1.ControlId = "TabAddIns";
            this.tab1.Groups.Add(this.group1);
            this.tab1.Groups.Add(this.group2);
            this.tab1.Groups.Add(this.group3);
            this.tab1.Label = "AlveNo";
            this.tab1.Name = "tab1";
            // 
            // group1
            // 
            this.group1.Items.Add(this.box1);
            this.group1.Items.Add(this.buttonRunScript);
            this.group1.Items.Add(this.buttonStopScript);
            this.group1.Label = "Scripts";
            this.group1.Name = "group1";
            // 
            // box1
            // 
            this.box1.Items.Add(this.dropDown1);
            this.box1.Name = "box1";
            // 
            // dropDown1
            // 
            this.dropDown1.Label = "Script";
            this.dropDown1.Name = "dropDown1";
            this.dropDown1.SelectionChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.dropDown1_SelectionChanged);
            this.dropDown1.ButtonClick += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.dropDown1_ButtonClick);
            this.dropDown1.ItemsLoading += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.dropDown1_ItemsLoading);
            // 
            // group2
            // 
            this.group2.Items.Add(this.importButton);
            this.group2.Items.Add(this.removeButton);
            this.group2.Items.Add(this.buttonEditor);
            this.group2.Items.Add(this.buttonPythonShell);
            this.group2.Label = "Manage";
            this.group2.Name = "group2";
            // 
            // group3
            // 
            this.group3.Items.Add(this.buttonDocs);
            this.group3.Items.Add(this.liveHelp);
            this.group3.Items.Add(this.buttonSettings);
            this.group3.Label = "Help";
            this.group3.Name = "group3";
            // 
            // buttonRunScript
            // 
            this.buttonRunScript.Label = "Run";
            this.buttonRunScript.Name = "buttonRunScript";
            this.buttonRunScript.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonRunScript_Click);
            // 
            // buttonStopScript
            // 
            this.buttonStopScript.Label = "Stop";
            this.buttonStopScript.Name = "buttonStopScript";
            this.buttonStopScript.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonStopScript_Click);
            // 
            // importButton
            // 
            this.importButton.Label = "Import";
            this.importButton.Name = "importButton";
            this.importButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.importButton_Click);
            // 
            // removeButton
            // 
            this.removeButton.Label = "Remove";
            this.removeButton.Name = "removeButton";
            this.removeButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.removeButton_Click);
            // 
            // buttonEditor
            // 
            this.buttonEditor.Label = "Editor";
            this.buttonEditor.Name = "buttonEditor";
            this.buttonEditor.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonEditor_Click);
            // 
            // buttonPythonShell
            // 
            this.buttonPythonShell.Label = "Python Shell";
            this.buttonPythonShell.Name = "buttonPythonShell";
            this.buttonPythonShell.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonPythonShell_Click);
            // 
            // buttonDocs
            // 
            this.buttonDocs.Label = "Docs";
            this.buttonDocs.Name = "buttonDocs";
            this.buttonDocs.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonDocs_Click);
            // 
            // liveHelp
            // 
            this.liveHelp.Label = "Live Help";
            this.liveHelp.Name = "liveHelp";
            this.liveHelp.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.liveHelp_Click);
            // 
            // buttonSettings
            // 
            this.buttonSettings.Label = "Settings";
            this.buttonSettings.Name = "buttonSettings";
            this.buttonSettings.ShowImage = true;
            this.buttonSettings.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonUpdates_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
            // 
            // EvreRelRibbon
            // 
            this.Name = "EvreRelRibbon";
            this.RibbonType = "Microsoft.Excel.Workbook";
            this.Tabs.Add(this.tab1);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.Ribbon1_Load);
        }

        #endregion
    }
}
