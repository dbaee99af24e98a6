using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FenreNia.Helpers;
using Xunit;
using Word = Microsoft.Office.Interop.Word;
using TPM = FenreNia.Helpers.TestProcedureManager;

namespace FenreNia.Tests
{
    /// <summary>
    /// The tag and Descr rules of the test procedure blocks: what the builders write is what the
    /// refresh, the field handlers and the layout switches read back.
    /// </summary>
    public class TestProcedureManagerTests
    {
        private static readonly DateTime Updated = new DateTime(2024, 3, 5, 10, 0, 0);

        [Fact]
        public void BlockTagsStartWithTheirOwnKindOnly()
        {
            string[] kinds = { TPM.SingleTestProcedureTag, TPM.TestProcedureCollectionTag, TPM.SingleTestStepTag,
                TPM.TestStepCollectionTag, TPM.SingleTestRunTag, TPM.TestRunCollectionTag };
            var tags = new Dictionary<string, string>
            {
                [TPM.SingleTestProcedureTag] = TPM.GetProcedureTag(false, 3, true, false, false, -1, true, true, false, true, true, false, false),
                [TPM.TestProcedureCollectionTag] = TPM.GetProcedureTag(true, 3, true, false, false, -1, true, true, false, true, true, false, false),
                [TPM.SingleTestStepTag] = TPM.GetStepsTag(false, 3, true, false, false, -1, true, false, true, true, false, false, false, false, false, false),
                [TPM.TestStepCollectionTag] = TPM.GetStepsTag(true, 3, true, false, false, -1, true, false, true, true, false, false, false, false, false, false),
                [TPM.SingleTestRunTag] = TPM.GetRunsTag(false, 3, true, false, false, -1, true, true, false, false, false, false, false, false, false, false, false, false),
                [TPM.TestRunCollectionTag] = TPM.GetRunsTag(true, 3, true, false, false, -1, true, true, false, false, false, false, false, false, false, false, false, false),
            };
            foreach (var tag in tags)
                Assert.Equal(new[] { tag.Key }, kinds.Where(k => tag.Value.StartsWith(k)));
        }

        [Fact]
        public void ItemIdsAreReadFromValueAndSeparatorTagsOfTheirKind()
        {
            string runValue = TPM.GetChildCCTag(Updated, "rName", 42);
            string runSeparator = TPM.GetSeperatorCCTag("Run 1", "rName", 42);
            string emptySeparator = TPM.GetSeperatorCCTag("", "rTags", 42);
            string stepValue = TPM.GetChildCCTag(Updated, "sTitle", 7);
            string procedureSeparator = TPM.GetSeperatorCCTag("P", "pIdentifier", 5);

            Assert.Equal(new[] { 42, 42, 42, -1 }, new[] { runValue, runSeparator, emptySeparator, stepValue }.Select(TPM.GetIdFromRun));
            Assert.Equal(new[] { 7, -1 }, new[] { stepValue, runSeparator }.Select(TPM.GetIdFromStep));
            Assert.Equal(new[] { 42, 42, 7, 5 }, new[] { runValue, runSeparator, stepValue, procedureSeparator }.Select(TPM.GetIdFromCCTag));
        }

        [Fact]
        public void BlockAndForeignTagsCarryNoItemId()
        {
            string block = TPM.GetRunsTag(true, 3, true, false, false, -1, true, true, false, false, false, false, false, false, false, false, false, false);
            foreach (string tag in new[] { block, "", "ralbedor", null })
            {
                Assert.False(TPM.IsNonListCC(tag));
                Assert.Equal(0, TPM.GetIdFromCCTag(tag));
                Assert.Equal(-1, TPM.GetIdFromRun(tag));
                Assert.Equal(-1, TPM.GetIdFromStep(tag));
            }
        }

        [Fact]
        public void ValueAndSeparatorControlsAreToldApart()
        {
            string value = TPM.GetChildCCTag(Updated, "sDetails", 7);
            string separator = TPM.GetSeperatorCCTag("", "sDetails", 7);

            Assert.True(TPM.IsChildContentControl(value) && TPM.IsNonListCC(value));
            Assert.False(TPM.IsSeparatorCC(value));
            Assert.True(TPM.IsSeparatorCC(separator) && TPM.IsNonListCC(separator));
            Assert.False(TPM.IsChildContentControl(separator));
        }

        [Fact]
        public void StepAndRunFieldPositionsAreTheFlagsTheReadersRead()
        {
            string noField = TPM.GetStepsTag(false, 7, true, false, false, -1, false, false, false, false, false, false, false, false, false, false);
            var readers = new (int, Func<string, bool>)[]
            {
                (TPM.CheckedCount.TestIdentifier, TPM.IncludeTestIdentifierS),
                (TPM.CheckedCount.StepIdentifier, TPM.IncludeStepIdentifierS),
                (TPM.CheckedCount.Title, TPM.IncludeTitleS),
                (TPM.CheckedCount.Details, TPM.IncludeDetailsS),
                (TPM.CheckedCount.Requirements, TPM.IncludeRequirementsS),
                (TPM.CheckedCount.SubStapes, TPM.IncludeSubStepsS),
                (TPM.CheckedCount.Attachments, TPM.IncludeAttachmentsS),
                (TPM.CheckedCount.Tags, TPM.IncludeStepTagsS),
                (TPM.CheckedCount.Created, TPM.IncludeCreatedS),
                (TPM.CheckedCount.Updated, TPM.IncludeUpdatedS),
            };
            AssertEachPositionTurnsOnItsReaderOnly(noField, readers);

            noField = TPM.GetRunsTag(false, 9, true, false, false, -1, false, false, false, false, false, false, false, false, false, false, false, false);
            readers = new (int, Func<string, bool>)[]
            {
                (TPM.RunCheckedCount.StepIdentifier, TPM.IncludeStepIdentifierR),
                (TPM.RunCheckedCount.Status, TPM.IncludeStatusR),
                (TPM.RunCheckedCount.Notes, TPM.IncludeNotesR),
                (TPM.RunCheckedCount.Attachments, TPM.IncludeAttachmentsR),
                (TPM.RunCheckedCount.ApprovedStatus, TPM.IncludeRunStatusR),
                (TPM.RunCheckedCount.Tags, TPM.IncludeTagsR),
            };
            AssertEachPositionTurnsOnItsReaderOnly(noField, readers);
        }

        /// <summary>
        /// Sets one flag the way UpdateCCTag does and checks that exactly its reader sees it.
        /// </summary>
        private static void AssertEachPositionTurnsOnItsReaderOnly(string noField, (int position, Func<string, bool> include)[] readers)
        {
            for (int i = 0; i < readers.Length; i++)
            {
                string[] fields = noField.Split(':');
                fields[readers[i].position] = "1";
                string tag = string.Join(":", fields);
                Assert.Equal(new[] { i }, Enumerable.Range(0, readers.Length).Where(r => readers[r].include(tag)));
            }
        }

        [Fact]
        public void EveryTableHeaderNamesItsFieldKeyword()
        {
            // A checked field is placed beside the fields of its neighbouring header column.
            var maps = new (string header, string map, string[] keywords)[]
            {
                (TPM.GetTableHeaderP(TPM.GetProcedureTag(false, 3, true, false, false, -1, true, true, true, true, true, true, true)), "GetFieldFromHeaderP",
                    new[] { "pIdentifier", "pDescription", "pUUT", "pSteps", "pRuns", "pCreator", "pTags" }),
                (TPM.GetTableHeaderS(TPM.GetStepsTag(false, 7, true, false, false, -1, true, true, true, true, true, true, true, true, true, true)), "GetFieldFromHeaderS",
                    new[] { "sPIdentifier", "sSIdentifier", "sTitle", "sDetails", "sRequirements", "sSubSteps", "sAttachments", "sTags", "sCreated", "sUpdated" }),
                (TPM.GetTableHeaderR(TPM.GetRunsTag(false, 9, true, false, false, -1, true, true, true, true, true, true, true, true, true, true, true, true)), "GetFieldFromHeaderR",
                    new[] { "rName", "rUUT", "rPIdentifier", "rSIdentifier", "rTester", "rApprover", "rRequirements", "rStatus", "rNotes", "rAttachments", "rApprovedStatus", "rTags" }),
            };
            foreach (var m in maps)
            {
                MethodInfo map = typeof(TPM).GetMethod(m.map, BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(m.keywords, m.header.Split('\t').Where(h => h != "").Select(h => (string)map.Invoke(null, new object[] { h })));
            }
        }

        [Fact]
        public void UncheckingAStepFieldRemovesItsValuesAndSeparatorsFromTheList()
        {
            var doc = new Word.Document();
            int at = 0;
            foreach (string keyword in new[] { "sSIdentifier", "sTitle" })
            {
                foreach (string tag in new[] { TPM.GetChildCCTag(Updated, keyword, 7), TPM.GetSeperatorCCTag("x", keyword, 7) })
                {
                    doc.Range(at, at).Text = "x";
                    Word.ContentControl field = doc.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, doc.Range(at, at + 1));
                    field.Tag = tag;
                    at = field.Range.End + 1;
                }
            }
            Word.ContentControl block = doc.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, doc.Range(0, at));
            block.Tag = TPM.GetStepsTag(false, 7, true, false, false, -1, false, true, true, false, false, false, false, false, false, false);

            TPM.StepIdentifier_Unchecked_S(block);

            Assert.False(TPM.IncludeStepIdentifierS(block.Tag));
            Assert.Equal(new[] { "sTitle", "sTitle" }, block.Range.ContentControls.Cast<Word.ContentControl>().Select(c => c.Tag.Split(':')[2]));
        }

        [Fact]
        public void TableDescrGivesEachDataRowItsItem()
        {
            // What GenerateTableBody records for a run collection of two runs.
            var assignIds = new List<string> { TPM.TestRunCollectionTag, TPM.GetIdAssignment("100", 7), TPM.GetIdAssignment("200", 9) };

            string descr = TPM.GetTableDescr(assignIds);

            string[] entries = descr.Split(':');
            Assert.Equal("table", entries[0]);
            // The refresh reads row n at entry n; the column handlers and the update check at n - 2.
            Assert.Equal(new[] { "100+7", "200+9" }, new[] { entries[2], entries[3] });
            Assert.Equal(new[] { 7, 9 }, TPM.GetIdsFromTableDesc(descr));
            Assert.Equal(new long[] { 100, 200 }, TPM.GetTicksFromTableCollection(descr));
        }
    }
}
