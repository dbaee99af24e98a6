/*
 * Edits how one Vali is shown inside a tagged Word content control, by turning its check boxes,
 * radio options and number boxes into changes to that control's colon-separated tag and then
 * re-rendering through ValiManager. The tag holds the state every handler shares: field 1 the id,
 * 2 the display kind, 3 the dash-joined display checks, 4 and 5 the numbers passed on as rounding
 * and table level, 6 the table depth, and 7 and 8 the separator and field-code format. Option-box
 * changes and chart insertion render on the UI thread. Budget, show-margin, worst-case,
 * table-level, relock and value-mode changes instead show the parent's loader, queue the work on
 * the thread pool, and hide the loader through the SynchronizationContext captured at
 * construction. Where the code sets a box itself and wants no render, it detaches that box's
 * handler first. UnbindEvents and BindEvents let a caller load every control from a tag without
 * rendering.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using System.Diagnostics;
using FenreNia.Helpers;
using System.Windows.Markup;
using WpfMath;
using System.Threading;
using Newtonsoft.Json;
using Ralbedor.Common;

namespace FenreNia.UserControls
{
    public partial class ValiDisplayEditor
    {

        /// <summary>
        /// Reaches the Word document by following ParentPanel three levels up to its
        /// RalbedorTaskPaneDoc, so ParentPanel must be set before any render that needs the
        /// document.
        /// </summary>
        private Document CurrentDocument
        {
            get
            {
                return this.ParentPanel.ParentPanel.ParentPanel.RalbedorTaskPaneDoc;
            }
        }

        /// <summary>
        /// The Vali being edited. Its id builds ValiLinkURL and its reference text decides whether
        /// the reference part may be shown. ValueOption_Thread reloads it from the cache by tag
        /// field 1.
        /// </summary>
        public Vali CurrentVali
        {
            get;
            set;
        }

        public Vali CurrentAnalysisVali
        {
            get;
            set;
        }

        /// <summary>
        /// Reloaded instead of CurrentVali when the tag's kind in field 2 is "textvali". Both are
        /// passed to every ValiManager.UpdateVali call in this editor.
        /// </summary>
        public TextVali CurrentTextVali
        {
            get;
            set;
        }

        /// <summary>
        /// Taken in the constructor from the creating thread. Every worker method Sends its
        /// completion callback through it, so the control has to be built on the UI thread for
        /// those callbacks to run there.
        /// </summary>
        protected SynchronizationContext SynchronizationContext { get; }
        /// <summary>
        /// Its own ParentPanel owns ShowLoader. Each background path turns the loader on before
        /// queuing and off again in its completion callback.
        /// </summary>
        public RalbedorProjectPanel ParentPanel
        {
            get;
            set;
        }

        private ContentControl _currentContentControl;
        /// <summary>
        /// The Word content control whose tag and contents this editor changes. Most handlers split
        /// its Tag on ':' straight away, so it must be set before the boxes are used.
        /// </summary>
        public ContentControl CurrentContentControl
        {
            get
            {
                return this._currentContentControl;
            }
            // Setting null also clears CurrentVali and CurrentTextVali, so no vali remains without
            // a field. Any other value leaves them as they are, which is why ValueOption_Thread
            // can reassign the same control without losing them.
            set
            {
                this._currentContentControl = value;
                if (this._currentContentControl == null)
                {
                    CurrentVali = null;
                    CurrentTextVali = null;
                }
            }
        }

        /// <summary>
        /// OpenValiLink opens this; with no vali loaded it is an empty string.
        /// </summary>
        public string ValiLinkURL
        {
            get
            {
                if (CurrentVali != null)
                {
                    return "https://" + RalbedorServicesManager.DOMAIN + "/vali/" + CurrentVali.id;
                }
                return string.Empty;
            }
        }

        public string OriginalText
        {
            get;
            set;
        }

        /// <summary>
        /// Decimals passed to the UpdateVali calls from this editor. It is set from ValiRoundOff in
        /// BindEvents and ValiRoundOff_TextChanged, and reset to 2 when the field is switched to
        /// value mode.
        /// </summary>
        private int roundoff = 2;
        /// <summary>
        /// Level chosen in TableLevel_TextChanged on the UI thread and read by TableLevel_Changed
        /// on the worker, which takes the level from here and not from its state argument.
        /// </summary>
        private int budgetTableLevel;

        public ValiDisplayEditor()
        {
            this.InitializeComponent();
            this.SynchronizationContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Detaches every handler BindEvents attaches, so a caller can fill the radio buttons,
        /// check boxes and number boxes from a tag without each assignment re-rendering the field.
        /// Calls should pair with BindEvents: each += adds one subscription and each -= removes
        /// one.
        /// </summary>
        public void UnbindEvents()
        {
            this.rdValue.Checked -= new System.Windows.RoutedEventHandler(this.ValueOption_Checked);
            this.rdValue.Unchecked -= new System.Windows.RoutedEventHandler(this.ValueOption_Unchecked);

            this.rdBudget.Checked -= new System.Windows.RoutedEventHandler(this.Budget_Checked);
            this.rdBudget.Unchecked -= new System.Windows.RoutedEventHandler(this.Budget_Unchecked);

            this.UnbindValueEvents();

            this.ValiRoundOff.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(this.ValiRoundOff_TextChanged);
            this.chkshowworstcases.Checked -= new System.Windows.RoutedEventHandler(this.ShowWorstCases_Checked);
            this.chkshowworstcases.Unchecked -= new System.Windows.RoutedEventHandler(this.ShowWorstCases_Unchecked);
            this.TableLevel.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);
            this.rdBreakDownChart.Checked -= new System.Windows.RoutedEventHandler(this.BreakDownChart_Checked);
            this.rdBreakDownChart.Unchecked -= new System.Windows.RoutedEventHandler(this.BreakDownChart_Unchecked);

            this.rdHistoryChart.Checked -= new System.Windows.RoutedEventHandler(this.HistoryChart_Checked);
            this.rdHistoryChart.Unchecked -= new System.Windows.RoutedEventHandler(this.HistoryChart_Unchecked);

            this.chkUnlockTable.Checked -= new System.Windows.RoutedEventHandler(this.UnlockTable_Checked);
            this.chkUnlockTable.Unchecked -= new System.Windows.RoutedEventHandler(this.UnlockTable_Unchecked);
            this.chkUnlockVali.Checked -= new System.Windows.RoutedEventHandler(this.UnlockVali_Checked);
            this.chkUnlockVali.Unchecked -= new System.Windows.RoutedEventHandler(this.UnlockVali_Unchecked);

            this.chkMargin.Checked -= new System.Windows.RoutedEventHandler(this.Margin_Checked);
            this.chkMargin.Unchecked -= new System.Windows.RoutedEventHandler(this.Margin_Unchecked);
        }

        /// <summary>
        /// Counterpart of UnbindEvents, attaching the same handlers in the same groups. If the
        /// decimals box doesn't hold an integer, TryParse sets roundoff to 0.
        /// </summary>
        public void BindEvents()
        {
            // The decimals box was filled from the tag while the events were unbound.
            int.TryParse(this.ValiRoundOff.Text, out this.roundoff);
            this.rdValue.Checked += new System.Windows.RoutedEventHandler(this.ValueOption_Checked);
            this.rdValue.Unchecked += new System.Windows.RoutedEventHandler(this.ValueOption_Unchecked);

            this.rdBudget.Checked += new System.Windows.RoutedEventHandler(this.Budget_Checked);
            this.rdBudget.Unchecked += new System.Windows.RoutedEventHandler(this.Budget_Unchecked);

            this.BindValueEvents();

            this.ValiRoundOff.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.ValiRoundOff_TextChanged);
            this.chkshowworstcases.Checked += new System.Windows.RoutedEventHandler(this.ShowWorstCases_Checked);
            this.chkshowworstcases.Unchecked += new System.Windows.RoutedEventHandler(this.ShowWorstCases_Unchecked);
            this.TableLevel.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);

            this.rdBreakDownChart.Checked += new System.Windows.RoutedEventHandler(this.BreakDownChart_Checked);
            this.rdBreakDownChart.Unchecked += new System.Windows.RoutedEventHandler(this.BreakDownChart_Unchecked);

            this.rdHistoryChart.Checked += new System.Windows.RoutedEventHandler(this.HistoryChart_Checked);
            this.rdHistoryChart.Unchecked += new System.Windows.RoutedEventHandler(this.HistoryChart_Unchecked);

            this.chkUnlockTable.Checked += new System.Windows.RoutedEventHandler(this.UnlockTable_Checked);
            this.chkUnlockTable.Unchecked += new System.Windows.RoutedEventHandler(this.UnlockTable_Unchecked);
            this.chkUnlockVali.Checked += new System.Windows.RoutedEventHandler(this.UnlockVali_Checked);
            this.chkUnlockVali.Unchecked += new System.Windows.RoutedEventHandler(this.UnlockVali_Unchecked);

            this.chkMargin.Checked += new System.Windows.RoutedEventHandler(this.Margin_Checked);
            this.chkMargin.Unchecked += new System.Windows.RoutedEventHandler(this.Margin_Unchecked);
        }

        /// <summary>
        /// Enables or disables the budget options group and its two check boxes. The show-margin
        /// and worst-case handlers are detached around the change and reattached after it, so both
        /// are attached once this returns whether or not they were before.
        /// </summary>
        public void ResetBudgetCheckBoxes(bool defaultValue)
        {
            this.chkshowmargins.Checked -= new System.Windows.RoutedEventHandler(this.ShowMargins_Checked);
            this.chkshowmargins.Unchecked -= new System.Windows.RoutedEventHandler(this.ShowMargins_Unchecked);
            this.chkshowworstcases.Checked -= new System.Windows.RoutedEventHandler(this.ShowWorstCases_Checked);
            this.chkshowworstcases.Unchecked -= new System.Windows.RoutedEventHandler(this.ShowWorstCases_Unchecked);

            this.Budgetchkboxes.IsEnabled = defaultValue;
            this.chkshowmargins.IsEnabled = defaultValue;
            this.chkshowworstcases.IsEnabled = defaultValue;

            this.chkshowmargins.Checked += new System.Windows.RoutedEventHandler(this.ShowMargins_Checked);
            this.chkshowmargins.Unchecked += new System.Windows.RoutedEventHandler(this.ShowMargins_Unchecked);
            this.chkshowworstcases.Checked += new System.Windows.RoutedEventHandler(this.ShowWorstCases_Checked);
            this.chkshowworstcases.Unchecked += new System.Windows.RoutedEventHandler(this.ShowWorstCases_Unchecked);
        }

        /// <summary>
        /// Only toggles the group's IsEnabled; the value boxes keep their checked states.
        /// </summary>
        public void ResetValueCheckBoxes(bool defaultValue)
        {
            this.Valuechkboxes.IsEnabled = defaultValue;
        }

        /// <summary>
        /// Finishes editing. It relocks the field if it was left in an unlocked mode, then walks
        /// the Word selection out of the tagged content control so typing continues after it.
        /// </summary>
        private void Done_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Selection selection;
                //auto check lock contents if budget table is being displayed
                if (chkUnlockTable.IsChecked == true && rdBudget.IsChecked == true)
                {
                    // Setting IsChecked raises Unchecked, so UnlockTable_Unchecked re-renders the
                    // table on a worker and locks the control again.
                    chkUnlockTable.IsChecked = false;
                }
                //auto check lock contents if value is being displayed
                if (chkUnlockVali.IsChecked == true && rdValue.IsChecked == true)
                {
                    // Likewise, UnlockVali_Unchecked sets LockContents back to true.
                    chkUnlockVali.IsChecked = false;
                }

                //after completing project detail update, move to next position
                selection = Globals.ThisAddIn.Application.Selection;

                // Loops while both the edited control and the control holding the selection pass
                // CheckTag. Each pass first brings the selection end to the field's end or start,
                // then steps past the end. Example with range 30–50: a selection end at 40 moves
                // 11; at 60 it moves −10 then 1; at 20 it moves 10 then 21. Each case lands at 51.
                while (ParentPanel.CheckTag(CurrentContentControl) && ParentPanel.CheckTag(selection.ParentContentControl))
                {

                    //move to the end of text
                    if (selection.End > CurrentContentControl.Range.End)
                    {
                        selection.Move(WdUnits.wdCharacter, CurrentContentControl.Range.End - selection.End);
                    }
                    //else if selected content is not ralbedor content, move the cursor to the begining of selected content control
                    else if (CurrentContentControl.Range.Start > selection.End)
                    {
                        selection.Move(WdUnits.wdCharacter, CurrentContentControl.Range.Start - selection.End);
                    }
                    //move to next position

                    int move = CurrentContentControl.Range.End - selection.End;
                    // A distance of zero or less still moves one character, so every pass advances
                    // the selection past the range end.
                    move = move > 0 ? move + 1 : 1;
                    selection.Move(WdUnits.wdCharacter, move);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged as fatal and not rethrown, and the finally block still runs.
                LoggingManager.Log.Fatal(ex.Message, ex);
            }

            finally
            {
                // F10 then Esc go out in finally, so they are sent even when moving the selection
                // failed.
                System.Windows.Forms.SendKeys.Send("{F10}");
                System.Windows.Forms.SendKeys.Send("{Esc}");
            }
            
        }

        /// <summary>
        /// Returns true, after showing a prompt, when none of the seven display boxes is checked;
        /// chkMargin is not counted. Unchecked handlers call it after their box has already
        /// cleared, so it catches the case where the last option was just removed.
        /// </summary>
        private bool AlertFunction()
        {
            if ((this.chkUniqueName.IsChecked == false) && (this.chkShortName.IsChecked == false) && (this.chkFormula.IsChecked == false) && (this.chkValue.IsChecked == false) && (this.chkUnit.IsChecked == false) && (this.chkReference.IsChecked == false) && (this.chkDescription.IsChecked == false))
            {
                RalbedorHelper.ShowPromptMessage("At least one option must be selected");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checked handlers render on the UI thread with add true. The name is appended to the
        /// tag's check list, and UpdateVali folds out duplicates.
        /// </summary>
        private void Value_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdateVali("value", true);
        }

        /// <summary>
        /// Worker body for the show-margin and worst-case toggles. It runs UpdateVali with isThread
        /// true, so it never reads chkUnlockVali, a WPF box owned by the UI thread. It then Sends
        /// UpdateVali_ThreadComplete back to that thread whether or not the update threw.
        /// </summary>
        private void UpdateVali_Thread(object state)
        {
            UpdateDetails details = (UpdateDetails)state;

            try
            {
                this.UpdateVali(details.operationString, details.addOperation, true);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
            SynchronizationContext.Send(new SendOrPostCallback(UpdateVali_ThreadComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Runs on the UI thread. It hides the loader and reapplies the unlocked state the user
        /// chose, since the worker skipped that step.
        /// </summary>
        private void UpdateVali_ThreadComplete(object state)
        {
            this.ParentPanel.ParentPanel.ShowLoader(false);
            if (chkUnlockVali.IsChecked == true)
            {
                CurrentContentControl.LockContents = false;
            }
        }

        /// <summary>
        /// Pattern shared by the option boxes' Unchecked handlers. If this was the last checked
        /// option, the box is ticked again with its Checked handler detached, so the re-tick
        /// neither renders nor appends the name a second time. Otherwise the name is removed from
        /// the tag.
        /// </summary>
        private void Value_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.AlertFunction())
            {
                this.chkValue.Checked -= new System.Windows.RoutedEventHandler(this.Value_Checked);
                this.chkValue.IsChecked = true;
                this.chkValue.Checked += new System.Windows.RoutedEventHandler(this.Value_Checked);
            }
            else
            {
                this.UpdateVali("value", false);
            }
        }

        /// <summary>
        /// Only a non-negative integer is taken; any other text is ignored and roundoff keeps its
        /// value. Passing "value" with add true also turns the value part on if the tag lacked it,
        /// while Distinct in UpdateVali stops a duplicate.
        /// </summary>
        private void ValiRoundOff_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            int parseval = 0;

            if (int.TryParse(ValiRoundOff.Text, out parseval) && parseval >= 0)
            {
                this.roundoff = parseval;
                this.UpdateVali("value", true);
            }
        }

        /// <summary>
        /// Exceptions from this render are logged and swallowed. Unit_Checked and Value_Checked
        /// have no try and let them propagate.
        /// </summary>
        private void Formula_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                this.UpdateVali("formula", true);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        private void Unit_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdateVali("unit", true);
        }

        private void ShortName_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                this.UpdateVali("shortname", true);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        private void UniqueName_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                this.UpdateVali("uniquename", true);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Edits the dash-joined check list in tag field 3, then re-renders through ValiManager
        /// with the tag's kind from field 2, the current roundoff and the table level from field 5.
        /// An empty name leaves the list unchanged; SavePreference relies on this to re-render
        /// after rewriting fields 7 and 8.
        /// </summary>
        private void UpdateVali(string valicheck, bool add, bool isThread = false)
        {
            var Tag = this.CurrentContentControl.Tag.Split(':');

            var ValiCheck = this.CurrentContentControl.Tag.Split(':')[3];

            if (valicheck.Length > 0)
            {
                if (add)
                {
                    // Adding may duplicate an entry, e.g. "value-unit" plus "value" gives
                    // "value-unit-value", which the Distinct step below folds back to
                    // "value-unit".
                    ValiCheck = ValiCheck + "-" + valicheck;
                }
                else
                {
                    // Removal strips "-name", then "name-", then the bare name. For example,
                    // "value-unit" minus "unit" loses "-unit" and leaves "value"; minus "value"
                    // loses "value-" and leaves "unit"; a lone "value" becomes empty.
                    ValiCheck = ValiCheck.Replace(("-" + valicheck), "").Replace((valicheck + "-"), "").Replace(valicheck, "");
                }
            }

            // Distinct keeps the first occurrence of each entry, in its original order, before the
            // entries are joined back with '-'.
            var ValiCheckArray = ValiCheck.Split('-').Distinct().ToArray();
            string joinedChecks = string.Join("-", ValiCheckArray);

            if (this.CurrentContentControl != null)
            {
                ValiManager.UpdateVali(CurrentDocument, this.CurrentContentControl, this.CurrentVali, CurrentTextVali, Tag[2], joinedChecks, roundoff, Convert.ToInt32(Tag[5]));
                // A worker caller passes isThread true and leaves this step to
                // UpdateVali_ThreadComplete, because the check box must be read on the UI thread.
                if (isThread == false)
                {
                    if (chkUnlockVali.IsChecked == true)
                    {
                        CurrentContentControl.LockContents = false;
                    }
                }
            }
        }

        /// <summary>
        /// Raises the decimals box by one while the value part is shown. The new text fires
        /// ValiRoundOff_TextChanged, which does the render. Values up to 20 are raised, so the
        /// highest the button reaches is 21.
        /// </summary>
        private void Increase_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.chkValue.IsChecked.GetValueOrDefault())
            {
                int parseval = 0;

                if (int.TryParse(ValiRoundOff.Text, out parseval) && parseval <= 20)
                {
                    this.ValiRoundOff.Text = (parseval + 1).ToString();
                }
            }

            return;
        }

        /// <summary>
        /// Lowers the box by one, stopping at 0. Text that isn't a number is left as it is.
        /// </summary>
        private void Decrease_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.chkValue.IsChecked.GetValueOrDefault())
            {
                int parseval = 0;

                if (int.TryParse(ValiRoundOff.Text, out parseval) && parseval > 0)
                {
                    this.ValiRoundOff.Text = (parseval - 1).ToString();
                }
            }
        }

        private void OpenValiLink(object sender, System.Windows.RoutedEventArgs e)
        {
            RalbedorHelper.OpenLink(ValiLinkURL);
        }

        private void UniqueName_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.AlertFunction())
            {
                this.chkUniqueName.Checked -= new System.Windows.RoutedEventHandler(this.UniqueName_Checked);
                this.chkUniqueName.IsChecked = true;
                this.chkUniqueName.Checked += new System.Windows.RoutedEventHandler(this.UniqueName_Checked);
            }
            else
            {
                this.UpdateVali("uniquename", false);
            }
        }

        private void ShortName_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.AlertFunction())
            {
                this.chkShortName.Checked -= new System.Windows.RoutedEventHandler(this.ShortName_Checked);
                this.chkShortName.IsChecked = true;
                this.chkShortName.Checked += new System.Windows.RoutedEventHandler(this.ShortName_Checked);
            }
            else
            {
                this.UpdateVali("shortname", false);
            }
        }

        private void Formula_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.AlertFunction())
            {
                this.chkFormula.Checked -= new System.Windows.RoutedEventHandler(this.Formula_Checked);
                this.chkFormula.IsChecked = true;
                this.chkFormula.Checked += new System.Windows.RoutedEventHandler(this.Formula_Checked);
            }
            else
            {
                this.UpdateVali("formula", false);
            }
        }

        private void Unit_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.AlertFunction())
            {
                this.chkUnit.Checked -= new System.Windows.RoutedEventHandler(this.Unit_Checked);
                this.chkUnit.IsChecked = true;
                this.chkUnit.Checked += new System.Windows.RoutedEventHandler(this.Unit_Checked);
            }
            else
            {
                this.UpdateVali("unit", false);
            }
        }

        /// <summary>
        /// Switches the field to a budget table: budget options on, value options off. TableLevel's
        /// handler is detached so the level written back after insertion doesn't start a second
        /// render; BudgetOption_ThreadComplete reattaches it.
        /// </summary>
        private void Budget_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ResetBudgetCheckBoxes(true);
            this.ResetValueCheckBoxes(false);
            this.TableLevel.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);

            this.ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");

            // Both check states are read here on the UI thread and handed to the worker, which
            // must not touch WPF controls.
            var details = new UpdateTableInfo
            {
                marginChecked = this.chkshowmargins.IsChecked.Value,
                worstCasesChecked = this.chkshowworstcases.IsChecked.Value
            };

            // Run a new long computation in a thread.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.BudgetOption_Thread), details);
        }

        /// <summary>
        /// Worker: builds the table through ValiManager, logs any failure, and Sends the completion
        /// back to the UI thread either way.
        /// </summary>
        private void BudgetOption_Thread(object state)
        {
            UpdateTableInfo info = (UpdateTableInfo)state;

            try
            {
                ValiManager.InsertBudgetTable(CurrentContentControl, CurrentVali, info.marginChecked, info.worstCasesChecked);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(BudgetOption_ThreadComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Runs on the UI thread. It copies tag field 5 into TableLevel while its handler is still
        /// detached, then reattaches the handler and hides the loader. With no current control it
        /// only logs.
        /// </summary>
        private void BudgetOption_ThreadComplete(object state)
        {
            if (CurrentContentControl == null)
            {
                LoggingManager.Log.Debug("cc is null");
            }
            else
            {
                var tags = CurrentContentControl.Tag.Split(':');

                TableLevel.Text = tags[5];
            }
            this.TableLevel.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);

            this.ParentPanel.ParentPanel.ShowLoader(false);
        }

        private void Budget_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the reference only when the vali has reference text. Otherwise it prompts and
        /// clears the box with Reference_Unchecked detached, so the revert neither runs the
        /// last-option test nor rewrites the tag.
        /// </summary>
        private void Reference_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(this.CurrentVali.reference))
            {
                RalbedorHelper.ShowPromptMessage("There is no reference text to display");
                this.chkReference.Unchecked -= new System.Windows.RoutedEventHandler(this.Reference_Unchecked);
                this.chkReference.IsChecked = false;
                this.chkReference.Unchecked += new System.Windows.RoutedEventHandler(this.Reference_Unchecked);
            }
            else
            {
                this.UpdateVali("reference", true);
            }
        }

        private void Reference_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.AlertFunction())
            {
                this.chkReference.Checked -= new System.Windows.RoutedEventHandler(this.Reference_Checked);
                this.chkReference.IsChecked = true;
                this.chkReference.Checked += new System.Windows.RoutedEventHandler(this.Reference_Checked);
            }
            else
            {
                this.UpdateVali("reference", false);
            }
        }

        private void Description_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdateVali("description", true);
        }

        private void Description_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.AlertFunction())
            {
                this.chkDescription.Checked -= new System.Windows.RoutedEventHandler(this.Description_Checked);
                this.chkDescription.IsChecked = true;
                this.chkDescription.Checked += new System.Windows.RoutedEventHandler(this.Description_Checked);
            }
            else
            {
                this.UpdateVali("description", false);
            }
        }

        private void ValueOption_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Returns while chkshowmargins is still null, so ResetBudgetCheckBoxes below never
            // touches an unassigned field.
            if (this.chkshowmargins == null)
            {
                return;
            }

            this.ResetBudgetCheckBoxes(false);
            this.ResetValueCheckBoxes(true);
            // The value boxes are not loaded for a budget or chart field, so the field's own checks
            // are read from its tag (without the budget's choices) and passed to the worker; value
            // and unit when it has none.
            var check = string.Join("-", this.CurrentContentControl.Tag.Split(':')[3].Split('-').Where(c => c != "showmargins" && c != "showworstcases"));
            // Only the check string reaches the worker. For example, "showmargins-showworstcases"
            // filters to empty and is sent as "value-unit", while "formula-showmargins" is sent as
            // "formula".
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.ValueOption_Thread), check.Length > 0 ? check : "value-unit");
        }

        /// <summary>
        /// Rebuilds the field as a plain value. It writes a fresh "valivalue" tag for the same id
        /// with rounding 2 and resets roundoff to match. It then moves the selection one character,
        /// unlocks and clears the control, reloads the vali from the cache, and renders with the
        /// checks from ValueOption_Checked.
        /// </summary>
        private void ValueOption_Thread(object state)
        {
            string checks = (string)state;

            try
            {
                this.CurrentContentControl.Tag = ValiManager.GetNewValiTag(CurrentVali.id.ToString(), "valivalue", string.Empty, 2.ToString());
                roundoff = 2;

                // Read from the freshly written tag and passed to UpdateVali in the rounding slot.
                var level = Convert.ToInt32(CurrentContentControl.Tag.Split(':')[4]);

                if (this.CurrentContentControl != null)
                {
                    var currentContentControl = CurrentContentControl;

                    Selection selection = Globals.ThisAddIn.Application.Selection;

                    selection.Move(WdUnits.wdCharacter, 1);
                    CurrentContentControl.LockContents = false;

                    RalbedorHelper.ClearContentControl(currentContentControl, true);
                    // Reassigning the same non-null control leaves CurrentVali and CurrentTextVali
                    // in place; they are reloaded just below.
                    this.CurrentContentControl = currentContentControl;

                    var Tag = currentContentControl.Tag.Split(':');

                    // Kind "textvali" reloads CurrentTextVali; any other kind reloads CurrentVali.
                    if (Tag[2] != "textvali")
                    {
                        this.CurrentVali = RalbedorCacheManager.GetVali(Tag[1]);
                    }
                    if (Tag[2].Equals("textvali"))
                    {
                        this.CurrentTextVali = RalbedorCacheManager.GetTextVali(Tag[1]);
                    }

                    ValiManager.UpdateVali(CurrentDocument, this.CurrentContentControl, this.CurrentVali, CurrentTextVali, "valivalue", checks, level, Convert.ToInt32(Tag[5]));
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            // The check string goes back with the completion, even if the render failed, so the UI
            // thread can tick the matching boxes.
            SynchronizationContext.Send(new SendOrPostCallback(ValueOption_ThreadComplete), checks);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// The value handlers are detached while the boxes are set, so ticking them doesn't call
        /// UpdateVali once per box.
        /// </summary>
        private void ValueOption_ThreadComplete(object state)
        {
            string checks = (string)state;

            this.UnbindValueEvents();
            this.CheckCheckBoxes(checks);
            this.BindValueEvents();
        }

        /// <summary>
        /// Each box is set to true or false, so options missing from the string are cleared.
        /// Matching is by substring, so "margins" would also match "showmargins"; the string from
        /// ValueOption_Checked has the budget entries removed first.
        /// </summary>
        private void CheckCheckBoxes(string checks)
        {
            this.chkDescription.IsChecked = checks.Contains("description");
            this.chkReference.IsChecked = checks.Contains("reference");
            this.chkMargin.IsChecked = checks.Contains("margins");
            this.chkUnit.IsChecked = checks.Contains("unit");
            this.chkValue.IsChecked = checks.Contains("value");
            this.chkFormula.IsChecked = checks.Contains("formula");
            this.chkUniqueName.IsChecked = checks.Contains("uniquename");
            this.chkShortName.IsChecked = checks.Contains("shortname");
        }

        /// <summary>
        /// Covers seven value-display boxes plus chkshowmargins. chkMargin and chkshowworstcases
        /// are handled in UnbindEvents and BindEvents.
        /// </summary>
        private void UnbindValueEvents()
        {
            this.chkUniqueName.Checked -= new System.Windows.RoutedEventHandler(this.UniqueName_Checked);
            this.chkUniqueName.Unchecked -= new System.Windows.RoutedEventHandler(this.UniqueName_Unchecked);
            this.chkShortName.Checked -= new System.Windows.RoutedEventHandler(this.ShortName_Checked);
            this.chkShortName.Unchecked -= new System.Windows.RoutedEventHandler(this.ShortName_Unchecked);
            this.chkFormula.Checked -= new System.Windows.RoutedEventHandler(this.Formula_Checked);
            this.chkFormula.Unchecked -= new System.Windows.RoutedEventHandler(this.Formula_Unchecked);
            this.chkValue.Checked -= new System.Windows.RoutedEventHandler(this.Value_Checked);
            this.chkValue.Unchecked -= new System.Windows.RoutedEventHandler(this.Value_Unchecked);
            this.chkUnit.Checked -= new System.Windows.RoutedEventHandler(this.Unit_Checked);
            this.chkUnit.Unchecked -= new System.Windows.RoutedEventHandler(this.Unit_Unchecked);
            this.chkshowmargins.Checked -= new System.Windows.RoutedEventHandler(this.ShowMargins_Checked);
            this.chkshowmargins.Unchecked -= new System.Windows.RoutedEventHandler(this.ShowMargins_Unchecked);
            this.chkReference.Checked -= new System.Windows.RoutedEventHandler(this.Reference_Checked);
            this.chkReference.Unchecked -= new System.Windows.RoutedEventHandler(this.Reference_Unchecked);
            this.chkDescription.Checked -= new System.Windows.RoutedEventHandler(this.Description_Checked);
            this.chkDescription.Unchecked -= new System.Windows.RoutedEventHandler(this.Description_Unchecked);
        }

        /// <summary>
        /// Mirror of UnbindValueEvents, attaching the same handlers.
        /// </summary>
        private void BindValueEvents()
        {
            this.chkUniqueName.Checked += new System.Windows.RoutedEventHandler(this.UniqueName_Checked);
            this.chkUniqueName.Unchecked += new System.Windows.RoutedEventHandler(this.UniqueName_Unchecked);
            this.chkShortName.Checked += new System.Windows.RoutedEventHandler(this.ShortName_Checked);
            this.chkShortName.Unchecked += new System.Windows.RoutedEventHandler(this.ShortName_Unchecked);
            this.chkFormula.Checked += new System.Windows.RoutedEventHandler(this.Formula_Checked);
            this.chkFormula.Unchecked += new System.Windows.RoutedEventHandler(this.Formula_Unchecked);
            this.chkValue.Checked += new System.Windows.RoutedEventHandler(this.Value_Checked);
            this.chkValue.Unchecked += new System.Windows.RoutedEventHandler(this.Value_Unchecked);
            this.chkUnit.Checked += new System.Windows.RoutedEventHandler(this.Unit_Checked);
            this.chkUnit.Unchecked += new System.Windows.RoutedEventHandler(this.Unit_Unchecked);
            this.chkshowmargins.Checked += new System.Windows.RoutedEventHandler(this.ShowMargins_Checked);
            this.chkshowmargins.Unchecked += new System.Windows.RoutedEventHandler(this.ShowMargins_Unchecked);
            this.chkReference.Checked += new System.Windows.RoutedEventHandler(this.Reference_Checked);
            this.chkReference.Unchecked += new System.Windows.RoutedEventHandler(this.Reference_Unchecked);
            this.chkDescription.Checked += new System.Windows.RoutedEventHandler(this.Description_Checked);
            this.chkDescription.Unchecked += new System.Windows.RoutedEventHandler(this.Description_Unchecked);
        }

        /// <summary>
        /// Builds a dash-joined list of the ticked options in a fixed order, each followed by '-'.
        /// With uniquename and value ticked this gives "uniquename-value-"; its empty last part
        /// survives Distinct, so the result keeps the trailing dash.
        /// </summary>
        private string GetValichecks()
        {
            string checks = null;

            if (this.chkUniqueName.IsChecked.Value)
            {
                checks = checks + "uniquename-";
            }
            if (this.chkShortName.IsChecked.Value)
            {
                checks = checks + "shortname-";
            }
            if (this.chkFormula.IsChecked.Value)
            {
                checks = checks + "formula-";
            }
            if (this.chkValue.IsChecked.Value)
            {
                checks = checks + "value-";
            }
            if (this.chkUnit.IsChecked.Value)
            {
                checks = checks + "unit-";
            }
            if (this.chkMargin.IsChecked.Value)
            {
                checks = checks + "margins-";
            }
            if (this.chkReference.IsChecked.Value)
            {
                checks = checks + "reference-";
            }
            if (this.chkDescription.IsChecked.Value)
            {
                checks = checks + "description-";
            }

            var distinctChecks = checks.Split('-').Distinct().ToArray();
            return string.Join("-", distinctChecks);
        }

        private void ValueOption_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Do nothing
        }

        /// <summary>
        /// The show-margin and worst-case toggles share one path: loader on, then UpdateVali_Thread
        /// adds or removes the entry in tag field 3 on a worker.
        /// </summary>
        private void ShowMargins_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            var details = new UpdateDetails
            {
                operationString = "showmargins",
                addOperation = true
            };

            // Run a new long computation in a thread.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.UpdateVali_Thread), details);
        }

        private void ShowMargins_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            var details = new UpdateDetails
            {
                operationString = "showmargins",
                addOperation = false
            };

            // Run a new long computation in a thread.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.UpdateVali_Thread), details);
        }

        /// <summary>
        /// Same path as the show-margin toggle, with "showworstcases" as the entry.
        /// </summary>
        private void ShowWorstCases_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            var details = new UpdateDetails
            {
                operationString = "showworstcases",
                addOperation = true
            };

            // Run a new long computation in a thread.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.UpdateVali_Thread), details);
        }

        private void ShowWorstCases_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            var details = new UpdateDetails
            {
                operationString = "showworstcases",
                addOperation = false
            };

            // Run a new long computation in a thread.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.UpdateVali_Thread), details);
        }

        /// <summary>
        /// Accepts a level from 0 to the table depth in tag field 6. With depth 3, texts "0" to "3"
        /// start a render, while "5" or "x" put field 5's level back into the box with the handler
        /// detached. Tags with fewer than seven fields are ignored.
        /// </summary>
        private void TableLevel_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var tags = this.CurrentContentControl.Tag.Split(':');

            if (tags.Count() <= 6)
            {
                return;
            }

            int parseval = 0;
            int depth = 0;

            int.TryParse(tags[6], out depth);

            if (int.TryParse(TableLevel.Text, out parseval) && parseval >= 0 && parseval <= depth)
            {
                // Kept in a field because the worker reads the level from budgetTableLevel.
                this.budgetTableLevel = parseval;

                this.ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");

                // Run a new long computation in a thread.
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.TableLevel_Changed), parseval);
            }
            else
            {
                this.TableLevel.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);
                TableLevel.Text = tags[5];
                this.TableLevel.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);
            }
        }

        /// <summary>
        /// Re-renders with the tag's own kind, checks and field 4 in the rounding slot, but takes
        /// the level from budgetTableLevel instead of field 5. InsertionComplete hides the loader
        /// afterwards.
        /// </summary>
        private void TableLevel_Changed(object state)
        {
            try
            {
                int level = (int)state;

                var Tag = this.CurrentContentControl.Tag.Split(':');
                ValiManager.UpdateVali(CurrentDocument, this.CurrentContentControl, this.CurrentVali, CurrentTextVali, Tag[2], Tag[3], Convert.ToInt32(Tag[4]), this.budgetTableLevel);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Budget mode only. Raises the box by one, up to the depth in tag field 6, with
        /// TableLevel_TextChanged detached, so the button shows a new number without rendering the
        /// table.
        /// </summary>
        private void LevelIncrease_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (!this.rdBudget.IsChecked.GetValueOrDefault())
                {
                    return;
                }

                var tags = this.CurrentContentControl.Tag.Split(':');

                if (tags.Count() <= 6)
                {
                    return;
                }

                int parseval = 0;
                int depth = 0;

                int.TryParse(tags[6], out depth);

                if (int.TryParse(TableLevel.Text, out parseval) && parseval < depth)
                {
                    this.TableLevel.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);
                    TableLevel.Text = (parseval + 1).ToString();
                    this.TableLevel.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Lowers the box by one, down to 0, without a depth check; the render handler is also
        /// detached here.
        /// </summary>
        private void LevelDecrease_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!this.rdBudget.IsChecked.GetValueOrDefault())
            {
                return;
            }

            int parseval = 0;

            try
            {
                if (int.TryParse(TableLevel.Text, out parseval) && parseval > 0)
                {
                    this.TableLevel.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);
                    TableLevel.Text = (parseval - 1).ToString();
                    this.TableLevel.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.TableLevel_TextChanged);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Finishes the same way as the Done button. Done_Click doesn't use its arguments, so nulls
        /// are passed.
        /// </summary>
        public void CloseValiEditor(object sender, System.Windows.RoutedEventArgs e)
        {
            Done_Click(null, null);
        }

        /// <summary>
        /// Charts are inserted on the UI thread without the loader, and both option groups stay
        /// disabled while a chart is shown.
        /// </summary>
        private void BreakDownChart_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ResetBudgetCheckBoxes(false);
            this.ResetValueCheckBoxes(false);

            ValiManager.InsertBreakDownChart(CurrentContentControl, CurrentVali);
        }

        private void BreakDownChart_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        private void HistoryChart_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ResetBudgetCheckBoxes(false);
            this.ResetValueCheckBoxes(false);

            ValiManager.InsertHistoryChart(CurrentContentControl, CurrentVali);
        }

        private void HistoryChart_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Only a field that contains a Word table is unlocked; other fields keep their lock.
        /// </summary>
        private void UnlockTable_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (CurrentContentControl.Range.Tables.Count > 0)
            {
                CurrentContentControl.LockContents = false;

                // Exit edit mode. This allows the user to click on table cells.
                System.Windows.Forms.SendKeys.Send("{F10}");
                System.Windows.Forms.SendKeys.Send("{Esc}");
            }
        }

        /// <summary>
        /// Relocking a table field re-renders it from its tag on a worker, which sets LockContents
        /// back to true afterwards. Fields without a table are left alone.
        /// </summary>
        private void UnlockTable_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (CurrentContentControl.Range.Tables.Count > 0)
            {
                this.ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");

                // Run a new long computation in a thread.
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.Table_Unchecked));
            }
        }

        /// <summary>
        /// Shared completion for the table-level and relock workers; it only hides the loader.
        /// </summary>
        private void InsertionComplete(object state)
        {
            this.ParentPanel.ParentPanel.ShowLoader(false);
        }

        /// <summary>
        /// Renders with the kind forced to "valibudget", the tag's checks, roundoff and the level
        /// from field 5. The lock is set even if the render failed, before InsertionComplete runs
        /// on the UI thread.
        /// </summary>
        private void Table_Unchecked(object state)
        {
            try
            {
                var Tag = CurrentContentControl.Tag.Split(':');
                ValiManager.UpdateVali(CurrentDocument, this.CurrentContentControl, this.CurrentVali, CurrentTextVali, "valibudget", Tag[3], roundoff, Convert.ToInt32(Tag[5]));
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }

            CurrentContentControl.LockContents = true;
            SynchronizationContext.Send(new SendOrPostCallback(InsertionComplete), null);
            SynchronizationContext.OperationCompleted();
        }

        /// <summary>
        /// Unlocking and relocking here act directly on the Word control, with no re-render.
        /// </summary>
        private void UnlockVali_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            CurrentContentControl.LockContents = false;
        }

        private void UnlockVali_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            CurrentContentControl.LockContents = true;
        }

        /// <summary>
        /// Margins is a value option rendered on the UI thread, separate from the budget's
        /// show-margin toggle. Its unchecked path has no last-option guard, since AlertFunction
        /// doesn't count it.
        /// </summary>
        private void Margin_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdateVali("margins", true);
        }

        private void Margin_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdateVali("margins", false);
        }

        /// <summary>
        /// Stores the separator in tag field 7 and the field-code format in field 8, then
        /// re-renders with the checks unchanged; the tag must already have at least nine fields. An
        /// empty box means "=". A colon is stored as "cl", because a literal ':' would split the
        /// tag into extra fields on the next Split(':').
        /// </summary>
        private void SavePreference(object sender, System.Windows.RoutedEventArgs e)
        {
            string separator = separaerField.Text != "" ? separaerField.Text:"=";
            string fieldCodeFormat = GetFormatCode();
            var Tag = CurrentContentControl.Tag.Split(':');
            Tag[7] = separator == ":" ? "cl": separator;
            Tag[8] = fieldCodeFormat;

            CurrentContentControl.Tag = string.Join(":",Tag);
            UpdateVali("", true);
        }

        /// <summary>
        /// Quotes give "1", brackets give "2", and anything else gives "0".
        /// </summary>
        private string GetFormatCode()
        {
            if (rbFieldQuotes.IsChecked.Value)
            {
                return "1";
            }
            if (rbFieldBracket.IsChecked.Value)
            {
                return "2";
            }
            return "0";
        }
    }
}
