/*
 * Record of a warning tied to a vali id, with a code, display text, description, type and creation
 * time.
 */
using System;

namespace Ralbedor.DataAccess.Domain
{
    public class Warning
    {
        public int id { get; set; }
        public int vali { get; set; }
        public object valicontainer { get; set; }
        public int code { get; set; }
        public string get_code_display { get; set; }
        public string description { get; set; }
        public string type { get; set; }
        public DateTime date_created { get; set; }
        /// <summary>
        /// Typed as object, like valicontainer, so any value or null may be stored.
        /// </summary>
        public object date_resolved { get; set; }
    }
}
