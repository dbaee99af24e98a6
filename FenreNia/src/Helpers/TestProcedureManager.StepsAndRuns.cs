/*
 * Adds and removes the fields of test steps and test runs inside the Word content controls that
 * hold them. Each Checked handler first sets its field's flag in the parent control's tag with
 * UpdateCCTag, then hands a formatter to Steps_Checked or Run_Checked. For runs, Run_Checked
 * either inserts child controls into a list layout (AddRun) or adds a table column
 * (AddColumnToTableR). Each Unchecked handler clears the flag and deletes the field's child
 * controls and separators, or its table column. Formatters take a record and an isTable flag and
 * drop their text label in table mode. Run insertion chains ranges through InsertIndividualRun and
 * shares activeDoc, selection and firstOnward with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Word;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using Document = Microsoft.Office.Interop.Word.Document;
using Task = System.Threading.Tasks.Task;
using Word = Microsoft.Office.Interop.Word;
using Range = Microsoft.Office.Interop.Word.Range;
using FenreNia.Helpers;


namespace FenreNia.Helpers
{
    internal partial class TestProcedureManager
    {
        /// <summary>
        /// Tag positions of the step field flags, as GetStepsTag writes them and the Include*S
        /// readers read them; passed to UpdateCCTag by the step field handlers.
        /// </summary>
        internal static class CheckedCount
        {
            /// <summary>
            /// Each value indexes the fields that TagSplit returns from a tag, and the step flags
            /// sit in a row from 6 to 15, so every field must keep a position of its own.
            /// </summary>
            internal const int TestIdentifier = 6;
            internal const int StepIdentifier = 7;
            internal const int Title = 8;
            internal const int Details = 9;
            internal const int Requirements = 10;
            internal const int SubStapes = 11;
            internal const int Attachments = 12;
            internal const int Tags = 13;
            internal const int Created = 14;
            internal const int Updated = 15;
        }

        /// <summary>
        /// Tag positions of the run field flags, as GetRunsTag writes them and the Include*R readers
        /// read them; passed to UpdateCCTag by the run field handlers.
        /// </summary>
        internal static class RunCheckedCount
        {
            /// <summary>
            /// Only the run positions read through constants are listed here; positions 6, 7, 8,
            /// 10, 11 and 12 are read by literal index in the Include*R methods below.
            /// </summary>
            internal const int StepIdentifier = 9;
            internal const int Status = 13;
            internal const int Notes = 14;
            internal const int Attachments = 15;
            internal const int ApprovedStatus = 16;
            internal const int Tags = 17;
        }

        #region Test Procedure Functions

        /// <summary>
        /// Adds or refreshes one step field in a list layout. When no child control for KW exists,
        /// the column order comes from the tag's header string: the new field goes after the
        /// separators of the field to its left, or, when it is the first column, before the child
        /// controls of the field to its right. When controls already exist, their text is
        /// recomputed from the cached step.
        /// </summary>
        private static void AddStep(List<ContentControl> childCCs, StepCallback p, string KW, 
                                    string tag, string header)
        {
            #region Adding parameter process
            //get all same childCC
            List<ContentControl> sameChildCCs = GetAllSameChildCC(childCCs, KW);

            //check if there has been paramer records added before or not
            if (sameChildCCs.Count == 0)
            {
                // Splitting on tabs and dropping empty entries keeps the indices tied to real
                // headers, e.g. "Title\t\tDetails\t" gives ["Title", "Details"].
                List<string> TableHeaderS = GetTableHeaderS(tag).Split('\t').ToList();
                TableHeaderS.RemoveAll(h => h == "");

                //get the index of header
                int headerIndex = TableHeaderS.FindIndex(h => h.Equals(header));

                // FindIndex returns -1 when header is missing, and neither branch runs, so nothing
                // is inserted; a lone header at index 0 also inserts nothing. Example: ["Title",
                // "Details"] with header "Details" gives index 1, so the controls go after the
                // separators of the field mapped from "Title".
                if (headerIndex > 0)
                {
                    //try get the child cc in the near left
                    string headerKW = GetFieldFromHeaderS(TableHeaderS.ElementAt(headerIndex - 1));
                    // The left neighbour is found through its separator controls, so the new field
                    // lands after the separator rather than between the field text and its
                    // separator.
                    List<ContentControl> nearCCs = GetAllSameSepCC(childCCs, headerKW);
                    AddCCsToS(nearCCs, p, KW, false);
                }

                //when insert at the first column, get the child cc in the near right, insert to the left
                if (headerIndex == 0 && TableHeaderS.Count > 1)
                {
                    // At index 0 the right neighbour's child controls are used instead, and
                    // AddCCsToS inserts just before each of them.
                    string headerKW = GetFieldFromHeaderS(TableHeaderS.ElementAt(headerIndex + 1));
                    List<ContentControl> nearCCs = GetAllSameChildCC(childCCs, headerKW);
                    AddCCsToS(nearCCs, p, KW, true);
                }

            }
            else //just update existed numbers
            {
                List<ContentControl> seprator = GetAllSameSepCC(childCCs, KW);
                foreach (ContentControl cc in sameChildCCs)
                {
                    // The step id is read back from the child control's tag, and the record is
                    // fetched again from the cache, so the text reflects the current cached data.
                    int stepId = GetIdFromChildTag(cc.Tag);
                    TestSteps s = RalbedorCacheManager.GetTestStep(stepId);
                    string updated = p.Invoke(s, false);
                    // An empty formatter result is written as Zero_Width_Char, so the control is
                    // never set to an empty string.
                    string assignText = updated.Length > 0 ? updated : Zero_Width_Char;
                    cc.Range.Text = assignText;

                    // The separator is reset to a zero-width character plus Tab_Vertical only when
                    // the field has text; for an empty field the separator is left as it was.
                    if (updated.Length > 0)
                    {
                        // The result is used without a null check, so every child control that has
                        // text needs a separator with the same KW and step id.
                        ContentControl step = FindChildSepratorCC(seprator, KW, stepId);

                        step.Range.Text = Zero_Width_Char ?? "";
                        step.Range.Text += Tab_Vertical;
                    }

                }

            }
            #endregion
        }

        /// <summary>
        /// For each neighbour control, builds the formatter text for the same step and inserts a
        /// new field at a collapsed range next to it. Example: a neighbour spanning 120 to 135
        /// gives an insert point of 119 when isFirst is set, and 135 otherwise.
        /// </summary>
        private static void AddCCsToS(List<ContentControl> nearCCs, StepCallback s, string KW, bool isFirst)
        {
            foreach (ContentControl cc in nearCCs)
            {

                int stepId = GetIdFromChildTag(cc.Tag);
                int insertLocation = 0;

                //find the left/right location
                if (isFirst)
                    insertLocation = cc.Range.Start - 1;
                else if (!isFirst)
                    insertLocation = cc.Range.End;

                // The range has zero length, so the insertion adds text without replacing any.
                Range neighborRange = activeDoc.Range(insertLocation, insertLocation);
                TestSteps step = RalbedorCacheManager.GetTestStep(stepId);
                string updated = s.Invoke(step, false);
                string assignText = updated.Length > 0 ? updated : Zero_Width_Char;
                // The new field gets the neighbour's step id and updated date, which ties it to
                // the same step as the control beside it.
                InsertFieldWithContentControls(activeDoc, neighborRange, KW,
                                                                        sPIdentifierKW, sDetailsKW, sUpdatedKW,
                                                                        assignText,
                                                                        step.updated, stepId);
            }
        }


        /// <summary>
        /// In list mode the lastUpdate label is put before the date; in table mode only the date is
        /// returned, in day/month/year form, e.g. "05/03/2024". A null step gives just the label,
        /// or "" in a table.
        /// </summary>
        internal static string GetUpdatedS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p)) return (isTable ? "" : lastUpdate) + p?.updated.ToString("dd/MM/yyyy");

            return isTable ? "" : lastUpdate;
        }

        /// <summary>
        /// The flag is set to 1 before the field content is added; every Checked handler below
        /// follows this same order.
        /// </summary>
        internal static void Updated_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.Updated);
            Steps_Checked(currentContentControl, GetUpdatedS, sUpdatedKW, UpdatedKW);
        }

        internal static string GetCreatedS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p)) return (isTable ? "" : created) + p?.created.ToString("dd/MM/yyyy");

            return isTable ? "" : created;
        }

        internal static void Created_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.Created);
            Steps_Checked(currentContentControl, GetCreatedS, sCreatedKW, CreatedKW);
        }

        /// <summary>
        /// Unlike its neighbours, this reads s.tags without a null-conditional, so s must not be
        /// null.
        /// </summary>
        internal static string GetTagsS(TestSteps s, bool isTable = false)
        {
            if (!IsNull(s.tags)) return (isTable ? "" : tags) + GetTags(s.tags);

            return isTable ? "" : tags;
        }

        internal static void Tags_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.Tags);
            Steps_Checked(currentContentControl, GetTagsS, sTagsKW, TagsKW);
        }

        /// <summary>
        /// Null and empty file names are dropped before joining, e.g. ["a.pdf", "", null, "b.png"]
        /// gives "a.pdf, b.png" after the label.
        /// </summary>
        internal static string GetAttachmentsS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p?.attachments))
            {
                IEnumerable<string> fileName = p.attachments.Where(a => a != null && a != "");

                string st = string.Join(", ", fileName);

                return (isTable ? "" : attachmets) + st;
            }

            return isTable ? "" : attachmets;
        }

        internal static void Attachments_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.Attachments);
            Steps_Checked(currentContentControl, GetAttachmentsS, sAttachmentsKW, AttachmentsKW);
        }

        /// <summary>
        /// Each child id is looked up in the cache and its testIdentifier is joined with " ,", e.g.
        /// "1.1" and "1.2" give "1.1 ,1.2". With no children the result is "" in both modes, with
        /// no label.
        /// </summary>
        internal static string GetSubStepS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p?.children))
            {
                IEnumerable<string>
                    t = p.children.Select(id => RalbedorCacheManager.GetTestStep(id).testIdentifier);

                string st = !IsNull(t) ? String.Join(" ," , t ) : "";

                return (isTable ? "" : subStep) + st;
            }

            return "";
        }

        internal static void SubSteps_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.SubStapes);
            Steps_Checked(currentContentControl, GetSubStepS, sSubStepsKW, SubStepsKW);
        }

        internal static string GetRequirementsS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p?.requirements))
            {
                // Each requirement contributes its identifier, joined by ", ", so R1 and R2 give
                // "R1, R2" after the label.
                IEnumerable<string> t = p.requirements.Select(a => a?.identifier);

                string st = string.Join(", ", t);

                return (isTable ? "" : requirements) + st;
            }

            return isTable ? "" : requirements;
        }

        internal static void Requirements_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.Requirements);
            Steps_Checked(currentContentControl, GetRequirementsS, sRequirementsKW, RequirementsKW);
        }

        /// <summary>
        /// Details and title carry no label, and return "" for a null step or null text in either
        /// mode.
        /// </summary>
        internal static string GetDetailsS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p?.details)) return p.details;

            return "";
        }

        internal static void Details_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.Details);
            Steps_Checked(currentContentControl, GetDetailsS, sDetailsKW, TextKW);
        }

        internal static string GetTitleS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p?.title)) return p.title;

            return "";
        }

        /// <summary>
        /// After the title is added, if the step identifier is also shown, the identifier
        /// separators are set to a zero-width character so the two sit together without a tab.
        /// Title_Unchecked_S puts Tab_Vertical back.
        /// </summary>
        internal static void Title_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.Title);
            Steps_Checked(currentContentControl, GetTitleS, sTitleKW, TitleKW);

            //check if include step identifier, then remove the tab space of child content control
            if (IncludeStepIdentifierS(currentContentControl.Tag))
            {
                List<ContentControl> childContentControls = GetChildContentControls(currentContentControl);
                List<ContentControl> stepIdenSepratorCCs =
                    GetAllSameSepCC(childContentControls, sSIdentifierKW);

                foreach (ContentControl cc in stepIdenSepratorCCs) cc.Range.Text = Zero_Width_Char;

            }
        }

        /// <summary>
        /// Returns the name of the owning test procedure, not the step's own identifier; that one
        /// comes from GetStepIdentifierS.
        /// </summary>
        internal static string GetTestIdentifierS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p?.test_procedure?.name)) return p.test_procedure?.name;

            return "";
        }

        /// <summary>
        /// Mirrors Title_Checked_S: when the title is already shown, the identifier separators lose
        /// their tab once the identifier is added.
        /// </summary>
        internal static void StepIdentifier_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.StepIdentifier);
            Steps_Checked(currentContentControl, GetStepIdentifierS, sSIdentifierKW, TSIdentifierKW);

            //check if include title, then remove the tab space of child content control
            if (IncludeTitleS(currentContentControl.Tag))
            {
                List<ContentControl> childContentControls = GetChildContentControls(currentContentControl);
                List<ContentControl> stepIdenSepratorCCs =
                    GetAllSameSepCC(childContentControls, sSIdentifierKW);

                foreach (ContentControl cc in stepIdenSepratorCCs) cc.Range.Text = Zero_Width_Char;

            }
        }

        /// <summary>
        /// Appends ". " to the identifier, e.g. "3" gives "3. ".
        /// </summary>
        internal static string GetStepIdentifierS(TestSteps p, bool isTable = false)
        {
            if (!IsNull(p?.testIdentifier)) return p?.testIdentifier + ". ";

            return "";
        }

        internal static void TestIdentifier_Checked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, CheckedCount.TestIdentifier);
            Steps_Checked(currentContentControl, GetTestIdentifierS, sPIdentifierKW, TPIndetifierKW);
        }

        #region Unchecking functions

        /// <summary>
        /// Removes one field from the layout that the tag names. In a list, both the child controls
        /// and the separators for the keyword are deleted along with their text. In a table, the
        /// tableHeader column is removed from the table named tableKW. A tag that is neither list
        /// nor table leaves the document unchanged.
        /// </summary>
        public static void StepUnChecked(ContentControl contentControl, string keyword, string tableHeader)
        {
            string tag = contentControl.Tag;

            List<ContentControl> childContentControls = GetChildContentControls(contentControl);

            if (IsList(tag))
            {
                List<ContentControl> delCCs = GetAllSameChildCC(childContentControls, keyword);
                List<ContentControl> seps = GetAllSameSepCC(childContentControls, keyword);

                foreach (ContentControl cc in delCCs) cc.Delete(true);
                foreach (ContentControl sep in seps) sep.Delete(true);
            }
            else if (IsTable(tag))
            {
                Word.Table targetTab = null;

                // If more than one table carries the name, the last one found is the one used.
                foreach (Word.Table tab in contentControl.Range.Tables)
                    if (GetTableName(tab) == tableKW)
                        targetTab = tab;

                if (targetTab != null) DeleteTableColumn(targetTab, tableHeader);
            }
        }

        /// <summary>
        /// The flag is cleared to 0 before the field's controls are removed; every Unchecked
        /// handler follows this same order.
        /// </summary>
        internal static void Requirements_Unchecked_S(ContentControl currentContentControl)
        {
            //CC record and then update the new Tag
            UpdateCCTag(currentContentControl, 0, CheckedCount.Requirements);
            StepUnChecked(currentContentControl, sRequirementsKW, RequirementsKW);
        }

        internal static void SubSteps_Unchecked_S(ContentControl currentContentControl)
        {
            //CC record and then update the new Tag
            UpdateCCTag(currentContentControl, 0, CheckedCount.SubStapes);
            StepUnChecked(currentContentControl, sSubStepsKW, SubStepsKW);
        }

        internal static void Details_Unchecked_S(ContentControl currentContentControl)
        {
            //CC record and then update the new Tag
            UpdateCCTag(currentContentControl, 0, CheckedCount.Details);
            StepUnChecked(currentContentControl, sDetailsKW, TextKW);
        }

        /// <summary>
        /// When the step identifier stays, its separators get Tab_Vertical back, undoing what
        /// Title_Checked_S removed.
        /// </summary>
        internal static void Title_Unchecked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, CheckedCount.Title);
            StepUnChecked(currentContentControl, sTitleKW, TitleKW);

            //check if include step identifier, then add the tab space of child content control
            if (IncludeStepIdentifierS(currentContentControl.Tag))
            {
                List<ContentControl> childContentControls = GetChildContentControls(currentContentControl);
                List<ContentControl> stepIdenSepratorCCs =
                    GetAllSameSepCC(childContentControls, sSIdentifierKW);

                foreach (ContentControl cc in stepIdenSepratorCCs) cc.Range.Text = Tab_Vertical;

            }
        }

        internal static void StepIdentifier_Unchecked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, CheckedCount.StepIdentifier);
            StepUnChecked(currentContentControl, sSIdentifierKW, TSIdentifierKW);
        }

        internal static void TestIdentifier_Unchecked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, CheckedCount.TestIdentifier);
            StepUnChecked(currentContentControl, sPIdentifierKW, TPIndetifierKW);
        }

        internal static void Attachments_Unchecked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, CheckedCount.Attachments);
            StepUnChecked(currentContentControl, sAttachmentsKW, AttachmentsKW);
        }

        internal static void Created_Unchecked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, CheckedCount.Created);
            StepUnChecked(currentContentControl, sCreatedKW, CreatedKW);
        }

        internal static void Updated_Unchecked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, CheckedCount.Updated);
            StepUnChecked(currentContentControl, sUpdatedKW, UpdatedKW);
        }

        internal static void StepTags_Unchecked_S(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, CheckedCount.Tags);
            StepUnChecked(currentContentControl, sTagsKW, TagsKW);
        }
        #endregion
        #endregion
        #region Test Runs Functions

        //check if include name
        public static bool IncludeNameR(string tag)
        {
            // A null tag counts as not included; otherwise the text at position 6 of the split tag
            // is converted. Every Include*R reads up to position 17, so a tag must split into at
            // least 18 parts.
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[6]);
        }

        //check if include unit under test
        public static bool IncludeUUTR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[7]);
        }

        //check if include Test Identifier
        public static bool IncludeTestIdentifierR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[8]);
        }

        //check if include Step ID
        public static bool IncludeStepIdentifierR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[RunCheckedCount.StepIdentifier]);
        }

        //check if include tester
        public static bool IncludeTesterR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[10]);
        }

        //check if include approver
        public static bool IncludeApproverR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[11]);
        }

        //check if include requirement
        public static bool IncludeRequirementsR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[12]);
        }

        //check if include status
        public static bool IncludeStatusR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[RunCheckedCount.Status]);
        }
        //check if include notes
        public static bool IncludeNotesR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[RunCheckedCount.Notes]);
        }
        //check if include attachments
        public static bool IncludeAttachmentsR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[RunCheckedCount.Attachments]);
        }
        //check if include approved status
        public static bool IncludeRunStatusR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[RunCheckedCount.ApprovedStatus]);
        }
        //check if include tags
        public static bool IncludeTagsR(string tag)
        {
            if (IsNull(tag)) return false;
            return ConvertToBool(TagSplit(tag)[RunCheckedCount.Tags]);
        }

        /// <summary>
        /// Inserts each run at the selection, passing the range returned for one run as the start
        /// of the next. The span from the original start to one past the last end is then wrapped
        /// in a rich text control tagged by GetRunsTag. The collection must not be empty, because
        /// FirstOrDefault would return null and reading test_procedure would throw.
        /// </summary>
        private static void InsertRunCollection(List<TestRuns> testRunCollection)
        {
            Range startRange = selection.Range;
            // The first run's procedure id goes into the tag as the second GetRunsTag argument.
            int tpIdenId = testRunCollection.FirstOrDefault().test_procedure.id;
            int startLocation = startRange.Start;


            //fix new line without field char issues
            foreach (TestRuns testRun in testRunCollection)
            {
                // firstOnward is false for the first run and true for each later one, and is reset
                // afterwards so the next insert starts from false.
                startRange = InsertIndividualRun(startRange, testRun, false);
                firstOnward = true;
            }

            firstOnward = false;

            // The wrapping control extends one character past the end of the last inserted range.
            int finalLocation = startRange.End + 1;

            ContentControls cc = activeDoc.ContentControls;

            cc.Add(WdContentControlType.wdContentControlRichText, activeDoc.Range(startLocation, finalLocation)).Tag =
                GetRunsTag(true, tpIdenId, true, false, false, -1, true, true, false, false, false, false, false, false, false, false, false, false);
        }

        /// <summary>
        /// The single-run form tags the control with the run's own id and a leading false, and
        /// passes isSingle as true to the field insertion.
        /// </summary>
        private static void InsertRun(TestRuns testRun)
        {
            Range startRange = selection.Range;
            int tpIdenId = testRun.id;
            int startLocation = startRange.Start;

            startRange = InsertIndividualRun(startRange, testRun, true);

            int finalLocation = startRange.End + 1;

            ContentControls cc = activeDoc.ContentControls;

            cc.Add(WdContentControlType.wdContentControlRichText, activeDoc.Range(startLocation, finalLocation)).Tag =
                GetRunsTag(false, tpIdenId, true, false, false, -1, true, true, false, false, false, false, false, false, false, false, false, false);
        }

        /// <summary>
        /// Inserts the name field and then the units-under-test field, each starting from the range
        /// the previous insertion returned. That range is handed back so the caller can continue
        /// after it.
        /// </summary>
        private static Range InsertIndividualRun(Range startRange, TestRuns testRun, bool isSingle)
        {

            DateTime updated = (DateTime)testRun.updated;
            int id = testRun.id;

            startRange = InsertFieldWithContentControls(activeDoc, startRange, rNameKW, rNameKW, rUUTKW, rTagsKW,
                                    testRun.name, updated, id, isSingle);



            startRange = InsertFieldWithContentControls(activeDoc, startRange, rUUTKW, rNameKW, rUUTKW, rTagsKW,
                                    GetUUTR(testRun), updated, id, isSingle);


            return startRange;

        }
        /// <summary>
        /// A null control does nothing. A list tag goes to AddRun; a table tag adds a column to the
        /// last table named tableKW, and nothing happens when no such table exists.
        /// </summary>
        internal static void Run_Checked(ContentControl currentContentControl, RunCallback callBack, string KW, string header)
        {

            if (currentContentControl != null)
            {

                string tag = currentContentControl.Tag;

                if (IsList(tag)) AddRun(GetChildContentControls(currentContentControl), callBack, KW, tag, header);
                else if (IsTable(tag))
                {
                    Word.Table tab = null;

                    foreach (Word.Table t in currentContentControl.Range.Tables)
                        if (GetTableName(t) == tableKW)
                            tab = t;

                    if (IsNull(tab) == false) AddColumnToTableR(callBack, tab, tag, header, KW);
                }
            }
        }

        private static void AddColumnToTableR(RunCallback callBack, Microsoft.Office.Interop.Word.Table tab, string tag, string header, string KW)
        {
            if (tab != null)
            {
                // Cell text is filled from the run ids stored in the table's Descr: row 1 is the
                // header, and row n maps to ids[n - 2], so row 2 reads ids[0].
                Column c = AddColumn(tab, tag, header, KW, false, true, false);
                List<int> ids = GetIdsFromTableDesc(tab.Descr);

                foreach (Cell cell in c.Cells)
                {
                    if (cell.RowIndex != 1)
                    {
                        TestRuns tpIdentifier = RalbedorCacheManager.GetTestRun(ids[cell.RowIndex - 2]);
                        // A null formatter result is written as an empty cell.
                        cell.Range.Text = callBack.Invoke(tpIdentifier, true) ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// Maps a run header text to its field keyword; any header not listed returns null.
        /// </summary>
        private static string GetFieldFromHeaderR(string element)
        {
            switch (element)
            {
                case "Name":
                    return rNameKW;
                case "Units Under Test":
                    return rUUTKW;
                case "Test Procedure Identifier":
                    return rPIdentifierKW;
                case "Test Step Identifier":
                    return rSIdentifierKW;
                case "Tester":
                    return rTesterKW;
                case "Approver":
                    return rApproverKW;
                case "Requirements":
                    return rRequirementsKW;
                case "Status":
                    return rStatusKW;
                case "Notes":
                    return rNotesKW;
                case "Attachments":
                    return rAttachmentsKW;
                case "Approved Status":
                    return rApprovedStatusKW;
                case "Tags":
                    return rTagsKW;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Run counterpart of AddStep, with the same header lookup, the same neighbour rules and
        /// the same refresh of existing controls.
        /// </summary>
        private static void AddRun(List<ContentControl> childCCs, RunCallback r, string KW, string tag, string header)
        {
            //get all same childCC
            List<ContentControl> sameChildCCs = GetAllSameChildCC(childCCs, KW);

            //check if there has been paramer records added before or not
            if (sameChildCCs.Count == 0)
            {
                List<string> TableHeaderS = GetTableHeaderR(tag).Split('\t').ToList();
                TableHeaderS.RemoveAll(h => h == "");

                //get the index of header
                int headerIndex = TableHeaderS.FindIndex(h => h.Equals(header));

                if (headerIndex > 0)
                {
                    //try get the child cc in the near left
                    string headerKW = GetFieldFromHeaderR(TableHeaderS.ElementAt(headerIndex - 1));
                    // As in AddStep, the left neighbour is found by its separators and the right
                    // one by its child controls.
                    List<ContentControl> nearCCs = GetAllSameSepCC(childCCs, headerKW);
                    AddCCsToR(nearCCs, r, KW, false);
                }


                //when insert at the first column, get the child cc in the near right, insert to the left
                if (headerIndex == 0 && TableHeaderS.Count > 1)
                {
                    string headerKW = GetFieldFromHeaderR(TableHeaderS.ElementAt(headerIndex + 1));
                    List<ContentControl> nearCCs = GetAllSameChildCC(childCCs, headerKW);
                    AddCCsToR(nearCCs, r, KW, true);
                }

            }
            else //just update existed numbers
            {
                List<ContentControl> seprator = GetAllSameSepCC(childCCs, KW);
                foreach (ContentControl cc in sameChildCCs)
                {
                    int stepId = GetIdFromChildTag(cc.Tag);
                    TestRuns t = RalbedorCacheManager.GetTestRun(stepId);
                    string updated = r.Invoke(t, false);
                    string assignText = updated.Length > 0 ? updated : Zero_Width_Char;
                    cc.Range.Text = assignText;

                    //when the nearCC is empty, add the sepraotor
                    if (updated.Length > 0)
                    {
                        ContentControl step = FindChildSepratorCC(seprator, KW, stepId);

                        step.Range.Text = Zero_Width_Char ?? "";
                        step.Range.Text += Tab_Vertical;
                    }

                }

            }
        }

        /// <summary>
        /// Same as AddCCsToS but for runs; with isFirst the insert point is two characters before
        /// the neighbour, e.g. a start of 200 gives 198.
        /// </summary>
        private static void AddCCsToR(List<ContentControl> nearCCs, RunCallback r, string KW, bool isFirst)
        {
            //add all near-by step content controls to the first of last content control, and update their null content
            foreach (ContentControl cc in nearCCs)
            {
                int stepId = GetIdFromChildTag(cc.Tag);
                int insertLocation = 0;

                //find the left/right location
                if (isFirst)
                    insertLocation = cc.Range.Start - 2;
                else if (!isFirst)
                    insertLocation = cc.Range.End;

                Range neighborRange = activeDoc.Range(insertLocation, insertLocation);
                TestRuns runs = RalbedorCacheManager.GetTestRun(stepId);
                string updated = r.Invoke(runs, false);
                string assignText = updated.Length > 0 ? updated : Zero_Width_Char;
                InsertFieldWithContentControls(activeDoc, neighborRange, KW,
                                                                        sPIdentifierKW, sDetailsKW, sUpdatedKW,
                                                                        assignText,
                                                                        runs.updated, stepId);
            }
        }

        /// <summary>
        /// r.tags is read without a null-conditional, so r must not be null.
        /// </summary>
        internal static string GetTagsR(TestRuns r, bool isTable = false)
        {
            if (!IsNull(r.tags)) return (isTable ? "" : tags) + GetTags(r.tags);

            return isTable ? "" : tags;
        }

        internal static void Tags_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, RunCheckedCount.Tags);
            Run_Checked(currentContentControl, GetTagsR, rTagsKW, TagsKW);
        }

        internal static string GetApprovedStatusR(TestRuns r, bool isTable = false)
        {
            // The status label is followed by status_name, or only the label when status_name is
            // null.
            if (!IsNull(r?.status_name)) return (isTable ? "" : approved) + r.status_name;
            return isTable ? "" : approved;
        }

        internal static void ApprovedStatus_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, RunCheckedCount.ApprovedStatus);
            Run_Checked(currentContentControl, GetApprovedStatusR, rApprovedStatusKW, ApprovedStatusKW);
        }

        internal static string GetStatusR(TestRuns r, bool isTable = false)
        {
            // Any non-null run reads "Approved" when approved_dt is set and "Not Approved"
            // otherwise, after the status label in list mode.
            if (!IsNull(r)) return (isTable ? "" : status) + (IsNull(r.approved_dt) ? "Not Approved" : "Approved");
            return isTable ? "" : status;
        }

        internal static void Status_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, RunCheckedCount.Status);
            Run_Checked(currentContentControl, GetStatusR, rStatusKW, StatusKW);
        }

        internal static string GetAttachmentsR(TestRuns r, bool isTable = false)
        {
            if (!IsNull(r?.attachments))
            {
                IEnumerable<string> fileName = r.attachments.Where(a => a != null && a != "");

                string st = string.Join(", ", fileName);

                return (isTable ? "" : attachmets) + st;
            }

            return isTable ? "" : attachmets;
        }

        internal static void Attachments_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, RunCheckedCount.Attachments);
            Run_Checked(currentContentControl, GetAttachmentsR, rAttachmentsKW, AttachmentsKW);
        }

        internal static string GetNotesR(TestRuns r, bool isTable = false)
        {
            if (!IsNull(r?.step_executions))
            {
                // Each execution's notes are joined with ", ", skipping null or empty lists, and
                // the results are joined again, e.g. [["a","b"], null, ["c"]] gives "a, b, c".
                IEnumerable<string> notes = r.step_executions.Select(s => s.notes).Where(l => l != null && l.Count > 0).Select(l => String.Join(", ", l));
                string st = string.Join(", ", notes);

                // The class name is needed here because the local notes declared above hides the
                // static notes label.
                return (isTable ? "" : TestProcedureManager.notes) + st;
            }

            // With no step executions the result is "", with no label.
            return "";
        }

        internal static void Notes_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, RunCheckedCount.Notes);
            Run_Checked(currentContentControl, GetNotesR, rNotesKW, NotesKW);
        }

        private static string GetStepIdentifierR(TestRuns r, bool isTable = false)
        {
            if (!IsNull(r?.test_procedure))
            {
                // The procedure is loaded again from the cache by id, and the title of each of its
                // steps is joined with ", ".
                IEnumerable<string> stepIdentifiers = RalbedorCacheManager.GetTestprocedure(r.test_procedure.id).steps.Select(s => s.title);
                string st = string.Join(", ", stepIdentifiers);
                return st;
            }

            return "";
        }

        internal static void StepIdentifier_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, RunCheckedCount.StepIdentifier);
            Run_Checked(currentContentControl, GetStepIdentifierR, rSIdentifierKW, TSIdentifierKW);
        }

        private static string GetTestProcedureIdentifierR(TestRuns r, bool isTable = false)
        {
            // Returns the procedure name, or "" when the run has no procedure.
            if (!IsNull(r?.test_procedure)) return r.test_procedure?.name;

            return "";
        }



        #endregion
    }
}
