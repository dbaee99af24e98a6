/*
 * Specification record with its requirement groups, requirements and nullable label IDs; there is
 * no constructor, so every list starts null.
 */
using System.Collections.Generic;

namespace FenreNia.ViewModel
{
    public class SpecificationDetail
    {
        public int ID { get; set; }
        public int ProjectId { get; set; }
        public string Name { get; set; }
        public List<GroupDetail> RequirementGroups { get; set; }
        public List<RequirementDetail> Requirements { get; set; }
        public List<int?> LabelIds { get; set; }
    }
}
