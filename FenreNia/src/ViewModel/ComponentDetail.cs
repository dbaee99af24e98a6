/*
 * Plain data holder for a component with nested subcomponents and with lists of valis, text valis
 * and matrices as id-and-name entries; the constructor starts all four lists empty, so callers can
 * add to them without null checks.
 */
using System.Collections.Generic;

namespace FenreNia.ViewModel
{
    public class ComponentDetail
    {
        public int ID { get; set; }
        public int? ProjectID { get; set; }
        public string Name { get; set; }
        public string UniqueName { get; set; }
        public string Description { get; set; }
        public int? ParentId { get; set; }
        public List<ComponentDetail> SubComponent { get; set; }
        public List<DataViewModel> Valis { get; set; }
        public List<DataViewModel> TextValis { get; set; }
        public List<DataViewModel> Matrices { get; set; }
        public ComponentDetail()
        {
            this.SubComponent = new List<ComponentDetail>();
            this.Valis = new List<DataViewModel>();
            this.Matrices = new List<DataViewModel>();
            this.TextValis = new List<DataViewModel>();
        }
    }
}
