/*
 * A workspace data holder whose Projects getter never returns null: it creates an empty collection
 * on first read, or after null is assigned.
 */
using System.Collections.ObjectModel;

namespace FenreNia.ViewModel
{
	public class WorkSpaceDetailView
	{
		public int ID { get; set; }
		public string Name { get; set; }
		private ObservableCollection<DataViewModel> _projects { get; set; }
		public ObservableCollection<DataViewModel> Projects
		{
			get
			{
				if (_projects == null)
				{
					_projects = new ObservableCollection<DataViewModel>();
				}
				return _projects;
			}
			set
			{
				_projects = value;
			}
		}
	}
}
