/*
 * Holds the root requirement nodes and offers two name searches over them. SearchCommand steps
 * through matches one at a time: each run selects the next matching node in depth-first order and
 * expands its parent, wrapping back to the first match after the last. Changing SearchText
 * restarts that stepping. Search instead returns a new tree holding only the matching branches,
 * built by RequirementViewModel.Search.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace FenreNia.ViewModel
{
    internal class RequirementTreeViewModel
    {
        /// <summary>
        /// Always enabled, so CanExecuteChanged keeps no handlers because the enabled state never
        /// changes.
        /// </summary>
        private class SearchRequirementTreeCommand : ICommand
        {
            private readonly RequirementTreeViewModel _requirementTree;

            public SearchRequirementTreeCommand(RequirementTreeViewModel requirementTree)
            {
                this._requirementTree = requirementTree;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            event System.EventHandler ICommand.CanExecuteChanged { add { } remove { } }

            public void Execute(object parameter)
            {
                this._requirementTree.PerformSearch();
            }
        }

        readonly ReadOnlyCollection<RequirementViewModel> _requirements;
        readonly ICommand _searchCommand;

        /// <summary>
        /// Live position in the lazy depth-first sequence of matches; null means the next search
        /// starts over from the first match.
        /// </summary>
        IEnumerator<RequirementViewModel> _matchingRequirementEnumerator;
        string _searchText = string.Empty;

        public RequirementTreeViewModel(RequirementTreeNodeItem[] requirements)
        {
            this._requirements =
                new ReadOnlyCollection<RequirementViewModel>
                    ((from requirement in requirements
                      select new RequirementViewModel(requirement))
                     .ToList());

            this._searchCommand = new SearchRequirementTreeCommand(this);
        }
        /// <summary>
        /// Wraps the given list as it is, so its nodes keep their own Parent links. Search uses
        /// this constructor to build the filtered tree.
        /// </summary>
        public RequirementTreeViewModel(List<RequirementViewModel> requirements)
        {
            _requirements =
                new ReadOnlyCollection<RequirementViewModel>
                    (requirements);

			this._searchCommand = new SearchRequirementTreeCommand(this);
		}

		public ReadOnlyCollection<RequirementViewModel> Requirements
        {
            get
            {
                return this._requirements;
            }
        }

        public string SearchText
        {
            get
            {
                return this._searchText;
            }
            set
            {
                if (value == this._searchText)
                {
                    return;
                }

                this._searchText = value;

                // Set this to null so we know to start looking for matches
                // again when the PerformSearch method is invoked.
                this._matchingRequirementEnumerator = null;
            }
        }

        public ICommand SearchCommand
        {
            get
            {
                return this._searchCommand;
            }
        }
        /// <summary>
        /// Advances to the next match, or rebuilds the sequence when none exists yet or the last
        /// one was passed. For example, with matches A and B, successive runs select A, B, then A.
        /// Nodes selected earlier are not deselected here. When nothing matches, Current is null
        /// and nothing is selected.
        /// </summary>
        private void PerformSearch()
        {
            if (this._matchingRequirementEnumerator == null ||
                !this._matchingRequirementEnumerator.MoveNext())
            {
                this.VerifyMatchingRequirementsEnumerator();
            }

            RequirementViewModel requirement = this._matchingRequirementEnumerator.Current;
            if (requirement == null)
            {
                return;
            }

            if (requirement.Parent != null)
            {
                requirement.Parent.IsExpanded = true;
            }

            requirement.IsSelected = true;
        }

        /// <summary>
        /// Rebuilds the sequence from the current SearchText and moves onto its first match, so
        /// PerformSearch can read Current without another MoveNext. An empty text matches nothing,
        /// because NameContainsText rejects it, so it brings up the message box.
        /// </summary>
        void VerifyMatchingRequirementsEnumerator()
        {
            var matches = this.FindMatches(this._searchText);
            this._matchingRequirementEnumerator = matches.GetEnumerator();

            // Ensure there is at least one match.
            if (!this._matchingRequirementEnumerator.MoveNext())
            {
                MessageBox.Show(
                    "No matching names were found.",
                    "Try Again",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
        }

        IEnumerable<RequirementViewModel> FindMatches(string searchText)
        {

            foreach (var requirement in this._requirements)
            {
                foreach (var match in this.FindMatches(searchText, requirement))
                {
                    yield return match;
                }
            }
        }

        /// <summary>
        /// Yields a node before its descendants, giving pre-order: the parent first, then each
        /// child's subtree in Children order.
        /// </summary>
        IEnumerable<RequirementViewModel> FindMatches(
          string searchText, RequirementViewModel requirement)
        {
            if (requirement.NameContainsText(searchText))
            {
                yield return requirement;
            }

            foreach (var childRequirement in requirement.Children)
            {
                foreach (var match in this.FindMatches(searchText, childRequirement))
                {
                    yield return match;
                }
            }
        }

        /// <summary>
        /// Matches case-insensitively with ordinal comparison, unlike the stepping search. An empty
        /// string matches every name because IndexOf returns 0 for it, and a null string throws.
        /// Roots whose branch has no match are left out of the result.
        /// </summary>
        public RequirementTreeViewModel Search(string searchText)
		{
			var matchRequirements = new List<RequirementViewModel>();

			foreach (var requirement in _requirements)
			{
				var matchRequirement = requirement.Search(x => { return x.Name.IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) >= 0; });

				if (matchRequirement != null)
				{
					matchRequirements.Add(matchRequirement);
				}
			}

			// Setting SearchText here leaves the new tree's stepping search unstarted.
			var matchRequirementTreeView = new RequirementTreeViewModel(matchRequirements) { SearchText = searchText };

			return matchRequirementTreeView;
		}
    }
}
