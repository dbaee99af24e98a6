/*
 * Holds a workspace name, its Permission object and the integer ids of its projects.
 */
using System.Collections.Generic;

namespace Ralbedor.DataAccess.Domain
{
    public class Workspace
    {
        public int id { get; set; }
        public Permission permissions { get; set; }
        public string name { get; set; }
        public List<int> projects { get; set; }
    }
}
