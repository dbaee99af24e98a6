/*
 * Plain data holder for a named value with a unit, minus and plus margins, and an out-of-spec
 * flag; no logic runs here.
 */
namespace Ralbedor.DataAccess.Domain
{
    public class ValiMargin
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
        /// Nullable, unlike in ValiRequirements, so an absent bound stays null instead of reading
        /// as zero.
        /// </summary>
        public double? minimum { get; set; }
        public double? maximum { get; set; }
        public bool out_of_spec { get; set; }
    }
}
