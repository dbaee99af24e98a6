/*
 * Declares delegate signatures for the partial RequirementManager class: callbacks over lists of
 * Word content controls, a tag filter, and a function turning a requirement and tag into update
 * info.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        public delegate void CallBack(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst);
        public delegate void CallBackIdentifier(List<ContentControl> childCCs, string tag, int format, string separator);
        private delegate bool IncludeFunction(string tag);
        /// <summary>
        /// Callers that omit the separator get a tab.
        /// </summary>
        private delegate RequirementUpdateInfo GetValues(Requirements requirement, string tag, string seprator = "\t");
    }
}
