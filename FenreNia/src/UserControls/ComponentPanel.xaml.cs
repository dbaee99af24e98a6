/*
 * Builds a searchable tree of a project's components from RalbedorCacheManager and reports the
 * selected node to the owning panels. LoadComponent keeps only root components and hands each one
 * to LoadComponentTreeNodes, which calls itself for sub-components and adds leaf nodes for valis,
 * text valis and matrices. The built tree is kept in _componentTree for the search box. Selection
 * and double-click handlers call into ParentPanel.ParentPanel, so ParentPanel must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Ralbedor.Common;
using FenreNia.ViewModel;
using FenreNia.Helpers;
using System.Windows.Media.Imaging;

namespace FenreNia.UserControls
{
    public partial class ComponentPanel : System.Windows.Controls.UserControl
    {
        private ComponentTreeViewModel _componentTree;
        private int _projectID;

        public ComponentPanel()
        {
            InitializeComponent();
            imgSearch.Source = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/searchIcon.png"));
        }

        public RalbedorProjectPanel ParentPanel { get; set; }

        public ComponentViewModel SelectedItem { get; private set; }

        /// <summary>
        /// Unlike the analysis panel, this has no loaded flag, so each call rebuilds the tree. If
        /// an exception occurs while nodes are being built, it is logged and the tree is still
        /// built from the nodes finished so far.
        /// </summary>
        public void LoadComponent(int projectId)
        {
            _projectID = projectId;
            List<ComponentDetail> projectComponents = new List<ComponentDetail>();
            List<ComponentTreeNodeItem> componentList = new List<ComponentTreeNodeItem>();
            try
            {
                projectComponents = RalbedorCacheManager.GetProjectComponent(projectId) ?? new List<ComponentDetail>();
                // Components that have a ParentId are left out at this level; they appear only
                // through their parent's SubComponent list.
                projectComponents = projectComponents.Where(c => !c.ParentId.HasValue).OrderBy(x => x.Name).ToList();
                foreach (FenreNia.ViewModel.ComponentDetail componentItem in projectComponents)
                {
                    ComponentTreeNodeItem componentNode = new ComponentTreeNodeItem();
                    LoadComponentTreeNodes(componentNode, componentItem);
                    componentList.Add(componentNode);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
            _componentTree = new ComponentTreeViewModel(componentList.ToArray());
            DataContext = _componentTree;
            // Clears any vali detail that was shown before the tree was rebuilt.
            ParentPanel.ParentPanel.ShowValiDetails(false, false, -1);
            if (projectComponents.Count == 0)
            {
                // With no root components, the "no item selected" placeholder is hidden and the
                // "no component found" text is shown instead.
                ParentPanel.ParentPanel.txtNoItemSelected.Visibility = System.Windows.Visibility.Collapsed;
                txtNoComponentFound.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                txtNoComponentFound.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Children are added in fixed groups: sub-components (recursively), then valis, then text
        /// valis, then matrices. Each group is sorted by Name on its own, so groups never mix. Each
        /// list on the ComponentDetail is replaced with its sorted copy.
        /// </summary>
        private void LoadComponentTreeNodes(ComponentTreeNodeItem componentNode, ComponentDetail c)
        {
            componentNode.ID = c.ID;
            componentNode.Name = c.Name;
            componentNode.IsVali = false;
            componentNode.IsMatrix = false;
            c.SubComponent = c.SubComponent.OrderBy(x => x.Name).ToList();
            foreach (ComponentDetail subComponent in c.SubComponent)
            {
                ComponentTreeNodeItem subComponentNode = new ComponentTreeNodeItem();
                LoadComponentTreeNodes(subComponentNode, subComponent);
                componentNode.Children.Add(subComponentNode);
            }
            c.Valis = c.Valis.OrderBy(x => x.Name).ToList();
            foreach (FenreNia.ViewModel.DataViewModel vali in c.Valis)
            {
                componentNode.Children.Add(new ComponentTreeNodeItem { ID = vali.ID, Name = vali.Name, IsVali = true });
            }

            c.TextValis = c.TextValis.OrderBy(x => x.Name).ToList();
            foreach (FenreNia.ViewModel.DataViewModel textvali in c.TextValis)
            {
                componentNode.Children.Add(new ComponentTreeNodeItem { ID = textvali.ID, Name = textvali.Name, IsTextVali = true });
            }

            c.Matrices = c.Matrices.OrderBy(x => x.Name).ToList();
            foreach (FenreNia.ViewModel.DataViewModel matrix in c.Matrices)
            {
                componentNode.Children.Add(new ComponentTreeNodeItem { ID = matrix.ID, Name = matrix.Name, IsMatrix = true });
            }
        }

        /// <summary>
        /// Matrices open the matrix detail. Every other node goes to ShowValiDetails with its vali
        /// and text-vali flags, so a plain component passes both as false. The vali and matrix
        /// flags are copied to the top-level panel. A null or non-ComponentViewModel selection
        /// clears SelectedItem.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null && e.NewValue is ComponentViewModel)
            {
                SelectedItem = (ComponentViewModel)e.NewValue;
                if (SelectedItem.IsMatrix)
                {
                    ParentPanel.ParentPanel.ShowMatrixDetails(SelectedItem.IsMatrix, SelectedItem.NodeID);
                }
                else
                {
                    ParentPanel.ParentPanel.ShowValiDetails(SelectedItem.IsVali, SelectedItem.IsTextVali, SelectedItem.NodeID);
                }
                ParentPanel.ParentPanel.ParentPanel.isVali = SelectedItem.IsVali;
                ParentPanel.ParentPanel.ParentPanel.isMatrix = SelectedItem.IsMatrix;
            }
            else
            {
                SelectedItem = null;
            }
        }

        /// <summary>
        /// Relies on LoadComponent having set _componentTree. Whitespace-only text shows the full
        /// tree again.
        /// </summary>
        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(searchTextBox.Text))
            {
                this.DataContext = _componentTree;
            }
            else
            {
                this.DataContext = _componentTree.Search(searchTextBox.Text);
            }
        }

        /// <summary>
        /// The component goes in the first argument of AddByDoubleClick; the other two are left
        /// null.
        /// </summary>
        private void InsertByDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ParentPanel.ParentPanel.AddByDoubleClick(SelectedItem, null, null);
        }
    }
}
