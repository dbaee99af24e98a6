/*
 * Edits one analysis block, a table or a chart, that sits inside a Word content control whose Tag
 * holds colon-separated settings. Checkboxes, radio buttons, the chart-type combo and the
 * table-level box read that Tag and call TableManager or ChartManager to redraw the block in the
 * document. Chart handlers also write a rebuilt Tag back. Margin and worst-case toggles redraw the
 * table on a thread-pool thread while the parent panel shows a loader, and the captured
 * SynchronizationContext hides the loader on the original thread. Handlers read
 * CurrentContentControl.Tag directly, so the control and CurrentBlock are set before BindEvents
 * lets them fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;
using Ralbedor.DataAccess.Domain;
using System.Threading;
using FenreNia.Helpers;
using Ralbedor.DataAccess;
using System.Windows.Media.Animation;
using Ralbedor.Common;
using Ralbedor.Services;


namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for AnalysisDisplayEditor.xaml
    /// </summary>
    public partial class AnalysisDisplayEditor : UserControl
    {
        /// <summary>
        /// Captured in the constructor and used by Update to run UpdateDone on the creating thread;
        /// if no context is current at construction, it stays null.
        /// </summary>
        protected SynchronizationContext SynchronizationContext { get; set; }
        /// <summary>
        /// Holds the last level accepted by TableLevel_TextChanged; the checkbox path reads
        /// ControlTableLevel from the Tag instead.
        /// </summary>
        private int tablelevel = 0;
        public AnalysisDisplayEditor()
        {
            InitializeComponent();

            // Lets the XAML bind to this control's own properties, such as AllChartTypes.
            this.DataContext = this;

            SynchronizationContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Reads Tag field index 4 as the table level, so "table_detail:6_2000:1:1:0:0:6" yields 0;
        /// an empty Tag or fewer than five fields yields 0, and a non-numeric field makes
        /// Convert.ToInt32 throw.
        /// </summary>
        int ControlTableLevel { 
            get {
                var value = 0;
                if (!string.IsNullOrWhiteSpace(CurrentContentControl.Tag))
                {
                    string[] dt = CurrentContentControl.Tag.Split(':');
                    if (dt.Length >= 5)
                    {
                        value = Convert.ToInt32(dt[4]);
                    }
                }
                return value;
            }
        }
        /// <summary>
        /// Walks three ParentPanel links up to the task pane's Word document; every redraw call
        /// passes this document.
        /// </summary>
        private Word.Document CurrentDocument
        {
            get
            {
                return ParentPanel.ParentPanel.ParentPanel.RalbedorTaskPaneDoc;
            }
        }
        public AnalysisDetail analysis { get; set; }

        public Block CurrentBlock { get; set; }

        public RalbedorProjectPanel ParentPanel { get; set; }

        Word.ContentControl _currentContentControl;
        /// <summary>
        /// Assigning null also clears CurrentBlock, so the block never outlives its content control
        /// here.
        /// </summary>
        public Word.ContentControl CurrentContentControl {
            get
            {
                return _currentContentControl;
            }
            set
            {
                _currentContentControl = value;

                if(_currentContentControl == null)
                {
                    CurrentBlock = null;
                }
            }
        }

        public string BlockLinkURL
        {
            get
            {
                // Built from analysis.id only while a block is selected; with no block it returns
                // an empty string.
                if (CurrentBlock != null) return "https://" + RalbedorServicesManager.DOMAIN + "/analysis/" + analysis.id;
                else return string.Empty;
            }
        }

        public List<ChartTypes> AllChartTypes
        {
            get
            {
                // Builds a new list on each read.
                return ChartTypes.GetChartTypes();
            }
        }

        

        /// <summary>
        /// Method to bind events for the interface changes on an AnalysisDisplayEditor
        /// </summary>
        public void BindEvents()
        {
            // Each call adds the handlers again, so calling BindEvents twice without UnbindEvents
            // makes every handler run twice per event.
            this.chkIncludeMargins.Checked += new RoutedEventHandler(IncludeMargins_Checked);
            this.chkIncludeMargins.Unchecked += new RoutedEventHandler(IncludeMargins_Unchecked);

            this.chkIncludeWorstCases.Checked += new RoutedEventHandler(IncludeWorstCase_Checked);
            this.chkIncludeWorstCases.Unchecked += new RoutedEventHandler(IncludeWorstCase_Unchecked);

            this.chkDoughnut.Checked += new System.Windows.RoutedEventHandler(Doughnut_Checked);
            this.chkDoughnut.Unchecked += new System.Windows.RoutedEventHandler(Doughnut_Unchecked);

            this.chkSlice.Checked += new System.Windows.RoutedEventHandler(Slice_Checked);
            this.chkSlice.Unchecked += new System.Windows.RoutedEventHandler(Slice_Unchecked);

            this.chkLabels.Checked += new System.Windows.RoutedEventHandler(Labels_Checked);
            this.chkLabels.Unchecked += new System.Windows.RoutedEventHandler(Labels_Unchecked);

            this.rdVertical.Checked += new System.Windows.RoutedEventHandler(BarVertical_Checked);
            this.rdVertical.Unchecked += new System.Windows.RoutedEventHandler(BarVertical_Unchecked);
            
            this.rdHorizontal.Checked += new System.Windows.RoutedEventHandler(BarHorizontal_Checked);
            this.rdHorizontal.Unchecked += new System.Windows.RoutedEventHandler(BarHorizontal_Unchecked);

            // The rounding buttons only change this box's text, so table-level redraws all come
            // through this TextChanged handler.
            this.TableLevel.TextChanged += new System.Windows.Controls.TextChangedEventHandler(TableLevel_TextChanged);
            this.btnRoundingUp.Click += new System.Windows.RoutedEventHandler(Increase_Click);
            this.btnRoundingDown.Click += new System.Windows.RoutedEventHandler(Decrease_Click);

            this.cmbChartType.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(cmbChartType_Changed);
            this.chkLegend.Checked += new System.Windows.RoutedEventHandler(Legend_Checked);
            this.chkLegend.Unchecked += new System.Windows.RoutedEventHandler(Legend_Unchecked);

            this.chkUnlockTable.Checked += new System.Windows.RoutedEventHandler(UnlockTable_Checked);
            this.chkUnlockTable.Unchecked += new System.Windows.RoutedEventHandler(UnlockTable_Unchecked);
        }

        /// <summary>
        /// Method to unbind events from an AnalysisDisplayEditor
        /// </summary>
        public void UnbindEvents()
        {
            // Removal works with new delegate instances because delegates to the same method on
            // the same target compare equal.
            this.chkIncludeMargins.Checked -= new RoutedEventHandler(IncludeMargins_Checked);
            this.chkIncludeMargins.Unchecked -= new RoutedEventHandler(IncludeMargins_Unchecked);

            this.chkIncludeWorstCases.Checked -= new RoutedEventHandler(IncludeWorstCase_Checked);
            this.chkIncludeWorstCases.Unchecked -= new RoutedEventHandler(IncludeWorstCase_Unchecked);

            this.chkDoughnut.Checked -= new System.Windows.RoutedEventHandler(Doughnut_Checked);
            this.chkDoughnut.Unchecked -= new System.Windows.RoutedEventHandler(Doughnut_Unchecked);

            this.chkSlice.Checked -= new System.Windows.RoutedEventHandler(Slice_Checked);
            this.chkSlice.Unchecked -= new System.Windows.RoutedEventHandler(Slice_Unchecked);

            this.chkLabels.Checked -= new System.Windows.RoutedEventHandler(Labels_Checked);
            this.chkLabels.Unchecked -= new System.Windows.RoutedEventHandler(Labels_Unchecked);

            this.rdVertical.Checked -= new System.Windows.RoutedEventHandler(BarVertical_Checked);
            this.rdVertical.Unchecked -= new System.Windows.RoutedEventHandler(BarVertical_Unchecked);

            this.rdHorizontal.Checked -= new System.Windows.RoutedEventHandler(BarHorizontal_Checked);
            this.rdHorizontal.Unchecked -= new System.Windows.RoutedEventHandler(BarHorizontal_Unchecked);

            this.TableLevel.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(TableLevel_TextChanged);
            this.btnRoundingUp.Click -= new System.Windows.RoutedEventHandler(Increase_Click);
            this.btnRoundingDown.Click -= new System.Windows.RoutedEventHandler(Decrease_Click);

            this.cmbChartType.SelectionChanged -= new System.Windows.Controls.SelectionChangedEventHandler(cmbChartType_Changed);
            this.chkLegend.Checked -= new System.Windows.RoutedEventHandler(Legend_Checked);
            this.chkLegend.Unchecked -= new System.Windows.RoutedEventHandler(Legend_Unchecked);

            this.chkUnlockTable.Checked -= new System.Windows.RoutedEventHandler(UnlockTable_Checked);
            this.chkUnlockTable.Unchecked -= new System.Windows.RoutedEventHandler(UnlockTable_Unchecked);
        }

        #region CheckBox Changed & RadioButton Changed
        private void Done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the User click on the done button we must ensure that is no longer editable;
                if (this.chkUnlockTable.IsChecked == true)
                {
                    // Unchecking raises UnlockTable_Unchecked while events are bound, which
                    // refreshes and relocks the table before the selection moves.
                    this.chkUnlockTable.IsChecked = false;
                }
                // Selection handling runs only when the parent panel accepts the control's Tag.
                if (ParentPanel.CheckTag(CurrentContentControl))
                {

                    var application = Globals.ThisAddIn.Application;
                    Word.Selection currentSelection = application.Selection;
                    var charactersToMove = 0;

                    // If the selection ends past the control, the negative difference moves it
                    // back to the control's end; if it ends before the control's start, it moves
                    // forward to the start.
                    if (application.Selection.End > CurrentContentControl.Range.End)
                    {
                        currentSelection.Move(Word.WdUnits.wdCharacter, CurrentContentControl.Range.End - application.Selection.End);
                    }
                    else
                    {
                        if(CurrentContentControl.Range.Start > application.Selection.End)
                            application.Selection.Move(Word.WdUnits.wdCharacter, CurrentContentControl.Range.Start - application.Selection.End);
                    }
                    // Then moves past the control. With range end 120 and selection end 100,
                    // charactersToMove is 21 and the selection lands one character after the end. When the
                    // selection already sits at the end, it moves just 1.
                    charactersToMove = CurrentContentControl.Range.End - application.Selection.End;
                    // A difference of zero or less still moves one character, so the selection
                    // always leaves the control.
                    charactersToMove = (charactersToMove > 0 ? charactersToMove + 1 : 1);
                    //this is an extra line to ensure that we get the snapshot divided from the next control.
                    if (CurrentBlock.block_type == Convert.ToInt32(BLOCK_TYPES.TABLE))
                    {
                        charactersToMove += 1;
                    }
                    currentSelection.Move(Word.WdUnits.wdCharacter, charactersToMove);

                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the finally block still sends the keystrokes.
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
            finally
            {
                //Because of the word limitations is not possible to detect this key from the started events.
                System.Windows.Forms.SendKeys.Send("{F10}");
               
                // F10 is sent before Esc, on both success and failure.
                System.Windows.Forms.SendKeys.Send("{Esc}");

            }
        }

        void IncludeMargins_Checked(object sender, RoutedEventArgs e)
        {
            UpdateTableThread();
        }

        /// <summary>
        /// Copies the checkbox states into UpdateTableInfo on the UI thread, because WPF controls
        /// throw when read from another thread.
        /// </summary>
        void UpdateTableThread() {
            // Shown before the work is queued; UpdateDone hides it after the redraw finishes or
            // fails.
            ParentPanel.ParentPanel.ShowLoader(true, "Please do not work\n while updating");
            UpdateTableInfo updateTableInfo = new UpdateTableInfo
            {
                marginChecked = this.chkIncludeMargins.IsChecked.GetValueOrDefault(),
                worstCasesChecked = this.chkIncludeWorstCases.IsChecked.GetValueOrDefault()
            };
            ThreadPool.QueueUserWorkItem(new WaitCallback(Update), updateTableInfo);
        }

        void IncludeWorstCase_Checked(object sender, RoutedEventArgs e)
        {
            UpdateTableThread();
        }

        /// <summary>
        /// Runs on a thread-pool thread. ControlTableLevel reads the Word content control's Tag
        /// from here, not from the UI thread.
        /// </summary>
        void Update(object state) {
            try
            {
                UpdateTableInfo updateTableInfo = (UpdateTableInfo)state;
                UpdateTable(updateTableInfo.marginChecked, updateTableInfo.worstCasesChecked, ControlTableLevel);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }

            // Send waits until UpdateDone has run on the captured context. Because it follows the
            // catch, the loader is hidden even when UpdateTable throws.
            SynchronizationContext.Send(new SendOrPostCallback(UpdateDone), null);

            SynchronizationContext.OperationCompleted();
        }

        void UpdateDone(object state)
        {
            ParentPanel.ParentPanel.ShowLoader(false, null);
        }

        void IncludeMargins_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateTableThread();
        }

        void IncludeWorstCase_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateTableThread();
        }

        //This method replace the content of the selected block with up-dated values;
        private void UpdateTable(bool showMargins, bool includeWorstCase, int tablelevel) {
            // With no content control selected, the call does nothing.
            if (CurrentContentControl != null)
            {
                TableManager.UpdateTableBlock(CurrentDocument, CurrentContentControl, CurrentBlock, showMargins, includeWorstCase, tablelevel);
            }
        }
        #endregion

        #region Link methods

        private void OpenBlockLink(object sender, RoutedEventArgs e)
        {
            RalbedorHelper.OpenLink(BlockLinkURL);
        }

        #endregion

        #region Chart Related Methods

        private void Doughnut_Checked(object sender, RoutedEventArgs e)
        {
            UpdateChart("doughnut",true);
        }

        private void Doughnut_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateChart("doughnut", false);
        }

        private void Slice_Checked(object sender, RoutedEventArgs e)
        {
            UpdateChart("slice",true);
        }

        private void Slice_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateChart("slice", false);
        }

        private void Labels_Checked(object sender, RoutedEventArgs e)
        {
            UpdateChart("labels", true);
        }

        private void Labels_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateChart("labels", false);
        }


        /// <summary>
        /// Method to updated a chart based on the value that must be added or not and the tag part to be posible to identified 
        /// </summary>
        /// <param name="chartcheck"></param>
        /// <param name="add"></param>
        void UpdateChart(string chartcheck, bool add)
        {
            // The Tag needs at least eight fields. Index 1 is split on "_" into the two values
            // passed to GetBlockTag, index 6 is passed through unchanged, and index 7 holds
            // dash-joined options.
            string[] dt = CurrentContentControl.Tag.Split(':');
            var pretag = CurrentContentControl.Tag.Split(':')[7];
            if (add)
            {
                pretag += "-" + chartcheck;
            }
            else
            {
                // Removing "labels" from "legend-labels" strips "-labels" and leaves "legend";
                // removing it from "labels-legend" strips "labels-" and leaves "legend".
                pretag = pretag.Replace("-" + chartcheck, "").Replace(chartcheck + "-", "").Replace(chartcheck, "");
            }
            //We should ensure that we take the distinct values for the pretag;

            var options = string.Join("-",pretag.Split('-').Distinct().ToArray());

            if (CurrentContentControl != null)
            {
                // The redraw gets the new option string, while field 6 stays as it was.
                ChartManager.UpdateChart(CurrentDocument, CurrentContentControl, CurrentBlock, dt[6], options);
            }
            // Writes the options back into the Tag so the next toggle starts from them.
            CurrentContentControl.Tag = BlockManager.GetBlockTag(dt[1].Split('_')[0], dt[1].Split('_')[1], dt[6], options);
        }

        private void BarVertical_Checked(object sender, RoutedEventArgs e)
        {
            // Bar orientation is stored as the option tokens "1" and "2" in the same field as the
            // other chart options.
            UpdateChart("1", true);
        }

        private void BarVertical_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateChart("1", false);
        }

        private void BarHorizontal_Checked(object sender, RoutedEventArgs e)
        {
            UpdateChart("2", true);
        }

        private void BarHorizontal_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateChart("2", false);
        }
        #endregion

        #region Table Related Methods

        /// <summary>
        /// Tag index 5 is the maximum level, and indexes 2 and 3 are the margin and worst-case
        /// flags. With a maximum of 3, text "2" redraws at level 2, while "5" or "abc" resets the
        /// box to "3". The redraw runs on the UI thread without the loader.
        /// </summary>
        private void TableLevel_TextChanged(object sender, TextChangedEventArgs e)
        {
            var dt = CurrentContentControl.Tag.Split(':');

            //table_detail:6_2000:1:1:0:0:6 replaced to table_detail:6_2000:1:1:0:0:1

            if (dt.Count() <= 6)
                return; //Ignore this call this is wrong tag content.
            int value = 0, maximum = 0;
            // If field 5 does not parse, the maximum stays 0, so only level 0 is accepted.
            Int32.TryParse(dt[5], out maximum);
            if (Int32.TryParse(TableLevel.Text, out value) && value >= 0 && value <= maximum)
            {
                tablelevel = value;
                UpdateTable(TagFlag(dt[2]), TagFlag(dt[3]), tablelevel);
            }
            else {
                //Stop event from firing
                this.TableLevel.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(TableLevel_TextChanged);
                // The handler is detached around this assignment so that resetting the text does
                // not re-enter it.
                TableLevel.Text = dt[5];
                this.TableLevel.TextChanged += new System.Windows.Controls.TextChangedEventHandler(TableLevel_TextChanged);
            }
        }

        /// <summary>
        /// Numeric fields map to true when nonzero, so "1" is true and "0" is false; other text
        /// goes to Convert.ToBoolean, which accepts "True" or "False" in any case and throws
        /// otherwise.
        /// </summary>
        private static bool TagFlag(string field)
        {
            int number;
            if (Int32.TryParse(field, out number))
                return number != 0;
            return Convert.ToBoolean(field);
        }

        /// <summary>
        /// Raises the text by one only while it is below the Tag's maximum; TextChanged then
        /// performs the redraw.
        /// </summary>
        private void Increase_Click(object sender, RoutedEventArgs e) {
            var dt = CurrentContentControl.Tag.Split(':');

            //table_detail:6_2000:1:1:0:0:6 replaced to table_detail:6_2000:1:1:0:0:1

            if (dt.Count() <= 6)
                return; //Ignore this call this is wrong tag content.
            int value = 0, maximum = 0;
            Int32.TryParse(dt[5], out maximum);
            if (Int32.TryParse(TableLevel.Text, out value) && value < maximum)
                TableLevel.Text = (value + 1).ToString();
        }

        /// <summary>
        /// Lowers the text by one down to 0 without reading the Tag; non-numeric text is left
        /// alone.
        /// </summary>
        private void Decrease_Click(object sender, RoutedEventArgs e) {
            int value = 0;

            if (Int32.TryParse(TableLevel.Text, out value) && value > 0)
                TableLevel.Text = (value - 1).ToString();
        }
        #endregion

        /// <summary>
        /// Done_Click does not use its arguments, so passing nulls is enough.
        /// </summary>
        public void CloseAnalysisEditor(object sender, RoutedEventArgs e)
        {
            Done_Click(null, null);
        }

        //**************** Analysis Config  ****************
        //Change type of chart
        private void cmbChartType_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Only "legend" carries over from the old option field into the new chart type; other
            // options are not passed to ChangeChartType.
            var dt = CurrentContentControl.Tag.Split(':');
            var blocktype = dt[1].Split('_')[0];
            ChartTypes newchart = (ChartTypes)this.cmbChartType.SelectedValue;
            var legend = dt[7].Contains("legend") ? "legend" : string.Empty;
            ChartManager.ChangeChartType(blocktype, this.CurrentBlock.id.ToString(),this.CurrentContentControl, newchart.xlType, legend, this.CurrentBlock);

            // Lets the parent panel refresh its options for the new chart type against the same
            // content control.
            ParentPanel.GetChartOptions(newchart.xlType, this.CurrentContentControl);
        }


        private void Legend_Checked(object sender, RoutedEventArgs e)
        {
            UpdateChart("legend", true);
        }

        private void Legend_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateChart("legend", false);
        }

        #region LockUnlock Behavior

        /// <summary>
        /// this method member is to unlock the Table or the chart on the selected block;
        /// </summary>
        private void UnlockTable_Checked(object sender, RoutedEventArgs e)
        {
            // Acts only when the control's range contains a Word table; otherwise nothing is
            // unlocked.
            if (CurrentContentControl.Range.Tables.Count > 0)
            {
                CurrentContentControl.LockContents = false;
                // Sends the same F10 then Esc keystrokes as Done_Click.
                System.Windows.Forms.SendKeys.Send("{F10}");
                System.Windows.Forms.SendKeys.Send("{Esc}");
            }
        }

        private void UnlockTable_Unchecked(object sender, RoutedEventArgs e)
        {
            if (CurrentContentControl.Range.Tables.Count > 0)
            {
                // Refreshes the block over the control's full current range before locking it
                // again.
                FenreNia.Helpers.AnalysisManager.RefreshBlockContent(this.CurrentDocument, CurrentContentControl, CurrentContentControl.Range.Start, CurrentContentControl.Range.End);
                CurrentContentControl.LockContents = true;
            }
        }

        #endregion
    }


    /// <summary>
    /// Carries the checkbox values from UpdateTableThread to Update through the thread-pool state
    /// object.
    /// </summary>
    public class UpdateTableInfo
    {
        public bool marginChecked;
        public bool worstCasesChecked;
    }

    /// <summary>
    /// Selects correct template for ComboBox item.
    /// 
    /// Needed so that ComboBox items can be styled differently for the selected item.
    /// </summary>
    public class HistoryTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The cast assumes the container is a ContentPresenter, which holds for ComboBox
            // items.
            ContentPresenter presenter = (ContentPresenter)container;
            // Inside the closed combo, the presenter's templated parent is the ComboBox itself, so
            // it gets the collapsed template. Entries in the open drop-down get the expanded one.
            if (presenter.TemplatedParent is ComboBox)
            {
                // FindResource searches upward from the presenter and throws if no resource has
                // this key.
                return (DataTemplate)presenter.FindResource("HistoryComboCollapsed");
            }
            else
            {
                return (DataTemplate)presenter.FindResource("HistoryComboExpanded");
            }
        }
    }


}
