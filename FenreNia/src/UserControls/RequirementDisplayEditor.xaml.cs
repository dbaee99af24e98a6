/*
 * Drives a WPF panel that chooses which fields of a requirement, specification or section appear
 * inside a Word content control, and rebuilds that control when a box, layout radio or template
 * changes. Two handler sets attach to the same controls. The requirement set rewrites the Tag and
 * rebuilds on the UI thread. The specification set refreshes the Tag and gathers requirement ids
 * on the UI thread, then hands the Word change to a thread-pool worker while a loader is shown.
 * Each worker hides the loader through the SynchronizationContext captured at construction, and
 * the handleSelection flag stops template-combo changes made from code from triggering rebuilds.
 */
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Ralbedor.Common;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using FenreNia.Helpers;
using FenreNia.ViewModel;
using Word = Microsoft.Office.Interop.Word;

namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for RequirementDisplayEditor.xaml
    /// </summary>
    public partial class RequirementDisplayEditor : UserControl
    {
        /// <summary>
        /// Backing field for the Word content control being edited. Its Tag carries the encoded
        /// display settings, which the handlers rewrite from the boxes before each rebuild and from
        /// which the requirement or group id is read back as the second colon-separated field.
        /// </summary>
        private Word.ContentControl _currentContentControl;
        /// <summary>
        /// Captured once in the constructor and used by every worker to hand completion back to the
        /// UI thread. The control must be built on a thread that has a current context; otherwise
        /// this stays null and every worker's Send call throws.
        /// </summary>
        protected SynchronizationContext SynchronizationContext { get; }
        AuthRepository authRepository = new AuthRepository();

        /// <summary>
        /// Source list for the template combo: a blank entry at index 0, then the cached templates.
        /// LoadComboBox clears it, refills it and binds it again on every call.
        /// </summary>
        private List<TemplatePreferences> templatePreferencesList = new List<TemplatePreferences>();

        public RequirementDisplayEditor()
        {
            InitializeComponent();

            // The control is its own binding source, so bindings in its markup resolve against
            // this class's properties, such as RequirementLinkURL.
            DataContext = this;

            // Fills the template combo with templateId 0, so the entry whose TemplateID is 0 is
            // selected, and leaves handleSelection true.
            LoadComboBox();

            // This is read after InitializeComponent and LoadComboBox, and it holds the context of
            // the thread creating the control; nothing before it needs the context.
            SynchronizationContext = SynchronizationContext.Current; 
        }

        /// <summary>
        /// The owner sets this before any handler fires. Workers read it when they run, not when
        /// they are queued, so the job uses whatever control is current at that moment.
        /// </summary>
        public Word.ContentControl CurrentContentControl
        {
            get { return _currentContentControl; }
            set { _currentContentControl = value; }
        }

        /// <summary>
        /// In requirement mode, its id goes into the Tag and into the rebuild. UpdateRequirement
        /// and Requirement_Image_Checked expect it to be set.
        /// </summary>
        public Requirements CurrentRequirement { get; set; }

        /// <summary>
        /// When set, this takes precedence in AssignTag and GetIds; CurrentSection is used only
        /// while this is null.
        /// </summary>
        public SpecificationDetail CurrentSpecification { get; set; }

        /// <summary>
        /// Consulted only when CurrentSpecification is null. Its specification member is searched
        /// for the entry whose id sits in the Tag's second field.
        /// </summary>
        public Groups CurrentSection { get; set; }

        /// <summary>
        /// First link of the three-level parent chain that CurrentDocument and every ShowLoader
        /// call walk. It must be set before any handler fires.
        /// </summary>
        public RalbedorProjectPanel ParentPanel
        {
            get;
            set;
        }

        /// <summary>
        /// Joins the service domain constant, the requirements path and the current requirement id
        /// into an https address. With no current requirement it returns an empty string, and
        /// OpenRequirementLink passes that on unchanged.
        /// </summary>
        public string RequirementLinkURL
        {
            get
            {
                if (CurrentRequirement != null)
                {
                    return "https://" + RalbedorServicesManager.DOMAIN +"/requirements/" + CurrentRequirement.id;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Walks three ParentPanel hops to reach the task pane's Word document. The chain is
        /// re-read on every access, including from worker threads, so each hop must stay set while
        /// work is queued.
        /// </summary>
        private Document CurrentDocument
        {
            get
            {
                return ParentPanel.ParentPanel.ParentPanel.RalbedorTaskPaneDoc;
            }
        }

        /// <summary>
        /// Gate for both template-combo handlers. When false, selection changes made from code,
        /// such as resetting ItemsSource or SelectedIndex, do not rebuild content. LoadComboBox
        /// always leaves it true on exit.
        /// </summary>
        bool handleSelection = true;

        /// <summary>
        /// Wires the specification and section handlers onto the shared boxes. C# events keep
        /// duplicate delegates, so calling this twice makes each change run twice. The requirement
        /// set must be unbound first, or both sets react to the same click.
        /// </summary>
        public void BindEventsSpecifications()
        {
            // rbInline gets no handler in this set; only the list, table and template choices act
            // on a specification or section.
            rbList.Checked += List_Checked;
            rbTable.Checked += Table_Checked;
            // The template radio only enables or disables the combo and reloads its list. Content
            // is rebuilt later, when a template is picked from the open drop-down.
            rbTemplate.Checked += RadioBoxTemplate_Checked;
            rbTemplate.Unchecked += RadioBoxTemplate_Unchecked;
            chkIdentifier.Checked += this.Identifier_Checked;
            chkTitle.Checked += this.Title_Checked;
            chkText.Checked += this.Text_Checked;
            chkRationale.Checked += this.Rationale_Checked;
            chkImage.Checked += this.Image_Checked;
            chkSpecification.Checked += this.Specification_Checked;
            chkSection.Checked += this.Section_Checked;
            chkParents.Checked += this.Parents_Checked;
            chkChildren.Checked += this.Children_Checked;
            chkTags.Checked += this.Tags_Checked;
            chkCreated.Checked += this.Created_Checked;
            chkLastUpdated.Checked += this.Update_Checked;
            chkVerMethods.Checked += this.Methods_Checked;
            chkVerMethodsAbbrs.Checked += this.Abb_Checked;
            chkComponent.Checked += this.Component_Checked;
            chkCloseoutRef.Checked += this.Clouseout_Checked;
            chkStatus.Checked += this.Status_Checked;
            chkVerComments.Checked += this.Comments_Checked;
            chkCompliance.Checked += this.Compliance_Checked;
            chkComplianceComment.Checked += this.ComplianceCmt_Checked;
            // Apply-to-all gets a Checked handler here but no Unchecked handler in this set.
            chkApplyChangesAll.Checked += this.ApplyAll_Checked;

            // Removal handlers. Most of them first ask AlertFunction whether the box just cleared
            // was the last counted field, and put it back if so.
            chkIdentifier.Unchecked += this.Identifier_UnChecked;
            chkTitle.Unchecked += this.Title_UnChecked;
            chkText.Unchecked += this.Text_UnChecked;
            chkRationale.Unchecked += this.Rationale_UnChecked;
            chkImage.Unchecked += this.Image_UnChecked;
            chkSpecification.Unchecked += this.Specification_UnChecked;
            chkSection.Unchecked += this.Section_UnChecked;
            chkParents.Unchecked += this.Parents_UnChecked;
            chkChildren.Unchecked += this.Children_UnChecked;
            chkTags.Unchecked += this.Tags_UnChecked;
            chkCreated.Unchecked += this.Created_UnChecked;
            chkLastUpdated.Unchecked += this.Update_UnChecked;
            chkVerMethods.Unchecked += this.Methods_UnChecked;
            chkVerMethodsAbbrs.Unchecked += this.Abb_UnChecked;
            chkComponent.Unchecked += this.Component_UnChecked;
            chkCloseoutRef.Unchecked += this.Clouseout_UnChecked;
            chkStatus.Unchecked += this.Status_UnChecked;
            chkVerComments.Unchecked += this.Comments_UnChecked;
            chkCompliance.Unchecked += this.Compliance_UnChecked;
            chkComplianceComment.Unchecked += this.ComplianceCmt_UnChecked;

            // The drop-down check inside Template_Selection_Change means selections set from code
            // with the list closed never rebuild here.
            cmbTemplate.SelectionChanged += Template_Selection_Change;
        }

        /// <summary>
        /// Mirror of BindEventsSpecifications. Removing a delegate that is not attached has no
        /// effect, so running this while the set is unbound changes nothing.
        /// </summary>
        public void UnbindEventsSpecification()
        {
            rbList.Checked -= List_Checked;
            rbTable.Checked -= Table_Checked;
            rbTemplate.Checked -= RadioBoxTemplate_Checked;
            rbTemplate.Unchecked -= RadioBoxTemplate_Unchecked;
            chkIdentifier.Checked -= this.Identifier_Checked;
            chkTitle.Checked -= this.Title_Checked;
            chkText.Checked -= this.Text_Checked;
            chkRationale.Checked -= this.Rationale_Checked;
            chkImage.Checked -= this.Image_Checked;
            chkSpecification.Checked -= this.Specification_Checked;
            chkSection.Checked -= this.Section_Checked;
            chkParents.Checked -= this.Parents_Checked;
            chkChildren.Checked -= this.Children_Checked;
            chkTags.Checked -= this.Tags_Checked;
            chkCreated.Checked -= this.Created_Checked;
            chkLastUpdated.Checked -= this.Update_Checked;
            chkVerMethods.Checked -= this.Methods_Checked;
            chkVerMethodsAbbrs.Checked -= this.Abb_Checked;
            chkComponent.Checked -= this.Component_Checked;
            chkCloseoutRef.Checked -= this.Clouseout_Checked;
            chkStatus.Checked -= this.Status_Checked;
            chkVerComments.Checked -= this.Comments_Checked;
            chkCompliance.Checked -= this.Compliance_Checked;
            chkComplianceComment.Checked -= this.ComplianceCmt_Checked;
            chkApplyChangesAll.Checked -= this.ApplyAll_Checked;

            chkIdentifier.Unchecked -= this.Identifier_UnChecked;
            chkTitle.Unchecked -= this.Title_UnChecked;
            chkText.Unchecked -= this.Text_UnChecked;
            chkRationale.Unchecked -= this.Rationale_UnChecked;
            chkImage.Unchecked -= this.Image_UnChecked;
            chkSpecification.Unchecked -= this.Specification_UnChecked;
            chkSection.Unchecked -= this.Section_UnChecked;
            chkParents.Unchecked -= this.Parents_UnChecked;
            chkChildren.Unchecked -= this.Children_UnChecked;
            chkTags.Unchecked -= this.Tags_UnChecked;
            chkCreated.Unchecked -= this.Created_UnChecked;
            chkLastUpdated.Unchecked -= this.Update_UnChecked;
            chkVerMethods.Unchecked -= this.Methods_UnChecked;
            chkVerMethodsAbbrs.Unchecked -= this.Abb_UnChecked;
            chkComponent.Unchecked -= this.Component_UnChecked;
            chkCloseoutRef.Unchecked -= this.Clouseout_UnChecked;
            chkStatus.Unchecked -= this.Status_UnChecked;
            chkVerComments.Unchecked -= this.Comments_UnChecked;
            chkCompliance.Unchecked -= this.Compliance_UnChecked;
            chkComplianceComment.Unchecked -= this.ComplianceCmt_UnChecked;

            cmbTemplate.SelectionChanged -= Template_Selection_Change;
        }

        /// <summary>
        /// Refreshes the Tag first, then collects the requirement ids to show. A specification
        /// yields its ids directly. A section re-reads its group id from the Tag AssignTag just
        /// wrote, so GetSectionTag must keep that id as the second colon-separated field. With
        /// neither set, null is returned and handed on to the manager. This must run on the UI
        /// thread, because AssignTag reads the check boxes.
        /// </summary>
        List<int> GetIds()
        {
            AssignTag();

            List<int> ids = null;

            if (CurrentSpecification != null)
            {
                ids = RequirementManager.GetRequirementIdsSpecification(CurrentSpecification);
            }
            else if(CurrentSection != null)
            {
                // Example: a Tag whose second colon-separated field is 17 gives id 17. A
                // non-numeric field makes Convert.ToInt32 throw, and a Tag without a colon throws
                // on the index.
                int id = Convert.ToInt32(CurrentContentControl.Tag.Split(':')[1]);
                ids = RequirementManager.GetRequirementIdsSection(RequirementManager.getSpecificationFromGroup(CurrentSection.specification, id));
            }
            return ids;
        }

        /// <summary>
        /// Re-encodes the current box, radio and template states into the Tag. With neither a
        /// specification nor a section set, the Tag is left untouched.
        /// </summary>
        void AssignTag()
        {
            if (CurrentSpecification != null)
            {
                CurrentContentControl.Tag = GetSpecificationTagValues(CurrentSpecification.ID);
            }
            else if(CurrentSection != null)
            {
                // The id is taken from the old Tag before the next line replaces it, so the new
                // Tag carries the same group id forward.
                int id = Convert.ToInt32(CurrentContentControl.Tag.Split(':')[1]);
                CurrentContentControl.Tag = GetSectionTagValues(CurrentSection, id);
            }
        }

        /// <summary>
        /// Runs on the UI thread through Send and hides the loader. Every worker calls it after its
        /// try/catch, so the loader clears whether the manager call succeeded or threw.
        /// </summary>
        private void InsertionComplete(object state)
        {
            ParentPanel.ParentPanel.ShowLoader(false, null);
        }

        /// <summary>
        /// Saves and clears handleSelection while the ids are gathered, so a combo selection change
        /// raised inside is ignored by the template handlers. It then restores the prior value
        /// instead of forcing true. The flag is already restored by the time the queued worker
        /// starts.
        /// </summary>
        private void List_Checked(object sender, RoutedEventArgs e)
        {
            bool originalState = handleSelection;
            handleSelection = false;
            // Tag and ids are produced here on the UI thread, because WPF check boxes may only be
            // read by the thread that owns them. The worker receives only the list.
            var ids = GetIds();
            // The loader stays up until the worker sends InsertionComplete back.
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            // Queued, not awaited: the handler returns at once, and the Word change happens later
            // on a pool thread.
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationListChecked), ids);
            handleSelection = originalState;
        }

        /// <summary>
        /// Worker body. It casts the state back to the id list, asks the manager for the list
        /// layout, logs any exception with its message, then blocks on Send until the UI thread has
        /// hidden the loader.
        /// </summary>
        void SpecificationListChecked(object state)
        {
            try
            {
                // A null state, from a panel with neither a specification nor a section, casts to
                // a null list without throwing.
                List<int> ids = (List<int>)state;                
                RequirementManager.SpecificationListChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            // Send, unlike Post, waits for the UI thread to run the callback before the worker
            // continues to OperationCompleted.
            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Uses the same flag save-and-restore as List_Checked, but queues the table layout
        /// instead.
        /// </summary>
        private void Table_Checked(object sender, RoutedEventArgs e)
        {
            bool originalState = handleSelection;
            handleSelection = false;
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationTableChecked), ids);
            handleSelection = originalState;
        }

        /// <summary>
        /// Worker for the table layout. Its error logging and completion match the list worker.
        /// </summary>
        void SpecificationTableChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationTableChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Rebuilds only when handleSelection is true and the drop-down is open at the moment the
        /// selection changes. A reset from code with the list closed, as RadioBoxTemplate_Unchecked
        /// does, is ignored. The parameter type is RoutedEventArgs, which delegate variance accepts
        /// for SelectionChanged.
        /// </summary>
        private void Template_Selection_Change(object sender, RoutedEventArgs e)
        {
            if (handleSelection && cmbTemplate.IsDropDownOpen)
            {
                var ids = GetIds();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationTemplateChange), ids);
            }
        }

        /// <summary>
        /// Worker for a template change. It receives the ids gathered before the pick was queued
        /// and finishes like the other workers.
        /// </summary>
        void SpecificationTemplateChange(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationTemplateChange(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Shows a prompt and returns true when all eleven counted boxes are false. It returns
        /// false as soon as any one of them is true or indeterminate. The specification,
        /// verification, component, closeout, status and compliance boxes are not counted. Example:
        /// with only Title checked, clearing Title leaves all eleven false, so the prompt appears
        /// and the caller puts Title back.
        /// </summary>
        private bool AlertFunction()
        {
            if (!(chkIdentifier.IsChecked == false && chkTitle.IsChecked == false && chkText.IsChecked == false &&
                chkRationale.IsChecked == false && chkImage.IsChecked == false && chkSection.IsChecked == false &&
                chkParents.IsChecked == false && chkChildren.IsChecked == false && chkTags.IsChecked == false &&
                chkCreated.IsChecked == false && chkLastUpdated.IsChecked == false))
                return false;

            RalbedorHelper.ShowPromptMessage("At least one option must be selected");

            return true;
        }

        /// <summary>
        /// Adding a field follows one pattern for every box: refresh the Tag and gather ids on the
        /// UI thread, show the loader, then queue the matching manager call with the ids. Unlike
        /// List_Checked, handleSelection is left alone here.
        /// </summary>
        private void Identifier_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationIdentifierChecked), ids);
        }

        /// <summary>
        /// Worker for the identifier field. A failure is logged, and the loader is still hidden
        /// afterwards.
        /// </summary>
        void SpecificationIdentifierChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationIdentifierChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the title box. Restoring Title from Title_UnChecked bypasses this
        /// handler because it is detached during the restore.
        /// </summary>
        private void Title_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationTitleChecked), ids);
        }

        void SpecificationTitleChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationTitleChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the text box. A restore after a refused uncheck does not reach this
        /// handler.
        /// </summary>
        private void Text_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationTextChecked), ids);
        }

        void SpecificationTextChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationTextChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the rationale box.
        /// </summary>
        private void Rationale_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationRationaleChecked), ids);
        }

        void SpecificationRationaleChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationRationaleChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Adding the image goes through this threaded path, but Image_UnChecked removes it
        /// synchronously with no loader.
        /// </summary>
        private void Image_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationImageChecked), ids);
        }

        void SpecificationImageChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationImageChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the section box, which is also among the fields AlertFunction
        /// counts.
        /// </summary>
        private void Section_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationSectioneChecked), ids);
        }

        void SpecificationSectioneChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationSectioneChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the parents box.
        /// </summary>
        private void Parents_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationParentsChecked), ids);
        }

        void SpecificationParentsChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationParentsChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the children box.
        /// </summary>
        private void Children_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationChildrenChecked), ids);
        }

        void SpecificationChildrenChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationChildrenChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the tags box.
        /// </summary>
        private void Tags_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationTagsChecked), ids);
        }

        void SpecificationTagsChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationTagsChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the created box.
        /// </summary>
        private void Created_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationCreatedChecked), ids);
        }

        void SpecificationCreatedChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationCreatedChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the last-updated box, bound to chkLastUpdated.
        /// </summary>
        private void Update_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationUpdateChecked), ids);
        }

        void SpecificationUpdateChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationUpdateChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Paired with Methods_UnChecked, which, unlike most removals, also gathers ids before
        /// queueing.
        /// </summary>
        private void Methods_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationMethodsChecked), ids);
        }

        void SpecificationMethodsChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationMethodsChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the verification-method abbreviation box; its removal also passes
        /// ids.
        /// </summary>
        private void Abb_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationAbbChecked), ids);
        }

        void SpecificationAbbChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationAbbChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// The component, closeout, status, comments and compliance boxes add through this same
        /// path, but their removals skip the AlertFunction check.
        /// </summary>
        private void Component_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationComponentChecked), ids);
        }

        void SpecificationComponentChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationComponentChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Bound to chkCloseoutRef in both bind methods of this mode.
        /// </summary>
        private void Clouseout_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationCloseoutChecked), ids);
        }

        void SpecificationCloseoutChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationCloseoutChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        private void Status_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationStatusChecked), ids);
        }

        void SpecificationStatusChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationStatusChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        private void Comments_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationCommentsChecked), ids);
        }

        void SpecificationCommentsChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationCommentsChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the compliance box. It is outside the counted set, so it never
        /// blocks emptying the panel.
        /// </summary>
        private void Compliance_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationComplianceChecked), ids);
        }

        void SpecificationComplianceChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationComplianceChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same add pattern for the compliance-comment box.
        /// </summary>
        private void ComplianceCmt_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationComplianceCmtChecked), ids);
        }

        void SpecificationComplianceCmtChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationComplianceCmtChecked(this.CurrentContentControl, CurrentDocument, ids);

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// When AlertFunction refuses, the box is checked again with its Checked handler detached,
        /// so the restore neither refreshes the Tag nor queues an insert. The Tag still holds the
        /// state from before the uncheck, which had this field on.
        /// </summary>
        private void Identifier_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                // Detached first, because setting IsChecked to true would otherwise raise Checked
                // and rebuild content that never changed.
                chkIdentifier.Checked -= Identifier_Checked;
                chkIdentifier.IsChecked = true;
                chkIdentifier.Checked += Identifier_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                // The Tag is refreshed so a later rebuild leaves the field out, but no ids are
                // passed: the manager works from the control and document alone. Every removal
                // handler below follows this pattern except Methods and Abb.
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationIdentifierUnChecked));
            }
        }

        /// <summary>
        /// Removal worker. It has the same logging and completion as the add workers, and its state
        /// argument is null and unused.
        /// </summary>
        void SpecificationIdentifierUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationIdentifierUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert as Identifier_UnChecked, applied to the title box.
        /// </summary>
        private void Title_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkTitle.Checked -= Title_Checked;
                chkTitle.IsChecked = true;
                chkTitle.Checked += Title_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationTitleUnChecked));
            }
        }

        void SpecificationTitleUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationTitleUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert, applied to the text box.
        /// </summary>
        private void Text_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkText.Checked -= Text_Checked;
                chkText.IsChecked = true;
                chkText.Checked += Text_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationTextUnChecked));
            }
        }

        void SpecificationTextUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationTextUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert, applied to the rationale box.
        /// </summary>
        private void Rationale_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkRationale.Checked -= Rationale_Checked;
                chkRationale.IsChecked = true;
                chkRationale.Checked += Rationale_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationRationaleUnChecked));
            }
        }

        void SpecificationRationaleUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationRationaleUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// A specification or section has no specification field and no apply-to-all setting
        /// (both boxes are hidden in this mode), so these only keep the Tag in step with the boxes.
        /// </summary>
        private void Specification_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
        }

        private void ApplyAll_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
        }

        /// <summary>
        /// No AlertFunction check, since the specification box is not among the counted fields. The
        /// removal is queued straight after the Tag refresh.
        /// </summary>
        private void Specification_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationSpecificationUnChecked));
        }

        void SpecificationSpecificationUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationSpecificationUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert as the other counted boxes, applied to the section box.
        /// </summary>
        private void Section_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkSection.Checked -= Section_Checked;
                chkSection.IsChecked = true;
                chkSection.Checked += Section_Checked;
            }
            else
            {

                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationSectionUnChecked));
            }  
        }

        void SpecificationSectionUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationSectionUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert, applied to the parents box.
        /// </summary>
        private void Parents_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkParents.Checked -= Parents_Checked;
                chkParents.IsChecked = true;
                chkParents.Checked += Parents_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationParentsUnChecked));
            }
        }

        void SpecificationParentsUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationParentsUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert, applied to the children box.
        /// </summary>
        private void Children_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkChildren.Checked -= Children_Checked;
                chkChildren.IsChecked = true;
                chkChildren.Checked += Children_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationChildrenUnChecked));
            }
        }

        void SpecificationChildrenUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationChildrenUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert, applied to the tags box.
        /// </summary>
        private void Tags_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkTags.Checked -= Tags_Checked;
                chkTags.IsChecked = true;
                chkTags.Checked += Tags_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationTagsUnChecked));
            }
        }

        void SpecificationTagsUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationTagsUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert, applied to the created box.
        /// </summary>
        private void Created_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkCreated.Checked -= Created_Checked;
                chkCreated.IsChecked = true;
                chkCreated.Checked += Created_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationCreatedUnChecked));
            }
        }

        void SpecificationCreatedUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationCreatedUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same guard and revert, applied to the last-updated box.
        /// </summary>
        private void Update_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkLastUpdated.Checked -= Update_Checked;
                chkLastUpdated.IsChecked = true;
                chkLastUpdated.Checked += Update_Checked;
            }
            else
            {
                AssignTag();
                ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
                ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationUpdateUnChecked));
            }
        }

        void SpecificationUpdateUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationUpdateUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Unlike the other removal handlers, the verification groups pass ids, because their
        /// removal is done by rebuilding the content.
        /// </summary>
        private void Methods_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // No AlertFunction guard, because the verification boxes are outside the counted set;
            // GetIds still refreshes the Tag before the ids are taken.
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationMethodsUnChecked), ids);
        }

        void SpecificationMethodsUnChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationMethodsUnChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same as Methods_UnChecked for the abbreviation box: ids are gathered, and the
        /// at-least-one check is skipped.
        /// </summary>
        private void Abb_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            var ids = GetIds();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationAbbUnChecked), ids);
        }

        void SpecificationAbbUnChecked(object state)
        {
            try
            {
                List<int> ids = (List<int>)state;
                RequirementManager.SpecificationAbbUnChecked(this.CurrentContentControl, CurrentDocument, ids);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Not guarded by AlertFunction. This box is outside the counted set, so clearing it can
        /// never leave every counted field off.
        /// </summary>
        private void Component_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationComponentUnChecked));
        }

        void SpecificationComponentUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationComponentUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same unguarded removal for the closeout box.
        /// </summary>
        private void Clouseout_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationCloseoutUnChecked));
        }

        void SpecificationCloseoutUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationCloseoutUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same unguarded removal for the status box.
        /// </summary>
        private void Status_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationStatusUnChecked));
        }

        void SpecificationStatusUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationStatusUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same unguarded removal for the verification-comments box.
        /// </summary>
        private void Comments_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationCommentsUnChecked));
        }

        void SpecificationCommentsUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationCommentsUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same unguarded removal for the compliance box.
        /// </summary>
        private void Compliance_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationComplianceUnChecked));
        }

        void SpecificationComplianceUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationComplianceUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Same unguarded removal for the compliance-comment box.
        /// </summary>
        private void ComplianceCmt_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            ThreadPool.QueueUserWorkItem(new WaitCallback(SpecificationComplianceCmtUnChecked));
        }

        void SpecificationComplianceCmtUnChecked(object state)
        {
            try
            {
                RequirementManager.SpecificationComplianceCmtUnChecked(this.CurrentContentControl, CurrentDocument);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }






        ////// Requirement Editor

        public void BindEventsRequirements()
        {
            // Requirement mode sends nearly every radio and box to Inclusions_Changed, which
            // rebuilds on the UI thread. The template radio, the apply-to-all uncheck and the
            // combo get their own handlers. Unbind the specification set first, since both sets
            // attach to these same controls.
            rbInline.Checked += this.Inclusions_Changed;
            rbList.Checked += this.Inclusions_Changed;
            rbTable.Checked += this.Inclusions_Changed;
            // The template radio does not rebuild on its own; RadioBoxTemplate_Checked only
            // reloads the combo with handleSelection muted.
            rbTemplate.Checked += this.RadioBoxTemplate_Checked;
            chkIdentifier.Checked += this.Inclusions_Changed;
            chkTitle.Checked += this.Inclusions_Changed;
            chkText.Checked += this.Inclusions_Changed;
            chkRationale.Checked += this.Inclusions_Changed;
            chkImage.Checked += this.Inclusions_Changed;
            chkSpecification.Checked += this.Inclusions_Changed;
            chkSection.Checked += this.Inclusions_Changed;
            chkParents.Checked += this.Inclusions_Changed;
            chkChildren.Checked += this.Inclusions_Changed;
            chkTags.Checked += this.Inclusions_Changed;
            chkCreated.Checked += this.Inclusions_Changed;
            chkLastUpdated.Checked += this.Inclusions_Changed;
            chkVerMethods.Checked += this.Inclusions_Changed;
            chkVerMethodsAbbrs.Checked += this.Inclusions_Changed;
            chkComponent.Checked += this.Inclusions_Changed;
            chkCloseoutRef.Checked += this.Inclusions_Changed;
            chkStatus.Checked += this.Inclusions_Changed;
            chkVerComments.Checked += this.Inclusions_Changed;
            chkCompliance.Checked += this.Inclusions_Changed;
            chkComplianceComment.Checked += this.Inclusions_Changed;
            // Turning apply-to-all on rebuilds like any other box. Turning it off is handled
            // separately and rewrites every matching Tag instead.
            chkApplyChangesAll.Checked += this.Inclusions_Changed;

            chkIdentifier.Unchecked += this.Inclusions_Changed;
            chkTitle.Unchecked += this.Inclusions_Changed;
            chkText.Unchecked += this.Inclusions_Changed;
            chkRationale.Unchecked += this.Inclusions_Changed;
            chkImage.Unchecked += this.Inclusions_Changed;
            chkSpecification.Unchecked += this.Inclusions_Changed;
            chkSection.Unchecked += this.Inclusions_Changed;
            chkParents.Unchecked += this.Inclusions_Changed;
            chkChildren.Unchecked += this.Inclusions_Changed;
            chkTags.Unchecked += this.Inclusions_Changed;
            chkCreated.Unchecked += this.Inclusions_Changed;
            chkLastUpdated.Unchecked += this.Inclusions_Changed;
            chkVerMethods.Unchecked += this.Inclusions_Changed;
            chkVerMethodsAbbrs.Unchecked += this.Inclusions_Changed;
            chkComponent.Unchecked += this.Inclusions_Changed;
            chkCloseoutRef.Unchecked += this.Inclusions_Changed;
            chkStatus.Unchecked += this.Inclusions_Changed;
            chkVerComments.Unchecked += this.Inclusions_Changed;
            chkCompliance.Unchecked += this.Inclusions_Changed;
            chkComplianceComment.Unchecked += this.Inclusions_Changed;
            chkApplyChangesAll.Unchecked += this.ApplyChangesAll_Unchecked;
            rbTemplate.Unchecked += this.RadioBoxTemplate_Unchecked;
            // This combo handler checks only handleSelection, not whether the drop-down is open.
            cmbTemplate.SelectionChanged += this.ComboBoxTemplate_SelectionChanged;
        }

        /// <summary>
        /// Enforces only the at-least-one rule. If the image was the last counted field, the box is
        /// put back with Image_Checked detached; otherwise nothing happens here.
        /// </summary>
        private void Requirement_Image_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AlertFunction())
            {
                chkImage.Checked -= Image_Checked;
                chkImage.IsChecked = true;
                chkImage.Checked += Image_Checked;
            }
        }

        private void Requirement_Image_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs on the UI thread with the current requirement's id; CurrentRequirement must be
            // set.
            RequirementManager.Requirement_Image_Checked(this.CurrentContentControl, this.CurrentRequirement.id);
        }

        /// <summary>
        /// Runs on the UI thread with no loader and no at-least-one check. The flag is true only
        /// when the Tag after AssignTag begins with the requirement prefix. That depends on what
        /// GetSpecificationTag or GetSectionTag writes, or on the old Tag when neither a
        /// specification nor a section is set.
        /// </summary>
        private void Image_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            AssignTag();

            if (CurrentContentControl.Tag.StartsWith("requirementralbedor"))
            {
                RequirementManager.SpecificationImageUnChecked(this.CurrentContentControl, true);
            }
            else
            {
                RequirementManager.SpecificationImageUnChecked(this.CurrentContentControl, false);
            }
        }

        /// <summary>
        /// Public way to leave the editor. It runs the Done steps with a null sender and args,
        /// which Done_Click never reads.
        /// </summary>
        public void CloseRequirementEditor(object sender, System.Windows.RoutedEventArgs e)
        {
            Done_Click(null, null);
        }

        /// <summary>
        /// Rebuilds the template list, with a blank entry always at index 0, ahead of the cached
        /// templates. templateId is matched against TemplateID, not against a list position.
        /// When no entry has that id, FindIndex gives -1 and the combo shows no selection.
        /// </summary>
        public void LoadComboBox(int templateId = 0 , bool onChange = false)
        {
            // Because of this Clear, the Count check below always passes, and the list is rebuilt
            // from the cache on every call.
            templatePreferencesList.Clear();

            if (templatePreferencesList.Count < 1)
            {
                var cachedTemplates = GetTemplatePreferences();

                // Added before the cached entries, so the blank item always sits at index 0, the
                // index RadioBoxTemplate_Unchecked selects.
                templatePreferencesList.Add(new TemplatePreferences
                {
                    TemplateName = "",
                    TemplateText = ""
                });

                // A null cache result leaves the blank entry as the only item.
                if (cachedTemplates != null)
                {
                    templatePreferencesList.AddRange(cachedTemplates);
                }
            }
            // With onChange, the handlers are muted while ItemsSource and SelectedIndex change
            // below. Without it, the flag keeps its entry value until it is set true at the end.
            if (onChange)
            {
                handleSelection = false;
            }
            // Nulling first makes the combo re-read the list; assigning the same list instance
            // again would not count as a change.
            cmbTemplate.ItemsSource = null;
            cmbTemplate.ItemsSource = templatePreferencesList;
            cmbTemplate.DisplayMemberPath = "TemplateName";
            cmbTemplate.SelectedIndex = templatePreferencesList.FindIndex(template => template.TemplateID == templateId);
            // Set to true whatever its value was on entry, so a caller that had cleared the flag
            // finds it on again after this call.
            handleSelection = true;
        }

        

        /// <summary>
        /// Mirror of BindEventsRequirements; call it before switching the shared boxes to the
        /// specification handlers.
        /// </summary>
        public void UnbindEventsRequirements()
        {
            rbInline.Checked -= this.Inclusions_Changed;
            rbList.Checked -= this.Inclusions_Changed;
            rbTable.Checked -= this.Inclusions_Changed;
            rbTemplate.Checked -= this.RadioBoxTemplate_Checked;
            rbInline.Checked -= this.Inclusions_Changed;
            rbList.Checked -= this.Inclusions_Changed;
            rbTable.Checked -= this.Inclusions_Changed;
            chkIdentifier.Checked -= this.Inclusions_Changed;
            chkTitle.Checked -= this.Inclusions_Changed;
            chkText.Checked -= this.Inclusions_Changed;
            chkRationale.Checked -= this.Inclusions_Changed;
            chkImage.Checked -= this.Inclusions_Changed;
            chkSpecification.Checked -= this.Inclusions_Changed;
            chkSection.Checked -= this.Inclusions_Changed;
            chkParents.Checked -= this.Inclusions_Changed;
            chkChildren.Checked -= this.Inclusions_Changed;
            chkTags.Checked -= this.Inclusions_Changed;
            chkCreated.Checked -= this.Inclusions_Changed;
            chkLastUpdated.Checked -= this.Inclusions_Changed;
            chkVerMethods.Checked -= this.Inclusions_Changed;
            chkVerMethodsAbbrs.Checked -= this.Inclusions_Changed;
            chkComponent.Checked -= this.Inclusions_Changed;
            chkCloseoutRef.Checked -= this.Inclusions_Changed;
            chkStatus.Checked -= this.Inclusions_Changed;
            chkVerComments.Checked -= this.Inclusions_Changed;
            chkCompliance.Checked -= this.Inclusions_Changed;
            chkComplianceComment.Checked -= this.Inclusions_Changed;
            chkApplyChangesAll.Checked -= this.Inclusions_Changed;

            chkIdentifier.Unchecked -= this.Inclusions_Changed;
            chkTitle.Unchecked -= this.Inclusions_Changed;
            chkText.Unchecked -= this.Inclusions_Changed;
            chkRationale.Unchecked -= this.Inclusions_Changed;
            chkImage.Unchecked -= this.Inclusions_Changed;
            chkSpecification.Unchecked -= this.Inclusions_Changed;
            chkSection.Unchecked -= this.Inclusions_Changed;
            chkParents.Unchecked -= this.Inclusions_Changed;
            chkChildren.Unchecked -= this.Inclusions_Changed;
            chkTags.Unchecked -= this.Inclusions_Changed;
            chkCreated.Unchecked -= this.Inclusions_Changed;
            chkLastUpdated.Unchecked -= this.Inclusions_Changed;
            chkVerMethods.Unchecked -= this.Inclusions_Changed;
            chkVerMethodsAbbrs.Unchecked -= this.Inclusions_Changed;
            chkComponent.Unchecked -= this.Inclusions_Changed;
            chkCloseoutRef.Unchecked -= this.Inclusions_Changed;
            chkStatus.Unchecked -= this.Inclusions_Changed;
            chkVerComments.Unchecked -= this.Inclusions_Changed;
            chkCompliance.Unchecked -= this.Inclusions_Changed;
            chkComplianceComment.Unchecked -= this.Inclusions_Changed;
            chkApplyChangesAll.Unchecked -= this.ApplyChangesAll_Unchecked;
            rbTemplate.Unchecked -= this.RadioBoxTemplate_Unchecked;
            cmbTemplate.SelectionChanged -= this.ComboBoxTemplate_SelectionChanged;
        }

        /// <summary>
        /// When apply-to-all is turned off, this walks every content control in the document and
        /// rewrites the Tag of each requirement control ending in this user's identifier, so it
        /// carries the panel's current settings while keeping its own id. Only Tags change; no
        /// content is rebuilt here. The apply-to-all value passed is false, because Unchecked fires
        /// after the box has been cleared.
        /// </summary>
        private void ApplyChangesAll_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var control in CurrentDocument.Content.ContentControls.OfType<Word.ContentControl>())
            {
                // Empty or whitespace Tags are skipped before StartsWith and EndsWith run on them.
                if (!string.IsNullOrWhiteSpace(control.Tag) && control.Tag.StartsWith("requirementralbedor") && control.Tag.EndsWith(ThisAddIn.UserIdentifier))
                {
                    // Example: a Tag whose second colon-separated field is 42 is rewritten for
                    // requirement 42 with the panel's current flags.
                    var requirementId = control.Tag.Split(':')[1];
                    // The selected combo value is cast and dereferenced directly, so a template
                    // entry must be selected. Two argument positions are always false.
                    control.Tag = RequirementManager.GetRequirementTag(Convert.ToInt32(requirementId), rbInline.IsChecked.Value, rbList.IsChecked.Value, rbTable.IsChecked.Value, chkIdentifier.IsChecked.Value, chkTitle.IsChecked.Value, chkText.IsChecked.Value, chkRationale.IsChecked.Value, chkImage.IsChecked.Value, chkSpecification.IsChecked.Value, chkSection.IsChecked.Value, chkParents.IsChecked.Value, chkChildren.IsChecked.Value, chkTags.IsChecked.Value, chkCreated.IsChecked.Value, chkLastUpdated.IsChecked.Value, chkVerMethods.IsChecked.Value, chkVerMethodsAbbrs.IsChecked.Value, chkComponent.IsChecked.Value, chkCloseoutRef.IsChecked.Value, chkStatus.IsChecked.Value, chkVerComments.IsChecked.Value, false, chkCompliance.IsChecked.Value, chkComplianceComment.IsChecked.Value, false, chkApplyChangesAll.IsChecked.Value, rbTemplate.IsChecked.Value , ((TemplatePreferences)cmbTemplate.SelectedValue).TemplateID);
                }
            }

        }

        /// <summary>
        /// Requirement-mode template handler. Any selection change while handleSelection is true
        /// rebuilds the requirement with comboSelectionChange set, whether or not the drop-down is
        /// open.
        /// </summary>
        private void ComboBoxTemplate_SelectionChanged(object sender, EventArgs e)
        {
            if (handleSelection)
            {
                UpdateRequirement(CurrentContentControl, CurrentRequirement, true);
            }
        }

        /// <summary>
        /// Moves Word's insertion point to just past the edited content control, then sends F10 and
        /// Esc. The move happens only when the parent panel's CheckTag accepts the control. Errors
        /// are logged as fatal, and the keys are sent either way.
        /// </summary>
        private void Done_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (ParentPanel.CheckTag(this.CurrentContentControl))
                {
                    var application = Globals.ThisAddIn.Application;
                    Selection selection = application.Selection;
                    object wdUnits = WdUnits.wdCharacter;
                    object count;

                    // A selection end outside the control is first brought back to its nearest
                    // edge. Word's Move collapses the selection, then a negative count moves it
                    // backward and a positive count moves it forward.
                    if (selection.End > this.CurrentContentControl.Range.End)
                    {
                        count = this.CurrentContentControl.Range.End - selection.End;
                        selection.Move(ref wdUnits, ref count);
                    }
                    else if (this.CurrentContentControl.Range.Start > selection.End)
                    {
                        count = this.CurrentContentControl.Range.Start - selection.End;
                        selection.Move(ref wdUnits, ref count);
                    }

                    // Example for an insertion point, with the control spanning 100 to 150. From
                    // 170, the first move goes back 20 to 150; the offset is 0 and becomes 1,
                    // ending at 151. From 120, the offset is 30 and the count is 31, ending at
                    // 151. From 80, a forward move of 20 reaches 100; the offset of 50 becomes 51,
                    // ending at 151.
                    var offset = this.CurrentContentControl.Range.End - selection.End;
                    // A non-positive offset becomes 1, so the final move always goes forward at
                    // least one character.
                    offset = offset > 0 ? offset + 1 : 1;
                    count = offset;
                    selection.Move(ref wdUnits, ref count);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
            finally
            {
                // Placed in finally, so these keys are sent to the active window even when the
                // move above threw.
                System.Windows.Forms.SendKeys.Send("{F10}");
                System.Windows.Forms.SendKeys.Send("{Esc}");
            }
        }

        private List<TemplatePreferences> GetTemplatePreferences()
        {
            // Only the first cached entry with TemplateID 0 is dropped, so a lookup of id 0 in
            // LoadComboBox does not land on that cached template. RemoveAt acts on the list object
            // the cache returned, and a null or empty result comes back unchanged.
            var templatePreferences = RalbedorCacheManager.GetCachedTemplatePreferences();

            if (templatePreferences != null && templatePreferences.Count > 0)
            {
                int index = templatePreferences.FindIndex(x => x.TemplateID == 0);
                if (index >= 0)
                    templatePreferences.RemoveAt(index);
            }

            return templatePreferences;
        }

        private void Inclusions_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Rebuilds the Tag and content synchronously on the UI thread, with no loader and no
            // at-least-one check.
            UpdateRequirement(CurrentContentControl, CurrentRequirement);
        }

        private void OpenRequirementLink(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens the requirement's address; with no current requirement, an empty string is
            // passed.
            RalbedorHelper.OpenLink(RequirementLinkURL);
        }

        /// <summary>
        /// Enables the combo and reloads it with id 0 selected and handleSelection muted, so
        /// switching to template mode never rebuilds by itself; the rebuild waits for a template to
        /// be picked.
        /// </summary>
        private void RadioBoxTemplate_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            cmbTemplate.IsEditable = true;
            cmbTemplate.IsHitTestVisible = true;
            cmbTemplate.Focusable = true;
            LoadComboBox(0, true);
        }

        /// <summary>
        /// Disables the combo and selects the blank entry. In requirement mode this change reaches
        /// ComboBoxTemplate_SelectionChanged, which rebuilds while handleSelection is true. In
        /// specification mode, Template_Selection_Change acts on it only if the drop-down is open.
        /// </summary>
        private void RadioBoxTemplate_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            cmbTemplate.IsEditable = false;
            cmbTemplate.IsHitTestVisible = false;
            cmbTemplate.Focusable = false;
            cmbTemplate.SelectedIndex = 0;
        }

        /// <summary>
        /// Encodes every layout radio, box and the template into the requirement's Tag, then asks
        /// the manager to rebuild the control. Each IsChecked.Value throws if a box is
        /// indeterminate, so the boxes must hold true or false. Two argument positions are always
        /// false, so those settings are never switched on from this panel.
        /// </summary>
        private void UpdateRequirement(Word.ContentControl requirementControl, Requirements requirement, bool comboSelectionChange = false)
        {
            // Stays -1 when there is no combo or nothing is selected; otherwise it takes the
            // selected entry's TemplateID.
            int templateId = -1;
            if (cmbTemplate != null && cmbTemplate.SelectedValue != null)
            {
                templateId = ((TemplatePreferences)cmbTemplate.SelectedValue).TemplateID;
            }
            requirementControl.Tag = RequirementManager.GetRequirementTag(requirement.id, rbInline.IsChecked.Value, rbList.IsChecked.Value, rbTable.IsChecked.Value, chkIdentifier.IsChecked.Value, chkTitle.IsChecked.Value, chkText.IsChecked.Value, chkRationale.IsChecked.Value, chkImage.IsChecked.Value, chkSpecification.IsChecked.Value, chkSection.IsChecked.Value, chkParents.IsChecked.Value, chkChildren.IsChecked.Value, chkTags.IsChecked.Value, chkCreated.IsChecked.Value, chkLastUpdated.IsChecked.Value, chkVerMethods.IsChecked.Value, chkVerMethodsAbbrs.IsChecked.Value, chkComponent.IsChecked.Value, chkCloseoutRef.IsChecked.Value, chkStatus.IsChecked.Value, chkVerComments.IsChecked.Value, false, chkCompliance.IsChecked.Value, chkComplianceComment.IsChecked.Value, false, chkApplyChangesAll.IsChecked.Value, rbTemplate.IsChecked.Value , templateId);
            // Runs after the Tag is rewritten, so the manager sees the control already carrying
            // the new settings.
            RequirementManager.UpdateRequirement(requirementControl, requirement, CurrentDocument, comboSelectionChange);
        }

        private string GetSpecificationTagValues(int id)
        {
            // Builds a specification Tag from the list and table radios, the boxes and the
            // selected template, with no inline flag. The combo must have a selection, because its
            // value is cast and dereferenced directly.
            return RequirementManager.GetSpecificationTag(id, rbList.IsChecked.Value, rbTable.IsChecked.Value, chkIdentifier.IsChecked.Value, chkTitle.IsChecked.Value, chkText.IsChecked.Value, chkRationale.IsChecked.Value, chkImage.IsChecked.Value, chkSpecification.IsChecked.Value, chkSection.IsChecked.Value, chkParents.IsChecked.Value, chkChildren.IsChecked.Value, chkTags.IsChecked.Value, chkCreated.IsChecked.Value, chkLastUpdated.IsChecked.Value, chkVerMethods.IsChecked.Value, chkVerMethodsAbbrs.IsChecked.Value, chkComponent.IsChecked.Value, chkCloseoutRef.IsChecked.Value, chkStatus.IsChecked.Value, chkVerComments.IsChecked.Value, false, chkCompliance.IsChecked.Value, chkComplianceComment.IsChecked.Value, false, rbTemplate.IsChecked.Value, ((TemplatePreferences)cmbTemplate.SelectedValue).TemplateID);
        }


        private void UpdateRequirementSpecification(Word.ContentControl requirementControl, SpecificationDetail specification)
        {
            // The Tag is written before the manager call, so the rebuild sees the new settings.
            requirementControl.Tag = GetSpecificationTagValues(specification.ID);
            RequirementManager.UpdateSpecification(requirementControl, specification, CurrentDocument);
        }

        private void UpdateRequirementSection(Groups groups)
        {

            // The group id comes from the current Tag's second colon-separated field. The Tag and
            // content change below only when the matching entry's ID is positive; otherwise both
            // stay as they were.
            int id = Convert.ToInt32(CurrentContentControl.Tag.Split(':')[1]);
            var groupEntry = RequirementManager.getSpecificationFromGroup(groups.specification, id);

            if (groupEntry.ID > 0)
            {
                this.CurrentContentControl.Tag = GetSectionTagValues(groups, id);
                RequirementManager.UpdateSection(this.CurrentContentControl, groupEntry, CurrentDocument);
            }
        }

        private string GetSectionTagValues(Groups groups, int id)
        {
            // Uses the same flags as the specification Tag, plus the group's specification value
            // as the last argument. The id passed in is the one GetIds later reads back from the
            // Tag.
            return RequirementManager.GetSectionTag(id, rbList.IsChecked.Value, rbTable.IsChecked.Value, chkIdentifier.IsChecked.Value, chkTitle.IsChecked.Value, chkText.IsChecked.Value, chkRationale.IsChecked.Value, chkImage.IsChecked.Value, chkSpecification.IsChecked.Value, chkSection.IsChecked.Value, chkParents.IsChecked.Value, chkChildren.IsChecked.Value, chkTags.IsChecked.Value, chkCreated.IsChecked.Value, chkLastUpdated.IsChecked.Value, chkVerMethods.IsChecked.Value, chkVerMethodsAbbrs.IsChecked.Value, chkComponent.IsChecked.Value, chkCloseoutRef.IsChecked.Value, chkStatus.IsChecked.Value, chkVerComments.IsChecked.Value, false, chkCompliance.IsChecked.Value, chkComplianceComment.IsChecked.Value, false, rbTemplate.IsChecked.Value, ((TemplatePreferences)cmbTemplate.SelectedValue).TemplateID, groups.specification);
        }

        private void rbShowRequirements_Checked(object sender, RoutedEventArgs e)
        {
            // Shows the field panel or the template-combo panel for whichever radio is checked,
            // testing the template radio first. The null and IsLoaded checks cover Checked events
            // raised while the markup is still loading, when later-named radios may not exist yet.
            if (rbTemplate != null && rbTemplate.IsLoaded && rbTemplate.IsChecked == true)
            {
                // Hidden, not Collapsed, so the field panel keeps its space while the combo is
                // shown.
                pnlShowFields.Visibility = Visibility.Hidden;
                pnlShowTemplateCombo.Visibility = Visibility.Visible;
            }
            else if (rbInline != null && rbInline.IsLoaded && rbInline.IsChecked == true)
            {
                pnlShowFields.Visibility = Visibility.Visible;
                // The Collapsed assignment on the next line overrides Hidden, so the combo panel
                // ends up taking no space.
                pnlShowTemplateCombo.Visibility = Visibility.Hidden;
                pnlShowTemplateCombo.Visibility = Visibility.Collapsed;
            }
            else if (rbList != null && rbList.IsLoaded && rbList.IsChecked == true)
            {
                pnlShowFields.Visibility = Visibility.Visible;
                pnlShowTemplateCombo.Visibility = Visibility.Hidden;
                pnlShowTemplateCombo.Visibility = Visibility.Collapsed;
            }
            else if (rbTable != null && rbTable.IsLoaded && rbTable.IsChecked == true)
            {
                pnlShowFields.Visibility = Visibility.Visible;
                pnlShowTemplateCombo.Visibility = Visibility.Hidden;
                pnlShowTemplateCombo.Visibility = Visibility.Collapsed;
            }
        }
    }
}
