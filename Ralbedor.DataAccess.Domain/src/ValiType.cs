/*
 * Describes a kind of value by id, name, unit, description and a default formula kept as a plain
 * string.
 */
namespace Ralbedor.DataAccess.Domain
{
    public class ValiType
    {
        public int id { get; set; }
        public string name { get; set; }
        public string default_formula { get; set; }
        public string unit { get; set; }
        public string description { get; set; }
        public bool add_by_default { get; set; }
    }
}
