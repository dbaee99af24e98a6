using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using FenreNia.Helpers;
using FenreNia.ViewModel;

namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for HistoryPanel.xaml: the versions stored in the active document and, for the chosen one,
    /// what happened to each of its objects.
    /// </summary>
    public partial class HistoryPanel : UserControl
    {
        public HistoryPanel()
        {
            InitializeComponent();
        }

        // The versions LoadDocumentVersions read; HistoryManager's copy follows the last document saved.
        private DocumentVersion documentVersion;

        /// <summary>
        /// Reads the version log of the active document and lists its entries, newest first.
        /// </summary>
        public void LoadDocumentVersions()
        {
            HistoryManager.ReadDocumentVersionHistory(Globals.ThisAddIn.Application.ActiveDocument);
            documentVersion = HistoryManager.DocumentVersion;
            List<HistoryViewModel> versions = documentVersion.DH
                .OrderByDescending(x => x.Updated)
                .Select(x => new HistoryViewModel { ID = x.ID, Updated = x.Updated.ToString("g"), UpdatedBy = x.UpdatedBy })
                .ToList();
            valiObjectHistoryList.ItemsSource = null;
            cmbDocversions.ItemsSource = versions;
            if (versions.Count > 0)
                cmbDocversions.SelectedIndex = 0;
        }

        private void DocVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HistoryViewModel version = cmbDocversions.SelectedItem as HistoryViewModel;
            valiObjectHistoryList.ItemsSource = version == null ? null
                : documentVersion.DH.FirstOrDefault(x => x.ID == version.ID)?.DOT;
        }
    }
}
