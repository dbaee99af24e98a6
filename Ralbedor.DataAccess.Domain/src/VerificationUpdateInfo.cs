/*
 * Carries values, updates and ids as three plain strings.
 */
namespace Ralbedor.DataAccess.Domain
{

    public class VerificationUpdateInfo
    {
        public string Values { get; set; }
        public string Updates { get; set; }
        public string Ids { get; set; }
    }
}
