/*
 * Drives the project side of a WPF task pane in Word. A combo box lists the cached workspaces and
 * their projects. Choosing a project either loads it on a thread-pool thread or shows it at once
 * in the component, analysis, requirement and test panels. The LoadEdit methods switch the control
 * into an editor for a selected Word content control, pick the matching tab, and fill the editor
 * from the domain object and from the control's Tag, split on ':' and read by token position.
 * State is shared through static RalbedorHelper members and the user preference's last selected
 * project and workspace ids.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using FenreNia.Helpers;
using FenreNia.ViewModel;
using XlChartType = Microsoft.Office.Core.XlChartType;

namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for RalbedorProjectPanel.xaml
    /// </summary>
    public partial class RalbedorProjectPanel : UserControl
    {
        /// <summary>
        /// Captured once in the constructor from SynchronizationContext.Current. GetProject runs on
        /// a thread-pool thread and uses it to Send ProjectLoaded, and its error handling, back to
        /// the context the control was built on.
        /// </summary>
        protected SynchronizationContext SynchronizationContext { get; }

        /// <summary>
        /// Wires every child panel and editor back to this control through ParentPanel and hooks
        /// the project combo's Loaded event. It hides the Tests tab when
        /// RalbedorHelper.Disable_Test_Module is true and captures the current synchronization
        /// context for later background loads.
        /// </summary>
        public RalbedorProjectPanel()
        {
            InitializeComponent();
            // Each child gets this instance through its ParentPanel property in the constructor,
            // before any of the load methods below can run.
            this.pnlComponents.ParentPanel = this;
            this.pnlAnalysis.ParentPanel = this;
            this.valiEditor.ParentPanel = this;
            this.matrixEditor.ParentPanel = this;
            this.AnalysisEditor.ParentPanel = this;
            this.pnlRequirement.ParentPanel = this;
            this.requirementEditor.ParentPanel = this;
            this.pnlTestProcedure.ParentPanel = this;
            this.testEditor.ParentPanel = this;
            this.cmbProjects.Loaded += CmbProjects_Loaded;
            if (RalbedorHelper.Disable_Test_Module == true)
            {
                this.TestsTab.Visibility = Visibility.Collapsed;
            }
            // Read after InitializeComponent; the property has no setter, so this value stays
            // fixed for the control's lifetime.
            this.SynchronizationContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Publishes the combo's selection at load time as RalbedorHelper.CurrentProject; a null
        /// selection casts to null, so CurrentProject is null when nothing is selected yet.
        /// </summary>
        private void CmbProjects_Loaded(object sender, RoutedEventArgs e)
        {
            RalbedorHelper.CurrentProject = (ProjectListItem)this.cmbProjects.SelectedItem;
        }

        /// <summary>
        /// The hosting task pane. LoadProjects, the LoadEdit methods and the selection handlers
        /// dereference it, and its own ParentPanel for TabBeforeAction, so it has to be assigned
        /// before they run.
        /// </summary>
        public RalbedorTaskPane ParentPanel { get; set; }

        /// <summary>
        /// Builds the project combo from the cached workspaces and restores the last selection
        /// saved in the user preferences. It only does work while the combo has no selection, so
        /// later calls leave an existing choice and list untouched.
        /// </summary>
        public void LoadProjects()
        {
            if (cmbProjects.SelectedItem == null)
            {
                try
                {
                    // Returns silently until the cache load status has reached at least
                    // DefaultProjectsLoading; this comparison depends on the enum values being
                    // ordered by load progress.
                    if (RalbedorCacheManager.CacheLoadStatus < Ralbedor.DataAccess.Domain.CacheLoadStatus.DefaultProjectsLoading) return;
                    var workspaceList = RalbedorCacheStore.Get<ProjectWorkspace>();
                    List<ProjectListItem> projectItemList = new List<ProjectListItem>();
                    // Workspaces, and the projects within each, are sorted by name, and every
                    // workspace adds a header row with ProjectID 0 and an empty ProjectName ahead
                    // of its projects. Example: workspace B with projects y and x plus workspace A
                    // with project z give A header, A/z, B header, B/x, B/y.
                    foreach (var workSpace in workspaceList.WorkSpaces.OrderBy(x => x.Name).ToList())
                    {
                        projectItemList.Add(new ProjectListItem { ProjectID = 0, ProjectName = string.Empty, WorkSpaceID = workSpace.ID, WorkspaceName = workSpace.Name });
                        foreach (var project in workSpace.Projects.OrderBy(x => x.Name).ToList())
                        {
                            projectItemList.Add(new ProjectListItem { ProjectID = project.ID, ProjectName = project.Name, WorkSpaceID = workSpace.ID, WorkspaceName = workSpace.Name });
                        }
                    }
                    this.cmbProjects.ItemsSource = projectItemList;
                    // A saved project is restored only when both saved ids are positive and the
                    // same project and workspace pair exists in the new list. Otherwise a
                    // placeholder item with ids -1 is assigned and the workspace marker is shown.
                    if (Globals.ThisAddIn.UserPreference.LastSelectedProjectID > 0 && Globals.ThisAddIn.UserPreference.LastSelectedWorkspaceID > 0)
                    {
                        // Any and FirstOrDefault use the same predicate, so when lastProject is
                        // true the FirstOrDefault below finds an item. Matching on both ids keeps
                        // a project id listed under a different workspace from being restored.
                        var lastProject = projectItemList.Any(x => x.ProjectID == Globals.ThisAddIn.UserPreference.LastSelectedProjectID && x.WorkSpaceID == Globals.ThisAddIn.UserPreference.LastSelectedWorkspaceID);
                        if (lastProject)
                        {
                            this.cmbProjects.SelectedItem = projectItemList.FirstOrDefault(x => x.ProjectID == Globals.ThisAddIn.UserPreference.LastSelectedProjectID && x.WorkSpaceID == Globals.ThisAddIn.UserPreference.LastSelectedWorkspaceID);
                            this.cmbWorkspaceMarker.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // The placeholder is a new object that is not part of projectItemList.
                            this.cmbProjects.SelectedItem = new ProjectListItem { ProjectID = -1, ProjectName = "Project", WorkSpaceID = -1, WorkspaceName = "Workspace" };
                            this.cmbWorkspaceMarker.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        this.cmbProjects.SelectedItem = new ProjectListItem { ProjectID = -1, ProjectName = "Project", WorkSpaceID = -1, WorkspaceName = "Workspace" };
                        this.cmbWorkspaceMarker.Visibility = Visibility.Visible;
                    }
                    // If the combo ended up without a selection, the parent pane's analysis and
                    // vali detail sections are collapsed.
                    if (this.cmbProjects.SelectedItem == null)
                    {
                        this.ParentPanel.pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                        this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while building the list is logged as fatal and shown to the user
                    // with its message and stack trace; an ItemsSource assigned before the failure
                    // stays in place.
                    LoggingManager.Log.Fatal(ex.Message, ex);
                    RalbedorHelper.ShowPromptMessage(ex.Message + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Collapses the workspace marker and detaches the data of the four list panels.
        /// Projects_SelectionChanged calls it while a project is loading, and LoadProject calls it
        /// when no project is selected.
        /// </summary>
        public void ClearDataContext()
        {
            cmbWorkspaceMarker.Visibility = Visibility.Collapsed;
            this.pnlComponents.DataContext = null;
            this.pnlAnalysis.DataContext = null;
            this.pnlRequirement.DataContext = null;
            this.pnlTestProcedure.DataContext = null;
        }

        /// <summary>
        /// Switches the panel into vali editing for a Word content control. It selects the tab
        /// matching the vali's parent_model, fills labels, formula, value and chart options from
        /// the vali or text vali, and sets check boxes from valiOption and valichecks. The Tag is
        /// split on ':' and read by position: token 4 for rounding, 5 for table level and 8 for
        /// field wrapping.
        /// </summary>
        public void LoadEditValiScreen(Microsoft.Office.Interop.Word.ContentControl ContentControl, Ralbedor.DataAccess.Domain.Vali vali, Ralbedor.DataAccess.Domain.TextVali textvali, string valiOption, string valichecks)
        {
            // Both header text blocks are emptied first so a value from the previously edited item
            // does not remain if a lookup below fails.
            tbSelectedValiProject.Text = string.Empty;
            tbSelectedValiWorkspace.Text = string.Empty;
            // Records the tab that was active before the editor takes over. Component is checked
            // first, then Analysis, then Requirement, and Tests is the fallback when none of the
            // first three is selected.
            this.ParentPanel.ParentPanel.TabBeforeAction = this.ComponentTab.IsSelected ? this.ComponentTab : this.AnalysisTab.IsSelected ? this.AnalysisTab : this.RequirementTab.IsSelected ? this.RequirementTab : this.TestsTab;
            // Every control update until the BindEvents call at the end of the method runs with
            // the editor's events unbound; new updates belong inside that bracket.
            this.valiEditor.UnbindEvents();
            this.ParentPanel.txtNoItemSelected.Visibility = Visibility.Collapsed;
            // CurrentContentControl stays null while the editor is being filled and receives the
            // new control only as the last step.
            this.valiEditor.CurrentContentControl = null;
            string[] contentControlTagTokens = ContentControl.Tag.Split(':');

            if (vali != null)
            {
                // parent_model picks the tab: analysis, requirement and component select their own
                // tab, and any other value, null included, selects the Tests tab.
                if (vali.parent_model == "analysis")
                {
                    this.AnalysisTab.IsSelected = true;
                }
                else if (vali.parent_model == "requirement")
                {
                    this.RequirementTab.IsSelected = true;
                }
                else if (vali.parent_model == "component")
                {
                    this.ComponentTab.IsSelected = true;
                }
                else
                {
                    this.TestsTab.IsSelected = true;
                }
                // A null project id is passed as -1 to the cache lookup.
                this.valiEditor.tbProjectName.Text = RalbedorCacheManager.GetProject(vali.project ?? -1).name;
                this.valiEditor.tbValiName.Text = vali.name;
                // The formula text is cleared and the rendered image is requested asynchronously;
                // WebClient_DownloadDataCompleted later puts the image into the text block. If the
                // request itself throws, the raw LaTeX text is shown and the formula container is
                // collapsed.
                try
                {
                    this.valiEditor.tbformula.Text = string.Empty;
                    this.valiEditor.tbformula.Visibility = Visibility.Visible;
                    this.valiEditor.chkMargin.Visibility = Visibility.Visible;
                    String formattedFormula = RalbedorHelper.CorrectLatexBraces(vali.latex_formula_with_valinames);
                    RalbedorServicesManager.GetMathjaxPng(WebClient_DownloadDataCompleted, formattedFormula);
                }
                catch (Exception ex)
                {
                    LoggingManager.Log.Error(ex.Message, ex);
                    this.valiEditor.tbformula.Visibility = Visibility.Visible;
                    this.valiEditor.formulaContainerElement.Visibility = Visibility.Collapsed;
                    this.valiEditor.tbformula.Text = vali.latex_formula_with_valinames;
                }
                // Value and unit are joined with a space, and '**' in the unit becomes '^'; for
                // example value 9.81 with unit m/s**2 shows as 9.81 m/s^2.
                this.valiEditor.tbvalue.Text = vali.value + " " + vali.unit.Replace("**", "^");
                this.valiEditor.CurrentVali = vali;
                if (contentControlTagTokens != null && contentControlTagTokens.Length >= 3)
                {
                    this.valiEditor.ValiRoundOff.Text = contentControlTagTokens[4];
                }
                else
                {
                    // Without enough tag tokens the rounding field falls back to 2.
                    this.valiEditor.ValiRoundOff.Text = "2";
                }
                // Both chart options start collapsed. Each is shown only when the cached breakdown
                // has series, or the cached history has values, for this vali id.
                this.valiEditor.rdBreakDownChart.Visibility = Visibility.Collapsed;
                this.valiEditor.rdHistoryChart.Visibility = Visibility.Collapsed;
                var budget = RalbedorCacheManager.GetBudget(vali.id);
                // hasRowsOrSeries is true when the budget has at least one row or one series. Only
                // then are the budget option and its checkboxes shown.
                var hasRowsOrSeries = false;
                if ((budget.rows != null && budget.rows.Count > 0) || (budget.series != null && budget.series.Count > 0))
                {
                    hasRowsOrSeries = true;
                }
                this.valiEditor.rdBudget.Visibility = hasRowsOrSeries ? Visibility.Visible : Visibility.Collapsed;
                this.valiEditor.Budgetchkboxes.Visibility = hasRowsOrSeries ? Visibility.Visible : Visibility.Collapsed;
                var breakdown = RalbedorCacheManager.GetBreakDownChart(vali.id);
                if (breakdown.series != null && breakdown.series.Count > 0)
                    this.valiEditor.rdBreakDownChart.Visibility = Visibility.Visible;
                var history = RalbedorCacheManager.GetValiHistory(vali.id);
                if (history.history_values != null && history.history_values.Count > 0)
                    this.valiEditor.rdHistoryChart.Visibility = Visibility.Visible;
            }
            else if (textvali != null)
            {
                // A text vali selects only the Component or Analysis tab; for any other
                // parent_model the current tab stays selected. Margin, budget and chart options
                // are all collapsed for a text vali.
                if (textvali.parent_model == "component")
                {
                    this.ComponentTab.IsSelected = true;
                }
                else if (textvali.parent_model == "analysis")
                {
                    this.AnalysisTab.IsSelected = true;
                }
                this.valiEditor.tbProjectName.Text = RalbedorCacheManager.GetProject(textvali.project).name;
                this.valiEditor.tbValiName.Text = textvali.name;
                this.valiEditor.CurrentTextVali = textvali;
                this.valiEditor.chkMargin.Visibility = Visibility.Collapsed;
                this.valiEditor.rdBudget.Visibility = Visibility.Collapsed;
                this.valiEditor.Budgetchkboxes.Visibility = Visibility.Collapsed;
                this.valiEditor.rdBreakDownChart.Visibility = Visibility.Collapsed;
                this.valiEditor.rdHistoryChart.Visibility = Visibility.Collapsed;
            }
            // The header copies whatever project name the editor holds after the branches above.
            tbSelectedValiProject.Text = valiEditor.tbProjectName.Text;

            // The workspace is the first cached workspace whose projects include the project id.
            // The text vali's project is used when present, and a null vali project id is looked
            // up as 0; no match leaves the header empty.
            var workspace = RalbedorCacheManager.GetProjectWorkSpaces().WorkSpaces.Where(w => w.Projects.Any(x => x.ID == (textvali != null ? textvali.project : (vali.project ?? 0)))).FirstOrDefault();
            tbSelectedValiWorkspace.Text = workspace?.Name ?? string.Empty;

            if (textvali != null || vali != null)
            {
                // The separator comes from ValiManager.GetSeparatorFromValiTag. Token 8 holds the
                // field wrapping: '1' selects quotes, '2' brackets, and any other value plain
                // text.
                this.valiEditor.separaerField.Text = ValiManager.GetSeparatorFromValiTag(ContentControl.Tag);
                string fieldWrapping = contentControlTagTokens[8];

                if (fieldWrapping == "1")
                {
                    this.valiEditor.rbFieldQuotes.IsChecked = true;
                }
                else if (fieldWrapping == "2")
                {
                    this.valiEditor.rbFieldBracket.IsChecked = true;
                }
                else
                {
                    this.valiEditor.rbFieldPlain.IsChecked = true;
                }
            }
            // valiOption is compared exactly and case-sensitively. 'valivalue' and 'textvali'
            // enable the value check boxes and disable the budget ones. 'textvali' then collapses
            // the formula, value, unit, reference and rounding controls again.
            if (valiOption.Equals("valivalue") || valiOption.Equals("textvali"))
            {
                this.valiEditor.Valuechkboxes.IsEnabled = true;
                this.valiEditor.Budgetchkboxes.IsEnabled = false;
                this.valiEditor.rdValue.IsEnabled = true;
                this.valiEditor.rdValue.IsChecked = true;
                this.valiEditor.chkFormula.Visibility = Visibility.Visible;
                this.valiEditor.chkValue.Visibility = Visibility.Visible;
                this.valiEditor.chkUnit.Visibility = Visibility.Visible;
                this.valiEditor.chkReference.Visibility = Visibility.Visible;
                this.valiEditor.ValiRoundOffPanel.Visibility = Visibility.Visible;
                this.valiEditor.ValiFormulaPanel.Visibility = Visibility.Visible;
                this.valiEditor.ValiValuelabelPanel.Visibility = Visibility.Visible;
                // Each flag is a substring test on valichecks, so separators and order do not
                // matter. A flag whose name contains another, such as 'showmargins' containing
                // 'margins', also satisfies the shorter check.
                if (valichecks.Contains("uniquename"))
                {
                    this.valiEditor.chkUniqueName.IsChecked = true;
                }
                else
                { this.valiEditor.chkUniqueName.IsChecked = false; }
                if (valichecks.Contains("shortname"))
                {
                    this.valiEditor.chkShortName.IsChecked = true;
                }
                else
                { this.valiEditor.chkShortName.IsChecked = false; }
                if (valichecks.Contains("formula"))
                {
                    this.valiEditor.chkFormula.IsChecked = true;
                }
                else
                { this.valiEditor.chkFormula.IsChecked = false; }
                if (valichecks.Contains("value"))
                {
                    this.valiEditor.chkValue.IsChecked = true;
                }
                else
                { this.valiEditor.chkValue.IsChecked = false; }
                if (valichecks.Contains("margins"))
                {
                    this.valiEditor.chkMargin.IsChecked = true;
                }
                else
                { this.valiEditor.chkMargin.IsChecked = false; }
                if (valichecks.Contains("unit"))
                {
                    this.valiEditor.chkUnit.IsChecked = true;
                }
                else
                { this.valiEditor.chkUnit.IsChecked = false; }
                if (valichecks.Contains("reference"))
                {
                    this.valiEditor.chkReference.IsChecked = true;
                }
                else
                { this.valiEditor.chkReference.IsChecked = false; }
                if (valichecks.Contains("description"))
                {
                    this.valiEditor.chkDescription.IsChecked = true;
                }
                else
                {
                    this.valiEditor.chkDescription.IsChecked = false;
                }
                if (valiOption.Equals("textvali"))
                {
                    this.valiEditor.chkFormula.Visibility = Visibility.Collapsed;
                    this.valiEditor.chkValue.Visibility = Visibility.Collapsed;
                    this.valiEditor.chkUnit.Visibility = Visibility.Collapsed;
                    this.valiEditor.chkReference.Visibility = Visibility.Collapsed;
                    this.valiEditor.ValiRoundOffPanel.Visibility = Visibility.Collapsed;
                    this.valiEditor.ValiFormulaPanel.Visibility = Visibility.Collapsed;
                    this.valiEditor.ValiValuelabelPanel.Visibility = Visibility.Collapsed;
                }
            }

            // 'valibudget' switches to the budget radio button, reads the table level from tag
            // token 5, and makes the budget controls visible even when the cached budget had no
            // rows or series. The unlock table option is reset to unchecked.
            if (valiOption.Equals("valibudget"))
            {
                this.valiEditor.rdValue.IsChecked = false;
                this.valiEditor.Valuechkboxes.IsEnabled = false;
                this.valiEditor.rdBudget.IsEnabled = true;
                this.valiEditor.rdBudget.IsChecked = true;
                this.valiEditor.Budgetchkboxes.IsEnabled = true;
                this.valiEditor.chkUnlockTable.IsChecked = false;
                this.valiEditor.TableLevel.Text = contentControlTagTokens[5];
                this.valiEditor.rdBudget.Visibility = Visibility.Visible;
                this.valiEditor.Budgetchkboxes.Visibility = Visibility.Visible;
                if (valichecks.Contains("showmargins"))
                {
                    this.valiEditor.chkshowmargins.IsChecked = true;
                }
                else
                {
                    this.valiEditor.chkshowmargins.IsChecked = false;
                }
                if (valichecks.Contains("showworstcases"))
                {
                    this.valiEditor.chkshowworstcases.IsChecked = true;
                }
                else
                {
                    this.valiEditor.chkshowworstcases.IsChecked = false;
                }
            }
            // The breakdown and history options each check their own radio button and clear the
            // value check boxes through ResetValueCheckBoxes(false).
            if (valiOption.Equals("valibreakdown"))
            {
                this.valiEditor.rdBreakDownChart.IsEnabled = true;
                this.valiEditor.rdBreakDownChart.IsChecked = true;
                this.valiEditor.ResetValueCheckBoxes(false);
            }
            if (valiOption.Equals("valihistory"))
            {
                this.valiEditor.rdHistoryChart.IsEnabled = true;
                this.valiEditor.rdHistoryChart.IsChecked = true;
                this.valiEditor.ResetValueCheckBoxes(false);
            }

            // Events are rebound before the content control is handed over, the reverse of the
            // order used at the start of the method.
            this.valiEditor.BindEvents();
            this.valiEditor.CurrentContentControl = ContentControl;
        }
        /// <summary>
        /// Fills the test editor for a procedure, step or run, each given either singly or as a
        /// collection. The display format and every include option come from the tag through
        /// TestProcedureManager helpers. The project header is taken from whichever of the three
        /// sections applied last.
        /// </summary>
        internal void LoadEditTestsScreen(Microsoft.Office.Interop.Word.ContentControl cc, ProcedureDetail testProcedure, TestSteps testStep, TestRuns testRun, List<TestSteps> testStepCollection, List<TestRuns> testRunCollection, List<ProcedureDetail> allTestProcedure)
        {
            // The direct calls below, rb_Checked included, run with the editor's events unbound.
            // BindEvents sits after the try/catch, so the editor is rewired even when loading
            // fails.
            this.testEditor.UnBindEvents();
            string tag = cc.Tag;
            this.ParentPanel.ParentPanel.TabBeforeAction = this.ComponentTab.IsSelected ? this.ComponentTab : this.AnalysisTab.IsSelected ? this.AnalysisTab : this.RequirementTab.IsSelected ? this.RequirementTab : this.TestsTab;
            this.testEditor.CurrentContentControl = cc;
            this.testEditor.testProcedure = testProcedure;
            this.testEditor.testStep = testStep;
            this.testEditor.testRun = testRun;
            this.testEditor.testStepCollection = testStepCollection;
            this.testEditor.testRunCollection = testRunCollection;
            this.testEditor.allTestProcedure = allTestProcedure;
            if (!this.TestsTab.IsSelected)
                this.TestsTab.IsSelected = true;
            try
            {
                // All three section panels and their check box groups start collapsed; each block
                // below shows only those for the data it was given.
                this.testEditor.TProcedure.Visibility = Visibility.Collapsed;
                this.testEditor.pCheckbox.Visibility = Visibility.Collapsed;
                this.testEditor.TSteps.Visibility = Visibility.Collapsed;
                this.testEditor.sCheckbox.Visibility = Visibility.Collapsed;
                this.testEditor.Trun.Visibility = Visibility.Collapsed;
                this.testEditor.rCheckbox.Visibility = Visibility.Collapsed;
                int projectID = -1;
                // The list, table and template radio buttons are set from the tag. rb_Checked is
                // then called directly with null arguments to apply the chosen format.
                this.testEditor.rbList.IsChecked = TestProcedureManager.IsList(tag);
                this.testEditor.rbTable.IsChecked = TestProcedureManager.IsTable(tag);
                this.testEditor.rbTemplate.IsChecked = TestProcedureManager.IsTemplate(tag);
                this.testEditor.rb_Checked(null, null);
                // The template combo shows the block's template, as in the requirement editor.
                this.testEditor.LoadComboBox(TestProcedureManager.GetTemplateId(tag), false);
                // The procedure block runs when either the single procedure or the procedure list
                // is non-null; with only the list, its first entry supplies the name and project.
                if (testProcedure != null || allTestProcedure != null)
                {
                    this.testEditor.tbtestName.Text = testProcedure != null ? testProcedure.name : allTestProcedure.FirstOrDefault().name;
                    this.testEditor.TProcedure.Visibility = Visibility.Visible;
                    this.testEditor.pCheckbox.Visibility = Visibility.Visible;
                    this.testEditor.chkIdentifier.IsChecked = TestProcedureManager.IncludeIdentifierP(tag);
                    this.testEditor.chkDescription.IsChecked = TestProcedureManager.IncludeDescriptionP(tag);
                    this.testEditor.chkUUTp.IsChecked = TestProcedureManager.IncludeUUTP(tag);
                    this.testEditor.chkStep.IsChecked = TestProcedureManager.IncludeStepsP(tag);
                    this.testEditor.chkRun.IsChecked = TestProcedureManager.IncludeRunsP(tag);
                    this.testEditor.chkCreator.IsChecked = TestProcedureManager.IncludeCreatorP(tag);
                    this.testEditor.chkTags.IsChecked = TestProcedureManager.IncludeTagsP(tag);
                    // projectID starts at -1 and each block that applies overwrites it. With
                    // several inputs, the run block wins over the step block, which wins over the
                    // procedure block; the same order decides tbtestName.
                    projectID = testProcedure != null ? testProcedure.project.Value : allTestProcedure.FirstOrDefault().project.Value;
                }
                if (testStep != null || testStepCollection != null)
                {
                    // The owning procedure of the step is looked up in the cache, and its name
                    // prefixes the step title; procedure P1 with step Setup shows as P1.Setup.
                    var procedureID = testStep != null ? testStep.test_procedure?.id : testStepCollection.FirstOrDefault().test_procedure?.id;
                    var procedure = RalbedorCacheManager.GetTestprocedure((int)procedureID);
                    this.testEditor.tbtestName.Text = procedure.name + "." + (testStep != null ? testStep.title : testStepCollection.FirstOrDefault().title);
                    this.testEditor.TSteps.Visibility = Visibility.Visible;
                    this.testEditor.sCheckbox.Visibility = Visibility.Visible;
                    this.testEditor.chkTestIdentifier.IsChecked = TestProcedureManager.IncludeTestIdentifierS(tag);
                    this.testEditor.chkStepIdentifier.IsChecked = TestProcedureManager.IncludeStepIdentifierS(tag);
                    this.testEditor.chkTitle.IsChecked = TestProcedureManager.IncludeTitleS(tag);
                    this.testEditor.chkDetails.IsChecked = TestProcedureManager.IncludeDetailsS(tag);
                    this.testEditor.chkRequirements.IsChecked = TestProcedureManager.IncludeRequirementsS(tag);
                    this.testEditor.chkSubSteps.IsChecked = TestProcedureManager.IncludeSubStepsS(tag);
                    this.testEditor.chkAttachments.IsChecked = TestProcedureManager.IncludeAttachmentsS(tag);
                    this.testEditor.chkStepTags.IsChecked = TestProcedureManager.IncludeStepTagsS(tag);
                    this.testEditor.chkCreated.IsChecked = TestProcedureManager.IncludeCreatedS(tag);
                    this.testEditor.chkUpdted.IsChecked = TestProcedureManager.IncludeUpdatedS(tag);
                    projectID = testStep != null ? testStep.project : testStepCollection.FirstOrDefault().project;
                }
                if (testRun != null || testRunCollection != null)
                {
                    // Runs are shown like steps: the owning procedure's name and the run name
                    // joined by a dot.
                    var procedure = RalbedorCacheManager.GetTestprocedure((testRun != null ? testRun.test_procedure : testRunCollection.FirstOrDefault().test_procedure).id);
                    this.testEditor.tbtestName.Text = procedure.name + "." + (testRun != null ? testRun.name : testRunCollection.FirstOrDefault().name);
                    this.testEditor.Trun.Visibility = Visibility.Visible;
                    this.testEditor.rCheckbox.Visibility = Visibility.Visible;
                    this.testEditor.chkName.IsChecked = TestProcedureManager.IncludeNameR(tag);
                    this.testEditor.chkUUT.IsChecked = TestProcedureManager.IncludeUUTR(tag);
                    this.testEditor.chkRunTestIdentifier.IsChecked = TestProcedureManager.IncludeTestIdentifierR(tag);
                    this.testEditor.chkRunStepIdentifier.IsChecked = TestProcedureManager.IncludeStepIdentifierR(tag);
                    this.testEditor.chkTester.IsChecked = TestProcedureManager.IncludeTesterR(tag);
                    this.testEditor.chkApprover.IsChecked = TestProcedureManager.IncludeApproverR(tag);
                    this.testEditor.chkRunRequirements.IsChecked = TestProcedureManager.IncludeRequirementsR(tag);
                    this.testEditor.chkStatus.IsChecked = TestProcedureManager.IncludeStatusR(tag);
                    this.testEditor.chkNotes.IsChecked = TestProcedureManager.IncludeNotesR(tag);
                    this.testEditor.chkRunAttachments.IsChecked = TestProcedureManager.IncludeAttachmentsR(tag);
                    this.testEditor.chkRunStatus.IsChecked = TestProcedureManager.IncludeRunStatusR(tag);
                    this.testEditor.chkRunTags.IsChecked = TestProcedureManager.IncludeTagsR(tag);
                    projectID = testRun != null ? testRun.project : testRunCollection.FirstOrDefault().project;
                }
                // One cache lookup sets both the editor's project name and the header; the
                // workspace is the first one whose projects contain projectID.
                this.testEditor.tbrProjectName.Text = tbSelectedValiProject.Text = RalbedorCacheManager.GetProject(projectID).name;
                var workspace = RalbedorCacheManager.GetProjectWorkSpaces().WorkSpaces.Where(w => w.Projects.Any(p => p.ID == projectID)).FirstOrDefault();
                tbSelectedValiWorkspace.Text = workspace?.Name ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; controls set before the failure keep their values.
                LoggingManager.Log.Error(ex.Message, ex);
            }
            this.testEditor.BindEvents();
        }
        /// <summary>
        /// Fills the matrix editor. It selects the Component tab and rebuilds the grid through
        /// RalbedorHelper.GenerateMatriGrid. It reads five include options from tag tokens 2 to 6,
        /// each true when its token equals 'True' ignoring case.
        /// </summary>
        public void LoadEditMatrixScreen(Microsoft.Office.Interop.Word.ContentControl ContentControl, Ralbedor.DataAccess.Domain.Matrix matrix)
        {
            tbSelectedValiProject.Text = string.Empty;
            tbSelectedValiWorkspace.Text = string.Empty;
            this.ComponentTab.IsSelected = true;
            // All updates below run between UnbindEvents and the BindEvents call at the end.
            this.matrixEditor.UnbindEvents();
            this.matrixEditor.tbmProjectName.Text = matrix.project_name;
            this.matrixEditor.tbMatrixName.Text = matrix.name;
            RalbedorHelper.GenerateMatriGrid(matrix, this.matrixEditor.MatrixGrid);
            this.matrixEditor.CurrentMatrix = matrix;
            this.matrixEditor.CurrentContentControl = ContentControl;
            tbSelectedValiProject.Text = RalbedorCacheManager.GetProject(matrix.project).name;
            // The workspace is found through the components. Only top-level components (ParentId
            // null) owning at least one matrix are searched for one containing this matrix id. The
            // workspace shown is the first that contains that component's project; with no
            // matching component the header stays empty.
            var components = RalbedorCacheManager.GetComponent().Where(w => w.Matrices.Count > 0 && w.ParentId == null);
            var comp = components.Where(c => c.Matrices.Any(m => m.ID == matrix.id)).FirstOrDefault();
            if(comp != null)
            {
                var workspace = RalbedorCacheManager.GetProjectWorkSpaces().WorkSpaces.Where(w => w.Projects.Any(p => p.ID == comp.ProjectID)).FirstOrDefault();
                tbSelectedValiWorkspace.Text = workspace?.Name ?? string.Empty;
            }
            // A null Tag skips the options, so the check boxes keep the states they had for the
            // previous matrix.
            if (ContentControl.Tag != null)
            {
                string[] contentControlTagTokens = ContentControl.Tag.Split(':');
                // Example: with tokens 2, 3 and 4 being true, False and TRUE, the name and vali
                // unit boxes are checked and the vali value box is not.
                if (contentControlTagTokens[2].Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    this.matrixEditor.chkIncludeName.IsChecked = true;
                }
                else
                {
                    this.matrixEditor.chkIncludeName.IsChecked = false;
                }
                if (contentControlTagTokens[3].Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    this.matrixEditor.chkIncludeValiValue.IsChecked = true;
                }
                else
                {
                    this.matrixEditor.chkIncludeValiValue.IsChecked = false;
                }
                if (contentControlTagTokens[4].Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    this.matrixEditor.chkIncludeValiUnit.IsChecked = true;
                }
                else
                {
                    this.matrixEditor.chkIncludeValiUnit.IsChecked = false;
                }
                if (contentControlTagTokens[5].Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    this.matrixEditor.chkIncludeValiName.IsChecked = true;
                }
                else
                {
                    this.matrixEditor.chkIncludeValiName.IsChecked = false;
                }
                if (contentControlTagTokens[6].Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    this.matrixEditor.chkIncludeValiFormula.IsChecked = true;
                }
                else
                {
                    this.matrixEditor.chkIncludeValiFormula.IsChecked = false;
                }
            }
            this.matrixEditor.BindEvents();
        }



        /// <summary>
        /// Leaves editing mode. For each visible editor, it clears that editor's content control,
        /// shows the project combo and the editor's list panel again, hides the selected-item
        /// header and collapses the editor. The checks are independent, so several visible editors
        /// are all closed in one call.
        /// </summary>
        internal void ChangeVisibility()
        {
            if (this.valiEditor.Visibility == Visibility.Visible)
            {
                this.valiEditor.CurrentContentControl = null;
                this.cmbProjects.Visibility = Visibility.Visible;
                this.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;
                this.pnlComponents.Visibility = Visibility.Visible;
                this.valiEditor.Visibility = Visibility.Collapsed;
            }
            if (this.matrixEditor.Visibility == Visibility.Visible)
            {
                this.matrixEditor.CurrentContentControl = null;
                this.cmbProjects.Visibility = Visibility.Visible;
                this.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;
                this.pnlComponents.Visibility = Visibility.Visible;
                this.matrixEditor.Visibility = Visibility.Collapsed;
            }
            if (this.AnalysisEditor.Visibility == Visibility.Visible)
            {
                this.AnalysisEditor.CurrentContentControl = null;
                this.cmbProjects.Visibility = Visibility.Visible;
                this.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;
                this.pnlAnalysis.Visibility = Visibility.Visible;
                this.AnalysisEditor.Visibility = Visibility.Collapsed;
            }
            if (this.requirementEditor.Visibility == Visibility.Visible)
            {
                this.requirementEditor.CurrentContentControl = null;
                this.cmbProjects.Visibility = Visibility.Visible;
                this.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;
                this.pnlRequirement.Visibility = Visibility.Visible;
                this.requirementEditor.Visibility = Visibility.Collapsed;
            }
            if (this.testEditor.Visibility == Visibility.Visible)
            {
                this.testEditor.CurrentContentControl = null;
                this.cmbProjects.Visibility = Visibility.Visible;
                this.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;
                this.pnlTestProcedure.Visibility = Visibility.Visible;
                this.testEditor.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns true only when a content control with a non-null Tag is given; in every other
        /// case it leaves editing mode through ChangeVisibility and returns false.
        /// </summary>
        internal bool CheckTag(Microsoft.Office.Interop.Word.ContentControl currentContentControl)
        {
            if (currentContentControl != null && currentContentControl.Tag != null)
            {
                return true;
            }
            else
            {
                ChangeVisibility();
                return false;
            }
        }

        /// <summary>
        /// Fills the analysis editor for a block. It selects the Analysis tab, shows the block type
        /// and name, and hands off to the table or chart loader according to block_type.
        /// </summary>
        public void LoadEditAnalysisScreen(Microsoft.Office.Interop.Word.ContentControl ContentControl, Ralbedor.DataAccess.Domain.AnalysisDetail analysis, Ralbedor.DataAccess.Domain.Block block)
        {
            tbSelectedValiProject.Text = string.Empty;
            tbSelectedValiWorkspace.Text = string.Empty;
            this.ParentPanel.ParentPanel.TabBeforeAction = this.ComponentTab.IsSelected ? this.ComponentTab : this.AnalysisTab.IsSelected ? this.AnalysisTab : this.RequirementTab.IsSelected ? this.RequirementTab : this.TestsTab;
            this.AnalysisTab.IsSelected = true;
            this.AnalysisEditor.UnbindEvents();
            this.AnalysisEditor.analysis = analysis;
            this.AnalysisEditor.CurrentContentControl = ContentControl;
            this.AnalysisEditor.CurrentBlock = block;
            // block_type is cast to BLOCK_TYPES and shown as the enum member's name.
            this.AnalysisEditor.tbBlockType.Text = ((Ralbedor.DataAccess.Domain.BLOCK_TYPES)block.block_type).ToString();
            this.AnalysisEditor.tbBlockName.Text = block.name;
            if (block.content_object.function != null)
            {
                // The first entry returned by RalbedorHelper.GetValues supplies the vali name,
                // taken as the part of its title before the first ':'; a title 'Mass:kg' shows as
                // 'Mass'.
                var blockvali = RalbedorHelper.GetValues(block.content_object.function.value);
                string[] parts = blockvali[0].title.Split(':');
                this.AnalysisEditor.tbBlockValiName.Text = parts[0];

            }
            // Tables and charts each get their own screen; any other block type collapses the
            // editor and disables both include check boxes.
            if (block.block_type == (int)BLOCK_TYPES.TABLE)
            {
                LoadAnalysisTableScreen(ContentControl, block);
            }
            else if (block.block_type == (int)BLOCK_TYPES.CHART)
            {
                LoadAnalysisChartScreen(ContentControl, block);
            }
            else
            {
                AnalysisEditor.Visibility = Visibility.Collapsed;
                AnalysisEditor.chkIncludeMargins.IsEnabled = false;
                AnalysisEditor.chkIncludeWorstCases.IsEnabled = false;
            }

            // The project and workspace headers come from the analysis's project, not from the
            // block.
            tbSelectedValiProject.Text = RalbedorCacheManager.GetProject(analysis.project).name;
            var workspace = RalbedorCacheManager.GetProjectWorkSpaces().WorkSpaces.Where(w => w.Projects.Any(p => p.ID == analysis.project)).FirstOrDefault();
            tbSelectedValiWorkspace.Text = workspace?.Name ?? string.Empty;
            AnalysisEditor.BindEvents();
        }

        /// <summary>
        /// Fills the requirement editor for a whole specification, one requirement or one section
        /// (groups). The first non-null input among specification, requirement and groups decides
        /// the project id and display name. Options are read from the tag as numeric tokens, and
        /// the event set matching the input is bound at the end.
        /// </summary>
        public void LoadEditRequirementScreen(Microsoft.Office.Interop.Word.ContentControl contentControl, SpecificationDetail specification, Ralbedor.DataAccess.Domain.Requirements requirement, Ralbedor.DataAccess.Domain.Groups groups)
        {
            // CurrentProject is refreshed from the combo before anything else, so it matches the
            // combo while the editor is open.
            RalbedorHelper.CurrentProject = (ProjectListItem)this.cmbProjects.SelectedItem;
            tbSelectedValiProject.Text = string.Empty;
            tbSelectedValiWorkspace.Text = string.Empty;
            this.ParentPanel.ParentPanel.TabBeforeAction = this.ComponentTab.IsSelected ? this.ComponentTab : this.AnalysisTab.IsSelected ? this.AnalysisTab : this.RequirementTab.IsSelected ? this.RequirementTab : this.TestsTab;
            this.RequirementTab.IsSelected = true;
            this.requirementEditor.UnbindEventsRequirements();
            this.requirementEditor.UnbindEventsSpecification();
            this.requirementEditor.CurrentRequirement = requirement;
            this.requirementEditor.CurrentSpecification = specification;
            this.requirementEditor.CurrentSection = groups;
            this.requirementEditor.CurrentContentControl = contentControl;
            // projectId stays 0 when all three inputs are null, and the cache lookups are then
            // made with 0.
            int projectId = 0;
            if (specification != null)
            {
                projectId = specification.ProjectId;
                // Display names: a specification shows as Name.'All the requirements', a
                // requirement as its specification's name, a dot and its identifier, and a section
                // as its specification's name, a dot and the section name.
                this.requirementEditor.tbRequirementName.Text = specification.Name + ".'All the requirements'";
            }
            else if (requirement != null)
            {
                projectId = requirement.project;
                this.requirementEditor.tbRequirementName.Text = RalbedorCacheManager.GetSpecification(requirement.specification).Name + "." + requirement.identifier;
            }
            else if (groups != null)
            {
                var spec = RalbedorCacheManager.GetSpecification(groups.specification);
                projectId = spec.ProjectId;
                this.requirementEditor.tbRequirementName.Text = spec.Name + "." + groups.name;
            }
            tbSelectedValiProject.Text = this.requirementEditor.tbrProjectName.Text = RalbedorCacheManager.GetProject(projectId).name;
            var workspace = RalbedorCacheManager.GetProjectWorkSpaces().WorkSpaces.Where(w => w.Projects.Any(p => p.ID == projectId)).FirstOrDefault();
            tbSelectedValiWorkspace.Text = workspace?.Name ?? string.Empty;
            // Each option token is converted to a number and then to bool. '0' gives false and any
            // other number, such as '1' or '2', gives true; a non-numeric token throws a
            // FormatException.
            string[] contentControlTagTokens = contentControl.Tag.Split(':');
            this.requirementEditor.rbInline.IsChecked = Convert.ToBoolean(Convert.ToInt16(contentControlTagTokens[2]));
            // The inline layout option is shown only for a single requirement.
            if (requirement != null)
                this.requirementEditor.rbInline.Visibility = Visibility.Visible;
            else
                this.requirementEditor.rbInline.Visibility = Visibility.Collapsed;

            this.requirementEditor.rbList.IsChecked = Convert.ToBoolean(Convert.ToInt16(contentControlTagTokens[3]));
            this.requirementEditor.rbTable.IsChecked = Convert.ToBoolean(Convert.ToInt16(contentControlTagTokens[4]));
            this.requirementEditor.chkSpecification.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[5]));
            this.requirementEditor.chkSection.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[6]));
            this.requirementEditor.chkIdentifier.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[7]));
            this.requirementEditor.chkTitle.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[8]));
            this.requirementEditor.chkText.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[9]));
            this.requirementEditor.chkRationale.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[10]));
            this.requirementEditor.chkImage.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[11]));
            this.requirementEditor.chkParents.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[12]));
            this.requirementEditor.chkChildren.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[13]));
            this.requirementEditor.chkTags.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[14]));
            this.requirementEditor.chkCreated.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[15]));
            this.requirementEditor.chkLastUpdated.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[16]));
            this.requirementEditor.chkVerMethods.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[17]));
            this.requirementEditor.chkVerMethodsAbbrs.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[18]));
            this.requirementEditor.chkComponent.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[19]));
            this.requirementEditor.chkCloseoutRef.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[20]));
            this.requirementEditor.chkStatus.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[21]));
            this.requirementEditor.chkVerComments.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[22]));
            // Tokens 23 and 26 are not read by this method; compliance and its comment come from
            // tokens 24 and 25, and apply-to-all from token 27.
            this.requirementEditor.chkCompliance.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[24]));
            this.requirementEditor.chkComplianceComment.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[25]));
            this.requirementEditor.chkApplyChangesAll.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[27]));

            // Token 28 sets the template option, and token 29 is the template id passed to
            // LoadComboBox with false.
            this.requirementEditor.rbTemplate.IsChecked = Convert.ToBoolean(Convert.ToInt32(contentControlTagTokens[28]));
            this.requirementEditor.LoadComboBox(Convert.ToInt32(contentControlTagTokens[29]),false);
            // For a single requirement, the specification, section and apply-to-all options are
            // shown and the requirement events are bound. Otherwise specification and apply-to-all
            // are hidden, section is hidden too for a section, and the specification events are
            // bound.
            if (requirement != null)
            {
                this.requirementEditor.chkSpecification.Visibility = Visibility.Visible;

                this.requirementEditor.textBlockVerifications.Visibility = Visibility.Visible;
                this.requirementEditor.textBlockVerificationMethods.Visibility = Visibility.Visible;
                this.requirementEditor.spVerifications.Visibility = Visibility.Visible;
                this.requirementEditor.spVerificationMethods.Visibility = Visibility.Visible;
                this.requirementEditor.chkApplyChangesAll.Visibility = Visibility.Visible;
                this.requirementEditor.chkSection.Visibility = Visibility.Visible;
                this.requirementEditor.BindEventsRequirements();
            }
            else
            {
                this.requirementEditor.chkSpecification.Visibility = Visibility.Collapsed;

                this.requirementEditor.textBlockVerifications.Visibility = Visibility.Visible;
                this.requirementEditor.textBlockVerificationMethods.Visibility = Visibility.Visible;
                this.requirementEditor.spVerifications.Visibility = Visibility.Visible;
                this.requirementEditor.spVerificationMethods.Visibility = Visibility.Visible;
                this.requirementEditor.chkApplyChangesAll.Visibility = Visibility.Collapsed;
                this.requirementEditor.chkSection.Visibility = Visibility.Visible;
                if (groups != null)
                {
                    this.requirementEditor.chkSection.Visibility = Visibility.Collapsed;
                }
                this.requirementEditor.BindEventsSpecifications();
            }



        }
        /// <summary>
        /// Applies the options stored in tag token 7 to the chart screen. All chart panels are
        /// collapsed first, and the legend box follows whether the options contain 'legend'. Then
        /// the panel for chartType is shown with its own options.
        /// </summary>
        public void GetChartOptions(XlChartType chartType, Microsoft.Office.Interop.Word.ContentControl chartControl)
        {
            string[] contentControlTagTokens = chartControl.Tag.Split(':');
            var chartOptions = contentControlTagTokens[7];
            HideAllChartPanels();
            if (chartOptions.Contains("legend"))
            {
                this.AnalysisEditor.chkLegend.IsChecked = true;
            }
            else
            {
                this.AnalysisEditor.chkLegend.IsChecked = false;
            }
            // Pie options are substring tests: 'doughnut', 'slice' and 'labels' each check their
            // box when found anywhere in the options string.
            if (chartType == XlChartType.xlPie)
            {


                this.AnalysisEditor.PieScreen.Visibility = Visibility.Visible;
                if (chartOptions.Contains("doughnut"))
                {
                    this.AnalysisEditor.chkDoughnut.IsChecked = true; ;

                }
                else
                {
                    this.AnalysisEditor.chkDoughnut.IsChecked = false;

                }
                if (chartOptions.Contains("slice"))
                {
                    this.AnalysisEditor.chkSlice.IsChecked = true;
                }
                else
                {
                    this.AnalysisEditor.chkSlice.IsChecked = false;
                }
                if (chartOptions.Contains("labels"))
                {
                    this.AnalysisEditor.chkLabels.IsChecked = true;
                }
                else
                {
                    this.AnalysisEditor.chkLabels.IsChecked = false;
                }
            }
            if (chartType == XlChartType.xlColumnClustered)
            {
                this.AnalysisEditor.BarScreen.Visibility = Visibility.Visible;
                // A column chart is vertical when the options contain '1', are blank, or are
                // exactly 'legend'; it is horizontal when they contain '2'. Examples: '' and
                // 'legend' select vertical, 'legend2' selects only horizontal, and '12' checks
                // both.
                if (chartOptions.Contains('1') || string.IsNullOrWhiteSpace(chartOptions) || chartOptions=="legend")
                {
                    this.AnalysisEditor.rdVertical.IsChecked = true;
                }
                else
                {
                    this.AnalysisEditor.rdVertical.IsChecked = false;
                }
                if (chartOptions.Contains('2'))
                {
                    this.AnalysisEditor.rdHorizontal.IsChecked = true;
                }
                else
                {
                    this.AnalysisEditor.rdHorizontal.IsChecked = false;
                }
            }
            if (chartType == XlChartType.xlLine)
            {
                this.AnalysisEditor.LineScreen.Visibility = Visibility.Visible;
            }
            if (chartType == XlChartType.xlArea)
            {
                this.AnalysisEditor.AreaScreen.Visibility = Visibility.Visible;
            }
            if (chartType == XlChartType.xlRadar)
            {
                this.AnalysisEditor.PoleScreen.Visibility = Visibility.Visible;
            }
            if (chartType == XlChartType.xlPie)
            {
                this.AnalysisEditor.GaugeScreen.Visibility = Visibility.Visible;
            }
            if (chartType == XlChartType.xlPie)
            {
                this.AnalysisEditor.TreeScreen.Visibility = Visibility.Visible;
            }
            if (chartType == XlChartType.xlPie)
            {
                this.AnalysisEditor.CardsScreen.Visibility = Visibility.Visible;
            }
            if (chartType == XlChartType.xlBubble)
            {
                this.AnalysisEditor.BubbleScreen.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows the table screen for a table block. The margin and worst-case options combine the
        /// flags stored in the tag with the block function's show_margins and show_worst_case
        /// variables.
        /// </summary>
        public void LoadAnalysisTableScreen(Microsoft.Office.Interop.Word.ContentControl ContentControl, Ralbedor.DataAccess.Domain.Block block)
        {
            try
            {
                this.AnalysisEditor.TableScreen.Visibility = Visibility.Visible;
                this.AnalysisEditor.ChartScreen.Visibility = Visibility.Collapsed;
                // Word collections are 1-based, so Tables[1] is the first table in the control's
                // range; a range without a table throws, and the catch collapses the table screen.
                Microsoft.Office.Interop.Word.Table table = ContentControl.Range.Tables[1];
                bool markup = false;
                bool worstcases = false;
                bool showMargins = false;
                bool showWorstCases = false;
                // The options are read only when there is a tag and the block has a function;
                // otherwise all four flags stay false.
                if (ContentControl.Tag != null && block.content_object.function != null)
                {
                    // The report settings are the text after the first '_' in the tag, split on
                    // ':'. Tokens 1 and 2 hold the stored margin and worst-case flags as 'true' in
                    // any case, and token 3 holds the table level.
                    string reportSettings = ContentControl.Tag.Split('_')[1];
                    string[] tagTokens = reportSettings.Split(':');
                    if (tagTokens.Length >= 3)
                    {
                        markup = tagTokens[1].Equals("true", StringComparison.OrdinalIgnoreCase);
                        worstcases = tagTokens[2].Equals("true", StringComparison.OrdinalIgnoreCase);
                    }
                    // The block settings are the boolean values of the function variables named
                    // show_margins and show_worst_case.
                    showMargins = block.content_object.function.variables.Find(x => x.variable == "show_margins").boolean;
                    showWorstCases = block.content_object.function.variables.Find(x => x.variable == "show_worst_case").boolean;
                    AnalysisEditor.TableLevel.Text = tagTokens[3];
                }
                // These checks set the visibility of the margin and worst-case labels for the
                // combinations they cover; the IsEnabled values they assign are overridden by the
                // assignments after them.
                if (showMargins == true && showWorstCases == false)
                {

                    this.AnalysisEditor.tbMargins.Visibility = Visibility.Visible;
                    this.AnalysisEditor.tbWorstCases.Visibility = Visibility.Collapsed;
                    this.AnalysisEditor.chkIncludeWorstCases.IsEnabled = false;

                }
                if (showMargins == true)
                {
                    if (showWorstCases == true)
                    {
                        this.AnalysisEditor.tbMargins.Visibility = Visibility.Visible;
                        this.AnalysisEditor.tbWorstCases.Visibility = Visibility.Visible;
                        this.AnalysisEditor.chkIncludeMargins.IsEnabled = true;
                        this.AnalysisEditor.chkIncludeWorstCases.IsEnabled = true;
                    }
                }
                if (showMargins == false && showWorstCases == false)
                {
                    this.AnalysisEditor.tbMargins.Visibility = Visibility.Collapsed;
                    this.AnalysisEditor.tbWorstCases.Visibility = Visibility.Collapsed;
                    this.AnalysisEditor.chkIncludeMargins.IsEnabled = false;
                    this.AnalysisEditor.chkIncludeWorstCases.IsEnabled = false;
                }
                // Each box is checked only when the tag flag and the block setting are both true,
                // and enabled exactly when the block setting is true. Example: a tag flag true
                // with show_margins false leaves Include margins unchecked and disabled.
                this.AnalysisEditor.chkIncludeMargins.IsChecked = (markup & showMargins);
                this.AnalysisEditor.chkIncludeWorstCases.IsChecked = (worstcases & showWorstCases);
                this.AnalysisEditor.chkIncludeWorstCases.IsEnabled = showWorstCases;
                this.AnalysisEditor.chkIncludeMargins.IsEnabled = showMargins;
                // The unlock table option always starts unchecked.
                this.AnalysisEditor.chkUnlockTable.IsChecked = false;

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
                this.AnalysisEditor.TableScreen.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Selects ComponentTab when given that tab, and AnalysisTab for any other argument,
        /// including null or the Requirement and Tests tabs.
        /// </summary>
        public void ChangeTab(TabItem tab)
        {
            if (tab == ComponentTab)
            {
                ComponentTab.IsSelected = true;
            }
            else
            {
                AnalysisTab.IsSelected = true;
            }
        }
        /// <summary>
        /// Reacts to selection changes in ComponentAnalysisTab. While any editor is visible the
        /// change is reverted. Otherwise the new tab's list panel is shown or loaded for the last
        /// selected project, and the parent pane's detail sections are shown or collapsed to match.
        /// </summary>
        public void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The loader is hidden on each change unless the Requirement tab is selected or a
            // refresh, template change or project reload is in progress, as the RalbedorHelper
            // flags report.
            if (RequirementTab.IsSelected == false && RalbedorHelper.Refresh_clicked == false && RalbedorHelper.Template_changed == false && RalbedorHelper.RefreshProject == false)
                this.ParentPanel.ShowLoader(false, null);
            // With no project selected, both detail sections are collapsed and nothing else runs.
            if (cmbProjects.SelectedItem == null)
            {
                this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                this.ParentPanel.pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                return;
            }
            if (this.valiEditor.Visibility == Visibility.Visible || this.requirementEditor.Visibility == Visibility.Visible ||
                this.matrixEditor.Visibility == Visibility.Visible || this.AnalysisEditor.Visibility == Visibility.Visible ||
                this.testEditor.Visibility == Visibility.Visible)
            {
                // SelectionChanged is a bubbling routed event, so nested selectors raise it here
                // too. An event with nothing removed is ignored, and RemovedItems[0] may not be a
                // TabItem, which is why it uses an 'as' cast and a null check.
                if (e.RemovedItems.Count == 0)
                    return;

                TabItem removedTab = (e.RemovedItems[0] as TabItem);
                // The handler is detached while the previous tab is reselected, so the reselection
                // does not call this method again, and reattached afterwards.
                this.ComponentAnalysisTab.SelectionChanged -= new System.Windows.Controls.SelectionChangedEventHandler(this.TabControl_SelectionChanged);
                if (removedTab != null)
                    removedTab.IsSelected = true;
                this.ComponentAnalysisTab.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TabControl_SelectionChanged);
            }
            else
            {
                if (this.ComponentTab.IsSelected == true)
                {
                    this.pnlComponents.Visibility = Visibility.Visible;

                    // The vali detail section is shown when a component list item is selected and
                    // the vali editor is closed. If the section was already visible and the item
                    // is a vali or text vali, its IsSelected is set again. A matrix item also
                    // shows the matrix detail section.
                    if (this.valiEditor.Visibility != Visibility.Visible && this.pnlComponents.SelectedItem != null)
                    {
                        if (this.ParentPanel.pnlValiDetailSection.Visibility == Visibility.Visible)
                        {
                            if (this.pnlComponents.SelectedItem.IsVali || this.pnlComponents.SelectedItem.IsTextVali)
                            {
                                this.pnlComponents.SelectedItem.IsSelected = true;
                            }
                        }
                        this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Visible;
                        if (this.pnlComponents.SelectedItem.IsMatrix)
                        {
                            ParentPanel.txtNoItemSelected.Visibility = Visibility.Collapsed;
                            this.ParentPanel.pnlMatrixDetailSection.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                    }
                    this.ParentPanel.pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlSectionDetail.Visibility = Visibility.Collapsed;
                }
                else if (this.AnalysisTab.IsSelected == true)
                {

                    // The analysis detail section appears only for a selected block while the
                    // analysis editor is closed; analysis valis and text valis show the vali
                    // detail section instead.
                    if (this.AnalysisEditor.Visibility != Visibility.Visible && pnlAnalysis.trvAnalysisTree.SelectedItem != null && this.pnlAnalysis.SelectedItem.IsBlock)
                    {
                        this.ParentPanel.pnlAnalysisDetailSection.Visibility = Visibility.Visible;
                    }
                    if (this.pnlAnalysis.SelectedItem != null && (this.pnlAnalysis.SelectedItem.IsAnalysisVali || this.pnlAnalysis.SelectedItem.IsAnalysisTextVali))
                    {
                        if (this.ParentPanel.pnlValiDetailSection.Visibility == Visibility.Visible)
                        {
                            this.pnlAnalysis.SelectedItem.IsSelected = true;
                        }
                        this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                    }
                    // The analysis list is loaded for LastSelectedProjectID from the user
                    // preferences, which LoadProject keeps in step with the combo.
                    this.pnlAnalysis.LoadAnalysis(Globals.ThisAddIn.UserPreference.LastSelectedProjectID);
                    this.ParentPanel.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlSectionDetail.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                }
                else if (this.TestsTab.IsSelected == true)
                {
                    // On the Tests tab, the procedure panel is shown and its procedures loaded.
                    // The test detail section is shown only when a procedure, step, run or
                    // collection is selected.
                    if (this.pnlTestProcedure.Visibility != Visibility.Visible)
                        this.pnlTestProcedure.Visibility = Visibility.Visible;
                    this.pnlTestProcedure.LoadTestProcedures(Globals.ThisAddIn.UserPreference.LastSelectedProjectID);
                    this.ParentPanel.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                    if (this.pnlTestProcedure.SelectedItem != null && (this.pnlTestProcedure.SelectedItem.IsRunCollection || this.pnlTestProcedure.SelectedItem.IsStepCollection || this.pnlTestProcedure.SelectedItem.IsTestProcedure || this.pnlTestProcedure.SelectedItem.IsTestRuns || this.pnlTestProcedure.SelectedItem.IsTestSteps))
                    {
                        this.ParentPanel.pnlTestProcessDetailSection.Visibility = Visibility.Visible;
                        this.pnlTestProcedure.SelectedItem.IsSelected = true;
                    }
                    else
                    {
                        this.ParentPanel.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                    }
                    this.ParentPanel.pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlSectionDetail.Visibility = Visibility.Collapsed;
                }
                else if (this.RequirementTab.IsSelected == true)
                {
                    // The requirement list is shown only while the requirement editor is closed,
                    // but the requirements are loaded either way. A selected requirement,
                    // specification, or requirement vali or text vali shows the vali detail
                    // section.
                    if (this.requirementEditor.Visibility != Visibility.Visible)
                        this.pnlRequirement.Visibility = Visibility.Visible;
                    this.pnlRequirement.LoadRequirements(Globals.ThisAddIn.UserPreference.LastSelectedProjectID);
                    this.ParentPanel.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                    if (this.pnlRequirement.SelectedItem != null && (this.pnlRequirement.SelectedItem.IsRequirementVali || this.pnlRequirement.SelectedItem.IsRequirement || this.pnlRequirement.SelectedItem.IsRequirementTextVali || this.pnlRequirement.SelectedItem.IsSpecification))
                    {
                        if (this.ParentPanel.pnlValiDetailSection.Visibility == Visibility.Visible)
                        {
                            this.pnlRequirement.SelectedItem.IsSelected = true;
                        }
                        this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.ParentPanel.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                    }
                    this.ParentPanel.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
                    this.ParentPanel.pnlSectionDetail.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Handles a new project choice in one of three ways. A project already being loaded only
        /// gets the loader. A project not yet loaded is cleared from view and loaded on a
        /// thread-pool thread through GetProject. A loaded project is shown at once through
        /// LoadProject.
        /// </summary>
        private void Projects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbProjects.SelectedItem != null)
            {
                // The cast treats the selection as a ProjectListItem; workspace header rows, with
                // ProjectID 0, take the same path as projects.
                int projectId = ((ProjectListItem)cmbProjects.SelectedItem).ProjectID;

                // If project is already loading, then show the loader (will be removed once loading is complete)
                if(RalbedorHelper.FindLoadingProjectId(projectId))
                {
                    ParentPanel.ShowLoader(true, "Loading project..");
                    ClearDataContext();
                    return;
                }

                // A project failing this check is loaded in the background, and ProjectLoaded
                // later records it through AddLoadedProjectId.
                if (!RalbedorHelper.CheckProjectsLoaded(projectId))
                {
                    ParentPanel.ShowLoader(true, "Loading project..");
                    ClearDataContext();



                    // QueueUserWorkItem passes the id boxed as the object state, and GetProject
                    // unboxes it.
                    ThreadPool.QueueUserWorkItem(GetProject, projectId);
                }
                else
                {
                    if (ParentPanel.IsLoaderVisible())
                    {
                        ParentPanel.ShowLoader(false, null);
                    }
                    LoadProject();
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It marks the project as loading, sets the RefreshProject
        /// and loadingProjects flags, and reloads the project through a new RalbedorCacheLoader.
        /// All UI work goes through SynchronizationContext.Send.
        /// </summary>
        private void GetProject(object state)
        {
            int projectId = (int)state;
            try
            {
                // The id is marked as loading before the reload starts. If the same project is
                // selected again meanwhile, Projects_SelectionChanged takes its early-return path
                // instead of queuing a second load. On failure the id is removed again, the error
                // is logged and the loader state is reset on the UI context.
                RalbedorHelper.AddLoadingProjectId(projectId);
                RalbedorHelper.RefreshProject = true;
                RalbedorHelper.loadingProjects = true;
                var cacheLoader = new RalbedorCacheLoader(null, null, false);
                cacheLoader.ReloadProject(projectId, reload: false);
            }
            catch (Exception ex)
            {
                RalbedorHelper.RemoveLoadingProjectId(projectId, false);
                LoggingManager.Log.Error(ex.Message, ex);
                // Send blocks this worker thread until the callback has run on the captured
                // context. RefreshProject is cleared only when no other project is still loading,
                // and the loader is hidden only if the failed project is still selected.
                SynchronizationContext.Send(_ =>
                {
                    if (RalbedorHelper.CountLoadingProjectIds() == 0)
                    {
                        RalbedorHelper.RefreshProject = false;
                    }
                    var selectedItem = cmbProjects.SelectedItem as ProjectListItem;
                    if (selectedItem != null && selectedItem.ProjectID == projectId)
                    {
                        ParentPanel.ShowLoader(false, null);
                    }
                }, null);
                return;
            }
            // On success, ProjectLoaded runs synchronously on the captured context, and
            // OperationCompleted is then reported to that context.
            SynchronizationContext.Send(this.ProjectLoaded, projectId);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Runs on the captured context after a successful background load. The panels are
        /// refreshed only if the combo still shows this project, but the id is always recorded as
        /// loaded and removed from the loading set. Example: select 5, then 7 while 5 loads; when 5
        /// finishes, the view stays on 7 but 5 counts as loaded.
        /// </summary>
        private void ProjectLoaded(object state)
        {
            int projectId = (int)state;
            int selectedProjectId = ((ProjectListItem)cmbProjects.SelectedItem).ProjectID;
            if (selectedProjectId == projectId)
            {
                ParentPanel.ShowLoader(false, null);
                LoadProject();
            }
            RalbedorHelper.AddLoadedProjectId(projectId);
            RalbedorHelper.RemoveLoadingProjectId(projectId, true);
            // RefreshProject stays true while any project load is still pending.
            if (RalbedorHelper.CountLoadingProjectIds() == 0)
            {
                RalbedorHelper.RefreshProject = false;
            }
        }

        /// <summary>
        /// Shows the selected project. Components are loaded at once, the selection is saved to the
        /// user preferences, and the analysis, requirement and test panels are marked not loaded,
        /// with only the active tab's panel loaded now.
        /// </summary>
        internal void LoadProject()
        {
            if (cmbProjects.SelectedItem != null && cmbProjects.SelectedItem is ProjectListItem)
            {
                var projectItem = (ProjectListItem)cmbProjects.SelectedItem;
                this.pnlComponents.Visibility = Visibility.Visible;
                this.pnlComponents.LoadComponent(projectItem.ProjectID);
                RalbedorHelper.CurrentProject = projectItem;

                this.pnlAnalysis.Visibility = Visibility.Visible;
                this.pnlRequirement.Visibility = Visibility.Visible;
                // LoadProjects restores the combo from these two preferences, and
                // TabControl_SelectionChanged passes the project id to the tab loaders.
                Globals.ThisAddIn.UserPreference.LastSelectedProjectID = projectItem.ProjectID;
                Globals.ThisAddIn.UserPreference.LastSelectedWorkspaceID = projectItem.WorkSpaceID;
                this.cmbWorkspaceMarker.Visibility = Visibility.Collapsed;
                this.ParentPanel.pnlAnalysisSection.Visibility = Visibility.Collapsed;
                // All three flags are reset to false on every project shown here.
                pnlAnalysis.AnalysisLoaded = false;
                pnlRequirement.RequirementLoaded = false;
                pnlTestProcedure.ProceduresLoaded = false;
                if (AnalysisTab.IsSelected == true)
                {
                    this.pnlAnalysis.LoadAnalysis(Globals.ThisAddIn.UserPreference.LastSelectedProjectID);
                }
                if (RequirementTab.IsSelected == true)
                {
                    this.pnlRequirement.LoadRequirements(Globals.ThisAddIn.UserPreference.LastSelectedProjectID);
                }
                if (TestsTab.IsSelected == true)
                {
                    this.pnlTestProcedure.LoadTestProcedures(Globals.ThisAddIn.UserPreference.LastSelectedProjectID);
                }
            }
            else if (cmbProjects.SelectedItem == null)
            {
                // With no selection the list panels lose their data context; a selected item of
                // another type reaches neither branch.
                ClearDataContext();
            }
        }

        /// <summary>
        /// Toggles the project drop-down, so the workspace marker button opens the combo when it is
        /// closed and closes it when it is open.
        /// </summary>
        private void btnWorkspaceMarker_Click(object sender, RoutedEventArgs e)
        {
            cmbProjects.IsDropDownOpen = !cmbProjects.IsDropDownOpen;
        }
        /// <summary>
        /// Completion callback for the formula image request made in LoadEditValiScreen. The parent
        /// pane's GetFormulaImage turns the result text into an image, which the dispatcher places
        /// as the only inline of the formula text block.
        /// </summary>
        private void WebClient_DownloadDataCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                // Reading e.Result throws when the download failed or was cancelled, which moves
                // the method to the catch block.
                if (!string.IsNullOrWhiteSpace(e.Result))
                {
                    Image image = (Image)this.ParentPanel.GetFormulaImage(e.Result, true);
                    // A blank result or a null image leaves the text block unchanged.
                    if (image != null)
                        this.Dispatcher.Invoke(() =>
                        {
                            InlineUIContainer imagecontainer = new InlineUIContainer(image);
                            valiEditor.tbformula.Inlines.Clear();
                            valiEditor.tbformula.Inlines.Add(imagecontainer);
                        });
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
                LoggingManager.Log.Debug("Image downloading failed, error is " + e.Error);
                this.Dispatcher.Invoke(() =>
                {
                    // The fallback shows the raw LaTeX of the vali that is current when the
                    // callback runs, which can differ from the vali that made the request.
                    if (valiEditor.CurrentVali != null)
                    {
                        this.valiEditor.tbformula.Text = valiEditor.CurrentVali.latex_formula_with_valinames;
                    }
                });

            }
        }
        /// <summary>
        /// Fills the chart screen for a chart block from its first series, from tag token 6 (the
        /// chart type name), and from token 7 through GetChartOptions.
        /// </summary>
        private void LoadAnalysisChartScreen(Microsoft.Office.Interop.Word.ContentControl contentControl, Ralbedor.DataAccess.Domain.Block block)
        {
            string[] tagtokens = contentControl.Tag.Split(':');
            AnalysisEditor.ChartScreen.Visibility = Visibility.Visible;
            AnalysisEditor.TableScreen.Visibility = Visibility.Collapsed;
            // A block without a name shows the name of its first series' function.
            AnalysisEditor.tbBlockName.Text = block.name ?? block.content_object.series[0].function.name;
            var vali = RalbedorHelper.GetValues(block.content_object.series[0].function.value);
            AnalysisEditor.tbChartValiName.Text = vali[0].name;
            //chart type combo binding

            AnalysisEditor.cmbChartType.Height = 14;
            var types = Ralbedor.DataAccess.Domain.ChartTypes.GetChartTypes();
            // The chart type is matched by comparing each entry's xlType name to tag token 6; a
            // token 'xlPie' selects the entry whose xlType is XlChartType.xlPie. No match gives
            // index -1, which leaves the combo without a selection.
            AnalysisEditor.cmbChartType.SelectedIndex = types.FindIndex((ChartTypes xl) => xl.xlType.ToString() == tagtokens[6]);
            var chartType = types.Find((ChartTypes xl) => xl.xlType.ToString() == tagtokens[6]).xlType;
            AnalysisEditor.cmbChartType.Height = 14;
            GetChartOptions(chartType, contentControl);

        }
        /// <summary>
        /// Collapses all nine chart option panels so GetChartOptions starts from a blank screen and
        /// shows only those for the current chart type.
        /// </summary>
        private void HideAllChartPanels()
        {
            AnalysisEditor.PieScreen.Visibility = Visibility.Collapsed;
            AnalysisEditor.BarScreen.Visibility = Visibility.Collapsed;
            AnalysisEditor.LineScreen.Visibility = Visibility.Collapsed;
            AnalysisEditor.AreaScreen.Visibility = Visibility.Collapsed;
            AnalysisEditor.PoleScreen.Visibility = Visibility.Collapsed;
            AnalysisEditor.GaugeScreen.Visibility = Visibility.Collapsed;
            AnalysisEditor.TreeScreen.Visibility = Visibility.Collapsed;
            AnalysisEditor.CardsScreen.Visibility = Visibility.Collapsed;
            AnalysisEditor.BubbleScreen.Visibility = Visibility.Collapsed;
        }
    }
}
