/*
 * Represents one node of the component tree built from a ComponentTreeNodeItem. Its name, icon,
 * kind flags and ID come from a ComponentDetailViewModel, and its child nodes are built
 * recursively with a reference back to the parent. IsExpanded and IsSelected raise PropertyChanged
 * on change, and expanding a node also expands each ancestor. Search(predicate) returns the node,
 * a pruned copy or null, which ComponentTreeViewModel.Search uses to build a filtered tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace FenreNia.ViewModel
{
    public class ComponentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Source of the display data; the pass-through properties read it on each access.
        /// </summary>
        readonly ComponentDetailViewModel _rootComponent;
        readonly ReadOnlyCollection<ComponentViewModel> _children;
        /// <summary>
        /// Null for roots; the IsExpanded setter climbs this chain.
        /// </summary>
        readonly ComponentViewModel _parent;

        bool _isExpanded;
        bool _isSelected;

        public ComponentViewModel(ComponentTreeNodeItem rootComponent)
            : this(rootComponent, null)
        {
            _rootComponent = new ComponentDetailViewModel(rootComponent);
        }

        /// <summary>
        /// Builds the whole subtree eagerly, passing this so each child can reach its parent.
        /// </summary>
        ComponentViewModel(ComponentTreeNodeItem component, ComponentViewModel parent)
        {
            _rootComponent = new ComponentDetailViewModel(component);
            _parent = parent;


            _children = new ReadOnlyCollection<ComponentViewModel>(
                    (from child in component.Children
                     select new ComponentViewModel(child, this))
                     .ToList<ComponentViewModel>());
        }

        /// <summary>
        /// Pruned-copy constructor for Search: it shares the source's detail data and parent,
        /// starts expanded and holds only the filtered children. Because _parent is set first,
        /// setting IsExpanded also expands the source's ancestors.
        /// </summary>
        ComponentViewModel(ComponentViewModel component, List<ComponentViewModel> children)
        {
            _rootComponent = component._rootComponent;
            _parent = component.Parent;
            this.IsExpanded = true;

            _children = new ReadOnlyCollection<ComponentViewModel>(children);
        }

        #region Presentation Members

        public ComponentViewModel Parent => _parent;

        /// <summary>
        /// Unlike the analysis node, a null name is passed through, which is why the tree's Search
        /// predicate checks for null.
        /// </summary>
        public string Name => _rootComponent.Name;

        public ReadOnlyCollection<ComponentViewModel> Children => _children;

        public BitmapImage ItemImage => _rootComponent.ItemImage;

        #region IsExpanded

        // <summary>
        /// Gets/sets whether the component's children are visible in the tree view.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Raises PropertyChanged only on a real change. Setting true always walks up to the
            // root, while setting false collapses only this node.
            set
            {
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

        #endregion // IsExpanded

        #region IsSelected

        /// <summary>
        /// Gets/sets whether the component is selected in the tree view.
        /// </summary>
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

        #endregion // IsSelected

        public bool IsVali => _rootComponent.IsVali;
        public bool IsTextVali => _rootComponent.IsTextVali;
        public bool IsMatrix => _rootComponent.IsMatrix;

        public int NodeID => _rootComponent.NodeID;

        #region question

        /// <summary>
        /// Returns false for a null or empty text or name. Otherwise it does a culture-invariant,
        /// case-insensitive substring test.
        /// </summary>
        public bool NameContainsText(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(this.Name))
                return false;

            return this.Name.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) > -1;
        }
        #endregion


        #endregion // Presentation Members



        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion // INotifyPropertyChanged Members

        #region Search
        /// <summary>
        /// A leaf returns itself if the predicate holds, else null. An inner node first searches
        /// its children. Any non-null results produce a new copy holding just those results. With
        /// none, the node tests itself and returns itself unchanged, with all its children.
        /// Example: C has children x (matches) and y (does not), so the result is a copy of C with
        /// only x.
        /// </summary>
        public ComponentViewModel Search(Func<ComponentViewModel, bool> predicate)
        {
            ComponentViewModel matchedComponent = null;

            if (Children == null || Children.Count == 0)
            {
                if (predicate(this))
                {
                    matchedComponent = this;
                }
                else
                {
                    matchedComponent = null;
                }
            }
            else
            {
                var filteredComponent =
                    Children
                    .Select(i => i.Search(predicate))
                    .Where(i => i != null).ToList();

                if (filteredComponent.Any())
                {
                    // Only the detail data and Parent are read from the shallow clone; the clone
                    // is not kept.
                    matchedComponent = new ComponentViewModel((ComponentViewModel)MemberwiseClone(), filteredComponent);
                }
            }
            if (matchedComponent == null)
            {
                if (predicate(this))
                {
                    matchedComponent = this;
                }
                else
                {
                    matchedComponent = null;
                }
            }
            return matchedComponent;
        }
        #endregion
    }
}
