/*
 * Hosts one Word document's WPF task pane inside a WinForms control and switches that pane between
 * its browsing panels and its item editors as the cursor moves through tagged content controls.
 * vali_OnEnter and vali_OnExit, whose signatures match Word's content control enter and exit
 * events, split a control's tag on ':' to pick the item kind and its cache key. On enter, the
 * matching cached item is loaded into an editor and the other panels are collapsed. On exit, the
 * open editor is closed and the browsing tree is restored. The editors' Visibility and
 * CurrentContentControl are the shared state that records which control is being edited, and both
 * handlers read it. The is* flags and TabBeforeAction are set outside this class and read only on
 * exit, while size changes recompute the maximum heights of the trees and editor blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Word;
using Ralbedor.Common;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using FenreNia.Helpers;
using FenreNia.Properties;
using FenreNia.UserControls;
using FenreNia.ViewModel;
using Application = Microsoft.Office.Interop.Word.Application;
using ContentControl = Microsoft.Office.Interop.Word.ContentControl;
using Rectangle = System.Drawing.Rectangle;
using UserControl = System.Windows.Forms.UserControl;
using Range = Microsoft.Office.Interop.Word.Range;
using Visibility = System.Windows.Visibility;

namespace FenreNia
{
    /// <summary>
    /// Makes this class visible to COM whatever the assembly-level ComVisible setting is.
    /// </summary>
    [ComVisible(true)]
    public class RalbedorTaskPaneContainer : UserControl
    {        
        /// <summary>
        /// The Word document this pane belongs to; it is assigned once in the constructor and
        /// exposed read-only through RalbedorTaskPaneDoc.
        /// </summary>
        Microsoft.Office.Interop.Word.Document _ralbedorTaskPaneDoc; 
        /// <summary>
        /// The WPF pane that every handler in this class drives; it is created in the constructor
        /// and is never replaced afterwards.
        /// </summary>
        RalbedorTaskPane ralbedorTaskPane;
        /// <summary>
        /// Designer component container; Dispose disposes it only when it is not null.
        /// </summary>
        private IContainer components;
        public RalbedorTaskPane RalbedorTaskPane => ralbedorTaskPane;
        public Microsoft.Office.Interop.Word.Document RalbedorTaskPaneDoc => _ralbedorTaskPaneDoc;

        /// <summary>
        /// Hosts the WPF pane of one document. The WinForms control exists before the WPF pane is
        /// made, so the synchronization context that the pane captures is already in place.
        /// </summary>
        public RalbedorTaskPaneContainer(Microsoft.Office.Interop.Word.Document doc)
        {
            // Applies the fixed size, margin and autosize settings before the pane is added, so
            // the hosted pane starts inside the final layout.
            InitializeComponent();
            _ralbedorTaskPaneDoc = doc;
            ralbedorTaskPane = new RalbedorTaskPane();
            // Gives the pane a back-reference to this container, so pane code can reach the
            // document and the shared flags.
            ralbedorTaskPane.ParentPanel = this;
            // ElementHost bridges WinForms to WPF; docking it to Fill makes the pane track this
            // control's size, which is what OnSizeChanged measures.
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = ralbedorTaskPane });
            // Subscribed only after the pane exists; OnSizeChanged still returns early if the pane
            // is null.
            SizeChanged += OnSizeChanged;
        }

        public bool IsHighlightChecked { get; set; }

        /// <summary>
        /// Read only by vali_OnExit, where each flag decides whether a detail section reappears
        /// after its editor closes; isMatrix drives pnlValiDetailSection, not the matrix detail
        /// section.
        /// </summary>
        public bool isVali { get; set; }
        public bool isMatrix { get; set; }
        public bool isBlock { get; set; }
        public bool isRequirement { get; set; }
        /// <summary>
        /// Tab that vali_OnExit reselects at its end, unless RalbedorHelper.Adding_Data_To_Doc is
        /// true.
        /// </summary>
        public System.Windows.Controls.TabItem TabBeforeAction { get; set; }

        /// <summary>
        /// Opens the editor that matches the entered control's tag. The tag prefix picks the
        /// branch, and a tag that is blank or does not end with ThisAddIn.UserIdentifier does
        /// nothing beyond the height update. The "ralbedor" test does not catch "matrixralbedor" or
        /// the other longer prefixes, because those tags begin with different text. If the cache
        /// has no item for the id, the pane is left unchanged.
        /// </summary>
        public void vali_OnEnter(Microsoft.Office.Interop.Word.ContentControl ContentControl)
        {
            string tag = ContentControl.Tag;
            ContentControl fieldControl = ContentControl;
            // A child or separator control is redirected to its parent, so the editor opens for
            // the enclosing item and binds to the parent control, not to the inner one the cursor
            // entered.
            if (RequirementManager.IsChildContentControl(tag) || RequirementManager.IsSeparatorCC(tag))
            {
                tag = RequirementManager.GetParentContentControlTag(ContentControl);
                fieldControl = RequirementManager.GetParentContentControl(ContentControl);
            }

            // Runs before any tag check, so editor heights are refreshed on every enter, even for
            // untagged controls.
            SetEditorBlocksHeight();

            if (!string.IsNullOrWhiteSpace(tag) && tag.StartsWith("ralbedor") && tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                // Skips reloading when the vali editor is already open for this same tag, so
                // moving between parts of one item keeps unsaved editor state. This works only
                // because vali_OnExit clears CurrentContentControl.
                if (!(ralbedorTaskPane.pnlProjects.valiEditor.Visibility == Visibility.Visible &&
                      tag == ralbedorTaskPane.pnlProjects.valiEditor.CurrentContentControl.Tag))
                {
                    string[] tagParts = tag.Split(':');
                    // At least four parts are required because tagParts[3] is passed to the
                    // editor. For example, "ralbedor:42:textvali:x:..." gives id "42", kind
                    // "textvali" and "x" as the fourth value.
                    if (tagParts.Length >= 4)
                    {
                        Vali writtenVali = null;
                        TextVali writtenTextVali = null;

                        // Exactly one lookup runs: the kind "textvali" reads the text vali cache,
                        // and any other kind reads the regular vali cache with the same id.
                        if (tagParts[2] != "textvali")
                            writtenVali = RalbedorCacheManager.GetVali(tagParts[1]);
                        if (tagParts[2].Equals("textvali"))
                            writtenTextVali = RalbedorCacheManager.GetTextVali(tagParts[1]);

                        if (writtenVali != null || writtenTextVali != null)
                        {
                            // The editor is loaded before the panels are switched, so it is filled
                            // by the time it becomes visible.
                            ralbedorTaskPane.pnlProjects.LoadEditValiScreen(fieldControl, writtenVali, writtenTextVali, tagParts[2], tagParts[3]);

                            ralbedorTaskPane.ShowHideValiDetails(true);
                            // The project combo is swapped for the selected-item label, and every
                            // other panel and editor is collapsed, so only the vali editor shows.
                            ralbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Collapsed;
                            ralbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Visible;

                            ralbedorTaskPane.pnlProjects.pnlComponents.Visibility = Visibility.Collapsed;
                            ralbedorTaskPane.pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
                            ralbedorTaskPane.pnlProjects.valiEditor.Visibility = Visibility.Visible;
                            this.RalbedorTaskPane.pnlProjects.AnalysisEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.requirementEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlSectionDetail.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(tag) && tag.StartsWith("matrixralbedor") && tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                // Same guard as the vali branch, but it uses the matrix editor's visibility and
                // its bound control.
                if (!(ralbedorTaskPane.pnlProjects.matrixEditor.Visibility == Visibility.Visible &&
                      tag == ralbedorTaskPane.pnlProjects.matrixEditor.CurrentContentControl.Tag))
                {
                    string[] tagParts = tag.Split(':');
                    // Three parts are required, though only tagParts[1], the matrix cache key, is
                    // read.
                    if (tagParts.Length >= 3)
                    {
                        var writtenMatrix = RalbedorCacheManager.GetMatrix(tagParts[1]);

                        if (writtenMatrix != null)
                        {
                            // Unlike the vali branch, the vali detail section is collapsed here
                            // and ShowHideValiDetails is not called.
                            ralbedorTaskPane.pnlProjects.LoadEditMatrixScreen(fieldControl, writtenMatrix);
                            ralbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Collapsed;
                            ralbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Visible;

                            ralbedorTaskPane.pnlProjects.pnlComponents.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                            ralbedorTaskPane.pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
                            ralbedorTaskPane.pnlProjects.matrixEditor.Visibility = Visibility.Visible;
                            this.RalbedorTaskPane.pnlProjects.valiEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.requirementEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlSectionDetail.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.testEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(tag) && tag.StartsWith("blockralbedor") && tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                if (!(ralbedorTaskPane.pnlProjects.AnalysisEditor.Visibility == Visibility.Visible &&
                      tag == ralbedorTaskPane.pnlProjects.AnalysisEditor.CurrentContentControl.Tag))
                {
                    string[] tagParts = tag.Split(':');
                    if (tagParts.Length >= 2)
                    {
                        // tagParts[1] holds "projectId_blockId". For example, "7_15" gives project
                        // "7" and block 15. A part with no '_' makes the index throw, and a
                        // non-numeric block id makes Convert.ToInt32 throw FormatException.
                        var projectId = tagParts[1].Split('_')[0];
                        int blockid = Convert.ToInt32(tagParts[1].Split('_')[1]);
                        var writtenAnalysis = Helpers.RalbedorCacheManager.GetProjectAnalysisDetails(projectId);
                        // Finds the first row that has a column holding the block, then takes that
                        // column's block. The inner Find always succeeds once Any has matched, and
                        // the result is null when the analysis is not cached or no row matches.
                        var writtenBlock = writtenAnalysis?.rows.Find(x => x.columns.Any(y => y.block.id == blockid))?.columns.Find(t => t.block.id == blockid).block;
                        // Only chart and table blocks open the analysis editor; other block types
                        // leave the pane unchanged.
                        if (writtenAnalysis != null && writtenBlock != null && (writtenBlock.block_type == (int)BLOCK_TYPES.CHART || writtenBlock.block_type == (int)BLOCK_TYPES.TABLE))
                        {
                            this.RalbedorTaskPane.pnlProjects.LoadEditAnalysisScreen(fieldControl, writtenAnalysis, writtenBlock);
                            ralbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Collapsed;
                            ralbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Visible;
                            ralbedorTaskPane.pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                            ralbedorTaskPane.pnlProjects.pnlAnalysis.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.AnalysisEditor.Visibility = Visibility.Visible;
                            this.RalbedorTaskPane.pnlProjects.valiEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.requirementEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlSectionDetail.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.testEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(tag) && (tag.StartsWith("specificationralbedor") || tag.StartsWith("requirementralbedor") || tag.StartsWith("sectionralbedor")) && tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                if (!(ralbedorTaskPane.pnlProjects.requirementEditor.Visibility == Visibility.Visible &&
                      tag == ralbedorTaskPane.pnlProjects.requirementEditor.CurrentContentControl.Tag))
                {
                    string[] tagParts = tag.Split(':');
                    // Three parts are required, and tagParts[1] is the id used for the lookup.
                    if (tagParts.Length >= 3)
                    {
                        SpecificationDetail writtenSpecification = null;
                        Requirements writtenRequirement = null;
                        Groups writtenGroup = null;
                        // Specification and section ids are parsed as integers, while requirement
                        // ids stay strings. "requirementralbedor" tags reach the final else.
                        if (tag.StartsWith("specificationralbedor"))
                            writtenSpecification = RalbedorCacheManager.GetSpecification(Convert.ToInt32(tagParts[1]));
                        else if (tag.StartsWith("sectionralbedor"))
                            writtenGroup = RalbedorCacheManager.GetRequirementGroup(Convert.ToInt32(tagParts[1]));
                        else
                            writtenRequirement = RalbedorCacheManager.GetRequirement(tagParts[1]);

                        // A cached object is accepted only with a positive id, so an object with
                        // id 0 is treated as missing.
                        if ((writtenSpecification != null && writtenSpecification.ID > 0) || (writtenRequirement != null && writtenRequirement.id > 0) || (writtenGroup != null && writtenGroup.id > 0))
                        {
                            // The three item arguments are passed together, and exactly one of
                            // them is non-null here.
                            this.RalbedorTaskPane.pnlProjects.LoadEditRequirementScreen(fieldControl, writtenSpecification, writtenRequirement, writtenGroup);

                            this.RalbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Visible;

                            this.RalbedorTaskPane.pnlProjects.pnlComponents.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.pnlRequirement.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlSectionDetail.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;

                            this.RalbedorTaskPane.pnlProjects.matrixEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.valiEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.requirementEditor.Visibility = Visibility.Visible;
                            this.RalbedorTaskPane.pnlProjects.testEditor.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(tag) && (tag.StartsWith("procedureralbedor") || tag.StartsWith("procedurecollectionralbedor") || tag.StartsWith("runcollectionralbedor") || tag.StartsWith("runralbedor") || tag.StartsWith("stepralbedor") || tag.StartsWith("stepcollectionralbedor")) && tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                // Same reload guard, applied to the test editor for all six test-related prefixes.
                if (!(ralbedorTaskPane.pnlProjects.testEditor.Visibility == Visibility.Visible &&
                      tag == ralbedorTaskPane.pnlProjects.testEditor.CurrentContentControl.Tag))
                {
                    string[] tagParts = tag.Split(':');
                    if (tagParts.Length >= 3)
                    {
                        ProcedureDetail writtenProcedure = null;
                        TestSteps writtenStep = null;
                        TestRuns writtenRun = null;
                        List<TestSteps> writtenSteps = null;
                        List<TestRuns> writtenRuns = null;
                        List<ProcedureDetail> writtenProcedures = null;
                        // For the run and step collection tags, the id is a procedure id. The
                        // parent procedure is fetched and its runs or steps list is taken; a
                        // procedure not in the cache gives no list.
                        if (tag.StartsWith("procedureralbedor"))
                            writtenProcedure = RalbedorCacheManager.GetTestprocedure(Convert.ToInt32(tagParts[1]));
                        else if (tag.StartsWith("procedurecollectionralbedor"))
                            writtenProcedures = RalbedorCacheManager.GetTestprocedures(Convert.ToInt32(tagParts[1]));
                        else if (tag.StartsWith("runcollectionralbedor"))
                            writtenRuns = RalbedorCacheManager.GetTestprocedure(Convert.ToInt32(tagParts[1]))?.runs;
                        else if (tag.StartsWith("stepcollectionralbedor"))
                            writtenSteps = RalbedorCacheManager.GetTestprocedure(Convert.ToInt32(tagParts[1]))?.steps;
                        else if (tag.StartsWith("runralbedor"))
                            writtenRun = RalbedorCacheManager.GetTestRun(Convert.ToInt32(tagParts[1]));
                        else if (tag.StartsWith("stepralbedor"))
                            writtenStep = RalbedorCacheManager.GetTestStep(Convert.ToInt32(tagParts[1]));

                        // Single items need a positive id, and collections need at least one
                        // entry, so a procedure with an empty runs or steps list does not open the
                        // editor.
                        if ((writtenProcedure != null && writtenProcedure.id > 0) || (writtenRuns != null && writtenRuns.Count > 0) || (writtenSteps != null && writtenSteps.Count > 0) || (writtenRun != null && writtenRun.id > 0) || (writtenStep != null && writtenStep.id > 0) || (writtenProcedures != null && writtenProcedures.Count > 0))
                        {
                            // Here the other editors are collapsed before the load rather than
                            // after, so no other editor is visible while the test editor fills.
                            this.RalbedorTaskPane.pnlProjects.matrixEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.valiEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.requirementEditor.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.LoadEditTestsScreen(fieldControl, writtenProcedure, writtenStep, writtenRun, writtenSteps, writtenRuns, writtenProcedures);
                            this.RalbedorTaskPane.pnlProjects.testEditor.Visibility = Visibility.Visible;
                            this.RalbedorTaskPane.pnlProjects.pnlTestProcedure.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Visible;
                            this.RalbedorTaskPane.pnlProjects.pnlComponents.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlProjects.pnlRequirement.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlValiDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlAnalysisDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlMatrixDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlSpecificationDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlRequirementDetailSection.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlSectionDetail.Visibility = Visibility.Collapsed;
                            this.RalbedorTaskPane.pnlTestProcessDetailSection.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the editor that matches the exited control's tag and restores the browsing
        /// panels. Each branch acts only when its editor is visible, so leaving a control whose
        /// editor is not open changes nothing except the tab reselection at the end. Cancel is
        /// never set here, so the exit is always allowed.
        /// </summary>
        public void vali_OnExit(ContentControl ContentControl, ref bool Cancel)
        {
            string tag = ContentControl.Tag;

            // Only the tag is redirected to the parent's tag; ContentControl itself stays the
            // child for the ID checks below.
            if (RequirementManager.IsChildContentControl(tag) || RequirementManager.IsSeparatorCC(tag))
            {
                tag = RequirementManager.GetParentContentControlTag(ContentControl);
            }

            // && binds tighter than ||, so this reads as (the editor has a tagged control AND the
            // exited control's parent is that control) OR the exited control is that control.
            if (this.RalbedorTaskPane.pnlProjects.requirementEditor.CurrentContentControl?.Tag != null && ContentControl.ParentContentControl?.ID == this.RalbedorTaskPane.pnlProjects.requirementEditor.CurrentContentControl?.ID || ContentControl.ID == this.RalbedorTaskPane.pnlProjects.requirementEditor.CurrentContentControl?.ID)
            {
                // If the selection now lies inside a tagged content control and the tag carries
                // the user identifier, the method returns early. The requirement editor then stays
                // open, and the tab reselection at the end is skipped as well.
                if (Globals.ThisAddIn.Application.Selection.Range.ParentContentControl != null && Globals.ThisAddIn.Application.Selection.Range.ParentContentControl.Tag != null && tag.EndsWith(ThisAddIn.UserIdentifier))
                {
                    return;
                }
            }

            // The vali branch runs only while the vali editor is visible, so a second exit after
            // the editor has already closed does nothing.
            if (!string.IsNullOrWhiteSpace(tag) && tag.StartsWith("ralbedor") && ralbedorTaskPane.pnlProjects.valiEditor.Visibility == Visibility.Visible)
            {
                // The vali section returns only when the component tab is active and a tree item
                // is selected.
                if (this.RalbedorTaskPane.pnlProjects.ComponentTab.IsSelected && ralbedorTaskPane.pnlProjects.pnlComponents.trvComponentTree.SelectedItem != null)
                {
                    ralbedorTaskPane.pnlValiSection.Visibility = Visibility.Visible;
                }

                this.RalbedorTaskPane.ShowHideValiDetails(false);
                // The editor is closed, and its bound control is cleared so that the reload guard
                // in vali_OnEnter lets a later enter on the same tag load it again.
                RalbedorTaskPane.pnlProjects.valiEditor.CloseValiEditor(null, null);
                RalbedorTaskPane.pnlProjects.valiEditor.CurrentContentControl = null;
                this.RalbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Visible;
                this.RalbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;

                this.RalbedorTaskPane.pnlProjects.pnlComponents.Visibility = Visibility.Visible;
                RalbedorTaskPane.pnlProjects.valiEditor.Visibility = Visibility.Collapsed;

                // Detail sections return only while history is hidden and a tree item is selected,
                // and isVali then decides whether the vali detail section shows.
                if (this.RalbedorTaskPane.pnlHistory.Visibility == Visibility.Collapsed && this.RalbedorTaskPane.pnlProjects.pnlComponents.trvComponentTree.SelectedItem != null)
                {
                    this.RalbedorTaskPane.pnlValiDetailSection.Visibility = isVali ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else if (!string.IsNullOrWhiteSpace(tag) && tag.StartsWith("matrixralbedor") && ralbedorTaskPane.pnlProjects.matrixEditor.Visibility == Visibility.Visible)
            {
                if (this.RalbedorTaskPane.pnlProjects.ComponentTab.IsSelected && ralbedorTaskPane.pnlProjects.pnlComponents.trvComponentTree.SelectedItem != null)
                {
                    ralbedorTaskPane.pnlMatrixDetailSection.Visibility = Visibility.Visible;
                }

                // This branch clears the matrix editor's bound control and hides the editor
                // without calling a close method on it.
                RalbedorTaskPane.pnlProjects.matrixEditor.CurrentContentControl = null;
                this.RalbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Visible;
                this.RalbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;

                this.RalbedorTaskPane.pnlProjects.pnlComponents.Visibility = Visibility.Visible;
                RalbedorTaskPane.pnlProjects.matrixEditor.Visibility = Visibility.Collapsed;

                if (this.RalbedorTaskPane.pnlHistory.Visibility == Visibility.Collapsed && this.RalbedorTaskPane.pnlProjects.pnlComponents.trvComponentTree.SelectedItem != null)
                {
                    this.RalbedorTaskPane.pnlValiDetailSection.Visibility = isMatrix ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else if (!string.IsNullOrWhiteSpace(tag) && tag.StartsWith("blockralbedor") && ralbedorTaskPane.pnlProjects.AnalysisEditor.Visibility == Visibility.Visible)
            {
                if (this.RalbedorTaskPane.pnlProjects.AnalysisTab.IsSelected && ralbedorTaskPane.pnlProjects.pnlAnalysis.trvAnalysisTree.SelectedItem != null)
                {
                    ralbedorTaskPane.pnlAnalysisSection.Visibility = Visibility.Visible;
                }

                // The analysis editor is closed and unbound, and the analysis tree panel replaces
                // it.
                RalbedorTaskPane.pnlProjects.AnalysisEditor.CloseAnalysisEditor(null, null);
                RalbedorTaskPane.pnlProjects.AnalysisEditor.CurrentContentControl = null;
                this.RalbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Visible;
                this.RalbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;

                this.RalbedorTaskPane.pnlProjects.pnlAnalysis.Visibility = Visibility.Visible;
                RalbedorTaskPane.pnlProjects.AnalysisEditor.Visibility = Visibility.Collapsed;

                if (this.RalbedorTaskPane.pnlHistory.Visibility == Visibility.Collapsed && this.RalbedorTaskPane.pnlProjects.pnlAnalysis.trvAnalysisTree.SelectedItem != null)
                {
                    // isBlock decides whether the analysis detail section shows.
                    this.RalbedorTaskPane.pnlAnalysisDetailSection.Visibility = this.isBlock ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else if (!string.IsNullOrWhiteSpace(tag) && (tag.StartsWith("specificationralbedor") || tag.StartsWith("requirementralbedor") || tag.StartsWith("sectionralbedor")) && ralbedorTaskPane.pnlProjects.requirementEditor.Visibility == Visibility.Visible)
            {
                if (this.RalbedorTaskPane.pnlProjects.RequirementTab.IsSelected && ralbedorTaskPane.pnlProjects.pnlRequirement.trvRequirementTree.SelectedItem != null)
                {
                    ralbedorTaskPane.pnlRequirementSection.Visibility = Visibility.Visible;
                }

                // The requirement editor is closed and unbound, the requirement tree returns, and
                // pnlSection is collapsed in every case.
                RalbedorTaskPane.pnlProjects.requirementEditor.CloseRequirementEditor(null, null);
                RalbedorTaskPane.pnlProjects.requirementEditor.CurrentContentControl = null;
                this.RalbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Visible;
                this.RalbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;
                this.RalbedorTaskPane.pnlProjects.pnlRequirement.Visibility = Visibility.Visible;
                this.RalbedorTaskPane.pnlProjects.requirementEditor.Visibility = Visibility.Collapsed;

                this.RalbedorTaskPane.pnlSection.Visibility = Visibility.Collapsed;

                if (this.RalbedorTaskPane.pnlHistory.Visibility == Visibility.Collapsed && this.RalbedorTaskPane.pnlProjects.pnlRequirement.trvRequirementTree.SelectedItem != null)
                {
                    // isRequirement decides whether the requirement detail section shows.
                    this.RalbedorTaskPane.pnlRequirementDetailSection.Visibility = isRequirement ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else if (!string.IsNullOrWhiteSpace(tag) && (tag.StartsWith("procedureralbedor") || tag.StartsWith("procedurecollectionralbedor") || tag.StartsWith("stepralbedor") || tag.StartsWith("stepcollectionralbedor") || tag.StartsWith("runcollectionralbedor") || tag.StartsWith("runralbedor")) && ralbedorTaskPane.pnlProjects.testEditor.Visibility == Visibility.Visible)
            {
                if (this.RalbedorTaskPane.pnlProjects.TestsTab.IsSelected && ralbedorTaskPane.pnlProjects.pnlTestProcedure.trvProceduresTree.SelectedItem != null)
                {
                    ralbedorTaskPane.pnlTestProcess.Visibility = Visibility.Visible;
                }

                // The test editor is closed and unbound, the procedure tree returns, and
                // pnlSection is collapsed.
                RalbedorTaskPane.pnlProjects.testEditor.CloseTestEditor();
                RalbedorTaskPane.pnlProjects.testEditor.CurrentContentControl = null;
                this.RalbedorTaskPane.pnlProjects.cmbProjects.Visibility = Visibility.Visible;
                this.RalbedorTaskPane.pnlProjects.tbProjectsSelectedVali.Visibility = Visibility.Collapsed;

                this.RalbedorTaskPane.pnlProjects.pnlTestProcedure.Visibility = Visibility.Visible;
                RalbedorTaskPane.pnlProjects.testEditor.Visibility = Visibility.Collapsed;
                this.RalbedorTaskPane.pnlSection.Visibility = Visibility.Collapsed;

                if (this.RalbedorTaskPane.pnlHistory.Visibility == Visibility.Collapsed && this.RalbedorTaskPane.pnlProjects.pnlTestProcedure.trvProceduresTree.SelectedItem != null)
                {
                    // As ShowProcedureDetails: every procedure, step or run node has a detail, a label has none.
                    TestProceduresViewModel selectedTest = this.RalbedorTaskPane.pnlProjects.pnlTestProcedure.SelectedItem;
                    // A null selection or a group node leaves the detail section collapsed.
                    this.RalbedorTaskPane.pnlTestProcessDetailSection.Visibility = selectedTest != null && !selectedTest.IsGroup ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            // Runs after every branch, and also when no branch matched, unless the early return
            // above was taken or data is being added to the document.
            if (TabBeforeAction != null && !RalbedorHelper.Adding_Data_To_Doc)
            {
                TabBeforeAction.IsSelected = true;
            }
        }

        /// <summary>
        /// Caps the vali, analysis and matrix editor blocks at Height - 275, but never above 350.
        /// For example, Height 500 gives 225 and Height 700 gives 350. A height of 300 or less uses
        /// 100, while Height 301 gives 26.
        /// </summary>
        public void SetEditorBlocksHeight()
        {
            if (this.Height > 300)
            {
                var height = this.Height - 275;
                this.ralbedorTaskPane.pnlProjects.valiEditor.valiEditorBlock.MaxHeight = height > 350 ? 350 : height;
                this.ralbedorTaskPane.pnlProjects.AnalysisEditor.analysisEditorBlock.MaxHeight = height > 350 ? 350 : height;
                this.ralbedorTaskPane.pnlProjects.matrixEditor.matrixSection.MaxHeight = height > 350 ? 350 : height;
            }
            else
            {
                this.ralbedorTaskPane.pnlProjects.valiEditor.valiEditorBlock.MaxHeight = 100;
                this.ralbedorTaskPane.pnlProjects.AnalysisEditor.analysisEditorBlock.MaxHeight = 100;
                this.ralbedorTaskPane.pnlProjects.matrixEditor.matrixSection.MaxHeight = 100;
            }
        }

        /// <summary>
        /// Sizes the trees and the history list from the control height, then refreshes the editor
        /// caps. It returns early while the pane does not exist.
        /// </summary>
        protected void OnSizeChanged(object sender, EventArgs e)
        {
            if (ralbedorTaskPane == null)
            {
                return;
            }

            LoggingManager.Log.Debug($"\nTaskpane height is {Height}");

            // The screen bounds are only logged and play no part in the sizing.
            Rectangle screen = Screen.FromControl(this).Bounds;
            LoggingManager.Log.Debug($"\nScreen resolution is height = {screen.Height} x width {screen.Width}");

            // Above 450 the trees get Height - 425, with a floor of 50, and history gets 200 more.
            // For example, Height 600 gives 175 and 375. At Height 451 the tree value is 26, which
            // the floor raises to 50.
            if (Height > 450 && ralbedorTaskPane != null)
            {
                var treeHeight = Height - 425;
                LoggingManager.Log.Debug($"\nSetting (trvRequirementTree) height is {treeHeight}");
                if (treeHeight < 50)
                    treeHeight = 50;
                ralbedorTaskPane.pnlProjects.pnlComponents.trvComponentTree.MaxHeight = treeHeight;
                ralbedorTaskPane.pnlProjects.pnlAnalysis.trvAnalysisTree.MaxHeight = treeHeight;
                ralbedorTaskPane.pnlProjects.pnlRequirement.trvRequirementTree.MaxHeight = treeHeight;
                ralbedorTaskPane.pnlProjects.pnlTestProcedure.trvProceduresTree.MaxHeight = treeHeight;
                ralbedorTaskPane.pnlHistory.valiObjectHistoryList.MaxHeight = treeHeight + 200;
            }
            else
            {
                // At 450 or below, three trees are fixed at 75 and history at 150. The procedures
                // tree keeps whatever cap it had before.
                ralbedorTaskPane.pnlProjects.pnlComponents.trvComponentTree.MaxHeight = 75;
                ralbedorTaskPane.pnlProjects.pnlAnalysis.trvAnalysisTree.MaxHeight = 75;
                ralbedorTaskPane.pnlProjects.pnlRequirement.trvRequirementTree.MaxHeight = 75;
                ralbedorTaskPane.pnlHistory.valiObjectHistoryList.MaxHeight = 150;
            }

            // In WPF, MinHeight wins over MaxHeight. These three trees therefore never drop below
            // 75, even when the floor of 50 was applied, but the procedures tree gets no minimum
            // here.
            ralbedorTaskPane.pnlProjects.pnlComponents.trvComponentTree.MinHeight = 75;
            ralbedorTaskPane.pnlProjects.pnlAnalysis.trvAnalysisTree.MinHeight = 75;
            ralbedorTaskPane.pnlProjects.pnlRequirement.trvRequirementTree.MinHeight = 75;
            this.ralbedorTaskPane.pnlProjects.valiEditor.valiEditorBlock.MinHeight = 100;

            // Editor block caps are recomputed on every resize, as well as on every enter.
            SetEditorBlocksHeight();
        }

        /// <summary>
        /// Standard WinForms dispose pattern: the component container is disposed only on explicit
        /// disposal, and the base control is always disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup that starts the control at 520 x 522 with autosize, no margin and
        /// an ActiveCaption background; layout is suspended while these values are set.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = SystemColors.ActiveCaption;
            this.Margin = new Padding(0);
            this.Name = "RalbedorTaskPaneContainer";
            this.Size = new Size(520, 522);
            this.ResumeLayout(false);
        }
    }
}
