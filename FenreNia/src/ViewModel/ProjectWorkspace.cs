/*
 * Holds a project's workspaces in an observable collection that is created on first read. The
 * getter therefore never returns null, and assigning null only makes the next read create a fresh
 * empty collection.
 */
using System.Collections.ObjectModel;


namespace FenreNia.ViewModel
{
    public class ProjectWorkspace
    {
        private ObservableCollection<WorkSpaceDetailView> _workspaces;
        public ObservableCollection<WorkSpaceDetailView> WorkSpaces
        {
            get
            {
                if (this._workspaces == null)
                {
                    this._workspaces = new ObservableCollection<WorkSpaceDetailView>();
                }

                return this._workspaces;
            }
            set
            {
                this._workspaces = value;
            }
        }
    }
}
