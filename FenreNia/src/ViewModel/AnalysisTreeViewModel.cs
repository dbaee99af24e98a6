/*
 * Turns an array of analysis tree items, or an already-built list of nodes, into the root nodes of
 * a tree and offers two kinds of search. SearchCommand steps through matches one per execute. The
 * first execute lazily enumerates, depth-first, every node whose name contains SearchText. Each
 * later execute advances to the next match, expands its parent and selects it, and after the last
 * match it starts over. Changing SearchText drops the enumerator so the next execute restarts.
 * Search instead returns a new, pruned tree holding only matching branches, with SearchText
 * preset.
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
    /// UI view-model for AnalysisTree.
    /// </summary>
    class AnalysisTreeViewModel
    {
        /// <summary>
        /// Root nodes, fixed at construction; every search starts from these.
        /// </summary>
        readonly ReadOnlyCollection<AnalysisViewModel> _analyses;

        /// <summary>
        /// Created once per instance and bound to this tree, so the binding always drives this
        /// tree's PerformSearch.
        /// </summary>
        readonly ICommand _searchCommand;

        // Used when finding text in the tree.

        IEnumerator<AnalysisViewModel> _matchingAnalysisEnumerator;
        /// <summary>
        /// Starts empty, and NameContainsText rejects empty text, so a step search before
        /// SearchText is set finds nothing.
        /// </summary>
        string _searchText = String.Empty;

        /// <summary>
        /// Makes one AnalysisViewModel per item, and each of those builds its own subtree.
        /// </summary>
        public AnalysisTreeViewModel(AnalysisTreeNodeItem[] analyses)
        {
            this._analyses = new ReadOnlyCollection<AnalysisViewModel>(
                    (from analysis in analyses
                     select new AnalysisViewModel(analysis))
                     .ToList());

            this._searchCommand = new SearchAnalyisTreeCommand(this);
        }

        /// <summary>
        /// Wraps the given list rather than copying it; Search uses this to return a filtered tree.
        /// </summary>
        public AnalysisTreeViewModel(List<AnalysisViewModel> analyses)
        {
            this._analyses = new ReadOnlyCollection<AnalysisViewModel>(analyses);

            this._searchCommand = new SearchAnalyisTreeCommand(this);
        }

        #region Presentation Members


        #region Analyses

        // Returns a read-only collection of analysis nodes.
        public ReadOnlyCollection<AnalysisViewModel> Analyses
        {
            get { return _analyses; }
        }

        #endregion // Analyses

        #region SearchText

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // An unchanged value returns early, so rebinding the same text keeps the current
                // position in a step search.
                if (value == _searchText)
                    return;

                _searchText = value;
                // Clearing the enumerator makes the next PerformSearch rebuild the match sequence
                // for the new text.
                _matchingAnalysisEnumerator = null;
            }
        }

        #endregion // SearchText

        #region SearchCommand

        public ICommand SearchCommand
        {
            get { return _searchCommand; }
        }

        #region SearchAnalyisTreeCommand [nested class]

        class SearchAnalyisTreeCommand : ICommand
        {
            readonly AnalysisTreeViewModel _analysisTree;

            public SearchAnalyisTreeCommand(AnalysisTreeViewModel analysisTree)
            {
                this._analysisTree = analysisTree;
            }

            /// <summary>
            /// Always true, and CanExecuteChanged ignores subscribers, so the command never reports
            /// a change in availability.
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
                this._analysisTree.PerformSearch();
            }
        }

        #endregion // SearchAnalyisTreeCommand [nested class]

        #endregion // SearchCommand

        #endregion // Presentation Members

        #region Private Helpers

        /// <summary>
        /// Uses the saved enumerator while it can advance and rebuilds it when it is null or used
        /// up, which wraps around. Example: with matches A and B, three executes select A, then B,
        /// then A again.
        /// </summary>
        void PerformSearch()
        {
            if (_matchingAnalysisEnumerator == null || !_matchingAnalysisEnumerator.MoveNext())
                this.VerifyMatchingAnalysesEnumerator();

            var currentAnalysis = _matchingAnalysisEnumerator.Current;


            // Stops here when no node is current, as after a search that found nothing.
            if (currentAnalysis == null) return;

            // Only the parent is set here, but its IsExpanded setter walks up to the root, so the
            // whole path to the match opens.
            if (currentAnalysis.Parent != null)
                currentAnalysis.Parent.IsExpanded = true;

            currentAnalysis.IsSelected = true;
        }


        /// <summary>
        /// Rebuilds the match sequence for the current text and moves it to the first match; with
        /// none, it shows a prompt and leaves no current node.
        /// </summary>
        void VerifyMatchingAnalysesEnumerator()
        {
            var matches = FindMatches(_searchText);
            _matchingAnalysisEnumerator = matches.GetEnumerator();

            if (!_matchingAnalysisEnumerator.MoveNext())
                RalbedorHelper.ShowPromptMessage("No matching names were found.");
        }

        /// <summary>
        /// Yields matches lazily, root by root in collection order, so nothing is searched until
        /// the enumerator moves.
        /// </summary>
        IEnumerable<AnalysisViewModel> FindMatches(string searchText)
        {

            foreach (AnalysisViewModel analysis in _analyses)
            {
                foreach (AnalysisViewModel match in FindMatches(searchText, analysis))
                    yield return match;
            }
        }

        /// <summary>
        /// Pre-order: a node is yielded before any of its descendants.
        /// </summary>
        IEnumerable<AnalysisViewModel> FindMatches(string searchText, AnalysisViewModel analysis)
        {
            // Return the analysis itself if it contains the searchText string.
            if (analysis.NameContainsText(searchText))
                yield return analysis;

            // Recursively return all child analyses matching searchText.
            foreach (AnalysisViewModel child in analysis.Children)
            {
                foreach (AnalysisViewModel match in FindMatches(searchText, child))
                    yield return match;
            }

        }

        #endregion // Private Helpers
        /// <summary>
        /// Keeps only roots whose Search result is not null, matching names by ordinal,
        /// case-insensitive substring. An empty searchText matches every node, since IndexOf of an
        /// empty string is 0; a null searchText makes IndexOf throw. The new tree gets the same
        /// SearchText, so its step search uses the same text.
        /// </summary>
        public AnalysisTreeViewModel Search(string searchText)
        {
            List<AnalysisViewModel> list = new List<AnalysisViewModel>();
            foreach (var subAnalysis in _analyses)
            {
                var item = subAnalysis.Search(x => x.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                if (item != null)
                {
                    list.Add(item);
                }
            }
            return new AnalysisTreeViewModel(list) { SearchText = searchText };
        }
    }
}
