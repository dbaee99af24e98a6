/*
 * A WPF control that lets the user pick a stored baseline or type a specific time, then refreshes
 * requirement content in the active Word document to the values held at that time.
 * LoadHistoryBaseline fills the combo box with a placeholder entry at index 0, followed by the
 * baselines of the last selected workspace. The selection handlers then either unlock the time box
 * for free entry or fill it with the baseline's timestamp. Apply parses that text, fetches
 * timestamped history through the cache manager and refreshes the document while the task pane
 * loader is shown.
 */
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FenreNia.Helpers;
using FenreNia.ViewModel;


namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for ShowHistoryValues.xaml
    /// </summary>
    public partial class ShowHistoryValues : UserControl
    {
        #region Properties

        /// <summary>
        /// Index applied to the combo box after loading; its default of 0 selects the placeholder
        /// entry.
        /// </summary>
        private int BaselineId;
        private List<HistoryValuesViewModel> historyValuesViewModelItems;


        #endregion

        #region Constructor 

        public ShowHistoryValues()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Private Methods

        public void LoadHistoryBaseline()
        {
            historyValuesViewModelItems = new List<HistoryValuesViewModel>();
            // The placeholder takes index 0, so baseline entries start at index 1, which
            // SetDataOnComboSelection relies on when it tests index < 1.
            historyValuesViewModelItems.Add(new HistoryValuesViewModel { ID = 0, Name = "Select specific time", Timestamp = DateTime.Now });
            cmbShowHistoryBaseline.ItemsSource = null;
            int workspaceId = Globals.ThisAddIn.UserPreference.LastSelectedWorkspaceID;
            // Without a positive workspace id only the placeholder is listed.
            if (workspaceId > 0)
            {
                var baselines = Ralbedor.Services.RalbedorServicesManager.GetBaseline(workspaceId);
                if (baselines != null)
                    foreach (var baseline in baselines)
                    {
                        historyValuesViewModelItems.Add(new HistoryValuesViewModel
                        {
                            ID = baseline.id,
                            Name = baseline.name,
                            Timestamp = baseline.timestamp,
                            Workspace = baseline.workspace,
                            Color = baseline.color,
                            Description = baseline.description
                        }) ; 
                    }
            }
            
            cmbShowHistoryBaseline.ItemsSource = historyValuesViewModelItems;
            cmbShowHistoryBaseline.DisplayMemberPath = "Name";
            cmbShowHistoryBaseline.SelectedIndex = this.BaselineId;
            // Same pattern that btnApply_Click parses, giving text such as 2020-08-14T03:30.
            txtSpecifictime.Text = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm");

        }
        private void SetDataOnComboSelection()
        {
            var index = cmbShowHistoryBaseline.SelectedIndex;
            // Index 0 (placeholder) or -1 (nothing selected) means free entry: the box is reset to
            // now and made focusable, and the Now button is shown.
            if (index < 1)
            {
                txtSpecifictime.Text = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm");
                txtSpecifictime.Focusable = true;
                btnNow.Visibility = Visibility.Visible;
            }
            else
            {
                txtSpecifictime.Focusable = false;
                // The index maps straight into the list because the list is the combo box's
                // ItemsSource.
                txtSpecifictime.Text = historyValuesViewModelItems[index].Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm");
                btnNow.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        #region Event Handlers

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            SetDataOnComboSelection();
        }
        private void ComboBox_SelectionChanged(object sender, EventArgs e)
        {
            SetDataOnComboSelection();
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {           
            // Disabled for the whole apply and re-enabled at the end on both the success and the
            // error path.
            btnApply.IsEnabled = false;
            string value = txtSpecifictime.Text;
            DateTime datetimeconverted = DateTime.Now;
            bool IsCorrectFormat = false;
            // Null, empty or whitespace text leaves IsCorrectFormat false, so the error box is
            // shown.
            if (value != null && (!string.IsNullOrEmpty(value.Trim())))
            {
                 // Exact match with the invariant culture: "2020-08-14T03:30" parses, while
                 // "2020-08-14 03:30" or a value with seconds fails.
                 IsCorrectFormat = DateTime.TryParseExact(value, "yyyy'-'MM'-'dd'T'HH':'mm", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out datetimeconverted);
            }
         
            if(IsCorrectFormat)
            {
                ShowHideLoader(true);
                // The lookup is keyed by the raw text rather than the parsed DateTime; a null
                // result skips the refresh, but the loader is still hidden.
                TimeStampedHistoryViewModel timeStampedHistory = RalbedorCacheManager.GetTimestampedHistory(value);
                if(timeStampedHistory != null)
                {
                    RequirementManager.RefreshAllRequirementContentForTimeStampedValue(Globals.ThisAddIn.Application.ActiveDocument, timeStampedHistory.RequirementList, timeStampedHistory.SpecificationList);
                }              
                ShowHideLoader(false);
            }
            else
            {
             MessageBox.Show("Please enter date time in correct format like 2020-08-14T03:30","Input Format Error",MessageBoxButton.OK,MessageBoxImage.Error);

            }
            
            btnApply.IsEnabled = true;
           
        }

        private void ShowHideLoader(bool showval)
        {
            CustomTaskPane taskPane = Globals.ThisAddIn.ActiveTaskPane;
            // With no active task pane, no loader is shown or hidden.
            if (taskPane != null)
            {
                var container = taskPane.Control as RalbedorTaskPaneContainer;
                container.RalbedorTaskPane.ShowLoader(showval);
            }
        }
        private void btnNow_Click(object sender, RoutedEventArgs e)
        {
            txtSpecifictime.Text = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm");
        }


        #endregion

    }

}
