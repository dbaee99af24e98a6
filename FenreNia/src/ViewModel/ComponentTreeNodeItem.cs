/*
 * Input node for component trees, with an ID, name, kind flags and child items; the constructor
 * starts Children empty, and the view-model constructors enumerate it.
 */
using System.Collections.Generic;

namespace FenreNia.ViewModel
{
    public class ComponentTreeNodeItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsVali { get; set; }
        public bool IsTextVali { get; set; }
        public bool IsMatrix { get; set; }
        public List<ComponentTreeNodeItem> Children { get; set; }

        public ComponentTreeNodeItem()
        {
            this.Children = new List<ComponentTreeNodeItem>();
        }
    }
}
