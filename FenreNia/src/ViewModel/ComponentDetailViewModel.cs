/*
 * Wraps a ComponentTreeNodeItem and, recursively, its children, and gives the name, ID, kind flags
 * and an icon chosen by kind. All values are read from the wrapped item on each access. Unlike
 * ComponentViewModel, it raises no change notifications, so setting IsExpanded or IsSelected
 * changes state without telling any binding. ComponentViewModel builds one of these per node and
 * reads its display data from it.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace FenreNia.ViewModel
{
    public class ComponentDetailViewModel
    {
        /// <summary>
        /// Pack URIs resolve against the FenreNia assembly's embedded resources; if a file is
        /// missing, loading the type fails.
        /// </summary>
        static BitmapImage _valiImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/vali.png"));
        /// <summary>
        /// Like the image above, loaded once when the type is first used and shared by every
        /// instance.
        /// </summary>
        static BitmapImage _textvaliImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/textvali.png"));
        static BitmapImage _matrixImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/matrix.png"));
        static BitmapImage _componentImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/component.png"));

        /// <summary>
        /// Built eagerly in the constructor from the item's children and never changed afterwards.
        /// </summary>
        readonly ReadOnlyCollection<ComponentDetailViewModel> _children;
        readonly ComponentDetailViewModel _parent;
        /// <summary>
        /// Source of Name, flags and ID, read live, so later edits to the item show through.
        /// </summary>
        readonly ComponentTreeNodeItem _component;

        bool _isExpanded;
        bool _isSelected;
        public ComponentDetailViewModel(ComponentTreeNodeItem component)
            : this(component, null)
        {
        }

        /// <summary>
        /// Recursive: building the root builds the whole subtree, and each child keeps this node as
        /// its parent.
        /// </summary>
        ComponentDetailViewModel(ComponentTreeNodeItem component, ComponentDetailViewModel parent)
        {
            _component = component;
            _parent = parent;

            _children = new ReadOnlyCollection<ComponentDetailViewModel>(
                    (from child in _component.Children
                     select new ComponentDetailViewModel(child, this))
                     .ToList<ComponentDetailViewModel>());
        }

        #region Presentation Members

        #region Children

        /// <summary>
        /// Returns the child nodes of this component.  
        /// </summary>
        public ReadOnlyCollection<ComponentDetailViewModel> Children
        {
            get { return _children; }
        }

        #endregion // Children

        #region Name

        /// <summary>
        /// Returns the user-friendly name of this component.
        /// </summary>
        public string Name
        {
            get { return _component.Name; }
        }


        #endregion // Name
        #region ItemImage
        /// <summary>
        /// Checks the flags in order: vali, then text vali, then matrix, then the plain component
        /// image. Example: an item with both IsVali and IsMatrix set shows the vali icon.
        /// </summary>
        public BitmapImage ItemImage
        {
            get
            {
                if (_component.IsVali) return _valiImg;
                if (_component.IsTextVali) return _textvaliImg;
                if (_component.IsMatrix) return _matrixImg;
                return _componentImg;
            }
        }
        #endregion // ItemImage

        #region IsExpanded

        // <summary>
        /// Gets/sets whether the component's children are visible in the tree view.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Same upward expansion as the notifying node class, but with no event, so a bound
            // tree view does not see the change.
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
                }
            }
        }

        #endregion // IsSelected

        public bool IsVali => _component.IsVali;

        public bool IsTextVali => _component.IsTextVali;

        public bool IsMatrix => _component.IsMatrix;

        public int NodeID => _component.ID;

        public ComponentDetailViewModel Parent => _parent;
        #endregion // Presentation Members
    }
}
