/*
 * Groups a Method, its total and verified item counts, created and updated timestamps, and the
 * Verification entries held in component_vms.
 */
using System;
using System.Collections.Generic;

namespace Ralbedor.DataAccess.Domain
{
    public class VerificationMethod
    {
        public int id { get; set; }
        public Method method { get; set; }
        public string closeout_reference_type { get; set; }
        public int total_items { get; set; }
        public int verified_items { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until assigned.
        /// </summary>
        public List<Verification> component_vms { get; set; }
    }
    /// <summary>
    /// Small id, name and abbr record, used as the type of VerificationMethod.method.
    /// </summary>
    public class Method 
    {
        public int id { get; set; }
        public string name { get; set; }
        public string abbr { get; set; }
    }
}
