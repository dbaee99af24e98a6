/*
 * Builds a bindable tree over test procedure items, raising PropertyChanged when a node's expanded
 * or selected state changes, and offers Search to produce a pruned tree of matching nodes. Each
 * node draws its name, icon and flags from a TestProceduresDetailViewModel made from its item.
 * Search returns existing nodes where whole subtrees are kept and new expanded nodes where a
 * parent is kept only for its matching descendants, so its result mixes shared and newly made
 * nodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Imaging;

namespace FenreNia.ViewModel
{
    public class TestProceduresViewModel : INotifyPropertyChanged
    {
        readonly ReadOnlyCollection<TestProceduresViewModel> _children;
        readonly TestProceduresViewModel _parent;
        readonly TestProceduresDetailViewModel _rootTestProcedure;
        bool _isExpanded;
        bool _isSelected;

        public TestProceduresViewModel(TestProceduresTreeNodeItem rootTestProcedure)
            : this(rootTestProcedure, null)
        {
            _rootTestProcedure = new TestProceduresDetailViewModel(rootTestProcedure);
        }

        TestProceduresViewModel(TestProceduresTreeNodeItem testProcedure, TestProceduresViewModel parent)
        {

            _rootTestProcedure = new TestProceduresDetailViewModel(testProcedure);
            _parent = parent;

            _children =
                new ReadOnlyCollection<TestProceduresViewModel>(
                        (from child in testProcedure.Children
                         select new TestProceduresViewModel(child, this))
                        .ToList<TestProceduresViewModel>());
        }

        /// <summary>
        /// Used by Search to build a pruned node. _parent is assigned before IsExpanded is set, so
        /// setting it true also expands the searched tree's ancestors; the given children keep
        /// their own Parent, which still points at the searched tree's node, not at this new one.
        /// </summary>
        TestProceduresViewModel(TestProceduresViewModel testProcedure,
                           List<TestProceduresViewModel> children)
        {
            _rootTestProcedure = testProcedure._rootTestProcedure;
            _parent = testProcedure.Parent;


            this.IsExpanded = true;
            _children = new ReadOnlyCollection<TestProceduresViewModel>(children);
        }

        public TestProceduresViewModel Parent
        {
            get { return _parent; }
        }
        public string Name
        {
            // A null name reads as empty, so NameContainsText treats it as no match.
            get { return _rootTestProcedure.Name ?? string.Empty; }
        }

        public ReadOnlyCollection<TestProceduresViewModel> Children
        {
            get { return _children; }
        }

        public BitmapImage ItemImage
        {
            get { return _rootTestProcedure.ItemImage; }
        }
        
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // Notifies only on an actual change, but the upward expansion runs on every true
                // assignment.
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    this.OnPropertyChanged("IsExpanded");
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
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsAllProcedures { get { return _rootTestProcedure.IsAllProcedures; } }

        public bool IsTestProcedure { get { return _rootTestProcedure.IsTestProcedure; } }

        public bool IsTestRuns { get { return _rootTestProcedure.IsTestRuns; } }
        public bool IsGroup { get { return _rootTestProcedure.IsGroup; } }

        public bool IsStepCollection { get { return _rootTestProcedure.IsStepCollection; } }

        public bool IsRunCollection { get { return _rootTestProcedure.IsRunCollection; } }
        public bool IsTestSteps { get { return _rootTestProcedure.IsTestSteps; } }
        public int NodeID { get { return _rootTestProcedure.NodeID; } }

        /// <summary>
        /// Case-insensitive substring test with invariant culture: Name "Login Check" and text
        /// "login" give IndexOf 0, so true. Empty or null text returns false, though IndexOf alone
        /// would report a match at 0.
        /// </summary>
        public bool NameContainsText(string text)
        {
            if (String.IsNullOrEmpty(text) ||
                String.IsNullOrEmpty(this.Name))
                return false;
            return this.Name.IndexOf
               (text, StringComparison.InvariantCultureIgnoreCase) > -1;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Example: root A with leaf children B, which matches, and C, which does not, yields a new
        /// expanded node for A holding only B. If neither leaf matches but A does, A itself is
        /// returned with all its children; if nothing matches, null.
        /// </summary>
        public TestProceduresViewModel Search(Func<TestProceduresViewModel, bool> predicate)
        {
            TestProceduresViewModel copy = null;

            // we need to search within it
            if (this.Children == null || this.Children.Count == 0)
            {
                // no children so its just a node
                if (predicate(this))
                {
                    copy = this;
                }
                else
                {
                    copy = null;
                }
            }
            else
            {
                // Recurses into every child; each non-null result is either an existing node or a
                // newly built pruned node.
                var found = Children
                                .Select(i => i.Search(predicate))
                                .Where(i => i != null).ToList();
               
                // ok, there are children;
                if (found.Any())
                {
                    // MemberwiseClone serves only as the source of the detail view model and
                    // Parent for the new node; the clone itself is not kept.
                    copy = new TestProceduresViewModel((TestProceduresViewModel)this.MemberwiseClone(), found.ToList());
                }
            }

            //null if this node didn't match or no children found
            if (copy == null)
            {
                // Reached for a leaf that failed above and for an inner node with no matching
                // descendants, so a non-matching leaf has the predicate called twice.
                if (predicate(this))
                {
                    copy = this;
                }
                else
                {
                    copy = null;
                }
            }

                return copy;
        }
    }
}
