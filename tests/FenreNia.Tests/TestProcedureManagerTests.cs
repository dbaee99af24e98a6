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
        /// <summary>
        /// A fixed time for the value tags. The tests only read ids and keywords back from these
        /// tags, so any fixed value would serve.
        /// </summary>
        private static readonly DateTime Updated = new DateTime(2024, 3, 5, 10, 0, 0);

        [Fact]
        public void BlockTagsStartWithTheirOwnKindOnly()
        {
            // The six block-kind prefixes. A tag of one kind must not start with any other kind's
            // prefix.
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
            // For each built tag, the kinds it starts with must be exactly its own. If a
            // collection tag began with the text of the matching single tag, the Where would yield
            // two kinds and the assertion would fail.
            foreach (var tag in tags)
                Assert.Equal(new[] { tag.Key }, kinds.Where(k => tag.Value.StartsWith(k)));
        }

        [Fact]
        public void ValueAndSeparatorTagsAreToldApartAndGiveTheirItemId()
        {
            string runValue = TPM.GetChildCCTag(Updated, "rName", 42);
            string runSeparator = TPM.GetSeperatorCCTag("Run 1", "rName", 42);
            // A separator with empty text must still parse as a separator, with its keyword and id
            // intact.
            string emptySeparator = TPM.GetSeperatorCCTag("", "rTags", 42);
            string stepValue = TPM.GetChildCCTag(Updated, "sTitle", 7);
            string procedureSeparator = TPM.GetSeperatorCCTag("P", "pIdentifier", 5);

            // A value tag counts as a child and as a non-list control, but not as a separator. The
            // empty separator is the other way round on the first and third of these.
            Assert.True(TPM.IsChildContentControl(runValue) && TPM.IsNonListCC(runValue) && !TPM.IsSeparatorCC(runValue));
            Assert.True(TPM.IsSeparatorCC(emptySeparator) && TPM.IsNonListCC(emptySeparator) && !TPM.IsChildContentControl(emptySeparator));
            // GetIdFromRun gives the id only for run-field tags. The step value tag gives -1, even
            // though it carries id 7.
            Assert.Equal(new[] { 42, 42, 42, -1 }, new[] { runValue, runSeparator, emptySeparator, stepValue }.Select(TPM.GetIdFromRun));
            // GetIdFromStep mirrors this: the run separator gives -1.
            Assert.Equal(new[] { 7, -1 }, new[] { stepValue, runSeparator }.Select(TPM.GetIdFromStep));
            // GetIdFromCCTag reads the id whatever the field kind is: run, step or procedure.
            Assert.Equal(new[] { 42, 42, 7, 5 }, new[] { runValue, runSeparator, stepValue, procedureSeparator }.Select(TPM.GetIdFromCCTag));
        }

        [Fact]
        public void BlockAndForeignTagsCarryNoItemId()
        {
            string block = TPM.GetRunsTag(true, 3, true, false, false, -1, true, true, false, false, false, false, false, false, false, false, false, false);
            foreach (string tag in new[] { block, "", "ralbedor", null })
            {
                // Block tags, empty tags, foreign tags and null are all rejected. Note the two
                // sentinels: GetIdFromCCTag answers 0, while the run and step readers answer -1.
                Assert.False(TPM.IsNonListCC(tag));
                Assert.Equal(0, TPM.GetIdFromCCTag(tag));
                Assert.Equal(-1, TPM.GetIdFromRun(tag));
                Assert.Equal(-1, TPM.GetIdFromStep(tag));
            }
        }

        [Fact]
        public void StepAndRunFieldHandlersSetTheFlagTheirReaderReads()
        {
            // Table layout with no table yet: checking a field only records it in the block's tag.
            string noField = TPM.GetStepsTag(false, 7, false, true, false, -1, false, false, false, false, false, false, false, false, false, false);
            // Handler and reader pairs in matching order. The i-th handler must turn on the i-th
            // reader and no other.
            var fields = new (Action<Word.ContentControl>, Func<string, bool>)[]
            {
                (TPM.TestIdentifier_Checked_S, TPM.IncludeTestIdentifierS),
                (TPM.StepIdentifier_Checked_S, TPM.IncludeStepIdentifierS),
                (TPM.Title_Checked_S, TPM.IncludeTitleS),
                (TPM.Details_Checked_S, TPM.IncludeDetailsS),
                (TPM.Requirements_Checked_S, TPM.IncludeRequirementsS),
                (TPM.SubSteps_Checked_S, TPM.IncludeSubStepsS),
                (TPM.Attachments_Checked_S, TPM.IncludeAttachmentsS),
                (TPM.Tags_Checked_S, TPM.IncludeStepTagsS),
                (TPM.Created_Checked_S, TPM.IncludeCreatedS),
                (TPM.Updated_Checked_S, TPM.IncludeUpdatedS),
            };
            // This holds only if noField leaves every reader false, so the handler's own flag is
            // the only one that can show up.
            AssertEachHandlerTurnsOnItsReaderOnly(noField, fields);

            // The same check for run blocks, using a run tag with no field set.
            noField = TPM.GetRunsTag(false, 9, false, true, false, -1, false, false, false, false, false, false, false, false, false, false, false, false);
            fields = new (Action<Word.ContentControl>, Func<string, bool>)[]
            {
                (TPM.StepIdentifier_Checked_R, TPM.IncludeStepIdentifierR),
                (TPM.Status_Checked_R, TPM.IncludeStatusR),
                (TPM.Notes_Checked_R, TPM.IncludeNotesR),
                (TPM.Attachments_Checked_R, TPM.IncludeAttachmentsR),
                (TPM.ApprovedStatus_Checked_R, TPM.IncludeRunStatusR),
                (TPM.Tags_Checked_R, TPM.IncludeTagsR),
            };
            AssertEachHandlerTurnsOnItsReaderOnly(noField, fields);
        }

        /// <summary>
        /// Runs each handler on the same block control and collects which readers come out true.
        /// </summary>
        private static void AssertEachHandlerTurnsOnItsReaderOnly(string noField, (Action<Word.ContentControl> check, Func<string, bool> include)[] fields)
        {
            Word.ContentControl block = new Word.Document().ContentControls.Add();
            for (int i = 0; i < fields.Length; i++)
            {
                // The tag is reset before each handler, so flags set by earlier handlers do not
                // carry over into the count.
                block.Tag = noField;
                fields[i].check(block);
                // Where yields the indices of the readers that are true. For example, after the
                // third handler (i = 2) only IncludeTitleS may be true, giving {2}.
                Assert.Equal(new[] { i }, Enumerable.Range(0, fields.Length).Where(r => fields[r].include(block.Tag)));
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
                // The header-to-keyword maps are private static methods, so they are reached by
                // reflection by name. Renaming one breaks this lookup.
                MethodInfo map = typeof(TPM).GetMethod(m.map, BindingFlags.NonPublic | BindingFlags.Static);
                // Empty pieces from leading, trailing or doubled tabs are dropped. Each remaining
                // column title must map to its keyword in column order, e.g. the first procedure
                // column gives "pIdentifier".
                Assert.Equal(m.keywords, m.header.Split('\t').Where(h => h != "").Select(h => (string)map.Invoke(null, new object[] { h })));
            }
        }

        [Fact]
        public void UncheckingAStepFieldRemovesItsValuesAndSeparatorsFromTheList()
        {
            var doc = new Word.Document();
            int at = 0;
            // Builds four one-character fields in a row: a value and a separator for sSIdentifier,
            // then the same pair for sTitle, all with item id 7.
            foreach (string keyword in new[] { "sSIdentifier", "sTitle" })
            {
                foreach (string tag in new[] { TPM.GetChildCCTag(Updated, keyword, 7), TPM.GetSeperatorCCTag("x", keyword, 7) })
                {
                    doc.Range(at, at).Text = "x";
                    Word.ContentControl field = doc.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, doc.Range(at, at + 1));
                    field.Tag = tag;
                    // The next field starts one past this control's range end, so the controls do
                    // not overlap.
                    at = field.Range.End + 1;
                }
            }
            // The block wraps all four fields, from the start of the document to the end of the
            // last one.
            Word.ContentControl block = doc.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, doc.Range(0, at));
            block.Tag = TPM.GetStepsTag(false, 7, true, false, false, -1, false, true, true, false, false, false, false, false, false, false);

            // Unchecking must clear the block's flag and delete both kinds of control for that
            // keyword.
            TPM.StepIdentifier_Unchecked_S(block);

            Assert.False(TPM.IncludeStepIdentifierS(block.Tag));
            // The third ':' piece of a child tag is its keyword. Only the sTitle value and its
            // separator should remain.
            Assert.Equal(new[] { "sTitle", "sTitle" }, block.Range.ContentControls.Cast<Word.ContentControl>().Select(c => c.Tag.Split(':')[2]));
        }
    }
}
