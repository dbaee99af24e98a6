/*
 * Builds and shows a searchable tree of a project's analyses, read from RalbedorCacheManager, and
 * passes the user's selection up to the owning panels. LoadAnalysis turns each cached analysis
 * into a top-level node, and LoadAnalysisTreeNodes adds child nodes for its chart, table and image
 * blocks, its valis and its text valis, using the Load*Block helpers to fill each child. The tree
 * is kept in _analysisTree so the search box can swap DataContext between the full tree and a
 * filtered copy. Selection and double-click handlers call into ParentPanel.ParentPanel, so
 * ParentPanel must be set before LoadAnalysis or any event runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Common;
using FenreNia.ViewModel;
using FenreNia.Helpers;
using System.Windows.Media.Imaging;

namespace FenreNia.UserControls
{
    public partial class AnalysisPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Full, unfiltered tree built by LoadAnalysis; the search handler goes back to it when the
        /// search text is cleared.
        /// </summary>
        private AnalysisTreeViewModel _analysisTree;
        private int _projectID;

        public AnalysisPanel()
        {
            InitializeComponent();
            imgSearch.Source = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/searchIcon.png"));
        }

        /// <summary>
        /// Once true, LoadAnalysis does nothing, so the tree is built at most once after the cache
        /// has finished loading analyses.
        /// </summary>
        public bool AnalysisLoaded { get; set; }

        public RalbedorProjectPanel ParentPanel { get; set; }

        public AnalysisViewModel SelectedItem { get; internal set; }

        /// <summary>
        /// Does nothing once AnalysisLoaded is set. Any exception is logged as fatal and swallowed,
        /// which leaves AnalysisLoaded false, so the next call tries again.
        /// </summary>
        public void LoadAnalysis(int projectId)
        {
            try
            {
                if (!AnalysisLoaded)
                {
                    _projectID = projectId;
                    // The status is read before the data is fetched, so a load that ran on a
                    // partly filled cache is not marked complete and is rebuilt on a later call.
                    CacheLoadStatus cacheLoadStatus = RalbedorCacheManager.CacheLoadStatus;
                    // A project missing from the cache gives an empty ProjectAnalysis, which leads
                    // to the "no analysis found" branch below.
                    ProjectAnalysis projectAnalysis = RalbedorCacheManager.GetProjectAnalysis(projectId) ?? new ProjectAnalysis();
                    List<AnalysisTreeNodeItem> analysis = new List<AnalysisTreeNodeItem>();
                    List<DataViewModel> sortedAnalysis = projectAnalysis.Analysis.OrderBy(x => x.Name).ToList();
                    foreach (DataViewModel analyses in sortedAnalysis)
                    {
                        AnalysisTreeNodeItem analysisNode = new AnalysisTreeNodeItem();
                        LoadAnalysisTreeNodes(analysisNode, analyses);
                        analysis.Add(analysisNode);
                    }
                    _analysisTree = new AnalysisTreeViewModel(analysis.ToArray());
                    DataContext = _analysisTree;
                    // The analysis detail section is shown whether or not the list is empty. Only
                    // the placeholder text changes: "no item selected" when there are analyses,
                    // "no analysis found" when there are none.
                    ParentPanel.ParentPanel.pnlValiDetailSection.Visibility = System.Windows.Visibility.Collapsed;
                    if (projectAnalysis.Analysis.Count > 0)
                    {
                        ParentPanel.ParentPanel.pnlAnalysisDetailSection.Visibility = System.Windows.Visibility.Visible;
                        ParentPanel.ParentPanel.txtNoAnalysisItemSelected.Visibility = System.Windows.Visibility.Visible;
                        txtNoAnalysisFound.Visibility = System.Windows.Visibility.Collapsed;

                    }
                    else
                    {
                        ParentPanel.ParentPanel.pnlAnalysisDetailSection.Visibility = System.Windows.Visibility.Visible;
                        txtNoAnalysisFound.Visibility = System.Windows.Visibility.Visible;
                        ParentPanel.ParentPanel.txtNoAnalysisItemSelected.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    ParentPanel.ParentPanel.pnlAnalysisSection.Visibility = System.Windows.Visibility.Collapsed;

                    // For example, while the cache is still below the Analysis stage this stays
                    // false, and the next call rebuilds the tree from the fuller cache.
                    AnalysisLoaded = cacheLoadStatus >= CacheLoadStatus.Analysis;
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Fills one analysis node and adds its children in this order: displayable blocks found by
        /// walking rows, then columns, then valis, then text valis. The last step re-sorts all
        /// children together by Name, so the groups end up mixed alphabetically. Analyses missing
        /// from the cache give an empty AnalysisDetail and a node with no children.
        /// </summary>
        private void LoadAnalysisTreeNodes(AnalysisTreeNodeItem analysisNode, DataViewModel analyses)
        {
            analysisNode.Id = analyses.ID;
            analysisNode.Name = analyses.Name;
            AnalysisDetail analysis = RalbedorCacheManager.GetProjectAnalysisDetails(analyses.ID) ?? new AnalysisDetail();
            if (analysis.rows != null && analysis.rows.Count > 0)
            {
                foreach (Rows analysisRow in analysis.rows)
                {
                    if (analysisRow.columns != null && analysisRow.columns.Count > 0)
                    {
                        foreach (Columns analysisColumn in analysisRow.columns)
                        {
                            // Blocks of any type other than chart, table or image are left out of
                            // the tree.
                            if (analysisColumn.block != null && IsValidBlockDisplayType(analysisColumn.block))
                            {
                                AnalysisTreeNodeItem analysisBlockNode = new AnalysisTreeNodeItem();
                                LoadAnalysisBlock(analysisBlockNode, analysisColumn.block);
                                analysisNode.Children.Add(analysisBlockNode);
                            }
                        }
                    }
                }
            }
            if (analysis.valis != null && analysis.valis.Count > 0)
            {
                // Null entries and valis not in the cache are skipped.
                foreach (int? vali in analysis.valis.Where(v => v != null))
                {
                    int valiId = vali.Value;
                    // The node is created before the cache lookup, but it is only added when the
                    // vali is found.
                    AnalysisTreeNodeItem analysisValiBlockNode = new AnalysisTreeNodeItem();
                    Vali data = RalbedorCacheManager.GetVali(valiId);
                    if (data != null)
                    {
                        LoadAnalysisValiBlock(analysisValiBlockNode, data);
                        analysisNode.Children.Add(analysisValiBlockNode);
                    }
                }
            }
            if (analysis.textvalis != null && analysis.textvalis.Count > 0)
            {
                // loop through each textvali id present on the analysis, skipping null entries and
                // text valis not in the cache
                foreach (int? vali in analysis.textvalis.Where(v => v != null))
                {
                    Ralbedor.DataAccess.Domain.TextVali dataTextVali = RalbedorCacheManager.GetTextVali(vali.Value);
                    AnalysisTreeNodeItem analysisTextValiBlockNode = new AnalysisTreeNodeItem();
                    if (dataTextVali != null)
                    {
                        LoadAnalysisTextValiBlock(analysisTextValiBlockNode, dataTextVali);
                        analysisNode.Children.Add(analysisTextValiBlockNode);
                    }
                }
            }

            if (analysisNode.Children != null && analysisNode.Children.Count > 0)
            {
                // The children list is replaced with a new sorted list rather than sorted in
                // place.
                analysisNode.Children = analysisNode.Children.OrderBy(x => x.Name).ToList();
            }
        }

        private bool IsValidBlockDisplayType(Block block)
        {
            return block.block_type == (int)BLOCK_TYPES.CHART || block.block_type == (int)BLOCK_TYPES.TABLE || block.block_type == (int)BLOCK_TYPES.IMAGE;
        }

        /// <summary>
        /// Sets the block flag, type, id and URL, then picks a display name by priority: the
        /// block's own name, then the content object's function name, then the function name of the
        /// first series, then a label for the block type. For example, a chart with no name and no
        /// function whose first series function is named "Revenue" is shown as "Revenue". An empty
        /// block name counts as missing, so the fallbacks still apply.
        /// </summary>
        private void LoadAnalysisBlock(AnalysisTreeNodeItem analysisBlockNode, Block block)
        {
            analysisBlockNode.IsBlock = true;
            analysisBlockNode.BlockType = block.block_type;
            analysisBlockNode.Id = block.id;
            if (block.name != null)
            {
                analysisBlockNode.Name = block.name;
            }
            if (block.content_object != null)
            {
                analysisBlockNode.URL = block.content_object.url;
                // The function and series fallbacks are used only when a content object exists.
                // Otherwise the block goes straight to the type label.
                if (string.IsNullOrEmpty(analysisBlockNode.Name))
                {
                    if (block.content_object.function != null)
                    {
                        analysisBlockNode.Name = block.content_object.function.name;
                    }
                    else if (block.content_object.series != null && block.content_object.series.Count > 0 && block.content_object.series[0].function != null)
                    {
                        analysisBlockNode.Name = block.content_object.series[0].function.name;
                    }
                }
            }
            if (string.IsNullOrEmpty(analysisBlockNode.Name))
            {
                if (block.block_type == (int)BLOCK_TYPES.CHART)
                    analysisBlockNode.Name = "Chart";
                else if (block.block_type == (int)BLOCK_TYPES.TABLE)
                    analysisBlockNode.Name = "Table";
                else if (block.block_type == (int)BLOCK_TYPES.IMAGE)
                    analysisBlockNode.Name = "Image";
            }
        }

        /// <summary>
        /// Marks the node as a vali and copies its id. When the vali's name is null the node keeps
        /// the Name it already had.
        /// </summary>
        private void LoadAnalysisValiBlock(AnalysisTreeNodeItem analysisBlockNode, Vali vali)
        {
            analysisBlockNode.IsAnalysisVali = true;
            analysisBlockNode.Id = vali.id;
            if (vali.name != null)
            {
                analysisBlockNode.Name = vali.name;
            }
        }

        private void LoadAnalysisTextValiBlock(AnalysisTreeNodeItem analysisBlockNode, Ralbedor.DataAccess.Domain.TextVali analysistextvali)
        {
            analysisBlockNode.IsAnalysisTextVali = true;
            analysisBlockNode.Id = analysistextvali.id;
            if (analysistextvali.name != null)
            {
                analysisBlockNode.Name = analysistextvali.name;
            }
        }

        /// <summary>
        /// Selections that are null or not an AnalysisViewModel leave SelectedItem as it was.
        /// Blocks show the analysis detail, and the block flag is also stored on the top-level
        /// panel. Valis and text valis open the vali detail with the matching flag pair. Any other
        /// node, such as an analysis root, shows the analysis detail with no item.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null && e.NewValue is AnalysisViewModel)
            {
                SelectedItem = (AnalysisViewModel)e.NewValue;
                if (SelectedItem.IsBlock)
                {
                    ParentPanel.ParentPanel.ShowAnalysisDetail(SelectedItem.IsBlock, SelectedItem);
                    ParentPanel.ParentPanel.ParentPanel.isBlock = SelectedItem.IsBlock;
                }
                else if (SelectedItem.IsAnalysisVali)
                {
                    ParentPanel.ParentPanel.ShowValiDetails(true, false, SelectedItem.NodeID);
                }
                else if (SelectedItem.IsAnalysisTextVali)
                {
                    ParentPanel.ParentPanel.ShowValiDetails(false, true, SelectedItem.NodeID);
                }
                else
                {
                    ParentPanel.ParentPanel.ShowAnalysisDetail(false, null);
                }
            }
        }

        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Blank or whitespace-only text shows the full tree again. Any other text binds to a
            // filtered tree, and nothing happens if no tree has been built yet.
            if (string.IsNullOrWhiteSpace(searchTextBox.Text))
            {
                this.DataContext = _analysisTree;
            }
            else if (_analysisTree != null)
            {
                this.DataContext = _analysisTree.Search(searchTextBox.Text);
            }
        }

        /// <summary>
        /// The analysis item goes in the second argument of AddByDoubleClick; the other two slots
        /// are for component and other item kinds.
        /// </summary>
        private void InsertByDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ParentPanel.ParentPanel.AddByDoubleClick(null, SelectedItem, null);
        }
    }
}
