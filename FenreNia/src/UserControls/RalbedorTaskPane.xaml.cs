/*
 * Drives the WPF side pane of a Word add-in: a login form, a project browser and detail panels for
 * valis, text valis, matrices, analysis blocks, specifications, requirements, sections and test
 * procedures, whose items can be inserted into the active document or opened on the web. Show*
 * methods load the chosen item from RalbedorCacheManager into a selection field and switch panel
 * visibility. The Add* handlers, AddByDoubleClick and the link properties then act on those
 * fields, so a Show* call has to come first. Cache loading, document refreshes and the
 * specification, section and test inserts run on thread-pool threads, which get back to the UI
 * through the SynchronizationContext kept by the constructor. Content-control enter and exit
 * events are detached from the document before refreshes and inserts, and joined again once the
 * work is done.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenreNia.Helpers;
using FenreNia.ViewModel;
using Word = Microsoft.Office.Interop.Word;
using System.Net;
using Ralbedor.Services;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Common;
using Microsoft.Office.Tools;
using System.Threading;
using Window = System.Windows.Window;
using Range = Microsoft.Office.Interop.Word.Range;
using Image = System.Windows.Controls.Image;
using Vali = Ralbedor.DataAccess.Domain.Vali;
using Matrix = Ralbedor.DataAccess.Domain.Matrix;
using Block = Ralbedor.DataAccess.Domain.Block;
using System.Windows.Documents;

namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for RalbeDorTaskPane.xaml
    /// </summary>
    public partial class RalbedorTaskPane : System.Windows.Controls.UserControl
    {
        #region Constructor
        public RalbedorTaskPane()
        {
            InitializeComponent();
            // Both images load from resources packed into the FenreNia assembly, so they need no
            // file on disk.
            logo.Source = new BitmapImage(
                new Uri(@"pack://application:,,,/FenreNia;component/Resources/ralbedor-big.png"));
            user.Source = new BitmapImage(
                new Uri(@"pack://application:,,,/FenreNia;component/Resources/account.png"));
            // The loader animation is built in code at a fixed 180 by 140 and hosted in
            // LoadingControl. HandleVisibleChanged starts and stops it as ImageLoading is shown or
            // hidden.
            loading = new Loader();
            loading.Width = 180;
            loading.Height = 140;
            loading.HorizontalAlignment = HorizontalAlignment.Stretch;
            loading.VerticalAlignment = VerticalAlignment.Stretch;
            ImageLoading.IsVisibleChanged += new
            DependencyPropertyChangedEventHandler(HandleVisibleChanged);
            LoadingControl.Children.Add(loading);
            // Gives the projects panel a reference back to this pane.
            pnlProjects.ParentPanel = this;
            // Kept for the worker threads: every *_DoWork and insert worker hands its completion
            // callback to this context through Send.
            _synchronizationContext = SynchronizationContext.Current;
            tbVersion.Text = ThisAddIn.AddinVersion;
            // Every detail section starts hidden. The Show* methods then open one section at a
            // time.
            pnlAnalysisDetailSection.Visibility =
            pnlValiDetailSection.Visibility =
            pnlRequirementDetailSection.Visibility =
            pnlSpecificationDetailSection.Visibility =
            pnlSectionDetail.Visibility = 
            pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Member Variables

        /// <summary>
        /// Used by Login_Click to store the authentication results once a login succeeds.
        /// </summary>
        private AuthRepository authRepository = new AuthRepository();

        #region Graphics

        private Loader loading;

        #endregion

        #region Details collections

        /// <summary>
        /// The selection fields below are filled by the Show* methods and read by the Add*
        /// handlers, AddByDoubleClick, Test_Insert and the link properties. They therefore hold
        /// whatever item was shown last.
        /// </summary>
        Vali _SelectedVali = null;
        TextVali _SelectedTextVali = null;
        Matrix _SelectedMatrix = null;
        SpecificationDetail _SelectedSpecification = null;
        Requirements _SelectedRequirement = null;
        GroupDetail _SelectedGroup = null;
        /// <summary>
        /// At most one of the six test fields is set after ShowProcedureDetails, which clears them
        /// all before loading one.
        /// </summary>
        ProcedureDetail _testProcedure = null;
        TestSteps _testStep = null;
        TestRuns _testRun = null;
        List<ProcedureDetail> _testProcedureCollection = null;
        List<TestSteps> _testStepCollection = null;
        List<TestRuns> _testRunCollection = null;
        Block _SelectedBlock;
        /// <summary>
        /// This is the NodeID of the analysis that holds _SelectedBlock. BlockLinkURL and the block
        /// inserts use it.
        /// </summary>
        Int32 _SelectedAnalysisID;
        /// <summary>
        /// Stays true until the first ReloadCompleted, which is the only time the linked content of
        /// a RalbedorDoc is refreshed automatically.
        /// </summary>
        private Boolean _initialLoad = true;

        #endregion

        /// <summary>
        /// A static shortcut to RalbedorHelper.CurrentProject, so every pane sees the same project.
        /// </summary>
        private static ProjectListItem _currentProject
        {
            get
            {
                return RalbedorHelper.CurrentProject;
            }
        }

        #region URLs

        /// <summary>
        /// Each link property gives an empty string when nothing is selected, and otherwise builds
        /// an https address on the trimmed DOMAIN. For example, a vali with parent_object_id 7 and
        /// id 42 gives the path components/7/properties/vali/42.
        /// </summary>
        public string ValiLinkURL
        {
            get
            {
                if (_SelectedVali == null)
                    return String.Empty;
                else
                    return @"https://" + RalbedorServicesManager.DOMAIN.Trim() + "/components/" + _SelectedVali.parent_object_id +
                               @"/properties/vali/" + _SelectedVali.id;
            }
        }

        public string ProcedureLinkURL
        {
            get
            {

                // The base address is built from the current project before any field is checked.
                // For example, project 3 gives the path project/3/testing/.
                string url = @"https://" + RalbedorServicesManager.DOMAIN.Trim() + "/project/"
                    + RalbedorHelper.CurrentProject.ProjectID + "/testing/";
                // The checks run in a fixed order: step, run, procedure, run collection, step
                // collection. Steps and procedures lead to a procedure's details page and runs to
                // its runs page, so a step in procedure 5 gives testing/5/details.
                if (_testStep != null)
                {
                    return url + _testStep.test_procedure.id + "/details";
                }
                if (_testRun != null)
                {
                    return url + _testRun.test_procedure.id + "/runs";
                }
                if (_testProcedure != null)
                {
                    return url + _testProcedure.id.ToString() + "/details";
                }
                // For the collections the procedure ID comes from the first element's
                // test_procedure.
                if (_testRunCollection != null)
                {
                    return url + _testRunCollection.FirstOrDefault().test_procedure.id + "/runs";
                }
                if (_testStepCollection != null)
                {
                    return url + _testStepCollection.FirstOrDefault().test_procedure.id + "/details";
                }
                return string.Empty;
            }
        }
        public string MatrixLinkURL
        {
            get
            {
                if (_SelectedMatrix == null)
                    return String.Empty;
                else
                    return @"https://" + RalbedorServicesManager.DOMAIN.Trim() + "/matrices/" + _SelectedMatrix.id;
            }
        }

        public string SpecificationLinkURL
        {
            get
            {
                if (_SelectedSpecification == null)
                    return String.Empty;
                else
                    return @"https://" + RalbedorServicesManager.DOMAIN.Trim() + "/requirements/specifications/" + _SelectedSpecification.ID;
            }
        }

        public string RequirementLinkURL
        {
            get
            {
                if (_SelectedRequirement == null)
                    return String.Empty;
                else
                    return @"https://" + RalbedorServicesManager.DOMAIN.Trim() + "/requirements/" + _SelectedRequirement.id;
            }
        }

        /// <summary>
        /// The block only decides whether a link exists. The address itself points to the analysis
        /// by _SelectedAnalysisID, for example analysis/12, not to the block.
        /// </summary>
        public string BlockLinkURL
        {
            get
            {
                if (_SelectedBlock == null)
                    return String.Empty;
                else
                    return @"https://" + RalbedorServicesManager.DOMAIN.Trim() + "/analysis/" + _SelectedAnalysisID.ToString();
            }
        }
        #endregion

        protected SynchronizationContext SynchronizationContext
        {
            get { return _synchronizationContext; }
        }

        /// <summary>
        /// True from the start of a refresh (ReloadAndRefreshALLValis,
        /// ReloadAndRefreshProjectValis, RefreshALLValis) until RefreshValiCompleted clears it.
        /// </summary>
        public bool RefreshingDocumentValis { get; set; }

        /// <summary>
        /// Supplies the Word document (RalbedorTaskPaneDoc) and the enter and exit handlers. Many
        /// methods here dereference it without a check.
        /// </summary>
        public RalbedorTaskPaneContainer ParentPanel { get; set; }

        #endregion

        /// <summary>
        /// Read by ReloadCompleted on the first load to decide whether the document's linked
        /// content is refreshed.
        /// </summary>
        public bool IsRalbeDorDoc { get; set; }
        private SynchronizationContext _synchronizationContext;

        #region Public Methods

        /// <summary>
        /// The view-model arguments only choose which insert runs. What gets inserted is always the
        /// matching selection field from the last Show* call, not the item passed in.
        /// </summary>
        public void AddByDoubleClick(ComponentViewModel componentItem, AnalysisViewModel analysisItem, RequirementViewModel requirementItem)
        {
            if (componentItem != null)
            {
                if (componentItem.IsVali || componentItem.IsTextVali)
                {
                    // Valis from the component, analysis and requirement trees all go through this
                    // same call with both vali fields. The inserter receives the plain and the
                    // text vali together.
                    ValiManager.AddValiAtCurrentLocation(_SelectedVali, _SelectedTextVali, ParentPanel.RalbedorTaskPaneDoc);
                }

                if (componentItem.IsMatrix)
                {
                    if (_SelectedMatrix != null)
                    {
                        // Only the document-property write is guarded by the null check. The
                        // matrix insert is called either way.
                        RalbedorHelper.AddProjectIdInDocProp(_SelectedMatrix.project);
                    }
                    MatrixManager.InsertMatrixAtCurrenLocation(_SelectedMatrix);
                }
            }

            if (analysisItem != null)
            {
                // A block is inserted only when one was found by ShowAnalysisDetail. Its
                // block_type and the owning analysis ID are passed along with it.
                if (analysisItem.IsBlock && _SelectedBlock != null)
                {
                    AnalysisManager.InsertBlockAtCurrentLocation(_SelectedBlock, _SelectedBlock.block_type, _SelectedAnalysisID);
                }
                if (analysisItem.IsAnalysisVali || analysisItem.IsAnalysisTextVali)
                {
                    ValiManager.AddValiAtCurrentLocation(_SelectedVali, _SelectedTextVali, ParentPanel.RalbedorTaskPaneDoc);
                }
            }
            if (requirementItem != null)
            {
                if (requirementItem.IsRequirementVali)
                {
                    ValiManager.AddValiAtCurrentLocation(_SelectedVali, _SelectedTextVali, ParentPanel.RalbedorTaskPaneDoc);

                }
            }
            // These two keystrokes are sent on every double-click, whether or not one of the
            // branches above inserted something. They go to whichever window has the focus.
            System.Windows.Forms.SendKeys.Send("{F10}");
            System.Windows.Forms.SendKeys.Send("{Esc}");
        }

        /// <summary>
        /// Right and bottom mirror left and top. ShowLoader's call (10, 10, 10, 10) gives a margin
        /// of 10 on all four sides.
        /// </summary>
        public void SetLoadingImage(int topMargin, int leftmargin, int bottom, int right)
        {
            ImageLoading.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            ImageLoading.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            ImageLoading.Margin = new Thickness(leftmargin, topMargin, leftmargin, topMargin);
        }

        /// <summary>
        /// Called with the flags of the chosen component node. When neither flag is set, the "no
        /// item selected" text replaces the vali section and the selection is cleared.
        /// </summary>
        public void ShowValiDetails(bool isVali, bool isTextVali, int nodeId)
        {
            pnlValiDetailSection.Visibility = Visibility.Visible;
            pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
            pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
            pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
            pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
            pnlSectionDetail.Visibility = Visibility.Collapsed;
            pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
            pnlSectionDetail.Visibility = Visibility.Collapsed;

            // The formula row is shown only for plain valis, since text valis have no formula.
            pnlValiSection.Visibility = (isVali || isTextVali) ? Visibility.Visible : Visibility.Collapsed;
            txtNoItemSelected.Visibility = (isVali || isTextVali) ? Visibility.Collapsed : Visibility.Visible;

            ValiFormulaPanel.Visibility = isVali ? Visibility.Visible : Visibility.Collapsed;

            if (isVali || isTextVali)
            {
                // Both fields are cleared first, so a vali chosen earlier cannot stay next to a
                // newly chosen text vali. The detail overload fills its texts only when exactly
                // one of the two is set.
                _SelectedVali = null;
                _SelectedTextVali = null;
                if (isVali)
                {
                    _SelectedVali = RalbedorCacheManager.GetVali(nodeId);
                }
                if (isTextVali)
                {
                    _SelectedTextVali = RalbedorCacheManager.GetTextVali(nodeId);
                }
                ShowValiDetails(_SelectedVali, _SelectedTextVali);
            }
            else
            {
                _SelectedVali = null;
                _SelectedTextVali = null;
            }
        }

        internal void ShowSpecificationDetails(int nodeID)
        {
            // The specification is read into the field before the panels switch, so
            // SpecificationLinkURL and AddSpecification_Click see the one now shown.
            _SelectedSpecification = RalbedorCacheManager.GetSpecification(nodeID);

            pnlValiDetailSection.Visibility = Visibility.Collapsed;
            pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
            pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
            pnlValiSection.Visibility = Visibility.Collapsed;
            txtNoItemSelected.Visibility = Visibility.Collapsed;
            pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
            pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
            
            pnlSpecificationDetailSection.Visibility = Visibility.Visible;
            pnlSectionDetail.Visibility = Visibility.Collapsed;

            ShowSpecificationDetails(_SelectedSpecification);
        }

        internal void ShowRequirementDetails(int nodeID)
        {
            // Like the specification case, the requirement is stored first. AddRequirement_Click
            // and RequirementLinkURL then read this field.
            _SelectedRequirement = RalbedorCacheManager.GetRequirement(nodeID);

            pnlValiDetailSection.Visibility = Visibility.Collapsed;
            pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
            pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
            pnlValiSection.Visibility = Visibility.Collapsed;
            txtNoItemSelected.Visibility = Visibility.Collapsed;
            pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;

            pnlRequirementDetailSection.Visibility = Visibility.Visible;
            pnlSectionDetail.Visibility = Visibility.Collapsed;
            pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
            ShowRequirementDetails(_SelectedRequirement);
        }

        internal void ShowProcedureDetails(TestProceduresViewModel selectedItem, int nodeID)
        {
            pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
            pnlValiDetailSection.Visibility = Visibility.Collapsed;
            pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
            pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
            pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
            pnlValiSection.Visibility = Visibility.Collapsed;
            txtNoItemSelected.Visibility = Visibility.Collapsed;
            pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
            pnlSectionDetail.Visibility = Visibility.Collapsed;
            // All six test fields are reset, so only the branch taken below leaves a value behind.
            // If no flag matches, or selectedItem is null, the panel stays collapsed and every
            // field stays null.
            _testProcedure = null;
            _testStep = null;
            _testRun = null;
            _testStepCollection = null;
            _testRunCollection = null;
            _testProcedureCollection = null;


            if (selectedItem != null && selectedItem.IsAllProcedures)
            {
                // "All procedures" loads the whole list for the current project and ignores
                // nodeID.
                _testProcedureCollection = RalbedorCacheManager.GetTestprocedures(_currentProject.ProjectID);
                pnlTestProcessDetailSection.Visibility = Visibility.Visible;
            }
            else if (selectedItem != null && selectedItem.IsTestProcedure)
            {
                _testProcedure = RalbedorCacheManager.GetTestprocedure(nodeID);
                pnlTestProcessDetailSection.Visibility = Visibility.Visible;
            }
            else if (selectedItem != null && selectedItem.IsTestSteps)
            {
                _testStep = RalbedorCacheManager.GetTestStep(nodeID);
                pnlTestProcessDetailSection.Visibility = Visibility.Visible;
            }
            else if (selectedItem != null && selectedItem.IsTestRuns)
            {
                _testRun = RalbedorCacheManager.GetTestRun(nodeID);
                pnlTestProcessDetailSection.Visibility = Visibility.Visible;
            }
            else if (selectedItem != null && selectedItem.IsRunCollection)
            {
                // For run and step collections, nodeID is the ID of the owning procedure, whose
                // runs or steps list is taken.
                _testRunCollection = RalbedorCacheManager.GetTestprocedure(nodeID).runs;
                pnlTestProcessDetailSection.Visibility = Visibility.Visible;
            }
            else if (selectedItem != null && selectedItem.IsStepCollection)
            {
                _testStepCollection = RalbedorCacheManager.GetTestprocedure(nodeID).steps;
                pnlTestProcessDetailSection.Visibility = Visibility.Visible;
            }
            TestProcedureInfo();
        }

        public void TestProcedureInfo()
        {
            // This fills the heading for whichever test field is set, in the order all procedures,
            // run, step, procedure, step collection, run collection. A null name is shown as an
            // empty string.
            testProcessProjectName.Text = RalbedorHelper.CurrentProject.ProjectName;
            tbTestProcessText.Text = "This will insert generic procedure information, test steps, test runs.";
            if (_testProcedureCollection != null)
            {
                tbTestProcessName.Text = "All Test Procedures";
                return;
            }
            if (_testRun != null)
            {
                tbTestProcessName.Text = _testRun.name ?? "";
                return;
            }
            if (_testStep != null)
            {
                tbTestProcessName.Text = _testStep.title ?? "";
                return;
            }
            if (_testProcedure != null)
            {
                tbTestProcessName.Text = _testProcedure.name ?? "";
                return;
            }
            if (_testStepCollection != null)
            {
                // A collection has no name of its own, so the parent procedure is looked up
                // through the first element's test_procedure ID and its name is shown.
                var procedureID = _testStepCollection?.FirstOrDefault().test_procedure?.id;
                var parentProcedure = RalbedorCacheManager.GetTestprocedure((int)procedureID);
                tbTestProcessName.Text = parentProcedure.name ?? "";
                return;
            }
            if (_testRunCollection != null)
            {
                var procedureID = _testRunCollection?.FirstOrDefault().test_procedure.id;
                var parentProcedure = RalbedorCacheManager.GetTestprocedure((int)procedureID);
                tbTestProcessName.Text = parentProcedure.name ?? "";
                return;
            }
        }

        public void ShowHideValiDetails(Boolean entered)
        {
            // True hides the vali, analysis and requirement sections. False shows all three again.
            if (entered)
            {
                pnlValiSection.Visibility = Visibility.Collapsed;
                pnlAnalysisSection.Visibility = Visibility.Collapsed;
                pnlRequirementSection.Visibility = Visibility.Collapsed;
            }
            else
            {
                pnlValiSection.Visibility = Visibility.Visible;
                pnlAnalysisSection.Visibility = Visibility.Visible;
                pnlRequirementSection.Visibility = Visibility.Visible;
            }
        }

        public void ShowValiDetails(Vali vali, TextVali textvali)
        {
            pnlValiDetailSection.Visibility = Visibility.Visible;

            if (vali != null && textvali == null)
            {
                // A vali without a project passes -1 to GetProject.
                tbProjectName.Text = RalbedorCacheManager.GetProject(vali.project ?? -1).name;
                tbValiName.Text = vali.name;
                try
                {
                    // Rendering is asynchronous. The text is cleared now, and
                    // WebClient_DownloadDataCompleted later puts the rendered PNG in its place. If
                    // starting the request throws, the raw LaTeX is shown instead.
                    tbformula.Text = string.Empty;
                    string formula = RalbedorHelper.CorrectLatexBraces(vali.latex_formula_with_valinames);
                    tbformula.Visibility = Visibility.Visible;
                    RalbedorServicesManager.GetMathjaxPng(this.WebClient_DownloadDataCompleted, formula);

                }
                catch (Exception ex)
                {
                    LoggingManager.Log.Error(ex.Message, ex);
                    tbformula.Visibility = Visibility.Visible;
                    tbformula.Text = vali.latex_formula_with_valinames;
                }
                // A null value gives an empty text. Otherwise the unit's "**" becomes "^", so
                // value 3 with unit "m**2" reads "3 m^2".
                tbvalue.Text = vali.value == null ? string.Empty : vali.value + " " + vali.unit.Replace("**", "^");

            }
            // Text valis show their text in the value box and have no formula.
            if (textvali != null && vali == null)
            {
                tbProjectName.Text = RalbedorCacheManager.GetProject(textvali.project).name;
                tbValiName.Text = textvali.name;
                tbvalue.Text = textvali.text;
                tbformula.Text = string.Empty;
            }
        }

        /// <summary>
        /// The node's group gives its specification, and the group entry is then looked up inside
        /// that specification. A section not found there (an empty entry, ID 0) and any failure
        /// leave the selection and the panels unchanged; failures are logged.
        /// </summary>
        internal void ShowRequirementSectionDetails(RequirementViewModel section)
        {
            try
            {
                // The group is read first to get its specification ID, which
                // getSpecificationFromGroup needs to find the section entry.
                var specification = RalbedorCacheManager.GetRequirementGroup(section.NodeID).specification;
                var groupEntry = RequirementManager.getSpecificationFromGroup(specification, section.NodeID);
                if (groupEntry.ID > 0)
                {
                    // _SelectedGroup is set before ShowSectionDetails runs, so if that call
                    // throws, the selection has changed while the panels have not.
                    _SelectedGroup = groupEntry;
                    ShowSectionDetails(groupEntry);
                    pnlValiDetailSection.Visibility = Visibility.Collapsed;
                    pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
                    pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                    pnlValiSection.Visibility = Visibility.Collapsed;
                    txtNoItemSelected.Visibility = Visibility.Collapsed;
                    pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                    pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                    pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
                    pnlSectionDetail.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        private void InsertRequirementGroup()
        {
            // This runs on a worker thread from BackgroundWorker_InsertSec and reads the group
            // chosen by ShowRequirementSectionDetails. With no group chosen it does nothing.
            var selectedGroup = _SelectedGroup;
            if (selectedGroup != null)
            {
                Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;

                Word.Selection sel = doc.Application.Selection;
                Word.Range rng2 = sel.Range;
                // The selected text is deleted first, and its start becomes the start of the
                // section's content control.
                rng2.Text = "";
                int tempEnd, tempStart = rng2.Start;
                // The group is inserted only where the range holds no content control, table or
                // text, sits inside no content control and its paragraph is blank. Anywhere else
                // the method returns without writing.
                if (
    (rng2.ContentControls.Count == 0) &&
    (rng2.Text == null) && (rng2.Tables.Count == 0) && (rng2.ParentContentControl == null)
    && string.IsNullOrWhiteSpace(rng2.Paragraphs.First.Range.Text)
    )
                {
                    // The group name becomes its own paragraph. InsertRequirementsGroup then
                    // writes the content after it and returns a range whose end marks where the
                    // section stops.
                    rng2.Text = selectedGroup.Name + "\r";
                    int contentEndLocation = RequirementManager.InsertRequirementsGroup(selectedGroup, rng2).End;
                    tempEnd = contentEndLocation + 1;
                    Word.Range rng;
                    Word.ContentControl contentControl;
                    // These object variables exist because the interop Range and Move calls take
                    // their arguments by reference as objects.
                    object tebp;
                    object tebp1;
                    // This doc.Range call only probes whether the end position exists; its result
                    // is discarded, and only an exception matters. For example, content ending at
                    // 120 gives tempEnd 121, then 123 is tried, and on failure 122, then 121.
                    try
                    {
                        tempEnd = tempEnd + 2;
                        tebp = tempEnd;
                        tebp1 = tempStart;
                        doc.Range(ref tebp1, ref tebp);
                        LoggingManager.Log.Debug("END VALUE FOR GROUP/SECTION +2");
                    }
                    catch (Exception)
                    {
                        try
                        {
                            tempEnd = tempEnd - 1;
                            tebp = tempStart;
                            tebp1 = tempEnd;
                            doc.Range(ref tebp, ref tebp1);
                            LoggingManager.Log.Debug("END VALUE FOR GROUP/SECTION +1");
                        }
                        catch
                        {
                            tempEnd = tempEnd - 1;
                            tebp = tempStart;
                            tebp1 = tempEnd;
                            doc.Range(ref tebp, ref tebp1);
                            LoggingManager.Log.Debug("END VALUE FOR GROUP/SECTION +0");
                        }
                    }

                    tebp = tempStart;
                    tebp1 = tempEnd;
                    // The whole section, from the old selection start to the end position that
                    // passed the probe, is wrapped in one rich-text content control.
                    rng = doc.Range(ref tebp, ref tebp1);
                    tebp1 = rng;
                    contentControl = doc.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, ref tebp1);
                    // The tag marks the control as a section by the group's ID and its
                    // specification ID, so that the refresh code can recognise it later.
                    contentControl.Tag = RequirementManager.GetSectionTag(
                        selectedGroup.ID, true, false, true, false, true, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, 0,
                        selectedGroup.Specification.Value);

                    tebp = Word.WdUnits.wdCharacter;
                    // The selection moves right by the distance from its end to the control's end,
                    // plus 2. For example, a control ending at 200 with the selection ending at
                    // 150 moves 52 characters, past the control.
                    tebp1 = contentControl.Range.End - sel.Range.End + 2;
                    doc.Application.Selection.Move(ref tebp, ref tebp1);

                    RequirementManager.set(contentControl);
                }
            }
        }

        public object GetFormulaImage(String result, Boolean panelImage)
        {
            try
            {
                // The data-URI prefix is removed before base64 decoding. A string that does not
                // decode goes to the catch and returns null.
                byte[] imgBytes = Convert.FromBase64String(result.Replace(@"data:image/png;base64,", string.Empty));
                Image image = null;
                using (var ms = new MemoryStream(imgBytes))
                {
                    if (panelImage == true)
                    {
                        var bitmapSource = new BitmapImage();
                        bitmapSource.BeginInit();
                        bitmapSource.StreamSource = ms;
                        // OnLoad reads the whole stream during EndInit, so the bitmap stays valid
                        // once the using block disposes the stream. Freeze lets the bitmap cross
                        // to the dispatcher thread used below.
                        bitmapSource.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapSource.EndInit();
                        bitmapSource.Freeze();
                        // The Image control is built on the pane's dispatcher thread, which this
                        // call waits for, so the method can be called from any thread.
                        Dispatcher.Invoke(() =>
                        {
                            image = new Image();
                            image.Source = bitmapSource;
                            image.Height = bitmapSource.Height;
                            image.Width = bitmapSource.Width;
                            // Tall formulas are capped at 55 units high while the width stays the
                            // bitmap's. For example, a 200 by 80 bitmap gets a 200 by 55 box.
                            if (bitmapSource.Height > 55)
                                image.Height = 55;
                        });
                        return image;
                    }
                    // With panelImage false, a GDI+ image is returned instead; callers cast the
                    // object to the type they asked for. It is a copy, as GDI+ needs the stream
                    // for the life of an image read from it.
                    return new System.Drawing.Bitmap(System.Drawing.Image.FromStream(ms, true));
                }
            }
            catch (Exception exception)
            {
                LoggingManager.Log.Fatal(exception.Message, exception);
                return null;
            }
        }

        /// <summary>
        /// A matrix node shows the matrix panel and hides the vali section. Any other node shows
        /// the vali section and clears _SelectedMatrix.
        /// </summary>
        public void ShowMatrixDetails(bool isMatrix, int nodeId)
        {
            pnlValiDetailSection.Visibility = Visibility.Visible;
            pnlValiSection.Visibility = isMatrix ? Visibility.Collapsed : Visibility.Visible;
            pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;

            pnlMatrixDetailSection.Visibility = isMatrix ? Visibility.Visible : Visibility.Collapsed;

            txtNoItemSelected.Visibility = Visibility.Collapsed;
            pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
            pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
            pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
            pnlSectionDetail.Visibility = Visibility.Collapsed;
            pnlSectionDetail.Visibility = Visibility.Collapsed;

            if (isMatrix)
            {
                _SelectedMatrix = RalbedorCacheManager.GetMatrix(nodeId);
                ShowMatrixDetails(_SelectedMatrix);
            }
            else
            {
                _SelectedMatrix = null;
            }
        }

        public void ShowMatrixDetails(Matrix matrix)
        {
            pnlMatrixDetailSection.Visibility = Visibility.Visible;
            tbmProjectName.Text = matrix.project_name;
            tbMatrixName.Text = matrix.name;
            // The matrix cells are laid out into MatrixGrid by the helper.
            RalbedorHelper.GenerateMatriGrid(matrix, MatrixGrid);
        }



        public void ShowAnalysisDetail(bool isBlock, AnalysisViewModel selectedItem)
        {
            pnlValiDetailSection.Visibility = Visibility.Collapsed;

            // The analysis panel is shown before the block lookup. If the lookup fails, the panel
            // keeps the previous block's texts and _SelectedBlock keeps its old value.
            pnlAnalysisDetailSection.Visibility = Visibility.Visible;

            pnlAnalysisSection.Visibility = (isBlock) ? Visibility.Visible : Visibility.Collapsed;
            txtNoAnalysisItemSelected.Visibility = (isBlock) ? Visibility.Collapsed : Visibility.Visible;

            if (selectedItem != null)
            {
                if (selectedItem.IsBlock)
                {
                    // The block is found inside the analysis of the parent node: first the row
                    // with a column holding a block of this node's ID, then that column.
                    var currentRow = RalbedorCacheManager.GetProjectAnalysisDetails(selectedItem.Parent.NodeID).rows.
                        FirstOrDefault(x => x.columns.Any(y => y.block != null && y.block.id == selectedItem.NodeID));

                    if (currentRow == null) return;

                    var currentColumn = currentRow.columns.
                        FirstOrDefault(y => y.block != null && y.block.id == selectedItem.NodeID);

                    if (currentColumn == null || currentColumn.block == null) return;

                    _SelectedBlock = currentColumn.block;

                    // The parent node's ID is kept as the analysis ID for BlockLinkURL and the
                    // inserts.
                    _SelectedAnalysisID = selectedItem.Parent.NodeID;

                    ShowAnalysisDetail(selectedItem, _SelectedBlock);
                }
                else
                {
                    _SelectedBlock = null;
                }
            }

        }

        public void ShowAnalysisDetail(AnalysisViewModel selectedItem, Block block)
        {
            // The type text joins the block type and node ID, so a table block with node 12 reads
            // "TABLE-12".
            tbBlockType.Text = selectedItem.BlockType.ToString() + "-" + selectedItem.NodeID.ToString();
            tbBlockName.Text = selectedItem.Name;
            if (selectedItem.BlockType != BLOCK_TYPES.IMAGE)
                ImagePreview.Visibility = Visibility.Collapsed;
            // Margins, worst cases and the vali name start hidden. The table branch below shows
            // them again when its flags say so.
            tbMargins.Visibility = Visibility.Collapsed;
            tbWorstCases.Visibility = Visibility.Collapsed;
            blockValiName.Visibility = Visibility.Collapsed;

            // Only image, table and chart blocks can be inserted. For other types the button is
            // disabled, and the preview is hidden but keeps its layout space.
            if (selectedItem.BlockType != BLOCK_TYPES.IMAGE && selectedItem.BlockType != BLOCK_TYPES.TABLE && selectedItem.BlockType != BLOCK_TYPES.CHART)
            {
                AddAnalysis.IsEnabled = false;
                AddAnalysis.Content = "Not possible to add to document yet";
                ImagePreview.Visibility = Visibility.Hidden;
            }
            else
            {
                AddAnalysis.IsEnabled = true;
                AddAnalysis.Content = "Add to Document";
                switch (selectedItem.BlockType)
                {
                    case BLOCK_TYPES.IMAGE:
                        // display image preview at panel right side
                        ShowAnalysisDetailForImage(selectedItem);
                        break;
                    case BLOCK_TYPES.TABLE:
                        // display margins and worstcase
                        ShowAnalysisDetailForTable(block, selectedItem);
                        break;
                    case BLOCK_TYPES.CHART:
                        ShowAnalysisDetailForChart(block, selectedItem);
                        break;
                }
            }
        }

        public void ShowSpecificationDetails(SpecificationDetail specification)
        {
            tbsProjectName.Text = RalbedorCacheManager.GetProject(specification.ProjectId).name;
            tbSpecificationName.Text = specification.Name;
        }

        public void ShowSectionDetails(GroupDetail entry)
        {
            // Specification is a nullable ID, read here with Value to find the containing
            // specification and, through it, the project name.
            var containingSpec = RalbedorCacheManager.GetSpecification(entry.Specification.Value);
            tbSecProjectName.Text = RalbedorCacheManager.GetProject(containingSpec.ProjectId).name;
            tbSectName.Text = entry.Name;
           
        }

        public void ShowRequirementDetails(Requirements requirement)
        {
            tbrProjectName.Text = RalbedorCacheManager.GetProject(requirement.project).name;
            // The heading joins the specification name and the requirement identifier with a dot.
            // For example, specification "SRS" and identifier "12" give "SRS.12".
            tbRequirementName.Text = RalbedorCacheManager.GetSpecification(requirement.specification).Name + @"." + requirement.identifier;

            tbRequirementText.Text = requirement.text;
        }

        public void RelogingRalbedor()
        {
            // The stored credentials are put back into the login form. The login panel and the
            // loader are shown, and a worker waits for the cache to load.
            txtUserName.Text = RalbedorServicesManager.AuthenticationResults.UserName;
            txtDomain.Text = RalbedorServicesManager.AuthenticationResults.Domain;
            txtSecretKey.Password = RalbedorServicesManager.AuthenticationResults.Key;
            ShowSetting();
            ShowLoader(show: true);
            ThreadPool.QueueUserWorkItem(BackgroundWorker_DoWork);
        }

        public void ReloadAndRefreshALLValis(Microsoft.Office.Interop.Word.Document ralbedorTaskPaneDoc)
        {
            RefreshingDocumentValis = true;
            // Events stay detached until RefreshValiCompleted joins them again at the end of the
            // worker.
            RemoveContentControlEvents(ralbedorTaskPaneDoc);
            pnlProjects.ChangeVisibility();
            // Unless a project-only refresh was flagged for a chosen project, the cache is
            // cleared, so the worker's ReloadAll starts from empty.
            PreClearCache();
            
            ThreadPool.QueueUserWorkItem(BackgroundWorkerReloadAndRefreshVali_DoWork);
            ShowLoader(show: true, lblMsg: "Refreshing Valis/Analyses...");
        }

        private void PreClearCache()
        {
            // The empty branch means no clearing when RefreshProject is set and a project is
            // chosen. In that case the worker reloads just that project.
            if (RalbedorHelper.RefreshProject && RalbedorHelper.CurrentProject != null)
            {
            }
            else
            {
                RalbedorHelper.ClearCache(false);
            }
        }
        /// <summary>
        /// Same as ReloadAndRefreshALLValis, but the cache is cleared beforehand only when no project
        /// is chosen: the worker then reloads everything, so this becomes the full refresh.
        /// </summary>
        public void ReloadAndRefreshProjectValis(Microsoft.Office.Interop.Word.Document ralbedorTaskPaneDoc)
        {
            RefreshingDocumentValis = true;
            RemoveContentControlEvents(ralbedorTaskPaneDoc);
            pnlProjects.ChangeVisibility();
            if (RalbedorHelper.CurrentProject == null)
            {
                RalbedorHelper.RefreshProject = false;
                // RefreshProject is forced off first, so PreClearCache clears the cache and the
                // worker takes its ReloadAll branch.
                PreClearCache();
            }
            ThreadPool.QueueUserWorkItem(BackgroundWorkerReloadAndRefreshVali_DoWork);
            ShowLoader(show: true, lblMsg: "Refreshing Valis/Analyses...");
        }

        /// <summary>
        /// No reload happens here. The document's content controls are refreshed from the cache as
        /// it is, and RefreshValiCompleted is called with null, so the project trees are not
        /// rebuilt.
        /// </summary>
        public void RefreshALLValis(Microsoft.Office.Interop.Word.Document ralbedorTaskPaneDoc)
        {
            RefreshingDocumentValis = true;
            RemoveContentControlEvents(ralbedorTaskPaneDoc);
            ThreadPool.QueueUserWorkItem(BackgroundWorkerRefreshVali_DoWork);
        }

        public void ShowSetting()
        {
            // This switches to the login panel and hides every detail section.
            pnlLogin.Visibility = Visibility.Visible;
            pnlProjects.Visibility = Visibility.Collapsed;

            pnlValiDetailSection.Visibility = Visibility.Collapsed;
            pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
            pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
            pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
            pnlSectionDetail.Visibility = Visibility.Collapsed;
            pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
            pnlSectionDetail.Visibility = Visibility.Collapsed;

            if (RalbedorServicesManager.AuthenticationResults != null)
            {
                txtDomain.Text = RalbedorServicesManager.AuthenticationResults.Domain;
                txtUserName.Text = RalbedorServicesManager.AuthenticationResults.UserName;
                txtSecretKey.Password = RalbedorServicesManager.AuthenticationResults.Key;
            }
            // The tooltip and domain label come from the text boxes. Without stored results, they
            // show whatever the boxes already held.
            ToolTip toolTip = new ToolTip { Content = txtUserName.Text };
            user.ToolTip = toolTip;
            tbDomain.Text = txtDomain.Text;
        }

        public void ShowProjects()
        {
            try
            {
                pnlLogin.Visibility = Visibility.Collapsed;
                pnlProjects.Visibility = Visibility.Visible;
                pnlProjects.ChangeVisibility();
                // The combo box selection is cleared before LoadProjects refills it. Any failure
                // is logged and leaves the panels as switched so far.
                pnlProjects.cmbProjects.SelectedItem = null;
                pnlProjects.LoadProjects();
                ToolTip toolTip = new ToolTip { Content = txtUserName.Text };
                user.ToolTip = toolTip;
            }
            catch (Exception exception)
            {
                LoggingManager.Log.Fatal(exception.Message, exception);
            }
        }

        public void ShowRalbedorPane()
        {
           
            // The login panel is shown in both cases. When the login is still valid and the cache
            // is ready, ReloadCompleted switches on to the projects.
            if (RalbedorServicesManager.AuthenticationResults == null || RalbedorServicesManager.AuthenticationResults.IsExpired)
            {
                ShowSetting();
            }
            else
            {
                ShowSetting();
                if (RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.Completed)
                {
                    ReloadCompleted();
                }
                else
                {
                    ShowLoader(show: true);
                    // Statuses ordered after Failed mean a load is still running, so the worker
                    // only waits for it. Failed or earlier starts a fresh ReloadCache first.
                    if (RalbedorCacheManager.CacheLoadStatus > CacheLoadStatus.Failed)
                    {
                        ThreadPool.QueueUserWorkItem(BackgroundWorker_DoWork);
                    }
                    else
                    {
                        RalbedorCacheManager.ReloadCache(null);
                        ThreadPool.QueueUserWorkItem(BackgroundWorker_DoWork);
                    }
                }
            }
            // A vali shown before the pane was hidden is displayed again.
            if (_SelectedVali != null || _SelectedTextVali != null) ShowValiDetails(_SelectedVali, _SelectedTextVali);
            tbDomain.Text = RalbedorServicesManager.DOMAIN;
        }

        public void ShowDocumentVersionHistory(bool show)
        {
            if (show)
            {
                pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;

                pnlValiDetailSection.Visibility = Visibility.Collapsed;

                pnlHistory.Visibility = Visibility.Visible;

                ProjectSection.Visibility = Visibility.Collapsed;
                pnlHistory.cmbDocversions.Visibility = Visibility.Visible;
                pnlHistory.LoadDocumentVersions();
            }
            else
            {
                pnlHistory.Visibility = Visibility.Collapsed;
                ProjectSection.Visibility = Visibility.Visible;
            }
        }

        public void ShowHistoryValues(bool show)
        {
            // History mode hides the project section and every project tab and list and disables
            // the project combo box. Leaving history mode shows those again but leaves the detail
            // sections collapsed.
            if (show)
            {
                ProjectSection.Visibility = Visibility.Collapsed;
                pnlProjects.Visibility = Visibility.Collapsed;
                pnlProjects.Focusable = false;
                pnlProjects.cmbProjects.IsEnabled = false;
                pnlProjects.pnlComponents.Visibility = Visibility.Collapsed;
                pnlProjects.pnlAnalysis.Visibility = Visibility.Collapsed;
                pnlProjects.pnlRequirement.Visibility = Visibility.Collapsed;
                pnlProjects.ComponentAnalysisTab.Visibility = Visibility.Collapsed;
                pnlProjects.RequirementTab.Visibility = Visibility.Collapsed;
                pnlProjects.AnalysisTab.Visibility = Visibility.Collapsed;
                pnlProjects.cmbWorkspaceMarker.Visibility = Visibility.Collapsed;

                pnlShowHistoryValues.Visibility = Visibility.Visible;
                pnlSubShowHistoryValues.LoadHistoryBaseline();

                pnlValiDetailSection.Visibility = Visibility.Collapsed;
                pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                pnlSectionDetail.Visibility = Visibility.Collapsed;
                pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
                pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
                pnlSectionDetail.Visibility = Visibility.Collapsed;
            }
            else
            {
                pnlShowHistoryValues.Visibility = Visibility.Collapsed;
                pnlProjects.Visibility = Visibility.Visible;
                ProjectSection.Visibility = Visibility.Visible;
                pnlProjects.Focusable = true;
                pnlProjects.cmbProjects.IsEnabled = true;
                pnlProjects.pnlComponents.Visibility = Visibility.Visible;
                pnlProjects.pnlAnalysis.Visibility = Visibility.Visible;
                pnlProjects.pnlRequirement.Visibility = Visibility.Visible;
                pnlProjects.ComponentAnalysisTab.Visibility = Visibility.Visible;
                pnlProjects.RequirementTab.Visibility = Visibility.Visible;
                pnlProjects.AnalysisTab.Visibility = Visibility.Visible;
                pnlProjects.cmbWorkspaceMarker.Visibility = Visibility.Visible;
            }
        }

        #endregion

        #region Private Methods

        private void ShowAnalysisDetailForChart(Block block, AnalysisViewModel selectedItem)
        {
        }

        private void WebClient_DownloadDataCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                // Reading e.Result throws when the download failed or was cancelled. The catch
                // then shows the raw LaTeX of the selected vali instead of an image.
                if (!string.IsNullOrWhiteSpace(e.Result))
                {
                    System.Windows.Controls.Image image =
                        (System.Windows.Controls.Image)GetFormulaImage(e.Result, true);
                    if (image != null)
                    {
                        // The rendered formula replaces the TextBlock's contents as an inline
                        // image.
                        InlineUIContainer imageControl = new InlineUIContainer(image);
                        tbformula.Inlines.Clear();
                        tbformula.Inlines.Add(imageControl);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
                if(_SelectedVali != null)
                tbformula.Text = _SelectedVali.latex_formula_with_valinames;
            }
        }

        private void ShowAnalysisDetailForTable(Block block, AnalysisViewModel selectedItem)
        {
            // Tables without a function keep the margins and worst cases hidden, as
            // ShowAnalysisDetail left them.
            if (block.content_object.function == null)
                return;

            try
            {
                // The vali name is the first value's title up to the first colon, so "Voltage: V1"
                // shows "Voltage".
                tbBlockValiName.Text = RalbedorHelper.GetValues(block.content_object.function.value)[0].title.Split(':')[0];

                // Both flags are looked up by variable name. If one is missing, Find gives null,
                // the read throws, and the error is logged while the rows stay as they were.
                bool show_margins = block.content_object.function.variables.Find(x => x.variable == "show_margins").boolean;
                bool show_worst_case = block.content_object.function.variables.Find(x => x.variable == "show_worst_case").boolean;
                // Worst cases are shown only together with margins. Margins alone leave the
                // worst-case row collapsed, and no margins collapses both.
                if (show_margins)
                {
                    if (show_worst_case)
                    {
                        tbMargins.Visibility = Visibility.Visible;
                        tbWorstCases.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tbMargins.Visibility = Visibility.Visible;
                    }
                }
                if (!show_margins)
                {
                    tbMargins.Visibility = Visibility.Collapsed;
                    tbWorstCases.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error("Failed to get data for table: ", ex);
            }
        }

        private void ShowAnalysisDetailForImage(AnalysisViewModel selectedItem)
        {

            if (!string.IsNullOrWhiteSpace(selectedItem.URL))
            {
                ImagePreview.Visibility = Visibility.Visible;
                string URL = selectedItem.URL;
                try
                {
                    // The URL has to be absolute. One that cannot be parsed is logged, and the
                    // preview, already made visible, keeps its old image.
                    BitmapImage bitmap = new BitmapImage(new Uri(URL, UriKind.Absolute));
                    ImagePreview.Source = bitmap;
                }
                catch (Exception ex)
                {
                    LoggingManager.Log.Fatal(ex.Message);
                }
            }
        }

        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The loader animation runs only while ImageLoading is visible.
            if ((bool)e.NewValue)
            {
                loading.Start();
            }
            else
            {
                loading.Stop();
            }
        }

        #endregion

        #region...Events...
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void ShowLoader(Boolean show, string lblMsg = null)
        {
            if (show.Equals(true))
            {
                SetLoadingImage(10, 10, 10, 10);
                ImageLoading.Visibility = Visibility.Visible;
                // The login inputs are disabled while anything is loading. Hiding the loader
                // enables them again.
                txtDomain.IsEnabled = false;
                txtUserName.IsEnabled = false;
                txtSecretKey.IsEnabled = false;
                btnLogin.IsEnabled = false;
                // Without a message the label defaults to "Logging in...". Hiding the loader
                // leaves the last label in place.
                if (!string.IsNullOrWhiteSpace(lblMsg))
                {
                    loading.SetLabel(lblMsg);
                }
                else
                {
                    loading.SetLabel("Logging in...");
                }
            }
            else
            {
                txtDomain.IsEnabled = true;
                txtUserName.IsEnabled = true;
                txtSecretKey.IsEnabled = true;
                btnLogin.IsEnabled = true;
                ImageLoading.Visibility = Visibility.Collapsed;
            }
        } 

        public String GetLoaderLabel()
        {
            // Returns the label set by the last ShowLoader(true, ...), even after the loader has
            // been hidden.
            return (String)loading.lblLoadermsg.Content;
        }

        public Boolean IsLoaderVisible()
        {
            if(ImageLoading.Visibility == Visibility.Visible)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void Login_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                // A null result or a blank access token counts as a failed login. Any exception
                // gives the same prompt.
                RalbedorServicesManager.AuthenticateUser(this.txtDomain.Text, this.txtUserName.Text, txtSecretKey.Password);

                if (RalbedorServicesManager.AuthenticationResults == null 
                    || string.IsNullOrWhiteSpace(RalbedorServicesManager.AuthenticationResults.access_token))
                {
                    RalbedorHelper.ShowPromptMessage("Invalid username or password. Failed To Authenticate");
                    ShowLoader(false);
                }
                else
                {
                    // A cache load still running is stopped before the old data is cleared and a
                    // new one starts for the new account.
                    if (RalbedorCacheManager.IsBusy())
                    {
                        // kill existing process and reload the cache
                        RalbedorCacheManager.KillProcess();
                    }
                    ClearData();
                    RalbedorCacheManager.CacheLoadStatus = CacheLoadStatus.Failed;

                    // Updating the username if it is already logging in
                    Globals.ThisAddIn.UserPreference.LastSelectedProjectID = -1;
                    // With the remembered project at -1, ReloadCompleted's check below 1 hides the
                    // loader once the new cache is ready.
                    Globals.ThisAddIn.UserPreference.LastSelectedWorkspaceID = -1;
                    RalbedorServicesManager.AuthenticationResults.UserName = txtUserName.Text;
                    RalbedorServicesManager.AuthenticationResults.Domain = txtDomain.Text;
                    RalbedorServicesManager.AuthenticationResults.Key = txtSecretKey.Password;
                    tbDomain.Text = txtDomain.Text;
                    ThisAddIn.UserIdentifier = RalbedorServicesManager.GetUserIdentifier();
                    // The credentials typed into the form are stored together with the new token.
                    authRepository.AddOrUpdateAuthenticationInfo(RalbedorServicesManager.AuthenticationResults);
                    // The forced flag stays set until RefreshLayout resets it, once
                    // ReloadCompleted has run.
                    RalbedorCacheManager.CacheLoadingForced = true;
                    RalbedorCacheManager.ReloadCache(null);
                    Globals.ThisAddIn.SendReloadNotificationToALL();
                    ShowLoader(show: true);
                    ThreadPool.QueueUserWorkItem(BackgroundWorker_DoWork);

                }
            }
            catch (Exception ex)
            {
                RalbedorHelper.ShowPromptMessage("Invalid username or password. Failed To Authenticate");
                LoggingManager.Log.Fatal(ex.Message, ex);
                ShowLoader(show: false);
            }
        }

        private void ClearData()
        {
            // Unlike PreClearCache, this passes true and also clears the projects panel's data
            // context.
            RalbedorHelper.ClearCache(true);
            pnlProjects.ClearDataContext();
        }

        private void ReloadCompleted()
        {
            // A failed load falls back to the login panel. Anything else shows the projects.
            if(RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.Failed)
            {
                ShowSetting();
            }
            else
            {
                ShowProjects();
            }
            // Only on the first completed load is linked content in a RalbedorDoc refreshed from
            // the server. Later reloads skip it.
            if (_initialLoad)
            {
                if (IsRalbeDorDoc)
                {
                    RefreshALLValis(ParentPanel.RalbedorTaskPaneDoc);
                }
                _initialLoad = false;
            }
            // The loader is hidden here only when no project is remembered. Otherwise this method
            // leaves it visible.
            if (Globals.ThisAddIn.UserPreference.LastSelectedProjectID < 1)
            {
                ShowLoader(false);
            }
            
        }

        private void BackgroundWorker_DoWork(object state)
        {
            // After a first one-second pause, the status is polled every two seconds until it is
            // Failed or has reached Completed or later.
            Thread.Sleep(1000);
            while (RalbedorCacheManager.CacheLoadStatus != CacheLoadStatus.Failed && RalbedorCacheManager.CacheLoadStatus < CacheLoadStatus.Completed)
            {
                Thread.Sleep(2000);
            }
            // Send blocks this worker until RefreshLayout has run on the UI side. The forced flag
            // is passed along so that RefreshLayout can reset it.
            SynchronizationContext.Send(RefreshLayout, RalbedorCacheManager.CacheLoadingForced);
            SynchronizationContext.OperationCompleted();
        }
        private void BackgroundWorkerReloadAndRefreshVali_DoWork(object state)
        {
            // A chosen project is reloaded alone only when RefreshProject is set. Otherwise
            // everything is reloaded, and the document's controls are then refreshed from the new
            // cache on this worker thread.
            RalbedorHelper.loadingProjects = true;
            RalbedorCacheLoader loader = new RalbedorCacheLoader(null, null, false);
            if (RalbedorHelper.RefreshProject && RalbedorHelper.CurrentProject != null)
            {
                loader.ReloadProject(RalbedorHelper.CurrentProject.ProjectID, true);
            }
            else
            {
                loader.ReloadAll(false);
            }

            UpdateAllCCs(ParentPanel.RalbedorTaskPaneDoc);

            // True tells RefreshValiCompleted to rebuild the chosen project's trees after the
            // reload.
            SynchronizationContext.Send(RefreshValiCompleted, true);
            SynchronizationContext.OperationCompleted();
        }

        private void UpdateAllCCs(Word.Document doc)
        {
            // Each tagged control that is neither a child nor a separator is handed to all five
            // refresh calls in turn. Untagged controls are skipped.
            foreach (Word.ContentControl cc in doc.ContentControls)
            {
                if (!FenreNia.Helpers.RequirementManager.IsChildContentControl(cc.Tag)
                    && !FenreNia.Helpers.RequirementManager.IsSeparatorCC(cc.Tag)
                    && cc.Tag != null)
                {
                    FenreNia.Helpers.ValiManager.RefreshSingleValiComponent(doc, cc);
                    FenreNia.Helpers.AnalysisManager.RefreshSingleBlockContent(doc, cc);
                    FenreNia.Helpers.MatrixManager.RefreshSingleMatrixComponent(doc, cc);
                    FenreNia.Helpers.RequirementManager.RefreshSingleRequirementContent(doc, cc);
                    FenreNia.Helpers.TestProcedureManager.RefreshSingleTestComponent(doc, cc);
                }
            }
        }

        private void BackgroundWorkerRefreshVali_DoWork(object state)
        {
            UpdateAllCCs(ParentPanel.RalbedorTaskPaneDoc);

            SynchronizationContext.Send(RefreshValiCompleted, null);
            SynchronizationContext.OperationCompleted();
        }

        private void RefreshLayout(object args)
        {
            ReloadCompleted();
            // Only a boxed true resets the forced flag. Null or false leaves it as it is.
            if (args is bool && Convert.ToBoolean(args))
            {
                RalbedorCacheManager.CacheLoadingForced = false;
            }
        }

        /// <summary>
        /// The end step of every refresh worker, on the UI thread: the refresh flags are cleared,
        /// the content-control events removed before the refresh are joined again, the chosen
        /// project's trees are built again after a reload (state true) and the loader is hidden.
        /// </summary>
        private void RefreshValiCompleted(object state)
        {
            RefreshingDocumentValis = false;
            RalbedorHelper.Refresh_clicked = false;
            RalbedorHelper.RefreshProject = false;
            AddContentControlEvents(ParentPanel.RalbedorTaskPaneDoc);
            // The trees are rebuilt only after a reload and only when a project is chosen in the
            // combo box.
            if (state is bool && (bool)state && pnlProjects.cmbProjects.SelectedItem != null)
            {
                pnlProjects.LoadProject();
            }
            ShowLoader(false);
        }

        /// <summary>
        /// Joins the document's content-control enter and exit events to the pane's editors. The
        /// handlers are removed first, so repeated calls never join them twice.
        /// </summary>
        public void AddContentControlEvents(Word.Document doc)
        {
            if (doc == null || ParentPanel == null)
                return;
            RemoveContentControlEvents(doc);
            doc.ContentControlOnEnter += ParentPanel.vali_OnEnter;
            doc.ContentControlOnExit += ParentPanel.vali_OnExit;
        }

        public void RemoveContentControlEvents(Word.Document doc)
        {
            // Without a document or a parent panel, nothing is detached, and
            // AddContentControlEvents likewise attaches nothing.
            if (doc == null || ParentPanel == null)
                return;
            doc.ContentControlOnEnter -= ParentPanel.vali_OnEnter;
            doc.ContentControlOnExit -= ParentPanel.vali_OnExit;
        }

        #region Events

        private void AddVali_Click(object sender, RoutedEventArgs e)
        {
            // The vali or text vali last shown is inserted into the parent panel's document, not
            // necessarily the active one.
            ValiManager.AddValiAtCurrentLocation(_SelectedVali, _SelectedTextVali, ParentPanel.RalbedorTaskPaneDoc);
            System.Windows.Forms.SendKeys.Send("{F10}");
            System.Windows.Forms.SendKeys.Send("{Esc}");
        }

        private void AddAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is inserted unless a block is selected; the project ID is stored in the
            // document properties only when it is positive.
            if (_SelectedBlock != null)
            {
                int projectId = RalbedorHelper.CurrentProject.ProjectID;
                if (projectId > 0)
                {
                    RalbedorHelper.AddProjectIdInDocProp(projectId);
                }
                AnalysisManager.InsertBlockAtCurrentLocation(_SelectedBlock, _SelectedBlock.block_type, _SelectedAnalysisID);
            }
        }

        private void CloseValiDetail(object sender, RoutedEventArgs e)
        {
            pnlValiDetailSection.Visibility = Visibility.Collapsed;
            // Closing a detail panel also clears the selection in its tree, so choosing the same
            // node again raises a new selection.
            if (pnlProjects.pnlComponents.SelectedItem != null)
            {
                pnlProjects.pnlComponents.SelectedItem.IsSelected = false;
            }
        }

        private void CloseBlockDetail(object sender, RoutedEventArgs e)
        {
            pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
            if (pnlProjects.pnlAnalysis.SelectedItem != null)
            {
                pnlProjects.pnlAnalysis.SelectedItem.IsSelected = false;
            }
        }

        private void CloseMatrixDetail(object sender, RoutedEventArgs e)
        {
            pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
            if (pnlProjects.pnlComponents.SelectedItem != null)
            {
                pnlProjects.pnlComponents.SelectedItem.IsSelected = false;
            }
            }

        private void CloseRequirementDetail(object sender, RoutedEventArgs e)
        {
            pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
            if (pnlProjects.pnlRequirement.SelectedItem != null)
            {
                pnlProjects.pnlRequirement.SelectedItem.IsSelected = false;
            }
        }
        private void CloseSpecificationDetail(object sender, RoutedEventArgs e)
        {
            pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
            if (pnlProjects.pnlRequirement.SelectedItem != null)
            {
                pnlProjects.pnlRequirement.SelectedItem.IsSelected = false;
            }
        }

        private void CloseSectionDetail(object sender, RoutedEventArgs e)
        {
            pnlSectionDetail.Visibility = Visibility.Collapsed;
            if (pnlProjects.pnlRequirement.SelectedItem != null)
            {
                pnlProjects.pnlRequirement.SelectedItem.IsSelected = false;
            }
        }

        private void AddMatrix_Click(object sender, RoutedEventArgs e)
        {
            if (_SelectedMatrix != null)
            {
                RalbedorHelper.AddProjectIdInDocProp(_SelectedMatrix.project);
            }
            // The insert runs even with no matrix chosen. Only the project-ID write needs a
            // matrix.
            MatrixManager.InsertMatrixAtCurrenLocation(_SelectedMatrix);
            System.Windows.Forms.SendKeys.Send("{F10}");
            System.Windows.Forms.SendKeys.Send("{Esc}");
        }

        private void AddRequirement_Click(object sender, RoutedEventArgs e)
        {
            Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            // Events stay detached for the whole insert. Every path rejoins them: the early return
            // when the range holds text, and the end of the method after the catch.
            this.RemoveContentControlEvents(doc);
            try
            {
                if (RequirementManager.CheckRangeHasText())
                {
                    this.AddContentControlEvents(doc);
                    return;
                }
                if (_SelectedRequirement != null)
                {
                    RalbedorHelper.AddProjectIdInDocProp(_SelectedRequirement.project);
                }
                // This insert runs on the UI thread, unlike the specification and section inserts.
                // Any exception is swallowed and no prompt is shown.
                RequirementManager.InsertRequirementAtCurrenLocation(_SelectedRequirement.id);
                System.Windows.Forms.SendKeys.Send("{F10}");
                System.Windows.Forms.SendKeys.Send("{Esc}");
            }
            catch
            {
            }
            this.AddContentControlEvents(doc);
        }

        private void AddSpecification_Click(object sender, RoutedEventArgs e)
        {
            Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            this.RemoveContentControlEvents(doc);
            try
            {
                if (RequirementManager.CheckRangeHasText())
                {
                    this.AddContentControlEvents(doc);
                    ShowLoader(show: false);
                    return;
                }

                if (_SelectedSpecification != null)
                {
                    RalbedorHelper.AddProjectIdInDocProp(_SelectedSpecification.ProjectId);
                }
                // The flag stays set while the worker writes. InsertionComplete clears it, joins
                // the events again and hides the loader.
                RalbedorHelper.Adding_Data_To_Doc = true;
                ThreadPool.QueueUserWorkItem(BackgroundWorker_InsertSpeci, _SelectedSpecification);
                ShowLoader(true, "Please wait do not work while\nInserting requirements ...");
            }
            catch
            {
                // A failure before the worker is queued undoes the flag and the events right away.
                InsertionComplete(null);
            }
        }

        private void BackgroundWorker_InsertSpeci(object state)
        {
            try
            {
                // Errors are swallowed so that InsertionComplete is always sent back to the UI
                // thread.
                RequirementManager.InsertSpecificationAtCurrenLocation((SpecificationDetail)state);
            }
            catch (Exception)
            {
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        private void InsertionComplete(object state)
        {
            RalbedorHelper.Adding_Data_To_Doc = false;
            // The events removed before an insert are joined once it has written the document.
            AddContentControlEvents(ParentPanel.RalbedorTaskPaneDoc);
            ShowLoader(false);
        }

        private void AddSection_Click(object sender, RoutedEventArgs e)
        {
            Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            this.RemoveContentControlEvents(doc);
            try
            {
                if (RequirementManager.CheckRangeHasText())
                {
                    this.AddContentControlEvents(doc);
                    ShowLoader(show: false);
                    return;
                }
                // The project ID comes from the current project, not from the chosen group, and is
                // stored only when positive.
                int projectId = RalbedorHelper.CurrentProject.ProjectID;
                if (projectId > 0)
                {
                    RalbedorHelper.AddProjectIdInDocProp(projectId);
                }
                RalbedorHelper.Adding_Data_To_Doc = true;
                ThreadPool.QueueUserWorkItem(BackgroundWorker_InsertSec, null);
                ShowLoader(true, "Please wait do not work while " + "\nInserting requirements ...");
            }
            catch
            {
                InsertionComplete(null);
            }
        }

        private void BackgroundWorker_InsertSec(object state)
        {
            try
            {
                // Errors are swallowed here too, so the completion callback always runs.
                this.InsertRequirementGroup();
            }
            catch (Exception)
            {
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        private void OpenValiLink(Object sender, RoutedEventArgs e)
        {
            // With nothing selected, each link handler passes an empty string to OpenLink.
            RalbedorHelper.OpenLink(ValiLinkURL);
        }

        private void OpenMatrixLink(object sender, RoutedEventArgs e)
        {
            RalbedorHelper.OpenLink(MatrixLinkURL);
        }

        private void OpenSpecificationLink(object sender, RoutedEventArgs e)
        {
            RalbedorHelper.OpenLink(SpecificationLinkURL);
        }

        private void OpenRequirementLink(object sender, RoutedEventArgs e)
        {
            RalbedorHelper.OpenLink(RequirementLinkURL);
        }

        private void OpenBlockLink(object sender, RoutedEventArgs e)
        {

            RalbedorHelper.OpenLink(BlockLinkURL);
        }

        private void DocVerson_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void HitLogin(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the login form runs the same code as the button, with no sender or
                // arguments.
                Login_Click(null, null);
            }
        }

        private void CloseTestProcessDetail(object sender, RoutedEventArgs e)
        {
            pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
            if (pnlProjects.pnlTestProcedure.SelectedItem != null)
            {
                pnlProjects.pnlTestProcedure.SelectedItem.IsSelected = false;
                // The tree item itself is also deselected, besides the view model's flag.
                UnSelectTreeNode(pnlProjects.pnlTestProcedure.trvProceduresTree);
            }
        }

        private void OpenTestProcessLink(object sender, RoutedEventArgs e)
        {
            RalbedorHelper.OpenLink(ProcedureLinkURL);
        }

        private void AddTest_Click(object sender, RoutedEventArgs e)
        {
            int projectId = RalbedorHelper.CurrentProject.ProjectID;
            if (projectId > 0)
            {
                // The project ID is stored only when it is positive and some test field is set.
                // The insert is queued either way.
                if (_testProcedure != null ||
                    _testStep != null ||
                    _testRun != null ||
                    _testStepCollection != null ||
                    _testRunCollection != null ||
                    _testProcedureCollection != null )
                {
                    RalbedorHelper.AddProjectIdInDocProp(projectId);
                }
            }
            RalbedorHelper.Adding_Data_To_Doc = true;
            ShowLoader(show: true, lblMsg: "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Test_Insert, null);
        }

        private void Test_Insert(object state)
        {
            try
            {
                // All six fields are passed. After ShowProcedureDetails at most one holds a value,
                // and this worker reads them from its own thread.
                TestProcedureManager.Insert(
                    _testProcedure,
                    _testStep,
                    _testRun,
                    _testStepCollection,
                    _testRunCollection,
                    _testProcedureCollection);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }
        #endregion
        public void UnSelectTreeNode(System.Windows.Controls.TreeView tree)
        {
            // ContainerFromItem gives null when no container exists for the selected item, for
            // example when none is selected, and nothing is changed then.
            System.Windows.Controls.TreeViewItem treeItem = (System.Windows.Controls.TreeViewItem)(tree.ItemContainerGenerator.ContainerFromItem(tree.SelectedItem));
            if (treeItem != null)
                treeItem.IsSelected = false;
        }

        #endregion
    }
}
