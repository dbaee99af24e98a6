/*
 * Turns component tree items, or an already-built list of nodes, into the root nodes of a tree and
 * offers two kinds of search. SearchCommand steps through matches one per execute. It lazily walks
 * the tree depth-first for names containing SearchText, expands each match's parent and selects
 * the match, and after the last match it starts over. Changing SearchText drops the saved
 * enumerator so the next execute restarts. Search returns a new tree that keeps only branches with
 * a matching name, and its SearchText is preset to the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using FenreNia.Helpers;

namespace FenreNia.ViewModel
{
    /// <summary>
    /// UI view-model for the component tree.
    /// </summary>
    public class ComponentTreeViewModel
    {
        /// <summary>
        /// Root nodes, fixed at construction; both search paths start from these.
        /// </summary>
        readonly ReadOnlyCollection<ComponentViewModel> _components;

        /// <summary>
        /// Created once and bound to this tree; executing it runs this instance's PerformSearch.
        /// </summary>
        readonly ICommand _searchCommand;

        // Used when finding text in the tree.
        IEnumerator<ComponentViewModel> _matchingComponentEnumerator;
        /// <summary>
        /// Starts empty; NameContainsText rejects empty text, so a step search before SearchText is
        /// set finds nothing.
        /// </summary>
        string _searchText = String.Empty;

        /// <summary>
        /// Makes one ComponentViewModel per item, and each of those builds its own subtree.
        /// </summary>
        public ComponentTreeViewModel(ComponentTreeNodeItem[] components)
        {
            _components = new ReadOnlyCollection<ComponentViewModel>(
                    (from component in components
                     select new ComponentViewModel(component))
                     .ToList());

            _searchCommand = new SearchComponentTreeCommand(this);
        }

        /// <summary>
        /// Wraps the given list rather than copying it; Search uses this for its filtered result.
        /// </summary>
        public ComponentTreeViewModel(List<ComponentViewModel> components)
        {
            _components = new ReadOnlyCollection<ComponentViewModel>(components);

            _searchCommand = new SearchComponentTreeCommand(this);
        }

        #region Presentation Members

        #region Components

        /// <summary>
        /// Returns a read-only collection of component nodes.
        /// </summary>
        public ReadOnlyCollection<ComponentViewModel> Components
        {
            get { return _components; }
        }

        #endregion // Components

        #region SearchText

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // An unchanged value returns early, keeping the current position in a step search.
                if (value == _searchText)
                    return;

                _searchText = value;
                // Clearing the enumerator makes the next PerformSearch rebuild matches for the new
                // text.
                _matchingComponentEnumerator = null;
            }
        }

        #endregion // SearchText

        #region SearchCommand

        public ICommand SearchCommand
        {
            get { return _searchCommand; }
        }


        #region SearchComponentTreeCommand [nested class]

        class SearchComponentTreeCommand : ICommand
        {
            readonly ComponentTreeViewModel _componentTree;

            public SearchComponentTreeCommand(ComponentTreeViewModel componentTree)
            {
                _componentTree = componentTree;
            }

            /// <summary>
            /// Always true, and CanExecuteChanged ignores subscribers, so the command never reports
            /// a change.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public void Execute(object parameter)
            {
                _componentTree.PerformSearch();
            }
        }

        #endregion // SearchComponentTreeCommand [nested class]

        #endregion // SearchCommand

        #endregion // Presentation Members

        #region Private Helpers

        /// <summary>
        /// Advances the saved enumerator, or rebuilds it when it is null or used up, which gives
        /// wrap-around. Example: with matches A and B, three executes select A, then B, then A
        /// again.
        /// </summary>
        void PerformSearch()
        {
            if (_matchingComponentEnumerator == null || !_matchingComponentEnumerator.MoveNext())
                this.VerifyMatchingComponentEnumerator();

            var component = _matchingComponentEnumerator.Current;

            // Stops when no node is current, as after a search that found nothing.
            if (component == null)
                return;
            // Setting the parent is enough, because its IsExpanded setter expands every ancestor
            // up to the root.
            if (component.Parent != null)
                component.Parent.IsExpanded = true;


            component.IsSelected = true;
        }


        /// <summary>
        /// Rebuilds the match sequence and moves it to the first match; with none, it shows a
        /// message box and leaves no current node.
        /// </summary>
        void VerifyMatchingComponentEnumerator()
        {
            var matches = FindMatches(_searchText);
            _matchingComponentEnumerator = matches.GetEnumerator();

            if (!_matchingComponentEnumerator.MoveNext())
                MessageBox.Show("No matching names were found.", "Try Again", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Lazily yields matches root by root in collection order; no node is tested until the
        /// enumerator moves.
        /// </summary>
        IEnumerable<ComponentViewModel> FindMatches(string searchText)
        {
            foreach (ComponentViewModel component in _components)
            {
                foreach (ComponentViewModel match in FindMatches(searchText, component))
                    yield return match;
            }
        }

        /// <summary>
        /// Pre-order: a node is yielded before its descendants.
        /// </summary>
        IEnumerable<ComponentViewModel> FindMatches(string searchText, ComponentViewModel component)
        {
            // Return the component itself if it contains the searchText string.
            if (component.NameContainsText(searchText))
                yield return component;

            // Recursively return all child components matching searchText.
            foreach (ComponentViewModel child in component.Children)
            {
                foreach (ComponentViewModel match in FindMatches(searchText, child))
                    yield return match;
            }
        }

        #endregion // Private Helpers

        /// <summary>
        /// Keeps only roots whose Search result is not null. Matching is an ordinal,
        /// case-insensitive substring test, and a null searchText makes IndexOf throw.
        /// </summary>
        public ComponentTreeViewModel Search(string searchText)
        {
            List<ComponentViewModel> components = new List<ComponentViewModel>();
            foreach (var component in _components)
            {
                // A component with a null name never matches; an empty
                // searchText matches every named node.
                var item = component.Search(x => x.Name != null && x.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                if (item != null)
                {
                    components.Add(item);
                }
            }
            // The filtered tree carries the same text, so its SearchCommand steps through the same
            // matches.
            return new ComponentTreeViewModel(components) { SearchText = searchText };
        }
    }
}
