/*
 * Data record for a single verification entry; it refers to its component and method by integer id
 * rather than by object reference.
 */
using System.Collections.Generic;

namespace Ralbedor.DataAccess.Domain
{
    public class Verification
    {
        public int id { get; set; }
        public int component { get; set; }
        public int method { get; set; }
        public string description { get; set; }
        public string closeout_reference_type { get; set; }
        /// <summary>
        /// Status and the reference and compliance fields are free strings, and nothing here
        /// restricts their values.
        /// </summary>
        public string status { get; set; }
        public string custom_closeout_reference_type { get; set; }
        public string comment { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until assigned.
        /// </summary>
        public List<string> tags { get; set; }
        public string compliance_statement { get; set; }
        public string compliance_comment { get; set; }
        public string custom_compliance_statement { get; set; }
        public string custom_compliance_comment { get; set; }
        public string closeout_reference { get; set; }
        /// <summary>
        /// Two plain counters set from outside; this class neither computes nor checks them.
        /// </summary>
        public int verified_rule_count { get; set; }
        public int not_verified_rule_count { get; set; }
    }
}
