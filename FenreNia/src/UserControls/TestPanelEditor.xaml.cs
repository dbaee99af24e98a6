/*
 * Lets the user choose, inside a Word content control, whether a test procedure, its steps or its
 * runs are laid out as a list, a table or a chosen template, and which fields appear. A field
 * checkbox change, or a layout change that needs work, shows the grandparent panel's loader and
 * hands CurrentContentControl to a TestProcedureManager call on a thread-pool thread. Each such
 * worker then sends InsertionComplete back through the SynchronizationContext captured at
 * construction, which hides the loader. An uncheck first goes through fieldsCheck, which can
 * refuse it and quietly re-check the box. The template combo is filled from the cached template
 * preferences, and the handleSelection flag keeps programmatic combo changes from applying a
 * template. Done_Click moves the Word selection just past the content control and then sends
 * keystrokes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.Word;
using log4net;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using FenreNia.Helpers;
using ContentControl = Microsoft.Office.Interop.Word.ContentControl;
using CheckBox = System.Windows.Controls.CheckBox;

namespace FenreNia.UserControls
{
    public partial class TestPanelEditor : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public TestPanelEditor()
        {
            InitializeComponent();
            // Current is read once, on whatever thread constructs the control; every worker below
            // calls Send and OperationCompleted on it to get back to that thread, so it has to be
            // non-null at this point.
            SynchronizationContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Property from the parent panel
        /// </summary>
        public RalbedorProjectPanel ParentPanel { get; set; }

        /// <summary>
        /// Read-only and assigned only in the constructor; Send on it blocks the calling worker
        /// until the target thread has run the callback.
        /// </summary>
        protected SynchronizationContext SynchronizationContext { get; }
        /// <summary>
        /// The page of the block being edited, from the items LoadEditTestsScreen set, in the
        /// item's own project: a procedure or step opens the procedure's details, a run or runs
        /// its runs. A collection of all procedures has no page.
        /// </summary>
        public string ProcedureLinkURL
        {
            // The checks run in a fixed order, so when several item fields are set the single step
            // wins over a run, a run over the procedure, and single items over the collections;
            // for a collection only element zero supplies the project and procedure id.
            get
            {
                // DOMAIN is trimmed of outer whitespace and prefixed with https, so for a step in
                // project 7 whose procedure id is 12 the result ends in
                // /project/7/testing/12/details.
                string url = @"https://" + Ralbedor.Services.RalbedorServicesManager.DOMAIN.Trim() + "/project/";
                if (testStep != null)
                    return url + testStep.project + "/testing/" + testStep.test_procedure.id + "/details";
                if (testRun != null)
                    return url + testRun.project + "/testing/" + testRun.test_procedure.id + "/runs";
                if (testProcedure != null)
                    return url + testProcedure.project + "/testing/" + testProcedure.id + "/details";
                if (testRunCollection != null)
                    return url + testRunCollection[0].project + "/testing/" + testRunCollection[0].test_procedure.id + "/runs";
                if (testStepCollection != null)
                    return url + testStepCollection[0].project + "/testing/" + testStepCollection[0].test_procedure.id + "/details";
                // Empty result, which OpenTestProcedureLink passes on to OpenLink unchanged.
                return string.Empty;
            }
        }

        //Property that points to document relative to panel
        private Document CurrentDocument => ParentPanel.ParentPanel.ParentPanel.RalbedorTaskPaneDoc;
        /// <summary>
        /// The Word content control being edited; the manager calls, fieldsCheck and the layout
        /// checks all read it, and the workers read it when they start rather than when they are
        /// queued, so changing it while a job is pending changes what that job edits.
        /// </summary>
        public ContentControl CurrentContentControl { get; set; }
        /// <summary>
        /// These five item fields are read in this class only by ProcedureLinkURL, in the priority
        /// order described there.
        /// </summary>
        public ProcedureDetail testProcedure  { get; set; }
        public TestSteps testStep  { get; set; }
        public TestRuns testRun  { get; set; }
        public List<TestSteps> testStepCollection  { get; set; }
        public List<TestRuns> testRunCollection  { get; set; }
        public List<ProcedureDetail> allTestProcedure { get; set; }
        /// <summary>
        /// Backing list for cmbTemplate.ItemsSource; LoadComboBox empties and refills it on each
        /// call, with the blank entry at index zero.
        /// </summary>
        List<TemplatePreferences> templatePreferencesList = new List<TemplatePreferences>();

        /// <summary>
        /// Gate for Template_Selection_Change: while false, combo selection changes are ignored
        /// instead of queuing a template insertion. LoadComboBox leaves it true when it returns,
        /// whatever it held before, and the table and list handlers save and restore it around
        /// their check.
        /// </summary>
        private bool handleSelection { get; set; } = true;

        /// <summary>
        /// Attaches a handler to the Checked and Unchecked events of each layout radio button and
        /// field checkbox, plus the template combo's SelectionChanged. Pair calls with
        /// UnBindEvents: a second BindEvents with no UnBindEvents in between attaches each handler
        /// again, so one click would queue the document work twice.
        /// </summary>
        public void BindEvents()
        {
            //Procedure
            rbList.Checked += rbList_Checked;
            rbTable.Checked += rbTable_Checked;
            rbTemplate.Checked += rbTemplate_Checked;
            chkIdentifier.Checked += chkIdentifier_Checked;
            chkDescription.Checked += chkDescription_Checked;
            chkUUTp.Checked += chkUUTp_Checked;
            chkStep.Checked += chkStep_Checked;
            chkRun.Checked += chkRun_Checked;
            chkCreator.Checked += chkCreator_Checked;
            chkTags.Checked += chkTags_Checked;
            chkTestIdentifier.Checked += chkTestIdentifier_Checked;
            chkStepIdentifier.Checked += chkStepIdentifier_Checked;
            chkTitle.Checked += chkTitle_Checked;
            chkDetails.Checked += chkDetails_Checked;
            chkRequirements.Checked += chkRequirements_Checked;
            chkSubSteps.Checked += chkSubSteps_Checked;
            chkAttachments.Checked += chkAttachments_Checked;
            chkStepTags.Checked += chkStepTags_Checked;
            chkCreated.Checked += chkCreated_Checked;
            // chkUpdted uses chkUpdated_Checked for Checked but chkUpdted_Unchecked for Unchecked,
            // and fieldsCheck receives that same pair when it re-checks the box.
            chkUpdted.Checked += chkUpdated_Checked;
            chkName.Checked += chkName_Checked;
            chkUUT.Checked += chkUUT_Checked;
            chkRunTestIdentifier.Checked += chkRunTestIdentifier_Checked;
            chkRunStepIdentifier.Checked += chkRunStepIdentifier_Checked;
            chkTester.Checked += chkTester_Checked;
            chkApprover.Checked += chkApprover_Checked;
            chkRunRequirements.Checked += chkRunRequirements_Checked;
            // chkStatus goes to the Status operations, while chkRunStatus below is routed through
            // its handler to the ApprovedStatus ones.
            chkStatus.Checked += chkStatus_Checked;
            chkNotes.Checked += chkNotes_Checked;
            chkRunAttachments.Checked += chkRunAttachments_Checked;
            chkRunStatus.Checked += chkRunStatus_Checked;
            chkRunTags.Checked += chkRunTags_Checked;

            //Procedure
            rbList.Unchecked += rbList_Unchecked;
            rbTable.Unchecked += rbTable_Unchecked;
            rbTemplate.Unchecked += rbTemplate_Unchecked;
            chkIdentifier.Unchecked += chkIdentifier_Unchecked;
            chkDescription.Unchecked += chkDescription_Unchecked;
            chkUUTp.Unchecked += chkUUTp_Unchecked;
            chkStep.Unchecked += chkStep_Unchecked;
            chkRun.Unchecked += chkRun_Unchecked;
            chkCreator.Unchecked += chkCreator_Unchecked;
            chkTags.Unchecked += chkTags_Unchecked;
            chkTestIdentifier.Unchecked += chkTestIdentifier_Unchecked;
            chkStepIdentifier.Unchecked += chkStepIdentifier_Unchecked;
            chkTitle.Unchecked += chkTitle_Unchecked;
            chkDetails.Unchecked += chkDetails_Unchecked;
            chkRequirements.Unchecked += chkRequirements_Unchecked;
            chkSubSteps.Unchecked += chkSubSteps_Unchecked;
            chkAttachments.Unchecked += chkAttachments_Unchecked;
            chkStepTags.Unchecked += chkStepTags_Unchecked;
            chkCreated.Unchecked += chkCreated_Unchecked;
            chkUpdted.Unchecked += chkUpdted_Unchecked;
            chkName.Unchecked += chkName_Unchecked;
            chkUUT.Unchecked += chkUUT_Unchecked;
            chkRunTestIdentifier.Unchecked += chkRunTestIdentifier_Unchecked;
            chkRunStepIdentifier.Unchecked += chkRunStepIdentifier_Unchecked;
            chkTester.Unchecked += chkTester_Unchecked;
            chkApprover.Unchecked += chkApprover_Unchecked;
            chkRunRequirements.Unchecked += chkRunRequirements_Unchecked;
            chkStatus.Unchecked += chkStatus_Unchecked;
            chkNotes.Unchecked += chkNotes_Unchecked;
            chkRunAttachments.Unchecked += chkRunAttachments_Unchecked;
            chkRunStatus.Unchecked += chkRunStatus_Unchecked;
            chkRunTags.Unchecked += chkRunTags_Unchecked;
            // Without this subscription the combo never applies a selection, whatever
            // handleSelection holds.
            cmbTemplate.SelectionChanged += Template_Selection_Change;
        }

        /// <summary>
        /// Detaches exactly the handlers BindEvents attaches, one copy each; removing a delegate
        /// that was never attached leaves a .NET event unchanged, so calling this before any
        /// BindEvents has no effect.
        /// </summary>
        public void UnBindEvents()
        {
            //Procedure
            rbList.Checked -= rbList_Checked;
            rbTable.Checked -= rbTable_Checked;
            rbTemplate.Checked -= rbTemplate_Checked;
            chkIdentifier.Checked -= chkIdentifier_Checked;
            chkDescription.Checked -= chkDescription_Checked;
            chkUUTp.Checked -= chkUUTp_Checked;
            chkStep.Checked -= chkStep_Checked;
            chkRun.Checked -= chkRun_Checked;
            chkCreator.Checked -= chkCreator_Checked;
            chkTags.Checked -= chkTags_Checked;
            chkTestIdentifier.Checked -= chkTestIdentifier_Checked;
            chkStepIdentifier.Checked -= chkStepIdentifier_Checked;
            chkTitle.Checked -= chkTitle_Checked;
            chkDetails.Checked -= chkDetails_Checked;
            chkRequirements.Checked -= chkRequirements_Checked;
            chkSubSteps.Checked -= chkSubSteps_Checked;
            chkAttachments.Checked -= chkAttachments_Checked;
            chkStepTags.Checked -= chkStepTags_Checked;
            chkCreated.Checked -= chkCreated_Checked;
            chkUpdted.Checked -= chkUpdated_Checked;
            chkName.Checked -= chkName_Checked;
            chkUUT.Checked -= chkUUT_Checked;
            chkRunTestIdentifier.Checked -= chkRunTestIdentifier_Checked;
            chkRunStepIdentifier.Checked -= chkRunStepIdentifier_Checked;
            chkTester.Checked -= chkTester_Checked;
            chkApprover.Checked -= chkApprover_Checked;
            chkRunRequirements.Checked -= chkRunRequirements_Checked;
            chkStatus.Checked -= chkStatus_Checked;
            chkNotes.Checked -= chkNotes_Checked;
            chkRunAttachments.Checked -= chkRunAttachments_Checked;
            chkRunStatus.Checked -= chkRunStatus_Checked;
            chkRunTags.Checked -= chkRunTags_Checked;

            //Procedure
            rbList.Unchecked -= rbList_Unchecked;
            rbTable.Unchecked -= rbTable_Unchecked;
            rbTemplate.Unchecked -= rbTemplate_Unchecked;
            chkIdentifier.Unchecked -= chkIdentifier_Unchecked;
            chkDescription.Unchecked -= chkDescription_Unchecked;
            chkUUTp.Unchecked -= chkUUTp_Unchecked;
            chkStep.Unchecked -= chkStep_Unchecked;
            chkRun.Unchecked -= chkRun_Unchecked;
            chkCreator.Unchecked -= chkCreator_Unchecked;
            chkTags.Unchecked -= chkTags_Unchecked;
            chkTestIdentifier.Unchecked -= chkTestIdentifier_Unchecked;
            chkStepIdentifier.Unchecked -= chkStepIdentifier_Unchecked;
            chkTitle.Unchecked -= chkTitle_Unchecked;
            chkDetails.Unchecked -= chkDetails_Unchecked;
            chkRequirements.Unchecked -= chkRequirements_Unchecked;
            chkSubSteps.Unchecked -= chkSubSteps_Unchecked;
            chkAttachments.Unchecked -= chkAttachments_Unchecked;
            chkStepTags.Unchecked -= chkStepTags_Unchecked;
            chkCreated.Unchecked -= chkCreated_Unchecked;
            chkUpdted.Unchecked -= chkUpdted_Unchecked;
            chkName.Unchecked -= chkName_Unchecked;
            chkUUT.Unchecked -= chkUUT_Unchecked;
            chkRunTestIdentifier.Unchecked -= chkRunTestIdentifier_Unchecked;
            chkRunStepIdentifier.Unchecked -= chkRunStepIdentifier_Unchecked;
            chkTester.Unchecked -= chkTester_Unchecked;
            chkApprover.Unchecked -= chkApprover_Unchecked;
            chkRunRequirements.Unchecked -= chkRunRequirements_Unchecked;
            chkStatus.Unchecked -= chkStatus_Unchecked;
            chkNotes.Unchecked -= chkNotes_Unchecked;
            chkRunAttachments.Unchecked -= chkRunAttachments_Unchecked;
            chkRunStatus.Unchecked -= chkRunStatus_Unchecked;
            chkRunTags.Unchecked -= chkRunTags_Unchecked;
            cmbTemplate.SelectionChanged -= Template_Selection_Change;
        }

        /// <summary>
        /// Acts only when handleSelection is true, which keeps LoadComboBox's own ItemsSource and
        /// SelectedIndex changes from applying a template. Otherwise it raises Template_changed,
        /// shows the loader, and queues the worker with the selected item as state; the item is
        /// taken here on the UI thread, not read later by the worker.
        /// </summary>
        private void Template_Selection_Change(object sender, SelectionChangedEventArgs e)
        {
            if(handleSelection)
            {
                RalbedorHelper.Template_changed = true;
                var template = (TemplatePreferences)cmbTemplate.SelectedItem;
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                // Overload resolution picks the rbTemplate_Checked(object) worker because only
                // that overload matches WaitCallback; the (sender, e) method of the same name is
                // the radio-button handler.
                ThreadPool.QueueUserWorkItem(rbTemplate_Checked, template);
            }
        }


        /// <summary>
        /// Thread-pool worker for a template choice: casts the state back to TemplatePreferences
        /// and has TestProcedureManager apply it to the content control. Template_changed is reset
        /// and the loader hidden whether or not that call succeeds.
        /// </summary>
        private void rbTemplate_Checked(object state)
        {
            try
            {
                TemplatePreferences template = (TemplatePreferences) state;
                TestProcedureManager.rbTemplate_Checked(CurrentContentControl, template);
            }
            catch (Exception ex)
            {
                // Failures are only logged. An exception escaping a thread-pool work item ends the
                // process, so catching here also guarantees the cleanup steps below run.
                LoggingManager.Log.Error(ex.Message, ex);
            }
            // Reset outside the try, so the flag raised in Template_Selection_Change does not stay
            // raised after a failed insertion.
            RalbedorHelper.Template_changed = false;
            // Send is synchronous: this worker waits until InsertionComplete has hidden the loader
            // on the captured thread before calling OperationCompleted.
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Runs on the captured thread through Send from every worker; it only hides the loader of
        /// the grandparent panel.
        /// </summary>
        private void InsertionComplete(object state)
        {
            ParentPanel.ParentPanel.ShowLoader(false, null);
        }
        
        /// <summary>
        /// Shape of the Checked and Unchecked handlers handed to fieldsCheck; because it is a
        /// separate delegate type, fieldsCheck converts it to RoutedEventHandler before touching
        /// the events.
        /// </summary>
        private delegate void checkCallback(object sender, RoutedEventArgs e);

        /// <summary>
        /// Shape of TestProcedureManager's GetTableHeaderP, GetTableHeaderS and GetTableHeaderR:
        /// given the control's tag, they return the header string that fieldsCheck splits on tab
        /// characters.
        /// </summary>
        private delegate string fieldCheckCallback(string tag);

        /// <summary>
        /// Guards an uncheck. It asks the given header function for the current header; when that
        /// splits on tabs into exactly two parts, it sets the box back to checked, shows a prompt
        /// and returns true, so the caller skips its update. For example, a header "A\tB" gives two
        /// parts and the uncheck is refused, while "A\tB\tC" gives three and returns false.
        /// </summary>
        private bool fieldsCheck(fieldCheckCallback function, CheckBox chkBox, checkCallback Checked,
            checkCallback Unchecked)
        {

            // CurrentContentControl?.Tag passes null when no control is set; what that yields is
            // up to the header function.
            if (function(CurrentContentControl?.Tag).Split('\t').Length == 2)
            {
                // CreateDelegate builds RoutedEventHandler instances with the same target and
                // method as the passed handlers; delegates compare by target and method, so the
                // removals below detach the very handlers BindEvents attached.
                RoutedEventHandler checkedHandler = (RoutedEventHandler)Delegate.CreateDelegate(typeof(RoutedEventHandler), Checked.Target, Checked.Method);
                RoutedEventHandler uncheckedHandler = (RoutedEventHandler)Delegate.CreateDelegate(typeof(RoutedEventHandler), Unchecked.Target, Unchecked.Method);
                // Both handlers are detached before IsChecked is set back; otherwise the Checked
                // event would run the box's add handler and queue the field insertion again. They
                // are reattached afterwards so later clicks still work.
                chkBox.Unchecked -= uncheckedHandler;
                chkBox.Checked -= checkedHandler;
                chkBox.IsChecked = true;
                chkBox.Unchecked += uncheckedHandler;
                chkBox.Checked += checkedHandler;
                RalbedorHelper.ShowPromptMessage("Atleast one field to be selected");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the procedure-level tags field. Only unchecking is guarded, so this goes straight
        /// to the loader and a queued Tags_Checked_P, and the worker reads CurrentContentControl
        /// when it starts.
        /// </summary>
        private void chkTags_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Tags_Checked_P);
        }

        /// <summary>
        /// Worker pattern shared by every _P, _S and _R worker below: call the manager, log any
        /// exception, then Send InsertionComplete and call OperationCompleted, so the loader is
        /// hidden even after a failure.
        /// </summary>
        private void Tags_Checked_P(object state)
        {
            try
            {
                TestProcedureManager.Tags_Checked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: adds the creator field through Creator_Checked_P. A re-check done by
        /// fieldsCheck does not reach this handler, because the box's handlers are detached while
        /// it happens.
        /// </summary>
        private void chkCreator_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Creator_Checked_P);
        }

        private void Creator_Checked_P(object state)
        {
            try
            {
                TestProcedureManager.Creator_Checked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: queues Run_Checked_P. Rapid clicks queue one job each, and the thread
        /// pool guarantees no order between them.
        /// </summary>
        private void chkRun_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Run_Checked_P);
        }

        private void Run_Checked_P(object state)
        {
            try
            {
                TestProcedureManager.Run_Checked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: queues Step_Checked_P; the loader shown here stays up until that
        /// worker's Send reaches InsertionComplete.
        /// </summary>
        private void chkStep_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Step_Checked_P);
        }

        private void Step_Checked_P(object state)
        {
            try
            {
                TestProcedureManager.Step_Checked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure-level UUT box: it calls UUT_Checked_P, while chkUUT in the run group calls
        /// UUT_Checked_R.
        /// </summary>
        private void chkUUTp_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(UUT_Checked_P);
        }

        private void UUT_Checked_P(object state)
        {
            try
            {
                TestProcedureManager.UUT_Checked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: queues Description_Checked_P under the shared loader message.
        /// </summary>
        private void chkDescription_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Description_Checked_P);
        }

        private void Description_Checked_P(object state)
        {
            try
            {
                TestProcedureManager.Description_Checked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: queues Identifier_Checked_P; the step and run groups have their own
        /// identifier boxes with separate workers.
        /// </summary>
        private void chkIdentifier_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Identifier_Checked_P);
        }

        private void Identifier_Checked_P(object state)
        {
            try
            {
                TestProcedureManager.Identifier_Checked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group, attached to chkUpdted: queues Updated_Checked_S, and its uncheck is checked
        /// against GetTableHeaderS.
        /// </summary>
        private void chkUpdated_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Updated_Checked_S);
        }

        /// <summary>
        /// First step-group worker; it follows the same try, log, Send and OperationCompleted
        /// sequence as the procedure workers.
        /// </summary>
        private void Updated_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.Updated_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: queues Created_Checked_S for the created field.
        /// </summary>
        private void chkCreated_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Created_Checked_S);
        }

        private void Created_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.Created_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step-level tags go to Tags_Checked_S, apart from Tags_Checked_P for chkTags and
        /// Tags_Checked_R for chkRunTags.
        /// </summary>
        private void chkStepTags_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Tags_Checked_S);
        }

        private void Tags_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.Tags_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: queues Attachments_Checked_S; chkRunAttachments uses the run-group worker
        /// instead.
        /// </summary>
        private void chkAttachments_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Attachments_Checked_S);
        }

        private void Attachments_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.Attachments_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: queues SubSteps_Checked_S; no other group binds a sub-steps box.
        /// </summary>
        private void chkSubSteps_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(SubSteps_Checked_S);
        }

        private void SubSteps_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.SubSteps_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: queues Requirements_Checked_S; the run group's requirements box is
        /// chkRunRequirements.
        /// </summary>
        private void chkRequirements_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Requirements_Checked_S);
        }

        private void Requirements_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.Requirements_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: queues Details_Checked_S, with the field shown once the worker finishes and
        /// hides the loader.
        /// </summary>
        private void chkDetails_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Details_Checked_S);
        }

        private void Details_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.Details_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: queues Title_Checked_S.
        /// </summary>
        private void chkTitle_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Title_Checked_S);
        }

        private void Title_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.Title_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: queues StepIdentifier_Checked_S, while chkRunStepIdentifier maps to
        /// StepIdentifier_Checked_R.
        /// </summary>
        private void chkStepIdentifier_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(StepIdentifier_Checked_S);
        }

        private void StepIdentifier_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.StepIdentifier_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// chkTestIdentifier belongs to the step group: its worker is TestIdentifier_Checked_S and
        /// its uncheck uses GetTableHeaderS.
        /// </summary>
        private void chkTestIdentifier_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(TestIdentifier_Checked_S);
        }

        private void TestIdentifier_Checked_S(object state)
        {
            try
            {
                TestProcedureManager.TestIdentifier_Checked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues Tags_Checked_R, and its uncheck is checked against GetTableHeaderR.
        /// </summary>
        private void chkRunTags_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Tags_Checked_R);
        }

        /// <summary>
        /// First run-group worker; same sequence as the others, so a failure in the run update
        /// still ends with the loader hidden.
        /// </summary>
        private void Tags_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.Tags_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// The run status box queues the ApprovedStatus worker, not Status_Checked_R, which belongs
        /// to chkStatus.
        /// </summary>
        private void chkRunStatus_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(ApprovedStatus_Checked_R);
        }

        /// <summary>
        /// Worker behind chkRunStatus despite the differing names.
        /// </summary>
        private void ApprovedStatus_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.ApprovedStatus_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues Attachments_Checked_R.
        /// </summary>
        private void chkRunAttachments_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Attachments_Checked_R);
        }

        private void Attachments_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.Attachments_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// chkStatus queues Status_Checked_R, which is distinct from the ApprovedStatus path of
        /// chkRunStatus.
        /// </summary>
        private void chkStatus_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Status_Checked_R);
        }

        private void Status_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.Status_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues Notes_Checked_R; no other group binds a notes box.
        /// </summary>
        private void chkNotes_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Notes_Checked_R);
        }

        private void Notes_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.Notes_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues Requirements_Checked_R.
        /// </summary>
        private void chkRunRequirements_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Requirements_Checked_R);
        }

        private void Requirements_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.Requirements_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues Approver_Checked_R.
        /// </summary>
        private void chkApprover_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Approver_Checked_R);
        }

        private void Approver_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.Approver_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues Tester_Checked_R.
        /// </summary>
        private void chkTester_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Tester_Checked_R);
        }

        private void Tester_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.Tester_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues StepIdentifier_Checked_R.
        /// </summary>
        private void chkRunStepIdentifier_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(StepIdentifier_Checked_R);
        }

        private void StepIdentifier_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.StepIdentifier_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues TestIdentifier_Checked_R; the step group's chkTestIdentifier uses the
        /// _S worker.
        /// </summary>
        private void chkRunTestIdentifier_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(TestIdentifier_Checked_R);
        }

        private void TestIdentifier_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.TestIdentifier_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run-group UUT box; the procedure group's chkUUTp goes to UUT_Checked_P instead.
        /// </summary>
        private void chkUUT_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(UUT_Checked_R);
        }

        private void UUT_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.UUT_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: queues Name_Checked_R.
        /// </summary>
        private void chkName_Checked(object sender, RoutedEventArgs e)
        {
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Name_Checked_R);
        }

        private void Name_Checked_R(object state)
        {
            try
            {
                TestProcedureManager.Name_Checked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }
        //Procedure
        private void rbTemplate_Checked(object sender, RoutedEventArgs e)
        {
            // Switches the panels first, then makes the combo usable and reloads it.
            // LoadComboBox(0, true) keeps handleSelection false while rebinding, so checking this
            // radio by itself applies nothing to the document; only a later selection change in
            // the combo does.
            rb_Checked(null, null);
            cmbTemplate.IsEditable = true;
            cmbTemplate.IsHitTestVisible = true;
            cmbTemplate.Focusable = true;
            LoadComboBox(0, true);
        }

        private void rbTable_Checked(object sender, RoutedEventArgs e)
        {
            // Layout change to table. The manager is asked whether the tag already marks a table,
            // and only when it does not is the conversion queued, so re-checking Table on a table
            // block just switches the panels.
            rb_Checked(null, null);
            // handleSelection is saved, cleared and restored around the check, so any combo
            // SelectionChanged raised meanwhile is ignored; it is restored right after queuing,
            // not when the worker finishes.
            bool checkSelection = handleSelection;
            handleSelection = false;
            // Precondition: CurrentContentControl is set before a layout radio is checked, since
            // its Tag is read directly here.
            if (!TestProcedureManager.IsTable(CurrentContentControl.Tag))
            {
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(rbTable_Checked);
            }
            handleSelection = checkSelection;
        }

        /// <summary>
        /// Worker for the table layout: applies it through the manager and hides the loader whether
        /// or not that succeeds.
        /// </summary>
        private void rbTable_Checked(object state)
        {
            try
            {
                TestProcedureManager.rbTable_Checked(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        private void rbList_Checked(object sender, RoutedEventArgs e)
        {
            // Mirror of the table handler for the list layout, with IsList deciding whether any
            // work is queued.
            rb_Checked(null, null);
            bool checkSelection = handleSelection;
            handleSelection = false;
            if (!TestProcedureManager.IsList(CurrentContentControl.Tag))
            {
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(rbList_Checked);
            }
            handleSelection = checkSelection;
        }

        /// <summary>
        /// Worker for the list layout, with the same logging and loader cleanup as the table
        /// worker.
        /// </summary>
        private void rbList_Checked(object state)
        {
            try
            {
                TestProcedureManager.rbList_Checked(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure-group uncheck: fieldsCheck with GetTableHeaderP may refuse it and re-check the
        /// box, in which case nothing is queued. The handler pair passed in lets fieldsCheck detach
        /// and reattach exactly this box's handlers.
        /// </summary>
        private void chkTags_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderP, chkTags, chkTags_Checked, chkTags_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Tags_UnChecked_P);
        }

        /// <summary>
        /// Worker that removes the procedure-level tags field; the loader is hidden even if the
        /// removal throws.
        /// </summary>
        private void Tags_UnChecked_P(object state)
        {
            try
            {
                TestProcedureManager.Tags_UnChecked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: a refused uncheck returns before the loader appears, so
        /// Creator_Unchecked_P never runs for it.
        /// </summary>
        private void chkCreator_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderP, chkCreator, chkCreator_Checked, chkCreator_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Creator_Unchecked_P);
        }

        private void Creator_Unchecked_P(object state)
        {
            try
            {
                TestProcedureManager.Creator_Unchecked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: checked against GetTableHeaderP, then queues Run_UnChecked_P.
        /// </summary>
        private void chkRun_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderP, chkRun, chkRun_Checked, chkRun_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Run_UnChecked_P);
        }

        private void Run_UnChecked_P(object state)
        {
            try
            {
                TestProcedureManager.Run_UnChecked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: Step_UnChecked_P is queued only after fieldsCheck returns false.
        /// </summary>
        private void chkStep_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderP, chkStep, chkStep_Checked, chkStep_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Step_UnChecked_P);
        }

        private void Step_UnChecked_P(object state)
        {
            try
            {
                TestProcedureManager.Step_UnChecked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure-level UUT uncheck, checked against the procedure header rather than the run
        /// header used by chkUUT.
        /// </summary>
        private void chkUUTp_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderP, chkUUTp, chkUUTp_Checked, chkUUTp_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(UUT_UnChecked_P);
        }

        private void UUT_UnChecked_P(object state)
        {
            try
            {
                TestProcedureManager.UUT_UnChecked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: guarded by fieldsCheck, then Description_UnChecked_P.
        /// </summary>
        private void chkDescription_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderP, chkDescription, chkDescription_Checked, chkDescription_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Description_UnChecked_P);
        }

        private void Description_UnChecked_P(object state)
        {
            try
            {
                TestProcedureManager.Description_UnChecked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Procedure group: guarded by fieldsCheck, then Identifier_UnChecked_P.
        /// </summary>
        private void chkIdentifier_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderP, chkIdentifier, chkIdentifier_Checked, chkIdentifier_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Identifier_UnChecked_P);
        }

        private void Identifier_UnChecked_P(object state)
        {
            try
            {
                TestProcedureManager.Identifier_UnChecked_P(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// First step-group uncheck: the check uses GetTableHeaderS, so the two-part count is taken
        /// over the step header, not the procedure header.
        /// </summary>
        private void chkUpdted_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkUpdted, chkUpdated_Checked, chkUpdted_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Updated_Unchecked_S);
        }

        /// <summary>
        /// Step-group removal worker; same log and loader cleanup as the add workers.
        /// </summary>
        private void Updated_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.Updated_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: guarded, then Created_Unchecked_S.
        /// </summary>
        private void chkCreated_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkCreated, chkCreated_Checked, chkCreated_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Created_Unchecked_S);
        }

        private void Created_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.Created_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: guarded, then StepTags_Unchecked_S; the add side of this box is
        /// Tags_Checked_S.
        /// </summary>
        private void chkStepTags_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkStepTags, chkStepTags_Checked, chkStepTags_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(StepTags_Unchecked_S);
        }

        private void StepTags_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.StepTags_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: guarded, then Attachments_Unchecked_S.
        /// </summary>
        private void chkAttachments_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkAttachments, chkAttachments_Checked, chkAttachments_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Attachments_Unchecked_S);
        }

        private void Attachments_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.Attachments_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: guarded, then SubSteps_Unchecked_S.
        /// </summary>
        private void chkSubSteps_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkSubSteps, chkSubSteps_Checked, chkSubSteps_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(SubSteps_Unchecked_S);
        }

        private void SubSteps_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.SubSteps_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: guarded, then Requirements_Unchecked_S.
        /// </summary>
        private void chkRequirements_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkRequirements, chkRequirements_Checked, chkRequirements_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Requirements_Unchecked_S);
        }

        private void Requirements_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.Requirements_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: guarded, then Details_Unchecked_S.
        /// </summary>
        private void chkDetails_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkDetails, chkDetails_Checked, chkDetails_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Details_Unchecked_S);
        }

        private void Details_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.Details_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: guarded, then Title_Unchecked_S.
        /// </summary>
        private void chkTitle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkTitle, chkTitle_Checked, chkTitle_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Title_Unchecked_S);
        }

        private void Title_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.Title_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group: guarded, then StepIdentifier_Unchecked_S.
        /// </summary>
        private void chkStepIdentifier_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkStepIdentifier, chkStepIdentifier_Checked, chkStepIdentifier_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(StepIdentifier_Unchecked_S);
        }

        private void StepIdentifier_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.StepIdentifier_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Step group despite the name: checked against GetTableHeaderS, then
        /// TestIdentifier_Unchecked_S.
        /// </summary>
        private void chkTestIdentifier_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderS, chkTestIdentifier, chkTestIdentifier_Checked, chkTestIdentifier_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(TestIdentifier_Unchecked_S);
        }

        private void TestIdentifier_Unchecked_S(object state)
        {
            try
            {
                TestProcedureManager.TestIdentifier_Unchecked_S(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// First run-group uncheck: the check uses GetTableHeaderR, then Tags_Unchecked_R is
        /// queued.
        /// </summary>
        private void chkRunTags_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkRunTags, chkRunTags_Checked, chkRunTags_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Tags_Unchecked_R);
        }

        /// <summary>
        /// Run-group removal worker, with the same cleanup sequence as the others.
        /// </summary>
        private void Tags_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.Tags_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Removing run status goes through ApprovedStatus_Unchecked_R, matching the add side of
        /// chkRunStatus.
        /// </summary>
        private void chkRunStatus_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkRunStatus, chkRunStatus_Checked, chkRunStatus_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(ApprovedStatus_Unchecked_R);
        }

        private void ApprovedStatus_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.ApprovedStatus_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: guarded, then Attachments_Unchecked_R.
        /// </summary>
        private void chkRunAttachments_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkRunAttachments, chkRunAttachments_Checked, chkRunAttachments_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Attachments_Unchecked_R);
        }

        private void Attachments_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.Attachments_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// chkStatus removal goes through Status_Unchecked_R, apart from the ApprovedStatus path.
        /// </summary>
        private void chkStatus_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkStatus, chkStatus_Checked, chkStatus_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Status_Unchecked_R);
        }

        private void Status_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.Status_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: guarded, then Notes_Unchecked_R.
        /// </summary>
        private void chkNotes_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkNotes, chkNotes_Checked, chkNotes_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Notes_Unchecked_R);
        }

        private void Notes_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.Notes_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: guarded, then Requirements_Unchecked_R.
        /// </summary>
        private void chkRunRequirements_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkRunRequirements, chkRunRequirements_Checked, chkRunRequirements_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Requirements_Unchecked_R);
        }

        private void Requirements_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.Requirements_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: guarded, then Approver_Unchecked_R.
        /// </summary>
        private void chkApprover_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkApprover, chkApprover_Checked, chkApprover_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Approver_Unchecked_R);
        }

        private void Approver_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.Approver_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: guarded, then Tester_Unchecked_R.
        /// </summary>
        private void chkTester_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkTester, chkTester_Checked, chkTester_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Tester_Unchecked_R);
        }

        private void Tester_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.Tester_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: guarded, then StepIdentifier_Unchecked_R.
        /// </summary>
        private void chkRunStepIdentifier_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkRunStepIdentifier, chkRunStepIdentifier_Checked, chkRunStepIdentifier_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(StepIdentifier_Unchecked_R);
        }

        private void StepIdentifier_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.StepIdentifier_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run group: guarded, then TestIdentifier_Unchecked_R.
        /// </summary>
        private void chkRunTestIdentifier_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkRunTestIdentifier, chkRunTestIdentifier_Checked, chkRunTestIdentifier_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(TestIdentifier_Unchecked_R);
        }

        private void TestIdentifier_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.TestIdentifier_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Run-group UUT uncheck, checked against the run header.
        /// </summary>
        private void chkUUT_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkUUT, chkUUT_Checked, chkUUT_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(UUT_Unchecked_R);
        }

        private void UUT_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.UUT_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Last run-group uncheck; as with every uncheck, the refusal and re-check happen on the UI
        /// thread before any worker is queued.
        /// </summary>
        private void chkName_Unchecked(object sender, RoutedEventArgs e)
        {
            if (fieldsCheck(TestProcedureManager.GetTableHeaderR, chkName, chkName_Checked, chkName_Unchecked))
            {
                return;
            }
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(Name_Unchecked_R);
        }

        private void Name_Unchecked_R(object state)
        {
            try
            {
                TestProcedureManager.Name_Unchecked_R(CurrentContentControl);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(InsertionComplete, null);
            SynchronizationContext.OperationCompleted();
        }
        //Procedure
        private void rbTemplate_Unchecked(object sender, RoutedEventArgs e)
        {
            // Locks the combo so it cannot be typed into, clicked or focused while another layout
            // is active.
            cmbTemplate.IsEditable = false;
            cmbTemplate.IsHitTestVisible = false;
            cmbTemplate.Focusable = false;
            // Index zero is where LoadComboBox puts the blank entry. If the combo was on another
            // entry, events are bound and handleSelection is true, this change reaches
            // Template_Selection_Change and queues that blank entry.
            cmbTemplate.SelectedIndex = 0;
        }
        /// <summary>
        /// Leaving the table layout does nothing here; the work happens in the Checked handler of
        /// the radio that gets checked.
        /// </summary>
        private void rbTable_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Likewise nothing to do when the list layout is left.
        /// </summary>
        private void rbList_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the combo items with a blank entry first, followed by the cached templates.
        /// templateId is compared with TemplateID, not with a list position. When no entry has
        /// that ID, FindIndex returns -1 and the combo shows no selection.
        /// </summary>
        public void LoadComboBox(int templateId = 0, bool onChange = false)
        {
            // Clear empties the list, so the Count test that follows holds on every call and the
            // cache is read each time.
            templatePreferencesList.Clear();
            if (templatePreferencesList.Count < 1)
            {
                List<TemplatePreferences> templatePreferences = GetTemplatePreferences();
                // The blank entry goes first, so index zero always means no template, which
                // rbTemplate_Unchecked relies on.
                templatePreferencesList.Add(new TemplatePreferences
                {
                    TemplateName = "",
                    TemplateText = ""
                });
                // A null cache result leaves only the blank entry.
                if (templatePreferences != null)
                    templatePreferencesList.AddRange(templatePreferences);
            }
            // With onChange, the gate stays closed through the rebinding below. Without it, the
            // SelectedIndex assignment can reach Template_Selection_Change and queue a template,
            // if events are bound and handleSelection was already true.
            if (onChange)
            {
                handleSelection = false;
            }
            // Setting null first makes the combo re-read the list; assigning the same List
            // instance again would not count as a change.
            cmbTemplate.ItemsSource = null;
            cmbTemplate.ItemsSource = templatePreferencesList;
            cmbTemplate.DisplayMemberPath = "TemplateName";
            // Example: templateId 5 selects the first entry whose TemplateID is 5; a later entry
            // with the same ID is never chosen.
            cmbTemplate.SelectedIndex = templatePreferencesList.FindIndex(template => template.TemplateID == templateId);
            // Reopened unconditionally, so a caller that had cleared the gate gets it back as
            // true.
            handleSelection = true;
        }

        /// <summary>
        /// Takes the cached preference list and removes the first entry whose TemplateID is 0, so
        /// that entry is not listed; a second entry with ID 0 would stay. The removal acts on the
        /// list the cache call returned.
        /// </summary>
        private List<TemplatePreferences> GetTemplatePreferences()
        {
            List<TemplatePreferences> templatesList = RalbedorCacheManager.GetCachedTemplatePreferences();
            // Null or empty results are returned as they are; LoadComboBox handles null by listing
            // only the blank entry.
            if (templatesList != null && templatesList.Count > 0)
            {
                int emptyTemplateIndex = templatesList.FindIndex(x => x.TemplateID == 0);

                if (emptyTemplateIndex >= 0)
                {
                    templatesList.RemoveAt(emptyTemplateIndex);
                }
            }
            return templatesList;
        }

        /// <summary>
        /// Opens whatever ProcedureLinkURL builds at click time.
        /// </summary>
        private void OpenTestProcedureLink(object sender, RoutedEventArgs e)
        {
            RalbedorHelper.OpenLink(ProcedureLinkURL);
        }

        /// <summary>
        /// The close button takes the same path as Done.
        /// </summary>
        private void CloseTestProcedureEditor(object sender, RoutedEventArgs e)
        {
            Done_Click(null, null);
        }

        /// <summary>
        /// When ParentPanel.CheckTag accepts the control, moves the Word insertion point to one
        /// character past the content control; F10 and Esc are then sent in every case. Worked
        /// example for a control spanning 100 to 150: a selection ending at 160 moves by -10 to
        /// 150, counter 0 becomes 1 and the final move lands on 151; one ending at 40 moves by 60
        /// to 100, counter 50 becomes 51, and it again lands on 151.
        /// </summary>
        private void Done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ParentPanel.CheckTag(CurrentContentControl))
                {
                    object wdUnit;
                    object wdCount;
                    // Uses the application's live selection, not a range of the document, so the
                    // visible cursor is what moves.
                    Selection selection = Globals.ThisAddIn.Application.Selection;

                    // These two branches bring a selection lying outside the control back to its
                    // nearer edge: a negative count moves it left, a positive one right.
                    if (selection.End > CurrentContentControl.Range.End)
                    {
                        wdUnit = WdUnits.wdCharacter;
                        wdCount = CurrentContentControl.Range.End - selection.End;
                        selection.Move(ref wdUnit, ref wdCount);
                    }
                    else if (selection.End < CurrentContentControl.Range.Start)
                    {
                        wdUnit = WdUnits.wdCharacter;
                        wdCount = CurrentContentControl.Range.Start - selection.End;
                        selection.Move(ref wdUnit, ref wdCount);
                    }
                    // From inside the control or at its edge, moving the distance to its end plus
                    // one steps one character past the end; a zero or negative distance still
                    // moves one character.
                    int counter = CurrentContentControl.Range.End - selection.End;
                    counter = counter > 0 ? counter + 1 : 1;
                    wdUnit = WdUnits.wdCharacter;
                    wdCount = counter;
                    selection.Move(ref wdUnit, ref wdCount);
                }
            }
            catch (Exception ex)
            {
                // Logged as fatal but not rethrown, so the keystrokes below are still sent.
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
            finally
            {
                // Runs after success, after failure, and when CheckTag rejects the control;
                // SendKeys delivers the two keys to whichever window has focus at that moment.
                System.Windows.Forms.SendKeys.Send("{F10}");
                System.Windows.Forms.SendKeys.Send("{Esc}");
            }
        }

        /// <summary>
        /// Entry point for other classes in the assembly; it behaves exactly like pressing Done.
        /// </summary>
        internal void CloseTestEditor()
        {
            Done_Click(null, null);
        }

        /// <summary>
        /// For the template layout, shows the template combo and hides the field list; for list or
        /// table, shows the fields and collapses the combo. The buttons are tested in the order
        /// template, list, table, and a button that is null or not yet loaded is skipped, so before
        /// loading the panels keep whatever visibility they already have.
        /// </summary>
        public void rb_Checked(object sender, RoutedEventArgs e)
        {
            if (rbTemplate != null && rbTemplate.IsLoaded && rbTemplate.IsChecked == true)
            {
                pnlShowFields.Visibility = Visibility.Collapsed;
                pnlShowTemplateCombo.Visibility = Visibility.Visible;
                return;
            }
            if (rbList != null && rbList.IsLoaded && rbList.IsChecked == true)
            {
                pnlShowFields.Visibility = Visibility.Visible;
                pnlShowTemplateCombo.Visibility = Visibility.Visible;
                pnlShowTemplateCombo.Visibility = Visibility.Collapsed;
                return;
            }
            if (rbTable != null && rbTable.IsLoaded && rbTable.IsChecked == true)
            {
                pnlShowFields.Visibility = Visibility.Visible;
                pnlShowTemplateCombo.Visibility = Visibility.Visible;
                pnlShowTemplateCombo.Visibility = Visibility.Collapsed;
                return;
            }
        }
    }
}
