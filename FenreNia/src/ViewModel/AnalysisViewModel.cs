/*
 * Represents one node of the analysis tree built from an AnalysisTreeNodeItem. Each node takes its
 * display values (name, block type, image, flags, ID, URL) from an AnalysisDetailViewModel and
 * builds child nodes recursively, each holding a reference to its parent. IsExpanded and
 * IsSelected raise PropertyChanged on change. Expanding a node also expands every ancestor.
 * Search(predicate) returns the node itself, a pruned copy or null, which
 * AnalysisTreeViewModel.Search collects into a filtered tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.Windows;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.ViewModel
{
    /// <summary>
    /// Represents an Analysis Node in a Analysis Tree.
    /// </summary>
    public class AnalysisViewModel : INotifyPropertyChanged
    {
        #region Data

        /// <summary>
        /// Holds the display data; every pass-through property below reads from it on each access.
        /// </summary>
        readonly AnalysisDetailViewModel _rootAnalyses;
        readonly ReadOnlyCollection<AnalysisViewModel> _children;
        /// <summary>
        /// Null for roots; this is the chain the IsExpanded setter climbs.
        /// </summary>
        readonly AnalysisViewModel _parent;

        bool _isExpanded;
        bool _isSelected;

        #endregion // Data

        #region Constructors

        public AnalysisViewModel(AnalysisTreeNodeItem rootAnalyses)
            : this(rootAnalyses, null)
        {
            this._rootAnalyses = new AnalysisDetailViewModel(rootAnalyses);
        }

        /// <summary>
        /// Builds the whole subtree eagerly at construction, passing this so each child can reach
        /// its parent.
        /// </summary>
        AnalysisViewModel(AnalysisTreeNodeItem analyses, AnalysisViewModel parent)
        {
            this._rootAnalyses = new AnalysisDetailViewModel(analyses);
            this._parent = parent;


            this._children = new ReadOnlyCollection<AnalysisViewModel>(
                    (from child in analyses.Children
                     select new AnalysisViewModel(child, this))
                     .ToList<AnalysisViewModel>());
        }

        /// <summary>
        /// Used by Search to build a pruned copy: it shares the source's detail data and parent,
        /// starts expanded and holds only the filtered children. Because _parent is set first,
        /// setting IsExpanded here also expands the source's ancestors.
        /// </summary>
        AnalysisViewModel(AnalysisViewModel analyses, List<AnalysisViewModel> children)
        {
            this._rootAnalyses = analyses._rootAnalyses;
            this._parent = analyses.Parent;
            this.IsExpanded = true;


            this._children = new ReadOnlyCollection<AnalysisViewModel>(children);
        }

        #endregion // Constructors

        #region Presentation Members

        public AnalysisViewModel Parent
        {
            get { return _parent; }
        }

        public string Name
        {
            // A null name becomes empty, so search predicates can call string methods on Name
            // without a null check.
            get { return _rootAnalyses.Name ?? String.Empty; }
        }

        public BLOCK_TYPES BlockType
        {
            get { return _rootAnalyses.BlockType; }
        }

        public ReadOnlyCollection<AnalysisViewModel> Children
        {
            get { return _children; }
        }

        public BitmapImage ItemImage
        {
            get { return _rootAnalyses.ItemImage; }
        }

        #region IsExpanded

        // <summary>
        /// Gets/sets whether the analysis node's children are visible in the tree view.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Raises PropertyChanged only on an actual change. Setting true always walks up the
            // chain, while setting false collapses only this node. Example: expanding a node three
            // levels deep also expands its parent, grandparent and root.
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
        /// Gets/sets whether the analysis node is selected in the tree view.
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

        public bool IsBlock => _rootAnalyses.IsBlock;

        public bool IsAnalysisVali => _rootAnalyses.IsAnalysisVali;
        public bool IsAnalysisTextVali => _rootAnalyses.IsAnalysisTextVali;

        public int NodeID => _rootAnalyses.NodeID;
        public string URL => _rootAnalyses.URL;

        #endregion // IsSelected

        #region question

        /// <summary>
        /// Returns false when text or name is null or empty, so an empty search never matches.
        /// Otherwise it does a culture-invariant, case-insensitive substring test.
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
        /// A leaf returns itself if the predicate holds, otherwise null. An inner node searches its
        /// children first. If any child returns a result, the node returns a new copy holding only
        /// those results. If none does, it tests itself and returns itself unchanged, with all its
        /// children. Example: P has children a (matches) and b (does not), so the result is a copy
        /// of P with only a. If neither child matches but P does, P is returned whole.
        /// </summary>
        public AnalysisViewModel Search(Func<AnalysisViewModel, bool> predicate)
        {
            AnalysisViewModel matchedAnalysis = null;
            if (Children == null || Children.Count == 0)
            {
                if (predicate(this))
                {
                    return this;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                var filteredAnalysis =
                    Children
                    .Select(i => i.Search(predicate))
                    .Where(i => i != null).ToList();

                if (filteredAnalysis.Any())
                {
                    // The constructor reads only the detail data and Parent from the shallow
                    // clone; the clone itself is not kept.
                    matchedAnalysis = new AnalysisViewModel((AnalysisViewModel)MemberwiseClone(), filteredAnalysis);
                }
            }
            if (matchedAnalysis == null)
            {
                if (predicate(this))
                {
                    matchedAnalysis = this;
                }
                else
                {
                    matchedAnalysis = null;
                }
            }
            return matchedAnalysis;
        }
        #endregion 
    }
}
