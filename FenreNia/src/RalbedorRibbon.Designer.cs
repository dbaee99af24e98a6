namespace FenreNia
{
    using System;
    using Microsoft.Office.Tools.Ribbon;

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : base(factory)
        {
        }

        internal RalbedorRibbon RalbedorRibbon
        {
            get { return this.GetRibbon<RalbedorRibbon>(); }
        }
    }

    partial class RalbedorRibbon : Microsoft.Office.Tools.Ribbon.RibbonBase
    {        
        private Microsoft.Office.Tools.Ribbon.RibbonTab tabRalbedor;
        private Microsoft.Office.Tools.Ribbon.RibbonGroup grpVali;
        private Microsoft.Office.Tools.Ribbon.RibbonToggleButton toggleRalbedor;
        private Microsoft.Office.Tools.Ribbon.RibbonGroup group1;
        private Microsoft.Office.Tools.Ribbon.RibbonButton btnRefreshProject;
        private Microsoft.Office.Tools.Ribbon.RibbonButton btnRefreshAll;
        private Microsoft.Office.Tools.Ribbon.RibbonGroup grpSetting;
        private Microsoft.Office.Tools.Ribbon.RibbonButton btnSettings;
        private Microsoft.Office.Tools.Ribbon.RibbonToggleButton btnDocHistory;
        private Microsoft.Office.Tools.Ribbon.RibbonGroup grpUpgrade;
        private Microsoft.Office.Tools.Ribbon.RibbonButton btnVersionUpdate;
        private Microsoft.Office.Tools.Ribbon.RibbonLabel lblUpdate;
        private Microsoft.Office.Tools.Ribbon.RibbonToggleButton btnHighlight;
        private Microsoft.Office.Tools.Ribbon.RibbonGroup group2;
        private Microsoft.Office.Tools.Ribbon.RibbonButton btnTemplate;
        private RibbonToggleButton bttnHistoryValues;

        public RalbedorRibbon() : base(Globals.Factory.GetRibbonFactory())
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RalbedorRibbon));
            this.tabRalbedor = this.Factory.CreateRibbonTab();
            this.grpVali = this.Factory.CreateRibbonGroup();
            this.toggleRalbedor = this.Factory.CreateRibbonToggleButton();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.btnRefreshProject = this.Factory.CreateRibbonButton();
            this.btnRefreshAll = this.Factory.CreateRibbonButton();
            this.grpSetting = this.Factory.CreateRibbonGroup();
            this.btnSettings = this.Factory.CreateRibbonButton();
            this.btnDocHistory = this.Factory.CreateRibbonToggleButton();
            this.grpUpgrade = this.Factory.CreateRibbonGroup();
            this.btnVersionUpdate = this.Factory.CreateRibbonButton();
            this.lblUpdate = this.Factory.CreateRibbonLabel();
            this.btnHighlight = this.Factory.CreateRibbonToggleButton();
            this.group2 = this.Factory.CreateRibbonGroup();
            this.btnTemplate = this.Factory.CreateRibbonButton();
            this.bttnHistoryValues = this.Factory.CreateRibbonToggleButton();
            this.tabRalbedor.SuspendLayout();
            this.grpVali.SuspendLayout();
            this.group1.SuspendLayout();
            this.grpSetting.SuspendLayout();
            this.grpUpgrade.SuspendLayout();
            this.group2.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabRalbedor
            // 
            this.tabRalbedor.ControlId.ControlIdType = Microsoft.Office.Tools.Ribbon.RibbonControlIdType.Office;
            this.tabRalbedor.Groups.Add(this.grpVali);
            this.tabRalbedor.Groups.Add(this.group1);
            this.tabRalbedor.Groups.Add(this.grpSetting);
            this.tabRalbedor.Groups.Add(this.grpUpgrade);
            this.tabRalbedor.Groups.Add(this.group2);
            this.tabRalbedor.Label = "Ralbedor";
            this.tabRalbedor.Name = "tabRalbedor";
            // 
            // grpVali
            // 
            this.grpVali.Items.Add(this.toggleRalbedor);
            this.grpVali.Name = "grpVali";
            // 
            // toggleRalbedor
            // 
            this.toggleRalbedor.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.toggleRalbedor.Image = Properties.Resources.ralbedorTab;
            this.toggleRalbedor.Label = "Show Tab";
            this.toggleRalbedor.Name = "toggleRalbedor";
            this.toggleRalbedor.ShowImage = true;
            this.toggleRalbedor.Click += new RibbonControlEventHandler(this.toggleRalbedorTab_Click);
            // 
            // group1
            // 
            this.group1.Items.Add(this.btnRefreshProject);
            this.group1.Items.Add(this.btnRefreshAll);
            this.group1.Name = "group1";
            // 
            // btnRefreshProject
            // 
            this.btnRefreshProject.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnRefreshProject.Image = Properties.Resources.RefreshVali;
            this.btnRefreshProject.Label = "Reload Project";
            this.btnRefreshProject.Name = "btnRefreshProject";
            this.btnRefreshProject.ShowImage = true;
            this.btnRefreshProject.Click += new RibbonControlEventHandler(this.btnRefreshProject_Click);
            // 
            // btnRefreshAll
            // 
            this.btnRefreshAll.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnRefreshAll.Image = Properties.Resources.RefreshVali;
            this.btnRefreshAll.Label = "Update Document";
            this.btnRefreshAll.Name = "btnRefreshAll";
            this.btnRefreshAll.ShowImage = true;
            this.btnRefreshAll.Click += new RibbonControlEventHandler(this.btnRefreshAll_Click);
            // 
            // grpSetting
            // 
            this.grpSetting.Items.Add(this.btnSettings);
            this.grpSetting.Items.Add(this.btnDocHistory);
            this.grpSetting.Name = "grpSetting";
            // 
            // btnSettings
            // 
            this.btnSettings.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnSettings.Image = Properties.Resources.Settings;
            this.btnSettings.Label = "Login Details";
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.ShowImage = true;
            this.btnSettings.Click += new RibbonControlEventHandler(this.btnSettings_Click);
            // 
            // btnDocHistory
            // 
            this.btnDocHistory.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnDocHistory.Image = Properties.Resources.docHistory;
            this.btnDocHistory.Label = "Document History";
            this.btnDocHistory.Name = "btnDocHistory";
            this.btnDocHistory.ShowImage = true;
            this.btnDocHistory.Click += btnDocHistory_Click;
            // 
            // grpUpgrade
            // 
            this.grpUpgrade.Items.Add(this.btnVersionUpdate);
            this.grpUpgrade.Items.Add(this.lblUpdate);
            this.grpUpgrade.Items.Add(this.btnHighlight);
            this.grpUpgrade.Name = "grpUpgrade";
            // 
            // btnVersionUpdate
            // 
            this.btnVersionUpdate.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnVersionUpdate.Image = ((System.Drawing.Image)(resources.GetObject("btnVersionUpdate.Image")));
            this.btnVersionUpdate.Label = "Update Plugin";
            this.btnVersionUpdate.Name = "btnVersionUpdate";
            this.btnVersionUpdate.ShowImage = true;
            this.btnVersionUpdate.Click += new RibbonControlEventHandler(this.btnVersionUpdate_Click);
            // 
            // lblUpdate
            // 
            this.lblUpdate.Label = "New Version is Available!";
            this.lblUpdate.Name = "lblUpdate";
            this.lblUpdate.Visible = false;
            // 
            // btnHighlight
            // 
            this.btnHighlight.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnHighlight.Image = ((System.Drawing.Image)(resources.GetObject("btnHighlight.Image")));
            this.btnHighlight.Label = "Highlight Valis";
            this.btnHighlight.Name = "btnHighlight";
            this.btnHighlight.ShowImage = true;
            this.btnHighlight.Click += new RibbonControlEventHandler(this.btnHighlight_Click);
            // 
            // group2
            // 
            this.group2.Items.Add(this.btnTemplate);
            this.group2.Items.Add(bttnHistoryValues);
            this.group2.Name = "group2";
            // 
            // btnTemplate
            // 
            this.btnTemplate.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnTemplate.Image = ((System.Drawing.Image)(resources.GetObject("btnTemplate.Image")));
            this.btnTemplate.Label = "Template";
            this.btnTemplate.Name = "btnTemplate";
            this.btnTemplate.ShowImage = true;
            this.btnTemplate.Click += new RibbonControlEventHandler(this.btnTemplate_Click);
            // 
            // bttnHistoryValues
            // 
            this.bttnHistoryValues.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.bttnHistoryValues.Image = Properties.Resources.docHistory;
            this.bttnHistoryValues.Label = "Show History Values";
            this.bttnHistoryValues.Name = "bttnHistoryValues";
            this.bttnHistoryValues.ShowImage = true;
            this.bttnHistoryValues.Click += new RibbonControlEventHandler(this.bttnHistoryValues_Click);
            // 
            // RalbedorRibbon
            // 
            this.Name = "RalbedorRibbon";
            this.RibbonType = "Microsoft.Word.Document";
            this.Tabs.Add(this.tabRalbedor);
            this.Load += new RibbonUIEventHandler(this.RalbedorRibbon_Load);
            this.tabRalbedor.ResumeLayout(false);
            this.tabRalbedor.PerformLayout();
            this.grpVali.ResumeLayout(false);
            this.grpVali.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.grpSetting.ResumeLayout(false);
            this.grpSetting.PerformLayout();
            this.grpUpgrade.ResumeLayout(false);
            this.grpUpgrade.PerformLayout();
            this.group2.ResumeLayout(false);
            this.group2.PerformLayout();
            this.ResumeLayout(false);

        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

    }
}
