/*
 * Wraps a tree of TestProceduresTreeNodeItem objects in a matching tree of view models, built
 * eagerly from the root with each node linked to its parent. Each node passes through the item's
 * name, ID and kind flags, picks an icon from those flags, and keeps expanded and selected state,
 * with expansion spreading up to the root. TestProceduresViewModel uses one of these per node as
 * its source of name, icon and flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;

namespace FenreNia.ViewModel
{
    class TestProceduresDetailViewModel
    {
        readonly ReadOnlyCollection<TestProceduresDetailViewModel> _children;
        readonly TestProceduresDetailViewModel _parent;
        readonly TestProceduresTreeNodeItem _testProcedure;
        bool _isExpanded;
        bool _isSelected;


        public TestProceduresDetailViewModel(TestProceduresTreeNodeItem testProcedure) : this(testProcedure, null)
        {
        }
        /// <summary>
        /// Private: nodes below the root are made only by this recursion, so Parent is null only at
        /// the root.
        /// </summary>
        TestProceduresDetailViewModel(TestProceduresTreeNodeItem testProcedure, TestProceduresDetailViewModel parent)
        {
            _testProcedure = testProcedure;
            _parent = parent;

            // The item's Children must not be null; ToList fixes the child set at construction.
            _children =
                new ReadOnlyCollection<TestProceduresDetailViewModel>(
                        (from child in _testProcedure.Children
                         select new TestProceduresDetailViewModel(child, this))
                        .ToList<TestProceduresDetailViewModel>());
        }

        public ReadOnlyCollection<TestProceduresDetailViewModel> Children
        {
            get { return _children; }
        }
        public string Name
        {
            get { return _testProcedure.Name; }
        }

        /// <summary>
        /// Static and shared by all nodes; the runs and steps kinds share one icon.
        /// </summary>
        private static BitmapImage _groupImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/group.png"));
        private static BitmapImage _stepsRunImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/requirement.png"));
        private static BitmapImage _stepsRunFolderImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/table.png"));
        private static BitmapImage _testProcedureImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/procedure.png"));
        private static BitmapImage _allTestProcedureImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/All_procedures.png"));
        public BitmapImage ItemImage
        {
            get
            {
                // The first true flag wins, so an item with both IsTestRuns and IsGroup set gets
                // the runs icon, not the group icon. IsRunCollection and IsStepCollection are not
                // tested, so such items, like items with no flag set, get the fallback table icon.
                if (_testProcedure.IsAllProcedures)
                    return _allTestProcedureImg;
                else if (_testProcedure.IsTestProcedures)
                    return _testProcedureImg;
                else if (_testProcedure.IsTestRuns)
                    return _stepsRunImg;
                else if (_testProcedure.IsTestSteps)
                    return _stepsRunImg;
                else if (_testProcedure.IsGroup)
                    return _groupImg;
                else
                    return _stepsRunFolderImg;
            }
        }
      
        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Setting true also sets every ancestor true; setting false affects only this node. No
            // change notification is raised here.
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                }
                // Expand all the way up to the root.
                if (_isExpanded && _parent != null)
                    _parent.IsExpanded = true;
            }
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                }
            }
        }

        public bool IsAllProcedures { get { return _testProcedure.IsAllProcedures; } }

        /// <summary>
        /// Exposes the item's IsTestProcedures under a singular name.
        /// </summary>
        public bool IsTestProcedure { get { return _testProcedure.IsTestProcedures; } }

        public bool IsTestSteps { get { return _testProcedure.IsTestSteps; } }

        public bool IsTestRuns { get { return _testProcedure.IsTestRuns; } }

        public bool IsGroup { get { return _testProcedure.IsGroup; } }

        public bool IsRunCollection { get { return _testProcedure.IsRunCollection; } }

        public bool IsStepCollection { get { return _testProcedure.IsStepCollection; } }

        public int NodeID { get { return _testProcedure.ID; } }
        public TestProceduresDetailViewModel Parent { get { return _parent; } }
    }
}
