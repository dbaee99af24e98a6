/*
 * Pairs an integer id with a name and carries no behaviour.
 */
namespace Ralbedor.DataAccess.Domain
{
    public class ValiNames
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
