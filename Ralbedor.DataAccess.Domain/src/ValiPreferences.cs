/*
 * Holds two string settings, a separator and a format, with no logic.
 */
namespace Ralbedor.DataAccess.Domain
{
    public class ValiPreferences
    {
        public string separator { get; set; }
        public string format { get; set; }
    }
}
