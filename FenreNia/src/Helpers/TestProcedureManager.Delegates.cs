/*
 * Declares callback signatures for TestProcedureManager: one receives nearby content controls and
 * a first-call flag, and the others turn a procedure detail, run or step into a string.
 */
using System.Collections.Generic;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;

namespace FenreNia.Helpers
{
    partial class TestProcedureManager
    { 
        #region custom generate and populate methods

        internal delegate void ProcedureListCallback(List<Microsoft.Office.Interop.Word.ContentControl> nearCCs, bool isFirst);
        /// <summary>
        /// isTable defaults to false, so callers may omit it.
        /// </summary>
        internal delegate string ProcedureTableCallback(ProcedureDetail p, bool isTable = false);
        internal delegate string RunCallback(TestRuns r, bool isTable = false);
        internal delegate string StepCallback(TestSteps s, bool isTable = false);

       
        #endregion
    }
}
