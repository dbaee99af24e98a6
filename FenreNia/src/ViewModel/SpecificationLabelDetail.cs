/*
 * Label node that holds both object links (Parent, Children) and ID lists (ChildrenIds,
 * SpecificationIds); nothing in it keeps the two forms consistent, and all lists start null.
 */
using System.Collections.Generic;

namespace FenreNia.ViewModel
{
    public class SpecificationLabelDetail
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public SpecificationLabelDetail Parent { get; set; }
        public List<SpecificationLabelDetail> Children { get; set; }
        public List<int?> ChildrenIds { get; set; }
        public string Name { get; set; }
        public List<int?> SpecificationIds { get; set; }
    }
}
