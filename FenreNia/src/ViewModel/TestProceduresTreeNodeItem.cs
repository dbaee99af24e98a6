/*
 * Input node for a test-procedures tree: an ID, a name, seven flags marking the node's kind, and
 * child items. The flags are independent booleans, so several can be true at once. The constructor
 * starts Children empty.
 */
using System.Collections.Generic;

namespace FenreNia.ViewModel
{
    public class TestProceduresTreeNodeItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsTestRuns { get; set; }
        public bool IsTestSteps { get; set; }
        public bool IsTestProcedures { get; set; }        
        public bool IsGroup { get; set; }
        public bool IsStepCollection { get; set; }
        public bool IsRunCollection { get; set; }
        public bool IsAllProcedures { get; set; }
        public List<TestProceduresTreeNodeItem> Children { get; set; }

        public TestProceduresTreeNodeItem()
        {
            this.Children = new List<TestProceduresTreeNodeItem>();
        }
    }
}
