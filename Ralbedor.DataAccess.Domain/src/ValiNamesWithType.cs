/*
 * Holds only an id and a name, the same fields as ValiNames.
 */
namespace Ralbedor.DataAccess.Domain
{
    public class ValiNamesWithType
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
