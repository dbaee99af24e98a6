/*
 * Builds a tree of specification labels, specifications, requirement groups, requirements and
 * valis for one project from RalbedorCacheManager data, binds it as this control's DataContext,
 * and forwards tree selections and double clicks to the grandparent panel. LoadRequirements places
 * root labels and unlabeled specifications first, then attaches child labels one level per pass
 * through AddNodesNew. If the cache has not yet reached RequirementSpecificationLoaded, it shows a
 * loader and queues checkCacheStatus on the thread pool. That method polls the cache status and
 * calls back into LoadRequirements on the UI thread through the SynchronizationContext captured in
 * the constructor. RequirementLoaded is set only when the cache was Completed at load time, so
 * earlier partial trees get rebuilt by later calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using FenreNia.Helpers;
using FenreNia.ViewModel;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for RequirementPanel.xaml
    /// </summary>
    public partial class RequirementPanel : UserControl
    {
        /// <summary>
        /// Full tree built by the last LoadRequirements; searches filter from it, and an empty
        /// search box restores it.
        /// </summary>
        private RequirementTreeViewModel _requirementTree;
        private int _projectID;
        /// <summary>
        /// Exposes the context captured in the constructor, which checkCacheStatus uses from a pool
        /// thread to reach the UI thread.
        /// </summary>
        protected SynchronizationContext SynchronizationContext { get { return _synchronizationContext; } }

        private SynchronizationContext _synchronizationContext;
        /// <summary>
        /// Must be set before LoadRequirements or any tree event runs, because
        /// ParentPanel.ParentPanel is used with no null checks.
        /// </summary>
        public FenreNia.UserControls.RalbedorProjectPanel ParentPanel { get; set; }
        public RequirementViewModel SelectedItem { get; private set; }
        /// <summary>
        /// Once true, LoadRequirements skips the rebuild and at most hides the loader.
        /// </summary>
        public bool RequirementLoaded { get; set; }
        public RequirementPanel()
        {
            InitializeComponent();
            imgSearch.Source = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/searchIcon.png"));
            // A WPF control is created on the UI thread, so this captures the UI context that
            // later Send calls rely on.
            _synchronizationContext = SynchronizationContext.Current;
        }
        /// <summary>
        /// Rebuilds the tree only while RequirementLoaded is false, using whatever the cache holds
        /// right now, even if loading is still in progress.
        /// </summary>
        public void LoadRequirements(int projectId)
        {
            try
            {
                if(!RequirementLoaded)
                {
                    _projectID = projectId;
                    CacheLoadStatus status = RalbedorCacheManager.CacheLoadStatus;
                    // Relies on CacheLoadStatus values rising with load progress. Below
                    // RequirementSpecificationLoaded, a poller is queued to rebuild later, and the
                    // partial tree below is still built now.
                    if(status < CacheLoadStatus.RequirementSpecificationLoaded)
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(checkCacheStatus), projectId);
                        ParentPanel.ParentPanel.ShowLoader(true, "Loading Requirements");
                    }
                    var allLabels = RalbedorCacheManager.GetSpecificationLabels(projectId);
                    // Labels with no Parent become top-level nodes sorted by name. The rest are
                    // queued by Id for placement under their parents.
                    var rootNodes = allLabels.FindAll(spec => spec.Parent == null);
                    rootNodes = rootNodes.OrderBy(x => x.Name).ToList();
                    var childNodes = allLabels.FindAll(spec => spec.Parent != null).OrderBy(x => x.Id).ToList();
                    var specifications = RalbedorCacheManager.GetProjectSpecification(projectId);
                    specifications = specifications.OrderBy(x => x.Name).ToList();
                    List<RequirementTreeNodeItem> items = new List<RequirementTreeNodeItem>();
                    foreach (var rootNode in rootNodes)
                    {
                        RequirementTreeNodeItem item = new RequirementTreeNodeItem();
                        LoadRequirementTreeLabelNodes(item, rootNode, specifications);
                        items.Add(item);
                    }
                    // Specifications with no label ids get their own top-level nodes, placed after
                    // the root labels.
                    foreach (var s in specifications.Where(s => s.LabelIds == null || s.LabelIds.Count <= 0).ToList())
                    {
                        RequirementTreeNodeItem item = new RequirementTreeNodeItem();
                        LoadRequirementTreeNodes(item, s);
                        items.Add(item);
                    }
                    // Ids of child labels not yet placed. AddNodesNew removes each id it attaches.
                    List<int> childIds = childNodes.Select(c => c.Id).ToList();
                    // The loop ends when AddNodesNew removes every child id; a label whose
                    // parent chain never reaches a root node stays in childIds and the loop stops
                    // once a pass places nothing.
                    while (childIds.Count > 0 )
                    {
                        // Narrows the candidates to labels still unplaced, so AddNodesNew can only
                        // attach each label once.
                        childNodes = childNodes.FindAll(c => childIds.FindIndex(id => c.Id == id) != -1);
                        int remainingCount = childIds.Count;
                        AddNodesNew(items, childNodes, specifications, childIds);
                        if (childIds.Count == remainingCount)
                        {
                            break;
                        }
                    }
                    _requirementTree = new RequirementTreeViewModel(items.ToArray());
                    ParentPanel.ParentPanel.ShowValiDetails(false, false, -1);
                    this.DataContext = _requirementTree;
                    // A load made at RequirementSpecificationLoaded leaves this false, so the call
                    // from ShowRequirement or a later call rebuilds with fuller data.
                    RequirementLoaded = status == CacheLoadStatus.Completed;
                    // An empty project hides the parent's no-selection text and shows this panel's
                    // not-found message instead.
                    if(specifications.Count == 0)
                    {
                        ParentPanel.ParentPanel.txtNoItemSelected.Visibility = Visibility.Collapsed;
                        txtNoComponentFound.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtNoComponentFound.Visibility = Visibility.Collapsed;
                    }
                }
                else if(RequirementLoaded && ParentPanel.ParentPanel.ImageLoading.Visibility == Visibility.Visible && !RalbedorHelper.Refresh_clicked && !RalbedorHelper.RefreshProject)
                {
                    // Already loaded with the loader still up and no refresh running: only the
                    // loader is removed.
                    ParentPanel.ParentPanel.ShowLoader(false, null);
                }
            }
            catch (Exception Ex)
            {
                // Errors are logged and swallowed, leaving the previous DataContext in place.
                LoggingManager.Log.Fatal(Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Walks the tree and attaches pending child labels under the node whose ChildrenIds lists
        /// them. New nodes are appended only after a node's loop, so their own children wait for
        /// the next pass. Example: A lists [B], B lists [C]. Pass 1 puts B under A, leaving
        /// childIds = [C]. In pass 2, the recursion into A.Children reaches B and places C.
        /// </summary>
        private void AddNodesNew(List<RequirementTreeNodeItem> parentTreeNodes, List<SpecificationLabelDetail> allChildNodes, List<SpecificationDetail> specifications, List<int> childIds)
        {
            foreach (RequirementTreeNodeItem treeNode in parentTreeNodes)
            {
                List<RequirementTreeNodeItem> treeNodes = new List<RequirementTreeNodeItem>();
                // The null-conditional means nodes with null ChildrenIds, such as specification
                // nodes, are skipped and just get re-sorted.
                if (treeNode.ChildrenIds?.Count > 0)
                {
                    foreach (int? child in treeNode.ChildrenIds)
                    {
                        {
                            var node = allChildNodes.Find(c => c.Id == child);
                            // Skips ids no longer pending and ids already present among this
                            // node's children, so repeated passes add no duplicates.
                            if (node != null && treeNode.Children.FindIndex(c => c.ID == child) < 0)
                            {
                                RequirementTreeNodeItem labelItem = new RequirementTreeNodeItem();
                                LoadRequirementTreeLabelNodes(labelItem, node, specifications);
                                treeNodes.Add(labelItem);
                                if (childIds.FindIndex(c => node.Id == c) > -1)
                                {
                                    childIds.Remove(node.Id);
                                }

                            }
                            // Runs once per child id and reaches only children already in the
                            // list, not those collected in treeNodes during this pass.
                            AddNodesNew(treeNode.Children, allChildNodes, specifications, childIds);
                        }
                    }
                }
                treeNode.Children.AddRange(treeNodes);
                // Keeps siblings ordered by name after the additions, mixing labels and
                // specifications in one order.
                treeNode.Children = treeNode.Children.OrderBy(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Attaches each child label directly under the node matching its Parent.Id, searching top
        /// level first and then deeper via findNode. Each placed id is removed from childIds. Every
        /// label passed in must have a non-null Parent.
        /// </summary>
        private void AddChilds(List<SpecificationLabelDetail> childLabels, List<RequirementTreeNodeItem> nodes, List<SpecificationDetail> specifications, List<int> childIds)
        {

            foreach (var child in childLabels)
            {
                var resultNode = nodes.Find(node => node.ID == child.Parent.Id);
                bool found = false;
                if (resultNode == null)
                {
                    resultNode = findNode(nodes, child.Parent.Id, found);
                }
                if (resultNode != null)
                {
                    RequirementTreeNodeItem node = new RequirementTreeNodeItem();
                    LoadRequirementTreeLabelNodes(node, child, specifications);
                    resultNode.Children.Add(node);
                    resultNode.Children = resultNode.Children.OrderBy(x => x.Name).ToList();
                    childIds.Remove(child.Id);
                }
            }
        }

        /// <summary>
        /// Looks for id in this list, then in each node's direct children, recursing deeper when no
        /// direct child matches. A direct match sets found so later siblings in this call are
        /// skipped, and found is a value parameter, so that applies to this call only.
        /// </summary>
        private RequirementTreeNodeItem findNode(List<RequirementTreeNodeItem> nodes, int id, bool found)
        {
            RequirementTreeNodeItem foundNode = nodes.Find(node => node.ID == id);
            if (foundNode == null)
            {
                foreach (RequirementTreeNodeItem node in nodes)
                {
                    if (!found)
                    {
                        foundNode = node.Children.Find(node1 => node1.ID == id);
                        if (foundNode == null && !found)
                        {
                            foundNode = findNode(node.Children, id, found);
                        }
                        else
                        {
                            found = true;
                        }
                    }
                }
            }
            return foundNode;
        }

        /// <summary>
        /// Pool-thread worker: after a one-second delay it polls every second until the cache
        /// reaches Completed or beyond, or sits at NotStarted or Failed. Then it either rebuilds
        /// the tree, starts a full reload, or just removes the loader.
        /// </summary>
        private void checkCacheStatus(object state)
        {
            try
            {
                System.Threading.Thread.Sleep(1000);
                // State is the boxed project id passed to QueueUserWorkItem.
                int id = (int)state;
                // NotStarted ends the wait as well, since no progress will come from an idle
                // loader, and so does Failed, after which only this panel's loader is taken down.
                while (RalbedorCacheManager.CacheLoadStatus != CacheLoadStatus.NotStarted && RalbedorCacheManager.CacheLoadStatus != CacheLoadStatus.Failed && RalbedorCacheManager.CacheLoadStatus < CacheLoadStatus.Completed)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                if (RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.Completed || RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.RequirementSpecificationLoaded)
                {
                    // Send blocks this worker until ShowRequirement has finished on the UI thread.
                    SynchronizationContext.Send(ShowRequirement, id);
                }
                else if(RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.NotStarted)
                {
                    // NotStarted means no load is under way, so this panel starts one. Its
                    // progress and completion handlers write CacheLoadStatus, and the tree is then
                    // rebuilt.
                    RalbedorHelper.loadingProjects = true;
                    RalbedorCacheLoader ralbedorCacheLoader = new RalbedorCacheLoader(BackgroundWorker_ProgressChanged, BackgroundWorker_RunWorkerCompleted, false);
                    ralbedorCacheLoader.ReloadAll(true);
                    SynchronizationContext.Send(ShowRequirement, id);
                }
                else if (RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.Failed)
                {
                    SynchronizationContext.Send(s =>
                    {
                        // Hides the loader only if it still shows this panel's text and no refresh
                        // is running, so a loader started by another operation stays visible.
                        if (string.Compare(ParentPanel.ParentPanel.GetLoaderLabel(), "Loading Requirements") == 0 && !RalbedorHelper.Refresh_clicked)
                            ParentPanel.ParentPanel.ShowLoader(false, null);
                    }, null);
                }
                // Signals the end of the asynchronous operation to the captured context.
                SynchronizationContext.OperationCompleted();
            }
            catch (Exception Ex)
            {
                // Clears the loading flag so a failed poll does not leave projects marked as
                // loading.
                RalbedorHelper.loadingProjects = false;
                LoggingManager.Log.Fatal(Ex.Message, Ex);
            }
        }

        /// <summary>
        /// The worker reports CacheLoadStatus values as progress percentages, and this casts them
        /// straight back into the shared status.
        /// </summary>
        private static void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            RalbedorCacheManager.CacheLoadStatus = (CacheLoadStatus)e.ProgressPercentage;
        }

        /// <summary>
        /// A cancelled run records Failed, which ends any polling loop. Any other completion
        /// records Completed.
        /// </summary>
        private static void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RalbedorHelper.loadingProjects = false;
            if (e.Cancelled)
                RalbedorCacheManager.CacheLoadStatus = CacheLoadStatus.Failed;
            else
                RalbedorCacheManager.CacheLoadStatus = CacheLoadStatus.Completed;
        }

        /// <summary>
        /// Runs on the UI thread via Send. It rebuilds, then removes the loader under the same
        /// label and refresh conditions as the Failed branch.
        /// </summary>
        private void ShowRequirement(object state)
        {
            this.LoadRequirements(Convert.ToInt32(state));
            if (string.Compare(ParentPanel.ParentPanel.GetLoaderLabel(), "Loading Requirements") == 0 && !RalbedorHelper.Refresh_clicked)
                ParentPanel.ParentPanel.ShowLoader(false, null);
        }


        /// <summary>
        /// Fills a label node and attaches every specification whose LabelIds contain this label's
        /// id. ChildrenIds is copied so AddNodesNew can later find this label's sub-labels. An
        /// exception stops adding specifications but keeps the node.
        /// </summary>
        private void LoadRequirementTreeLabelNodes(RequirementTreeNodeItem labelNode, SpecificationLabelDetail label, List<SpecificationDetail> specifications)
        {
            labelNode.ID = label.Id;
            labelNode.Name = label.Name;
            labelNode.IsGroup = true;
            labelNode.IsSpecification = false;
            labelNode.IsRequirementVali = false;
            labelNode.IsRequirementTextVali = false;
            labelNode.ChildrenIds = label.ChildrenIds;

            try
            {
                // A label with no SpecificationIds gets no specification children, even if some
                // specification lists the label.
                if (label.SpecificationIds != null && label.SpecificationIds.Count > 0)
                {
                    foreach (SpecificationDetail s in specifications.Where(s => s.LabelIds != null && s.LabelIds.Contains(label.Id)))
                    {
                        RequirementTreeNodeItem specificationNode = new RequirementTreeNodeItem();
                        LoadRequirementTreeNodes(specificationNode, s);
                        labelNode.Children.Add(specificationNode);
                    }
                }
            }
            catch (Exception)
            {

            }
        }



        /// <summary>
        /// Fills a specification node with its groups first, then its direct requirements, each set
        /// sorted by name. The sorted lists are assigned back onto s. An exception, including one
        /// from a requirement's vali lookup, stops adding further children.
        /// </summary>
        private void LoadRequirementTreeNodes(RequirementTreeNodeItem specificationNode, SpecificationDetail s)
        {
            specificationNode.ID = s.ID;
            specificationNode.Name = s.Name;
            specificationNode.IsSpecification = true;
            specificationNode.IsRequirementVali = false;
            specificationNode.IsRequirementTextVali = false;
            try
            {
                if (s.RequirementGroups != null)
                {
                    s.RequirementGroups = s.RequirementGroups.OrderBy(x => x.Name).ToList();
                    foreach (GroupDetail group in s.RequirementGroups)
                    {
                        RequirementTreeNodeItem groupNode = new RequirementTreeNodeItem();
                        LoadRequirementTreeGroupNodes(groupNode, group);
                        specificationNode.Children.Add(groupNode);
                    }
                }
                if (s.Requirements != null)
                {
                    s.Requirements = s.Requirements.OrderBy(x => x.Name).ToList();
                    foreach (RequirementDetail r in s.Requirements)
                    {
                        RequirementTreeNodeItem requirementNode = new RequirementTreeNodeItem();
                        LoadRequirementTreeRequirementNodes(requirementNode, r);
                        specificationNode.Children.Add(requirementNode);
                    }
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Recursively mirrors a group's child groups and then its requirements, each sorted by
        /// name, with the same swallow-and-stop exception handling.
        /// </summary>
        private void LoadRequirementTreeGroupNodes(RequirementTreeNodeItem groupNode, GroupDetail group)
        {
            groupNode.ID = group.ID;
            groupNode.Name = group.Name;
            groupNode.IsGroup = true;
            try
            {
                if (group.ChildGroups != null)
                {
                    group.ChildGroups = group.ChildGroups.OrderBy(x => x.Name).ToList();
                    foreach (GroupDetail childGroup in group.ChildGroups)
                    {
                        RequirementTreeNodeItem childGroupNode = new RequirementTreeNodeItem();
                        LoadRequirementTreeGroupNodes(childGroupNode, childGroup);
                        groupNode.Children.Add(childGroupNode);
                    }
                }
                if (group.Requirements != null)
                {
                    group.Requirements = group.Requirements.OrderBy(x => x.Name).ToList();
                    foreach (RequirementDetail requirement in group.Requirements)
                    {
                        RequirementTreeNodeItem requirementNode = new RequirementTreeNodeItem();
                        LoadRequirementTreeRequirementNodes(requirementNode, requirement);
                        groupNode.Children.Add(requirementNode);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Adds one child per vali id that the cache resolves, skipping ids it cannot find, then
        /// sorts them by name. Exceptions are not caught here and surface in the calling method's
        /// catch.
        /// </summary>
        private void LoadRequirementTreeRequirementNodes(RequirementTreeNodeItem requirementNode, RequirementDetail requirement)
        {
            requirementNode.ID = requirement.ID;
            requirementNode.Name = requirement.Name;
            requirementNode.IsRequirement = true;


            foreach (int valiID in requirement.Valis)
            {
                Vali vali = RalbedorCacheManager.GetVali(valiID);
                if(vali != null)
                {
                    RequirementTreeNodeItem valiNode = new RequirementTreeNodeItem()
                    {
                        ID = vali.id,
                        Name = vali.name,
                        IsRequirementVali = true
                    };
                    requirementNode.Children.Add(valiNode);
                }
            }

            if(requirementNode.Children != null && requirementNode.Children.Count > 0)
            {
                requirementNode.Children = requirementNode.Children.OrderBy(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Passes the current selection, which is null if the last selected item was not a
        /// RequirementViewModel.
        /// </summary>
        private void InsertByDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ParentPanel.ParentPanel.AddByDoubleClick(null, null, SelectedItem);
        }

        /// <summary>
        /// Whitespace-only text restores the full tree. Before the first load _requirementTree is
        /// null, so typing changes nothing.
        /// </summary>
        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(searchTextBox.Text))
            {
                this.DataContext = _requirementTree;
            }
            else if (_requirementTree != null)
            {
                this.DataContext = _requirementTree.Search(searchTextBox.Text);
            }
        }


        /// <summary>
        /// Chooses which details pane to show: requirement, then specification, then requirement
        /// section, and otherwise vali details. For that last case, IsRequirementVali says whether
        /// a vali was chosen. The vali and requirement flags are then pushed to the outermost
        /// panel.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null && e.NewValue is RequirementViewModel)
            {
                SelectedItem = (RequirementViewModel)e.NewValue;
                if (SelectedItem != null && SelectedItem.IsRequirement)
                {
                    ParentPanel.ParentPanel.ShowRequirementDetails(SelectedItem.NodeID);

                }
                else if (SelectedItem != null && SelectedItem.IsSpecification)
                {
                    ParentPanel.ParentPanel.ShowSpecificationDetails(SelectedItem.NodeID);
                }
                else if (isRequirementSection(SelectedItem))
                {
                    ParentPanel.ParentPanel.ShowRequirementSectionDetails(SelectedItem);
                }
                else
                {
                    ParentPanel.ParentPanel.ShowValiDetails(SelectedItem.IsRequirementVali, false, SelectedItem.NodeID);
                }
                ParentPanel.ParentPanel.ParentPanel.isVali = SelectedItem.IsRequirementVali;
                ParentPanel.ParentPanel.ParentPanel.isRequirement = SelectedItem.IsRequirement;
            }
            else
            {
                SelectedItem = null;
            }
        }
        /// <summary>
        /// Reads the SelectedItem property, which the only caller passes in as the argument. A node
        /// counts as a section when it is none of requirement, text vali, vali or specification and
        /// has at least one requirement child. For example, a label holding [group, requirement]
        /// returns true, and a label holding only groups returns false.
        /// </summary>
        private bool isRequirementSection(RequirementViewModel selectedItem)
        {
            var child = selectedItem?.Children?.FirstOrDefault(e => e.IsRequirement);
            bool childIsRequirement = child != null && child.IsRequirement;
            if (SelectedItem != null && !SelectedItem.IsRequirement && !SelectedItem.IsRequirementTextVali
              && !SelectedItem.IsRequirementVali && !SelectedItem.IsSpecification && (SelectedItem.Children.Count > 0) && (child != null))
            {
                return childIsRequirement;
            }
            else
            {
                return false;
            }
        }
    }
}
