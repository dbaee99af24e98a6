using Microsoft.Office.Tools.Ribbon;
using System;
using System.Runtime.InteropServices;
using Ralbedor.DataAccess;
using Ralbedor.Services;
using FenreNia.Helpers;
using FenreNia.UserControls;

namespace FenreNia
{
    public partial class RalbedorRibbon
    {   
        // Set once the automatic update check has run in this session.
        private bool versionChecked;
        // The open update dialog; static because the dialog closes itself through it.
        internal static VersionUpdate versionUpdate;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        private void RalbedorRibbon_Load(object sender, RibbonUIEventArgs e)
        {
            // The add-in keeps this ribbon instance so pane code can call back into it, for
            // example through UpdateShowHideRibbon.
            Globals.ThisAddIn.Ribbon = this;
        }

        private void ralbedorToggleTaskPane_Click(object sender, RibbonControlEventArgs e)
        {

        }

        //open login deatils tab and display project selection 
        //if Document Version Histoy tab is open, turn off doc histoy first 
        private void btnSettings_Click(object sender, RibbonControlEventArgs e)
        {
            //Turn off if option is turn on
            //When open setting window, turn off doc histoy
            if (this.btnDocHistory.Checked)
            {
                this.btnDocHistory.Checked = false;                
            }

            //Turn on ralbedor task pane
            Globals.ThisAddIn.ShowTaskPane();//Turn on Pane in the addin

            var customTaskPane = Globals.ThisAddIn.ActiveTaskPane;
            if (customTaskPane != null)//If there is already open task pane, change to setting and open
            {
                var control = customTaskPane.Control;
                // The cast assumes the active pane always hosts a RalbedorTaskPaneContainer; any
                // other control gives null and the next member access throws.
                RalbedorTaskPaneContainer ralbedorContainer = control as RalbedorTaskPaneContainer;

                // Document version history is hidden after switching to settings so the two views
                // are not shown at once.
                ralbedorContainer.RalbedorTaskPane.ShowSetting();//show login details and project selections
                ralbedorContainer.RalbedorTaskPane.ShowDocumentVersionHistory(false);
            }
        }

        //Refresh Everything, reload the doc and make edits to the doc if needed
        private void btnRefreshAll_Click(object sender, RibbonControlEventArgs e)
        {
            // Refresh_clicked and RefreshProject are set before the pane check, so they change
            // even when no task pane is open and no refresh follows.
            RalbedorHelper.Refresh_clicked = true;
            RalbedorHelper.RefreshProject = false;

            //When open refresh button, turn off doc histoy
            if (this.btnDocHistory.Checked)
            {
                this.btnDocHistory.Checked = false;
            }

            var customTaskPane = Globals.ThisAddIn.ActiveTaskPane;
            if (customTaskPane != null)//If there is already open task pane 
            {
                var control = customTaskPane.Control;
                RalbedorTaskPaneContainer ralbedorContainer = control as RalbedorTaskPaneContainer;
                //Do nothing if already refreshing valis
                if (ralbedorContainer.RalbedorTaskPane.RefreshingDocumentValis)
                    return;

                ralbedorContainer.RalbedorTaskPane.ReloadAndRefreshALLValis(ralbedorContainer.RalbedorTaskPaneDoc);
                ralbedorContainer.RalbedorTaskPane.ShowDocumentVersionHistory(false);
            }
        }

        //Refresh Project
        private void btnRefreshProject_Click(object sender, RibbonControlEventArgs e)
        {
            RalbedorHelper.Refresh_clicked = true;

            //When open refresh button, turn off doc histoy
            if (this.btnDocHistory.Checked)
            {
                this.btnDocHistory.Checked = false;
            }

            var customTaskPane = Globals.ThisAddIn.ActiveTaskPane;
            if (customTaskPane != null)//If there is already open task pane
            {
                var control = customTaskPane.Control;
                RalbedorTaskPaneContainer ralbedorContainer = control as RalbedorTaskPaneContainer;
                //Do nothing if already refreshing valis
                if (ralbedorContainer.RalbedorTaskPane.RefreshingDocumentValis)
                    return;

                // RefreshProject is set only after the busy check, so a click ignored while
                // refreshing leaves the earlier flags unchanged, except Refresh_clicked, which is
                // already set.
                RalbedorHelper.RefreshProject = true;
                // The current project comes from the project combo box; SelectedItem may be null
                // when nothing is picked, which leaves CurrentProject null.
                RalbedorHelper.CurrentProject = (UserControls.ProjectListItem)ralbedorContainer.RalbedorTaskPane.pnlProjects.cmbProjects.SelectedItem;

                ralbedorContainer.RalbedorTaskPane.ReloadAndRefreshProjectValis(ralbedorContainer.RalbedorTaskPaneDoc);
                ralbedorContainer.RalbedorTaskPane.ShowDocumentVersionHistory(false);
            }
        }

        //Toggle Ralbedor task pane
        //if Document Version history tab is open, turn it off and turn on ralbedor tab
        private void toggleRalbedorTab_Click(object sender, RibbonControlEventArgs e)
        {
            //Turn off if Document histroy option is on and turn on valiTab
            if (this.btnDocHistory.Checked)
            {
                this.btnDocHistory.Checked = false;
            }

            //Toggle pane
            var customTaskPane = Globals.ThisAddIn.ActiveTaskPane;
            if (customTaskPane != null)//If there is already open task pane
            {
                var control = customTaskPane.Control;
                RalbedorTaskPaneContainer ralbedorContainer = control as RalbedorTaskPaneContainer;
                
                // Checked has already flipped by the time Click fires, so it holds the new state
                // the user asked for.
                if (toggleRalbedor.Checked)
                {
                    Globals.ThisAddIn.ShowTaskPane();
                    toggleRalbedor.Label = "Hide Tab";
                    ralbedorContainer.RalbedorTaskPane.ShowRalbedorPane();

                    // Opening the pane collapses the vali, analysis and requirement editors so it
                    // starts at the project list rather than a half-open editor.
                    ralbedorContainer.RalbedorTaskPane.pnlProjects.valiEditor.Visibility = System.Windows.Visibility.Collapsed;
                    ralbedorContainer.RalbedorTaskPane.pnlProjects.AnalysisEditor.Visibility = System.Windows.Visibility.Collapsed;
                    ralbedorContainer.RalbedorTaskPane.pnlProjects.requirementEditor.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    Globals.ThisAddIn.HideTaskPane();
                    toggleRalbedor.Label = "Show Tab";
                } 
                              
                ralbedorContainer.RalbedorTaskPane.ShowDocumentVersionHistory(false);

                // The automatic update check runs at most once per session, and only when the pane
                // is being shown and the user has opted in. versionChecked is set only once the
                // check runs, so a disabled preference lets it be tried again on a later show.
                if(!versionChecked && toggleRalbedor.Checked)
                {
                    if(Globals.ThisAddIn.UserPreference.UpdatePreference && ThisAddIn.versionUpdatePrompt)
                    {
                        if (VersionUpdate(false))
                        {
                            btnVersionUpdate.Label = "Update \n New Version is Available!";
                        }
                        versionChecked = true;
                    }
                }
                // Vali preferences are reloaded on every toggle, whether or not the pane stays
                // open.
                ValiManager.UpdateValiPreferences(new AuthRepository().GetValiPreferences());
            }
        }

        //Show/Hide taskpane based on task pane state
        public void UpdateShowHideRibbon(RalbedorTaskPaneContainer ralbedorContainer)
        {
            if (Globals.ThisAddIn.IsTaskPaneVisible())
            {
                toggleRalbedor.Checked = true;
                toggleRalbedor.Label = "Hide Tab";
            }
            else
            {
                toggleRalbedor.Checked = false;
                toggleRalbedor.Label = "Show Tab";
            }

            // The handler is detached while Checked and Label are synced from the container, then
            // reattached, so restoring the toggle state from the pane does not run the highlight
            // logic or flip the container flag again.
            this.btnHighlight.Click -= new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnHighlight_Click);
            if (ralbedorContainer.IsHighlightChecked)
            {
                btnHighlight.Checked = true;
                btnHighlight.Label = "Remove Highlight Valis";
            }
            else
            {
                btnHighlight.Checked = false;
                btnHighlight.Label = "Highlight Valis";
            }
            this.btnHighlight.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnHighlight_Click);
        }

        //Toggle Document history tab and turn off Ralbedor task pane
        private void btnDocHistory_Click(object sender, RibbonControlEventArgs e)
        {
            // The pane starts hidden; the toggles below are set after it shows.
            Globals.ThisAddIn.ShowTaskPane();

            var customTaskPane = Globals.ThisAddIn.ActiveTaskPane;
            if (customTaskPane != null)//If there is already open task pane
            {
                var control = customTaskPane.Control;
                RalbedorTaskPaneContainer ralbedorContainer = control as RalbedorTaskPaneContainer;
                RalbedorTaskPane valiPane = ralbedorContainer.RalbedorTaskPane;
                if (btnDocHistory.Checked)
                {
                    // Document history and the main pane are mutually exclusive; unchecking the
                    // main toggle here keeps the ribbon state consistent with what the pane shows.
                    toggleRalbedor.Checked = false;
                    valiPane.ShowDocumentVersionHistory(true);
                }
                else
                {
                    toggleRalbedor.Checked = true;
                    valiPane.ShowDocumentVersionHistory(false);
                    ralbedorContainer.RalbedorTaskPane.ShowRalbedorPane();
                }
            }
        }
        private void btnVersionUpdate_Click(object sender, RibbonControlEventArgs e)
        {  
            VersionUpdate(true);
        }

        public bool VersionUpdate(bool manualDownload)
        {
            // Versions are compared part by part as integers, e.g. "1.3.0" is newer than "1.2.10";
            // a missing part counts as 0, and a non-numeric part throws FormatException.
            string assemblyVersion = ThisAddIn.assemblyVersion;
            string latestVersion = RalbedorServicesManager.GetLatestVersion("/rest/plugins/word/windows/");

            // A blank reply is taken as a failed connection; the message appears only on a manual
            // click so the automatic check stays silent.
            if (String.IsNullOrWhiteSpace(latestVersion))
            {
                if (manualDownload)
                    RalbedorHelper.ShowPromptMessage("Failed to connect, please try again later.");
                return false;
            }
            else if (CompareVersions(latestVersion, assemblyVersion) > 0)
            {
                versionUpdate = new VersionUpdate();
                // The dialog is owned by the current foreground window so it centres over it and
                // stays on top instead of opening behind the word-processor window.
                IntPtr hWin = GetForegroundWindow();
                var helper = new System.Windows.Interop.WindowInteropHelper(versionUpdate);
                helper.Owner = hWin;
                versionUpdate.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                // A manual check hides gridInitial, so the dialog skips its opening step and the
                // user goes straight to the update.
                if (manualDownload)
                    versionUpdate.gridInitial.Visibility = System.Windows.Visibility.Collapsed;
                versionUpdate.ShowDialog();
                return true;
            }
            else
            {
                if(manualDownload)
                    RalbedorHelper.ShowPromptMessage("You are on latest version");
                return false;
            }
        }

        private static int CompareVersions(string left, string right)
        {
            string[] leftParts = left.Split('.');
            string[] rightParts = right.Split('.');
            for (int i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
            {
                int a = i < leftParts.Length ? Convert.ToInt32(leftParts[i]) : 0;
                int b = i < rightParts.Length ? Convert.ToInt32(rightParts[i]) : 0;
                if (a != b)
                    return a.CompareTo(b);
            }
            return 0;
        }

        //Highlight updated Vali controls
        private void btnHighlight_Click(object sender, RibbonControlEventArgs e)
        {
            // Nothing is done when no task pane is active.
            var customTaskPane = Globals.ThisAddIn.ActiveTaskPane;
            if (customTaskPane == null)
                return;
            RalbedorTaskPaneContainer ralbedorContainer = customTaskPane.Control as RalbedorTaskPaneContainer;

            if (btnHighlight.Checked)
            {
                RalbedorHelper.HighlightControl(true);
                btnHighlight.Label = "Remove Highlight Valis";
                ralbedorContainer.IsHighlightChecked = true;
            }
            else
            {
                RalbedorHelper.HighlightControl(false);
                btnHighlight.Label = "Highlight Valis";
                ralbedorContainer.IsHighlightChecked = false;
            }
        }

        private void btnTemplate_Click(object sender, RibbonControlEventArgs e)
        {
            var window = new Temlates();
            window.ShowDialog();
        }

        private void bttnHistoryValues_Click(object sender, RibbonControlEventArgs e)
        {
            // The pane starts hidden; the toggles below are set after it shows.
            Globals.ThisAddIn.ShowTaskPane();

            var customTaskPane = Globals.ThisAddIn.ActiveTaskPane;
            if (customTaskPane != null)
            {
                var control = customTaskPane.Control;
                RalbedorTaskPaneContainer ralbedorContainer = control as RalbedorTaskPaneContainer;
                RalbedorTaskPane valiPane = ralbedorContainer.RalbedorTaskPane;

                // Without a chosen workspace (ID below 1) history values are not shown, and the
                // toggle keeps its new Checked state.
                if(Globals.ThisAddIn.UserPreference.LastSelectedWorkspaceID < 1)
                    return;

                if (bttnHistoryValues.Checked)
                {
                    toggleRalbedor.Checked = false;
                    valiPane.ShowHistoryValues(true);
                }
                else
                {
                    toggleRalbedor.Checked = true;
                    valiPane.ShowHistoryValues(false);
                    ralbedorContainer.RalbedorTaskPane.ShowRalbedorPane();
                }
            }
        }
    }
}
