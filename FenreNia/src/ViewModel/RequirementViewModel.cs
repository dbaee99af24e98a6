/*
 * A display tree node that wraps one RequirementDetailViewModel and builds child nodes from the
 * item's Children, each linked to its parent. It raises PropertyChanged when IsExpanded or
 * IsSelected changes, and expanding a node expands all its ancestors. Search builds a filtered
 * copy of a branch that keeps only the paths leading to matching nodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace FenreNia.ViewModel
{
    public class RequirementViewModel : INotifyPropertyChanged
    {
        readonly RequirementDetailViewModel _rootRequirement;
        readonly ReadOnlyCollection<RequirementViewModel> _children;
        readonly RequirementViewModel _parent;

        bool _isExpanded;
        bool _isSelected;

        public RequirementViewModel(RequirementTreeNodeItem rootRequirement)
            : this(rootRequirement, null)
        {
            this._rootRequirement = new RequirementDetailViewModel(rootRequirement);
        }
        /// <summary>
        /// Recurses over the item's Children, so building a root builds every descendant, each with
        /// its parent set to the node that created it.
        /// </summary>
        RequirementViewModel(RequirementTreeNodeItem requirement, RequirementViewModel parent)
        {
            this._rootRequirement = new RequirementDetailViewModel(requirement);

            this._parent = parent;

            this._children =
                new ReadOnlyCollection<RequirementViewModel>
                    ((from child in requirement.Children
                      select new RequirementViewModel(child, this))
                     .ToList());
        }

        /// <summary>
        /// Used by Search. It takes the detail wrapper and Parent from an existing node and uses
        /// the filtered children. Because IsExpanded is set after _parent, it also expands the
        /// source node's parent chain.
        /// </summary>
        RequirementViewModel(RequirementViewModel requirement, List<RequirementViewModel> children)
        {
            this._rootRequirement = requirement._rootRequirement;
            this._parent = requirement.Parent;
            IsExpanded = true;
			this._children = new ReadOnlyCollection<RequirementViewModel>(children);
        }

        public RequirementViewModel Parent
        {
            get
            {
                return this._parent;
            }
        }

        public string Name
        {
            get
            {
                // A null name becomes empty, so the Search predicates can call IndexOf on Name
                // without a null check.
                return this._rootRequirement.Name ?? string.Empty;
            }
        }

        public ReadOnlyCollection<RequirementViewModel> Children
        {
            get
            {
                return this._children;
            }
        }
        
        public System.Windows.Media.Imaging.BitmapImage ItemImage
        {
            get { return this._rootRequirement.ItemImage; }
        }  
        
        
        public bool IsExpanded
        {
            get
            {
                return this._isExpanded;
            }
            // Propagation runs even when the value is unchanged, so setting true on an expanded
            // node still walks its ancestors. Each ancestor raises PropertyChanged only if it was
            // collapsed.
            set
            {
                if (value != this._isExpanded)
                {
                    this._isExpanded = value;
                    this.OnPropertyChanged(nameof(IsExpanded));
                }

                // Expand all the way up to the root.
                if (this._isExpanded && this._parent != null)
                {
                    this._parent.IsExpanded = true;
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                if (value != this._isSelected)
                {
                    this._isSelected = value;
                    this.OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public bool IsRequirement
        {
            get
            {
                return this._rootRequirement.IsRequirement;
            }
        }

        public bool IsSpecification
        {
            get
            {
                return this._rootRequirement.IsSpecification;
            }
        }
        
        public bool IsRequirementVali
        {
            get
            {
                return this._rootRequirement.IsRequirementVali;
            }
        }
        
        public bool IsRequirementTextVali
        {
            get
            {
                return this._rootRequirement.IsRequirementTextVali;
            }
        }
        public int NodeID
        {
            get
            {
                return this._rootRequirement.NodeID;
            }
        }
        /// <summary>
        /// A case-insensitive substring test under the invariant culture; empty or null text never
        /// matches, and neither does an empty name.
        /// </summary>
        public bool NameContainsText(string text)
        {
            return !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(Name) && Name.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) > -1;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
		/// <summary>
		/// A leaf is kept when it matches. An inner node with matching descendants becomes a new
		/// expanded copy holding only those filtered children. An inner node with no matching
		/// descendants is returned itself, with all its children, if it matches. For example, root
		/// R with children pump and valve, searched for pump, gives a copy of R holding only pump;
		/// a predicate matching only R returns R with both children.
		/// </summary>
		public RequirementViewModel Search(Func<RequirementViewModel, bool> predicate)
		{
			RequirementViewModel requirement = null;
			if (this.Children == null || this.Children.Count == 0)
			{
				requirement = predicate(this) ? this : null;
			}
			else
			{
				var children = this.Children.Select(i => i.Search(predicate)).Where(i => i != null).ToList();
				if (children.Any())
				{
					// The copy's children keep Parent links to the source nodes, not to this copy.
					requirement = new RequirementViewModel((RequirementViewModel)MemberwiseClone(), children);
				}
			}

			return requirement ?? (predicate(this) ? this : null);
		}
	}
}
