/*
 * Holds the root test-procedure nodes and searches them by name in two ways. SearchCommand selects
 * the next match in depth-first order on each run, expanding its parent and wrapping to the first
 * match after the last. Changing SearchText restarts that sequence. Search returns a new tree
 * built from each root's Search result, dropping roots that return null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace FenreNia.ViewModel
{
	internal class TestProceduresTreeViewModel
	{
		/// <summary>
		/// Always enabled, so CanExecuteChanged stores no handlers because nothing ever changes
		/// that state.
		/// </summary>
		private class SearchTestProceduresTreeCommand : ICommand
		{
			private readonly TestProceduresTreeViewModel _testProcedureTree;

			public SearchTestProceduresTreeCommand(TestProceduresTreeViewModel testProcedureTree)
			{
				this._testProcedureTree = testProcedureTree;
			}

			public bool CanExecute(object parameter)
			{
				return true;
			}

			event System.EventHandler ICommand.CanExecuteChanged { add { } remove { } }

			public void Execute(object parameter)
			{
				this._testProcedureTree.PerformSearch();
			}
		}

		readonly ReadOnlyCollection<TestProceduresViewModel> _testProcedures;
		readonly ICommand _searchCommand;

		/// <summary>
		/// Current place in the lazy sequence of matches; null tells PerformSearch to rebuild it
		/// from SearchText.
		/// </summary>
		IEnumerator<TestProceduresViewModel> _matchingTestProcedureEnumerator;
		string _searchText = string.Empty;

		public TestProceduresTreeViewModel(TestProceduresTreeNodeItem[] testProcedures)
		{
			this._testProcedures =
				new ReadOnlyCollection<TestProceduresViewModel>
					((from testProcedure in testProcedures
					  select new TestProceduresViewModel(testProcedure))
					 .ToList());

			this._searchCommand = new SearchTestProceduresTreeCommand(this);
		}
		public TestProceduresTreeViewModel(List<TestProceduresViewModel> testProcedures)
		{
			_testProcedures =
				new ReadOnlyCollection<TestProceduresViewModel>
					(testProcedures);

			this._searchCommand = new SearchTestProceduresTreeCommand(this);
		}

		public ReadOnlyCollection<TestProceduresViewModel> TestProcedures
		{
			get
			{
				return this._testProcedures;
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
				this._matchingTestProcedureEnumerator = null;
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
		/// For example, with matches A, B and C, successive runs select A, B, C, then A again. A
		/// failed MoveNext at the end rebuilds the sequence, and a rebuild that finds nothing
		/// leaves Current null, so the method returns.
		/// </summary>
		private void PerformSearch()
		{
			if (this._matchingTestProcedureEnumerator == null ||
				!this._matchingTestProcedureEnumerator.MoveNext())
			{
				this.VerifyMatchingTestProceduresEnumerator();
			}

			TestProceduresViewModel testProcedure = this._matchingTestProcedureEnumerator.Current;
			if (testProcedure == null)
			{
				return;
			}

			if (testProcedure.Parent != null)
			{
				testProcedure.Parent.IsExpanded = true;
			}

			testProcedure.IsSelected = true;
		}

		/// <summary>
		/// Calls MoveNext once so that, when a match exists, Current already holds it for
		/// PerformSearch; with no match the user sees the message box.
		/// </summary>
		void VerifyMatchingTestProceduresEnumerator()
		{
			var matches = this.FindMatches(this._searchText);
			this._matchingTestProcedureEnumerator = matches.GetEnumerator();

			// Ensure there is at least one match.
			if (!this._matchingTestProcedureEnumerator.MoveNext())
			{
				MessageBox.Show(
					"No matching names were found.",
					"Try Again",
					MessageBoxButton.OK,
					MessageBoxImage.Asterisk);
			}
		}

		IEnumerable<TestProceduresViewModel> FindMatches(string searchText)
		{

			foreach (var testProcedure in this._testProcedures)
			{
				foreach (var match in this.FindMatches(searchText, testProcedure))
				{
					yield return match;
				}
			}
		}

		/// <summary>
		/// Pre-order: a node is yielded before any node in its subtree, and children follow their
		/// Children order. Matching is left to each node's NameContainsText.
		/// </summary>
		IEnumerable<TestProceduresViewModel> FindMatches(
		  string searchText, TestProceduresViewModel testProcedure)
		{
			if (testProcedure.NameContainsText(searchText))
			{
				yield return testProcedure;
			}

			foreach (var childTestProcedures in testProcedure.Children)
			{
				foreach (var match in this.FindMatches(searchText, childTestProcedures))
				{
					yield return match;
				}
			}
		}

		/// <summary>
		/// The predicate is an ordinal, case-insensitive substring test. An empty string matches
		/// any name, and a null one makes IndexOf throw.
		/// </summary>
		public TestProceduresTreeViewModel Search(string searchText)
		{
			var matchTestProcedures = new List<TestProceduresViewModel>();

			foreach (var testProcedure in _testProcedures)
			{
				var matchTestProcedure = testProcedure.Search(x => { return x.Name.IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) >= 0; });

				if (matchTestProcedure != null)
				{
					matchTestProcedures.Add(matchTestProcedure);
				}
			}

			var matchTestProceduresTreeView = new TestProceduresTreeViewModel(matchTestProcedures) { SearchText = searchText };

			return matchTestProceduresTreeView;
		}
	}
}
