/*
 * Requirement group with nullable numeric links to a specification and a parent group, plus nested
 * child groups and requirements; both lists start null.
 */
using System.Collections.Generic;

namespace FenreNia.ViewModel
{
    public class GroupDetail
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int? Specification { get; set; }
        public int? parent { get; set; }
        public List<GroupDetail> ChildGroups { get; set; }

        public List<RequirementDetail> Requirements { get; set; }
    }
}
