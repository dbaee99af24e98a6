/*
 * Mirrors a RequirementTreeNodeItem hierarchy as a tree of display nodes. The public constructor
 * wraps the root, and the private one recurses through each item's Children, linking every node to
 * its parent. Nodes pass through the item's name, ID and kind flags, and choose one of five shared
 * icons from those flags. Expanding a node also expands its ancestors. Selection stays on the node
 * itself, and neither change raises a notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenreNia.ViewModel
{
	public class RequirementDetailViewModel
	{
		/// <summary>
		/// Filled once in the constructor, so items added to the wrapped Children list later get no
		/// node here.
		/// </summary>
		readonly System.Collections.ObjectModel.ReadOnlyCollection<RequirementDetailViewModel> _children;
		readonly RequirementDetailViewModel _parent;
		readonly RequirementTreeNodeItem _requirement;

		bool _isExpanded;
		bool _isSelected;

		public RequirementDetailViewModel(RequirementTreeNodeItem requirement)
			: this(requirement, null)
		{ }
		/// <summary>
		/// Creating a root builds its whole subtree depth first. A null Children list makes Select
		/// throw ArgumentNullException, but the item's default constructor supplies an empty one.
		/// </summary>
		RequirementDetailViewModel(RequirementTreeNodeItem requirement, RequirementDetailViewModel parent)
		{
			this._requirement = requirement;
			this._parent = parent;

			this._children =
				new System.Collections.ObjectModel.ReadOnlyCollection<RequirementDetailViewModel>(
						(from child in this._requirement.Children
						 select new RequirementDetailViewModel(child, this)).ToList());
		}

		public System.Collections.ObjectModel.ReadOnlyCollection<RequirementDetailViewModel> Children
		{
			get
			{
				return this._children;
			}
		}

		public string Name
		{
			get
			{
				return this._requirement.Name;
			}
		}

		/// <summary>
		/// Icons are shared by all nodes and load from the FenreNia assembly's resources when the
		/// type is first used.
		/// </summary>
		private static System.Windows.Media.Imaging.BitmapImage _requirementValiImg = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/vali.png"));
		private static System.Windows.Media.Imaging.BitmapImage _requirementTextValiImg = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/textvali.png"));
		private static System.Windows.Media.Imaging.BitmapImage _specificationImg = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/specification.png"));
		private static System.Windows.Media.Imaging.BitmapImage _groupImg = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/group.png"));
		private static System.Windows.Media.Imaging.BitmapImage _requirementImg = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/requirement.png"));

		/// <summary>
		/// Flags are checked in a fixed order and the first true one wins, so an item flagged both
		/// IsRequirement and IsGroup shows the requirement icon. The specification icon is the
		/// fallback and is shown even when no flag is set.
		/// </summary>
		public System.Windows.Media.Imaging.BitmapImage ItemImage
		{
			get
			{
				if (this._requirement.IsRequirement)
				{
					return _requirementImg;
				}
				else if (this._requirement.IsGroup)
				{
					return _groupImg;
				}
				else if (this._requirement.IsRequirementVali)
				{
					return _requirementValiImg;
				}
				else if (this._requirement.IsRequirementTextVali)
				{
					return _requirementTextValiImg;
				}
				else
				{
					return _specificationImg;
				}
			}
		}

		public bool IsExpanded
		{
			get
			{
				return this._isExpanded;
			}
			// When the result is true, the setter also expands every ancestor, even if this node
			// was already expanded. For example, a node three levels below the root makes three
			// assignments.
			set
			{
				if (value != this._isExpanded)
				{
					this._isExpanded = value;
				}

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
				}
			}
		}

		public bool IsRequirement
		{
			get
			{
				return this._requirement.IsRequirement;
			}
		}

		public bool IsSpecification
		{
			get
			{
				return this._requirement.IsSpecification;
			}
		}

		public bool IsRequirementVali
		{
			get
			{
				return this._requirement.IsRequirementVali;
			}
		}
		
		
		public bool IsRequirementTextVali
		{
			get
			{
				return this._requirement.IsRequirementTextVali;
			}
		}
		
		public int NodeID
		{
			get
			{
				return this._requirement.ID;
			}
		}

		public RequirementDetailViewModel Parent
		{
			get
			{
				return this._parent;
			}
		}
	}

	/// <summary>
	/// A node's kind is given by separate flags, so more than one can be true at once.
	/// </summary>
	public class RequirementTreeNodeItem
	{
		public int ID { get; set; }
		public string Name { get; set; }

		public bool IsRequirement { get; set; }
		public bool IsSpecification { get; set; }
		public bool IsGroup { get; set; }
		public bool IsRequirementVali { get; set; }
		

		public bool IsRequirementTextVali { get; set; }
		public List<RequirementTreeNodeItem> Children { get; set; }

		public List<int?> ChildrenIds { get; set; }

		/// <summary>
		/// Children starts empty so a leaf can be wrapped without a null check, while ChildrenIds
		/// stays null.
		/// </summary>
		public RequirementTreeNodeItem()
		{
			Children = new List<RequirementTreeNodeItem>();
		}
	}
}
