/*
 * Builds and shows a WPF tree of a project's test procedures from data held by
 * RalbedorCacheManager, grouping procedures under labels and nesting their steps and runs.
 * LoadTestProcedures does the work on the UI thread. When the cache has not reached the label
 * stage, it draws what is already there, shows the parent's loader and queues checkCacheStatus on
 * the thread pool. That method polls the cache status and, once the cache is loaded or it has
 * started the load itself, marshals ShowTests back through the SynchronizationContext captured in
 * the constructor to rebuild the tree and hide the loader. ProceduresLoaded stays false until a
 * build sees a completed cache, so rebuilds keep happening until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using FenreNia.Helpers;
using FenreNia.ViewModel;


namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for TestPanel.xaml
    /// </summary>
    public partial class TestPanel : UserControl
    {
        /// <summary>
        /// Holds the procedure node last picked in the tree, or null when the selection is anything
        /// else.
        /// </summary>
        public TestProceduresViewModel SelectedItem { get; private set; }
        /// <summary>
        /// The full tree view model from the last build; the search box filters from it and
        /// restores it when the query is cleared.
        /// </summary>
        private TestProceduresTreeViewModel _tree { get; set; }
        /// <summary>
        /// Captured at construction so checkCacheStatus, running on a pool thread, can run UI work
        /// on the thread that created the control. The control therefore has to be constructed on
        /// the UI thread.
        /// </summary>
        protected SynchronizationContext SynchronizationContext { get; }
        public RalbedorProjectPanel ParentPanel { get; set; }
        /// <summary>
        /// Stays false until a build runs against a completed cache; while false, every
        /// LoadTestProcedures call rebuilds the whole tree.
        /// </summary>
        public bool ProceduresLoaded { get; set; }
        /// <summary>
        /// Records the project passed to the last build that actually ran.
        /// </summary>
        public int projectID { get; private set; }

        public TestPanel()
        {
            InitializeComponent();
            // Read after InitializeComponent, on the thread that created the control.
            this.SynchronizationContext = SynchronizationContext.Current;
        }

        private void InsertByDoubleClick(object sender, MouseButtonEventArgs e)
        { }

        // Handle text change
        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty or whitespace query shows the full tree; otherwise the search result
            // becomes the DataContext. Before the tree is built there is nothing to search.
            DataContext = string.IsNullOrWhiteSpace(searchTextBox.Text) ? _tree : _tree?.Search(searchTextBox.Text); ;
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The type check already rejects a null NewValue, so labels, collections and an empty
            // selection all fall to the else branch.
            if (e != null && e.NewValue != null && e.NewValue is TestProceduresViewModel)
            {
                this.SelectedItem = (TestProceduresViewModel)e.NewValue;
                // Goes two levels up to the outer panel, passing the node's own NodeID along with
                // it.
                ParentPanel.ParentPanel.ShowProcedureDetails(SelectedItem, SelectedItem.NodeID);
            }
            else
            {
                // Clearing here keeps SelectedItem from pointing at a procedure after a label or
                // other node is picked; the details view is not told.
                SelectedItem = null;
            }
        }

        /// <summary>
        /// Runs on the UI thread through SynchronizationContext.Send, with the project ID boxed in
        /// state.
        /// </summary>
        private void ShowTests(Object state)
        {
            LoadTestProcedures(Convert.ToInt32(state));
            // The loader is hidden only if it still shows this panel's exact, case-sensitive label
            // and no refresh is running, so a loader started by another operation stays visible.
            if (String.Compare(ParentPanel.ParentPanel.GetLoaderLabel(), "Loading Test Procedures", false) == 0 && !RalbedorHelper.Refresh_clicked)
            {
                ParentPanel.ParentPanel.ShowLoader(false);
            }
        }

        public void LoadTestProcedures(int projectId)
        {
            try
            {
                // Once a completed cache has been built, later calls skip the rebuild and only
                // tidy up the loader.
                if (!ProceduresLoaded)
                {
                    projectID = projectId;
                    // This status is read once, and ProceduresLoaded is set from it at the end, so
                    // a load that finishes mid-build still leads to another rebuild.
                    var cacheStatus = RalbedorCacheManager.CacheLoadStatus;
                    if (cacheStatus < CacheLoadStatus.ProjectProceduresLabelLoaded)
                    {
                        // The watcher is queued first, and the tree below is still built at once
                        // from whatever the cache already holds; the watcher's ShowTests later
                        // replaces it.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(checkCacheStatus), projectId);
                        ParentPanel.ParentPanel.ShowLoader(true, "Loading Test Procedures");
                    }
                    var tree = new List<TestProceduresTreeNodeItem>();
                    var labels = RalbedorCacheManager.GetTestProcedureLabels(projectId);
                    //Load the top number labels
                    var topLabels = labels.FindAll(l => !l.Parent.HasValue);
                    //Load the Sub labels
                    var subLabels = labels.FindAll(l => l.Parent.HasValue).OrderBy(s => s.ID).ToList();

                    foreach (var label in topLabels)
                    {
                        var newLabelItem = new TestProceduresTreeNodeItem();
                        LoadTestTreeLabelNodes(newLabelItem, label);
                        tree.Add(newLabelItem);
                    }

                    // Sub labels are taken in ID order, each as soon as its parent is in the tree,
                    // so a parent with a higher ID than its child is placed first. A label whose
                    // parent is never found goes to the top level.
                    while (subLabels.Count > 0)
                    {
                        // Example with top label 1 and sub labels sorted as [5 (parent 9), 9
                        // (parent 1)]: 5 cannot be placed yet, so 9 is taken first under 1, and on
                        // the next pass 5 goes under 9. If nothing is placeable, the lowest ID
                        // left is taken.
                        var label = subLabels.Find(l => findNode(tree, l.Parent.Value, false) != null) ?? subLabels[0];
                        subLabels.Remove(label);
                        var parentLabel = findNode(tree, label.Parent.Value, false);
                        var newLabelItem = new TestProceduresTreeNodeItem();
                        LoadTestTreeLabelNodes(newLabelItem, label);


                        (parentLabel?.Children ?? tree).Add(newLabelItem);
                    }

                    var procedures = RalbedorCacheManager.GetTestprocedures(projectId);
                    // A null or empty labels list counts as unlabelled; since a null list fails
                    // the check in the next line, the two sets never overlap and together cover
                    // every procedure.
                    var unlabelledProcedures = procedures.FindAll(s => s.labels == null || s.labels.Count <= 0);
                    var labelledProcedures = procedures.FindAll(s => s.labels?.Count > 0);
                    var runs = RalbedorCacheManager.GetTestRuns(projectId);
                    var steps = RalbedorCacheManager.GetTestSteps(projectId);

                    // This pseudo node carries the project ID rather than a procedure ID and is
                    // flagged IsAllProcedures. It is added after all labels and before any
                    // procedure, and only when the project has procedures.
                    if (procedures.Count > 0)
                    {
                        var allTestProcedures = new TestProceduresTreeNodeItem();
                        allTestProcedures.ID = projectId;
                        allTestProcedures.Name = "All Test Procedures";
                        allTestProcedures.IsAllProcedures = true;
                        tree.Add(allTestProcedures);
                    }

                    foreach (var procedure in unlabelledProcedures)
                    {

                        var newProcedure = new TestProceduresTreeNodeItem();
                        LoadTestsTreeProcedureNodes(newProcedure, procedure, steps, runs);
                        tree.Add(newProcedure);
                    }

                    foreach (var procedure in labelledProcedures)
                    {
                        // Only group nodes are searched, so a procedure is never attached under
                        // another procedure. Only the first label is used; a procedure with
                        // several labels appears once, and one whose label is not found goes to
                        // the top level like an unlabelled one.
                        var parentLabel = findNode(tree.FindAll(n => n.IsGroup), procedure.labels.FirstOrDefault(), false);
                        var newProcedure = new TestProceduresTreeNodeItem();
                        LoadTestsTreeProcedureNodes(newProcedure, procedure, steps, runs);
                        (parentLabel?.Children ?? tree).Add(newProcedure);

                    }
                    ParentPanel.ParentPanel.ShowValiDetails(false, false, -1);
                    // The view model gets a snapshot array, so the list built above is not used
                    // after this line.
                    _tree = new TestProceduresTreeViewModel(tree.ToArray());
                    DataContext = _tree;
                    // Only a fully completed cache stops rebuilds; statuses such as
                    // RequirementSpecificationLoaded leave this false.
                    ProceduresLoaded = (cacheStatus == CacheLoadStatus.Completed);

                    if (procedures.Count == 0)
                    {
                        // With no procedures, the parent's "no item selected" text is hidden in
                        // favour of this panel's empty message.
                        ParentPanel.ParentPanel.txtNoItemSelected.Visibility = Visibility.Collapsed;
                        this.txtNoComponentFound.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.txtNoComponentFound.Visibility = Visibility.Collapsed;

                    }
                }
                else if (ProceduresLoaded && ParentPanel.ParentPanel.ImageLoading.Visibility == Visibility.Visible && !RalbedorHelper.Refresh_clicked)
                {
                    // Here the tree is already complete, so a loader still shown, outside a
                    // refresh, is taken down.
                    ParentPanel.ParentPanel.ShowLoader(false);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; DataContext keeps whatever the last
                // successful build set.
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Marks the node as a run and names it after the run; the run's step executions add no
        /// child nodes.
        /// </summary>
        private void LoadTestsTreeRunNodes(TestProceduresTreeNodeItem testNode, TestRuns run)
        {
            testNode.ID = run.id;
            testNode.IsTestRuns = true;
            testNode.Name = run.name;
            foreach (var step in run.step_executions)
            {

            }
        }

        /// <summary>
        /// Fills a node from a step execution, titling it from its data and flagging it as a run,
        /// and hands back the same node.
        /// </summary>
        private TestProceduresTreeNodeItem LoadTestsTreeStepExecutionsNodes(TestProceduresTreeNodeItem testNode, StepExecution run)
        {
            testNode.ID = run.id;
            testNode.IsTestRuns = true;
            testNode.Name = run.data.title;
            return testNode;
        }

        /// <summary>
        /// Depth-first search by ID alone, whatever kind of node carries it. It checks the given
        /// level, then each node's direct children, then recurses into those children, and returns
        /// the first match in list order or null. Example: for [A(1) with children [B(5)]], a
        /// search for 5 misses the top level and finds B among A's children.
        /// </summary>
        private TestProceduresTreeNodeItem findNode(List<TestProceduresTreeNodeItem> nodes, int id, bool found)
        {
            // A match at the current level wins over any deeper one.
            var parentNode = nodes.Find(node => node.ID == id);
            if (parentNode == null)
            {
                foreach (var node in nodes)
                {
                    if (!found)
                    {
                        parentNode = node.Children.Find(node1 => node1.ID == id);
                        if (parentNode == null && !found)
                        {
                            // A match found under an earlier sibling ends the search, so a later
                            // sibling can't replace it with null.
                            parentNode = findNode(node.Children, id, found);
                            found = parentNode != null;
                        }
                        else
                        {
                            found = true;
                        }
                    }
                }


            }
            return parentNode;
        }

        private void LoadTestTreeLabelNodes(TestProceduresTreeNodeItem labelNode, TestProcedureLabels label)
        {
            // The label ID becomes the node ID, which is what findNode matches sub labels and
            // labelled procedures against.
            labelNode.ID = label.ID;
            // IsGroup marks label nodes; LoadTestProcedures filters on it when looking for a
            // procedure's label.
            labelNode.IsGroup = true;
            labelNode.Name = label.Name;
        }

        private void LoadTestsTreeProcedureNodes(TestProceduresTreeNodeItem testNode, ProcedureDetail procedure,
            List<TestSteps> allSteps, List<TestRuns> allRuns)
        {
            testNode.ID = procedure.id;
            testNode.IsTestProcedures = true;
            testNode.Name = procedure.name;
            // The "Steps" and "Runs" containers are added only when there is something to put in
            // them, and each reuses the procedure's ID.
            if (procedure.steps.Count > 0)
            {
                var stepCollection = new TestProceduresTreeNodeItem()
                {
                    Name = "Steps",
                    IsStepCollection = true,
                    ID = procedure.id
                };

                testNode.Children.Add(stepCollection);

                // Only root steps (no parent) go directly under "Steps". Each root gets the full
                // list of child steps, and LoadTestsTreeStepNodes nests them under it.
                foreach (var step in procedure.steps.Where(s => s != null && !s.parent.HasValue))
                {
                    var newStep = new TestProceduresTreeNodeItem();
                    LoadTestsTreeStepNodes(newStep, step,
                        procedure.steps.Where(s => s != null && s.parent.HasValue).ToList());

                    stepCollection.Children.Add(newStep);
                }
            }
            // Each run becomes a leaf under "Runs", in the order the procedure lists them.
            if (procedure.runs.Count > 0)
            {
                var runCollection = new TestProceduresTreeNodeItem()
                {
                    Name = "Runs",
                    IsRunCollection = true,
                    ID = procedure.id
                };

                testNode.Children.Add(runCollection);

                foreach (var run in procedure.runs)
                {
                    var newRunNode = new TestProceduresTreeNodeItem();
                    LoadTestsTreeRunNodes(newRunNode, run);

                    runCollection.Children.Add(newRunNode);
                }

            }
        }
        /// <summary>
        /// Builds a step and its descendants recursively from a flat list. Each child found is
        /// recursed into with the list minus this step's direct children. Example: for step 1 with
        /// [2 (parent 1), 3 (parent 2)], 2 is attached and recursed with [3], where 3 is attached
        /// under 2. A step whose parent is never reached does not appear.
        /// </summary>
        private void LoadTestsTreeStepNodes(TestProceduresTreeNodeItem testNode, TestSteps testStep, List<TestSteps> steps)
        {
            testNode.ID = testStep.id;
            testNode.IsTestSteps = true;
            testNode.Name = testStep.title;
            if (steps.Count > 0)
            {
                foreach (var step in steps)
                {
                    // Children keep the order of the flat list.
                    if (testStep.id == step.parent)
                    {
                        var newStep = new TestProceduresTreeNodeItem();
                        LoadTestsTreeStepNodes(newStep, step,
                            steps.Where(s => s != null && s.parent != testStep.id).ToList());
                        testNode.Children.Add(newStep);

                    }
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread, so all UI work goes through SynchronizationContext.Send, which
        /// blocks until the UI thread has run it.
        /// </summary>
        private void checkCacheStatus(Object state)
        {

            try
            {

                // The first check comes a second after queuing, and later ones a second apart.
                System.Threading.Thread.Sleep(1000);
                int projectId = (int)state;

                // Waits while the cache is loading. NotStarted stops the wait so the branch below
                // can start the load itself; Failed, or any status at or above the threshold, ends
                // the wait too.
                while (RalbedorCacheManager.CacheLoadStatus != CacheLoadStatus.NotStarted &&
                       RalbedorCacheManager.CacheLoadStatus != CacheLoadStatus.Failed &&
                       RalbedorCacheManager.CacheLoadStatus < CacheLoadStatus.ProjectProceduresLabelLoaded)
                    System.Threading.Thread.Sleep(1000);

                // Only these two statuses redraw the tree. Failed only takes down this panel's
                // loader; any other status at or above the threshold leaves the loader shown.
                if (RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.Completed || RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.RequirementSpecificationLoaded)
                {
                    // The wait ended with a loaded cache, so the tree is rebuilt on the UI thread.
                    SynchronizationContext.Send(new SendOrPostCallback(ShowTests), projectId);
                }
                else if (RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.NotStarted)
                {
                    // No one else has started the load, so this starts a full reload. Its handlers
                    // write status back into RalbedorCacheManager.
                    var loader = new RalbedorCacheLoader(BackgroundWorker_ProgressChanged, BackgroundWorker_RunWorkerCompleted, false);
                    loader.ReloadAll(true);

                    SynchronizationContext.Send(new SendOrPostCallback(ShowTests), projectId);
                }
                else if (RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.Failed)
                {
                    // On failure, no tree is rebuilt; the loader is hidden only if it still shows
                    // this panel's label.
                    SynchronizationContext.Send(s =>
                    {
                        if (String.Compare(ParentPanel.ParentPanel.GetLoaderLabel(), "Loading Test Procedures", false) == 0 && !RalbedorHelper.Refresh_clicked)
                            ParentPanel.ParentPanel.ShowLoader(false);
                    }, null);
                }
                this.SynchronizationContext.OperationCompleted();
            }
            catch (Exception exception)
            {
                // Clears the shared loading flag so a failure here does not leave it set.
                RalbedorHelper.loadingProjects = false;
                LoggingManager.Log.Fatal(exception.Message, exception);
            }
        }

        private static void BackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // The loader reports its stage as the progress value, which is cast straight to
            // CacheLoadStatus. The enum's order matters because other code compares statuses with
            // less-than.
            RalbedorCacheManager.CacheLoadStatus = (CacheLoadStatus)(e.ProgressPercentage);
        }

        private static void BackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Completion clears the loading flag, then maps a cancelled run to Failed and anything
            // else to Completed, which ends the polling loop in checkCacheStatus.
            RalbedorHelper.loadingProjects = false;
            if (e.Cancelled)
                RalbedorCacheManager.CacheLoadStatus = CacheLoadStatus.Failed;
            else
                RalbedorCacheManager.CacheLoadStatus = CacheLoadStatus.Completed;
        }

        private void trvProceduresTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
