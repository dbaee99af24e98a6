/*
 * Requirement record linked by number to its project, specification and optional group, with a
 * list of vali IDs; Valis starts null.
 */
using System.Collections.Generic;

namespace FenreNia.ViewModel
{
    public class RequirementDetail
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int? Group { get; set; }
        public int ProjectID { get; set; }
        public List<int> Valis { get; set; }
        public int SpecificationID { get; set; }
        public string Identifier { get; set; }
        public string Title { get; set; }
    }
}
