/*
 * Links a project ID to its analyses as id-and-name entries; the constructor starts the list
 * empty.
 */
using System.Collections.Generic;

namespace FenreNia.ViewModel
{
    public class ProjectAnalysis
    {
        public ProjectAnalysis()
        {
            this.Analysis = new List<DataViewModel>();
        }

        public int ProjectID { get; set; }
        public List<DataViewModel> Analysis { get; set; }
    }
}
