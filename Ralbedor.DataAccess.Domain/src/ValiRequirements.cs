/*
 * Plain data holder with the same fields as ValiMargin: a named value with a unit, margins and an
 * out-of-spec flag.
 */
namespace Ralbedor.DataAccess.Domain
{
    public class ValiRequirements
    {
        public int id { get; set; }
        public string name { get; set; }
        public double value { get; set; }
        public string unit { get; set; }
        public double margin_minus { get; set; }
        public double margin_plus { get; set; }
        public double wc_minus { get; set; }
        public double wc_plus { get; set; }
        public double totalmargin_minus { get; set; }
        public double totalmargin_plus { get; set; }
        /// <summary>
        /// Non-nullable here, so a missing bound reads as 0 rather than null, unlike in ValiMargin.
        /// </summary>
        public double minimum { get; set; }
        public double maximum { get; set; }
        public bool out_of_spec { get; set; }
    }
}
