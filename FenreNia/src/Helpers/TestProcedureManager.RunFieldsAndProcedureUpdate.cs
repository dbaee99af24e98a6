/*
 * Builds and refreshes the test run and test procedure fields shown inside Word content controls.
 * Each run field has a checked handler and an unchecked handler. The checked handler sets a
 * numbered flag in the control's tag and hands Run_Checked a formatter that turns a TestRuns
 * object into text. The unchecked handler clears that flag and removes the field's child controls
 * in list layout, or its column in table layout. The tag builders join layout and show flags into
 * separator-delimited strings whose positions those flag numbers refer to. UpdateAllProcedures
 * reconciles a control's procedures with a given list and hands changed ones to
 * UpdateSingleProcedure, using the static Refresh_clicked, TimeStamp_clicked and firstOnward state
 * and each table's Descr, which holds one colon-separated assignment entry per data row.
 */
using log4net;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Row = Microsoft.Office.Interop.Word.Row;

namespace FenreNia.Helpers
{
    //Methods specific to manage Test Procedures , test runs and steps
    #region Procedure
    internal partial class TestProcedureManager
    {
        #region TestRun
        internal static void TestIdentifier_Checked_R(ContentControl currentContentControl)
        {
            // The 8 here, with the 0 at the same number in TestIdentifier_Unchecked_R, matches
            // where GetRunsTag writes showTestIdentifier; the literals in the handlers below
            // follow that same layout (6 name, 7 UUT, 10 tester, 11 approver, 12 requirements).
            UpdateCCTag(currentContentControl, 1, 8);
            // The run keyword and table header keyword passed here are the same pair RunUnChecked
            // receives to remove the field again.
            Run_Checked(currentContentControl, GetTestProcedureIdentifierR,
                rPIdentifierKW, TPIndetifierKW);
        }
        private static string GetUUTR(TestRuns r, bool isTable = false)
        {
            // When units_tested is missing, the result is empty in both layouts, unlike the
            // tester, approver and requirements formatters, which still return their label in list
            // layout.
            if (!IsNull<List<UnitsTested>>(r?.units_tested))
            {
                var names_tested = r.units_tested?.Select((UnitsTested s) =>
                {
                    return s.name;
                });
                // Null names are dropped before joining: names "A", null, "B" give "A, B" instead
                // of "A, , B".
                var listNames = names_tested?.Where((string l) => { return l != null; });
                var uUT = string.Join(", ", listNames);
                // Only list text (isTable false) gets the unitUnderTest label in front; table
                // cells get the bare names. A list that is present but holds no names yields the
                // label alone.
                return (isTable ? "" : unitUnderTest) + uUT;
            }
            return "";
        }
        internal static void UUT_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 7);
            Run_Checked(currentContentControl, GetUUTR, rUUTKW, UUTKW);
        }
        private static string GetNameR(TestRuns r, bool isTable = false)
        {
            // No label is added in either layout, and a missing name gives an empty string.
            if (!IsNull<string>(r?.name)) { return r.name; }
            return "";
        }
        internal static void Name_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 6);
            Run_Checked(currentContentControl, GetNameR, rNameKW, NameKW);
        }
        private static string GetTesterR(TestRuns r, bool isTable = false)
        {
            if (!IsNull<Tester>(r?.tester)) 
            { 
                // A tester with no username still counts as present and yields the label followed
                // by nothing.
                var uname = r.tester.username??"";
                return (isTable ? "" : tester) + uname; 
            }
            // With no tester, list layout still returns the bare label, while a table cell gets an
            // empty string.
            if (!isTable) { return tester; }
            return "";
        }
        internal static void Tester_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 10);
            Run_Checked(currentContentControl, GetTesterR, rTesterKW, TesterKW);
        }
        private static string GetApproverR(TestRuns r, bool isTable = false)
        {
            if (!IsNull<Approver>(r?.approver))
            {
                // Mirrors GetTesterR: a null username becomes "", so the label stands alone in
                // list layout.
                var uname = r.approver?.username?? "";
                return (isTable ? "" : approver) + uname;
            }
            if (!isTable) { return approver; }
            return "";
        }
        internal static void Approver_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 11);
            Run_Checked(currentContentControl, GetApproverR, rApproverKW, ApproverKW);
        }
        /// <summary>
        /// Content control callback method for requirements and step comments
        /// </summary>
        /// <param name="r"> TestRun</param>
        private static string GetRequirementsR(TestRuns r, bool isTable = false)
        {
            // The result is one flat string of requirement titles gathered from all step
            // executions of the run.
            if (!IsNull<List<StepExecution>>(r.step_executions))
            {
                var reqIds = r.step_executions.Select((StepExecution s) => { return s.data.requirements; });
                // Steps whose id list is null or empty are dropped before lookup, so they add no
                // empty pieces between separators.
                var reqIdls = reqIds.Where((List<int> req) => { return req != null && req.Count > 0; }).ToList();
                // Each step's ids are looked up in the cache and their titles joined with ", ".
                // The lookups are lazy and only run when string.Join below enumerates them.
                var reqs = reqIdls.Select((List<int> e) 
                    => { return e.Select((int ee) => { return RalbedorCacheManager.GetRequirement(ee); }); })
                    .Where((IEnumerable<Requirements> e) => { return e != null; }).Select((IEnumerable<Requirements> e) 
                    => { return e.Select((Requirements ee) => { return ee.title; }); }).Select((IEnumerable<string> e) => { return string.Join(", ", e); });
                // Per-step strings are joined again with ", " and repeats are kept. Steps with ids
                // [3,5], null and [5] give "T3, T5, T5" when the cached titles are T3 and T5.
                var allReqs = string.Join(", ", reqs);
                return (isTable ? "" : requirements) + allReqs;
            }
            // Without step executions, list layout shows only the requirements label and a table
            // cell stays empty.
            if (!isTable) { return requirements; }
            return "";
        }
        internal static void Requirements_Checked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 12);
            Run_Checked(currentContentControl, GetRequirementsR, rRequirementsKW, RequirementsKW);
        }
        /// <summary>
        /// Removes one field from a run control after its checkbox is cleared. In list layout,
        /// every child control and separator control carrying the keyword is deleted together with
        /// its contents, since Delete(true) deletes contents as well. In table layout, the column
        /// with the given header is removed. A tag that is neither list nor table is left as it is.
        /// </summary>
        public static void RunUnChecked(ContentControl contentControl, string keyword, string tableHeader)
        {
            var parentTag = contentControl.Tag;
            //Checked list
            var ccs = GetChildContentControls(contentControl);
            if (IsList(parentTag))
            {
                // Both sets are gathered from the same child snapshot before anything is deleted,
                // so the deletions cannot change what either lookup returns.
                var cc1s = GetAllSameChildCC(ccs, keyword);
                var cc2s = GetAllSameSepCC(ccs, keyword);
                foreach (var cc in cc1s)
                {
                    cc.Delete(true);
                }
                foreach (var cc in cc2s)
                {
                    cc.Delete(true);
                }
            }
            //Checked table
            else if (IsTable(parentTag))
            {
                Table tempTable = null;
                // If several tables carry the tableKW name, tempTable is overwritten on each
                // match, so the last one wins; other tables are not touched here.
                foreach (Table table in contentControl.Range.Tables)
                {
                    if (GetTableName(table) == tableKW) { tempTable = table; }
                }
                // With no matching table, no column is removed.
                if (tempTable != null)
                {
                    DeleteTableColumn(tempTable, tableHeader);
                }
            }
        }

        internal static void Tags_Unchecked_R(ContentControl currentContentControl)
        {
            // The unchecked handlers below write 0 at the field's flag position and then pass the
            // same keyword pair as their checked counterparts. Some name the position through
            // RunCheckedCount and others by its literal number.
            UpdateCCTag(currentContentControl, 0, RunCheckedCount.Tags);
            RunUnChecked(currentContentControl, rTagsKW, TagsKW);
        }

        internal static void ApprovedStatus_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, RunCheckedCount.ApprovedStatus);
            RunUnChecked(currentContentControl, rApprovedStatusKW, ApprovedStatusKW);
        }
        internal static void Attachments_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, RunCheckedCount.Attachments);
            RunUnChecked(currentContentControl, rAttachmentsKW, AttachmentsKW);
        }
        internal static void Status_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, RunCheckedCount.Status);
            RunUnChecked(currentContentControl, rStatusKW, StatusKW);
        }
        internal static void Notes_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, RunCheckedCount.Notes);
            RunUnChecked(currentContentControl, rNotesKW, NotesKW);
        }
        internal static void Requirements_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 12);
            RunUnChecked(currentContentControl, rRequirementsKW, RequirementsKW);
        }
        internal static void Approver_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 11);
            RunUnChecked(currentContentControl, rApproverKW, ApproverKW);
        }
        internal static void Tester_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 10);
            RunUnChecked(currentContentControl, rTesterKW, TesterKW);
        }
        internal static void StepIdentifier_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, RunCheckedCount.StepIdentifier);
            RunUnChecked(currentContentControl, rSIdentifierKW, TSIdentifierKW);
        }
        internal static void TestIdentifier_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 8);
            RunUnChecked(currentContentControl, rPIdentifierKW, TPIndetifierKW);
        }
        internal static void UUT_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 7);
            RunUnChecked(currentContentControl, rUUTKW, UUTKW);
        }
        internal static void Name_Unchecked_R(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 6);
            RunUnChecked(currentContentControl, rNameKW, NameKW);
        }
        #endregion
        #region CCTags

        //Function that generates the TAG of the children. "1:<last updated ticks>:<keyword>:<id>"
        public static string GetChildCCTag(DateTime lastUpDated, string keyWord, int id)
        {
            // Ticks go in as a plain integer, and the leading 1 is fixed here: ticks 5000, keyword
            // "kw" and id 42 give "1:5000:kw:42".
            return string.Format("1:{0}:{1}:{2}", lastUpDated.Ticks.ToString(),keyWord,id);
        }
        //The separators will also have similar tags.
        public static string GetSeperatorCCTag(string fieldText, string keyWord, int id)
        {
            // The flag is true only when the text is neither null, empty nor equal to
            // Zero_Width_Char, so the leading digit is 1 for a filled field and 0 for a blank one.
            // Text "abc" with keyword kw and id 42 gives "1:<separatorKW>:kw:42".
            bool emptyField = fieldText != Zero_Width_Char && !string.IsNullOrEmpty(fieldText);
            return string.Format("{0}:{1}:{2}:{3}", Convert.ToInt32(emptyField),separatorKW,keyWord, id);
        }

        //This function will return the tag for test procedure content control.
        public static string GetProcedureTag(bool isCollection, int procedureId, bool IsList, bool IsTable,
            bool isTemplate, int templateId, bool showIdentifier, bool showDescription, bool showUUT,
            bool showStep, bool showRun, bool showCreated, bool showTags)
        {
            // The numbers in the trailing notes are part positions; the user identifier follows at
            // 13. Booleans become 0 or 1 through Convert.ToInt32, and every part before the
            // identifier ends with TagSeprator, so no extra separator is needed before it.
            return $"{(isCollection ? TestProcedureCollectionTag : SingleTestProcedureTag)}{TagSeprator}{procedureId}{TagSeprator}" +//0,1
                $"{Convert.ToInt32(IsList)}{TagSeprator}{Convert.ToInt32(IsTable)}{TagSeprator}" +//2,3
                $"{Convert.ToInt32(isTemplate)}{TagSeprator}{templateId}{TagSeprator}" +//4,5

                $"{Convert.ToInt32(showIdentifier)}{TagSeprator}{Convert.ToInt32(showDescription)}{TagSeprator}" +//6,7
                $"{Convert.ToInt32(showUUT)}{TagSeprator}{Convert.ToInt32(showStep)}{TagSeprator}" +//8,9
                $"{Convert.ToInt32(showRun)}{TagSeprator}{Convert.ToInt32(showCreated)}{TagSeprator}" +//10,11
                $"{Convert.ToInt32(showTags)}{TagSeprator}" +//12

                $"{ThisAddIn.UserIdentifier}";
        }
        public static string GetStepsTag (bool isCollection, int id, bool IsList, bool IsTable,
            bool isTemplate, int templateId, bool showTestIdentifier, bool showStepIdentifier, 
            bool showTitle, bool showDetails, bool showRequirements, bool showSubSteps, 
            bool showAttachments, bool showStepTags, bool showCreated, bool showUpdated)
        {
            // Positions 0 to 5 match GetProcedureTag; the step flags take 6 to 15, and the user
            // identifier lands at 16, so code reading step flags by position must count on this
            // layout.
            return $"{(isCollection ? TestStepCollectionTag : SingleTestStepTag)}{TagSeprator}{id}{TagSeprator}" +//0,1
                $"{Convert.ToInt32(IsList)}{TagSeprator}{Convert.ToInt32(IsTable)}{TagSeprator}" +//2,3
                $"{Convert.ToInt32(isTemplate)}{TagSeprator}{templateId}{TagSeprator}" +//4,5

                $"{Convert.ToInt32(showTestIdentifier)}{TagSeprator}{Convert.ToInt32(showStepIdentifier)}{TagSeprator}" +//6,7
                $"{Convert.ToInt32(showTitle)}{TagSeprator}{Convert.ToInt32(showDetails)}{TagSeprator}" +//8,9
                $"{Convert.ToInt32(showRequirements)}{TagSeprator}{Convert.ToInt32(showSubSteps)}{TagSeprator}" +//10,11
                $"{Convert.ToInt32(showAttachments)}{TagSeprator}{Convert.ToInt32(showStepTags)}{TagSeprator}" +//12,13
                $"{Convert.ToInt32(showCreated)}{TagSeprator}{Convert.ToInt32(showUpdated)}{TagSeprator}" +//14,15

                $"{ThisAddIn.UserIdentifier}";
        }
        public static string GetRunsTag(bool isCollection, int id, bool IsList, bool IsTable,
            bool isTemplate, int templateId, bool showName, bool showUUT, bool showTestIdentifier,
            bool showStepIdentifier, bool showTester, bool showApprover, bool showRequirements, 
            bool showStatus, bool showNotes, bool showAttachments, bool showRunStatus, bool showTags)
        {
            // Positions 6 to 12 are the numbers the run handlers above pass to UpdateCCTag (for
            // example 10 for showTester), and the user identifier sits at 18. Adding a flag in the
            // middle would shift every later position and leave those literals pointing at the
            // wrong flag.
            return $"{(isCollection ? TestRunCollectionTag : SingleTestRunTag)}{TagSeprator}{id}{TagSeprator}" +//0,1
                $"{Convert.ToInt32(IsList)}{TagSeprator}{Convert.ToInt32(IsTable)}{TagSeprator}" +//2,3
                $"{Convert.ToInt32(isTemplate)}{TagSeprator}{templateId}{TagSeprator}" +//4,5

                $"{Convert.ToInt32(showName)}{TagSeprator}{Convert.ToInt32(showUUT)}{TagSeprator}" +//6,7
                $"{Convert.ToInt32(showTestIdentifier)}{TagSeprator}{Convert.ToInt32(showStepIdentifier)}{TagSeprator}" +//8,9
                $"{Convert.ToInt32(showTester)}{TagSeprator}{Convert.ToInt32(showApprover)}{TagSeprator}" +//10,11
                $"{Convert.ToInt32(showRequirements)}{TagSeprator}{Convert.ToInt32(showStatus)}{TagSeprator}" +//12,13
                $"{Convert.ToInt32(showNotes)}{TagSeprator}{Convert.ToInt32(showAttachments)}{TagSeprator}" +//14,15
                $"{Convert.ToInt32(showRunStatus)}{TagSeprator}{Convert.ToInt32(showTags)}{TagSeprator}" +//16,17

                $"{ThisAddIn.UserIdentifier}";
        }
        #endregion
        #region Update
        //This method is called when the user clicks any refresh button. 
        //It goes through all the procedures inside a content control and updates them according to the list, table or template layout.
        private static void UpdateAllProcedures(Document doc, ContentControl contentControl, List<ProcedureDetail> procedures)
        {
            // Child controls are read once and reused for every lookup in the list and table
            // branches. They are also passed on so UpdateSingleProcedure need not read them again.
            var ccs = GetChildContentControls(contentControl);
            // Tags that give no positive id are skipped, and Distinct collapses the many child
            // controls that share a procedure id into a single entry.
            var idList = ccs.Select((ContentControl ee) => { return GetIdFromCCTag(ee.Tag); }).Where((int ee) => { return ee > 0; }).Distinct().ToList();
            var procedureListField = new List<ProcedureDetail>();
            string tag = contentControl.Tag;
            //For list
            if (IsList(tag))//List logic
            {
                foreach (var pro in procedures)
                {
                    int procedureId = pro.id;
                    // Removing each matched id is what leaves only unmatched ids for the deletion
                    // below. Row index 0 is passed because the list branch of
                    // UpdateSingleProcedure does not use rows.
                    if (idList.Contains(procedureId))
                    {
                        UpdateSingleProcedure(doc, contentControl, pro,0, ccs);
                        idList.Remove(procedureId);
                    }
                    else
                    {
                        // Procedures with no control yet are held back and inserted only after the
                        // stale ones are gone.
                        procedureListField.Add(pro);
                    }
                }
                // Ids left here are in the document but not in the current procedure list, so all
                // their child controls are deleted with their content.
                if (idList.Count > 0)
                {
                    foreach (int id in idList)
                    {
                        var tempCCs = FindCCsWithId(ccs, id);
                        if (tempCCs?.Count > 0)
                        {
                            tempCCs.ForEach((ee) => { ee.Delete(true); });
                        }
                    }
                }
                //procedureListField contains all procedures which have been recently added to the server
                if (procedureListField.Count > 0)
                {
                    // New procedures are inserted after the last non-list child control left
                    // after the removals above. Each insertion returns the range to continue
                    // from, which keeps the sorted order; firstOnward starts each one past the
                    // previous item's last control, as in InsertProcedureCollection.
                    var lastCC = GetChildContentControls(contentControl).FindLast((ContentControl ee) => { return IsNonListCC(ee.Tag); });
                    var tempRange = lastCC.Range;
                    // Sorting by id sets the insertion order: new ids 12, 5 and 9 go in as 5, 9,
                    // 12.
                    procedureListField.Sort((x, y) => x.id.CompareTo(y.id));
                    // firstOnward is static state shared with the insertion code; setting it back
                    // to false after the loop keeps later callers from seeing it set.
                    firstOnward = true;
                    foreach (var procedreD in procedureListField)
                    {
                        tempRange = InsertIndividualProcedure(tempRange, procedreD, false);
                    }
                    firstOnward = false;
                }
            }
            else if (IsTable(tag))//Table Logic
            {
                // A table-layout control with no tables is left unchanged.
                if (contentControl.Range.Tables.Count > 0)
                {
                    Table tempTable = null;
                    // Every table not named tableKW is deleted along with its range content.
                    foreach (Table table in contentControl.Range.Tables)
                    {
                        if (GetTableName(table) == tableKW) { tempTable = table; }
                        else
                        {
                            var range = table.Range;
                            range.Delete();
                            table.Delete();
                        }
                    }
                    // Rows are kept, removed and added against the given procedures. The
                    // blanked list fields under the table keep the ids they had when the table
                    // was made, so they say nothing of what the server holds now.
                    idList = procedures.Select((ProcedureDetail ee) => { return ee.id; }).ToList();
                    var rowReqs = new List<int>();
                    // A copy is walked, as deleting a row from the live collection skips the
                    // row after it.
                    foreach (Row row in tempTable.Rows.Cast<Row>().ToList())
                    {
                        // Row 1 is the header and is never reconciled.
                        if (row.Index != 1)
                        {
                            // Row n reads Descr entry n. With rows 2, 3 and 4 for ids 7, 8 and 9
                            // and procedures 7 and 9, row 3 and its entry go. The old row 4, now
                            // index 3, then reads entry 3, which is id 9's entry.
                            var assignIds = tempTable.Descr.Split(':');
                            var tickField = GetTickFromAssignID(assignIds[row.Index]);
                            var idField = GetIdFromAssignID(assignIds[row.Index]);
                            var procedureCache = RalbedorCacheManager.GetTestprocedure(idField);
                            // ticksField is null when the cache has no such procedure. The lifted
                            // > comparison is then false, so only TimeStamp_clicked leads to an
                            // update.
                            long? ticksField = procedureCache?.updated.Ticks;
                            if (!idList.Contains(idField))
                            {
                                var cellArray = tempTable.Descr.Split(':').ToList();
                                cellArray.RemoveAt(row.Index);
                                tempTable.Descr = string.Join(":", cellArray);
                                row.Delete();
                            }
                            else
                            {
                                rowReqs.Add(idField);
                                // During a refresh, a row is rewritten only when the cached
                                // procedure's ticks are greater than those stored in its Descr
                                // entry; equal or older ticks leave it alone. TimeStamp_clicked
                                // rewrites it regardless of ticks.
                                if ((ticksField > tickField && Refresh_clicked) || TimeStamp_clicked)
                                {
                                    UpdateSingleProcedure(doc, contentControl, procedureCache, row.Index, ccs, tempTable);
                                }
                            }
                        }
                    }
                    // Rows minus the header should equal the number of given procedures. If not,
                    // procedures that have no row are appended as new rows, each with a new
                    // Descr assignment, which keeps the Descr entry order matching the row order.
                    if ((tempTable.Rows.Count - 1) != idList.Count)
                    {
                        // Ids that already had a row were collected in rowReqs, so only ids
                        // without a row get appended, in the order the procedures were given.
                        foreach (var id in idList.Where((int ee) => { return rowReqs.Contains(ee) == false; }))
                        {
                            var proField = RalbedorCacheManager.GetTestprocedure(id);
                            var rowField = tempTable.Rows.Add();
                            // The assignment comes before the row is filled, as the fill reads the
                            // row's entry. It holds no ticks yet, so the fill is not refused as
                            // already up to date.
                            tempTable.Descr = tempTable.Descr + ":" + GetIdAssignment("0", id);
                            UpdateSingleProcedure(doc, contentControl, proField, rowField.Index, ccs, tempTable);
                        }
                    }
                }
            }
            else if (IsTemplate(tag))//Template
            {
                // The template's cached preferences are looked up by this id; with no cache or no
                // match, nothing in the control changes.
                var id = GetTemplateId(tag);
                //Get cached preferences
                var pref = RalbedorCacheManager.GetCachedTemplatePreferences()?.FirstOrDefault((Ralbedor.DataAccess.Domain.TemplatePreferences template) => { return template.TemplateID == id; });
                if (pref != null)
                {
                    Table tempTable = null;
                    foreach (Table table in contentControl.Range.Tables)
                    {
                        // Only tables named templateKW are kept; every other table is deleted with
                        // its content.
                        if (GetTableName(table) == templateKW) { tempTable = table; }
                        else
                        {
                            var range = table.Range;
                            range.Delete();
                            table.Delete();
                        }
                    }
                    // Rows are reconciled for the template table of an uploaded template and of
                    // a written one with a table, whose Descr is made the same way. A written
                    // template without a table leaves only text, which is left untouched.
                    if (pref.isUploaded || tempTable != null)
                    {
                        // idList here still holds the ids read from the child control tags at the
                        // start, not the ids of procedures, and unlike the table branch, no rows
                        // are appended.
                        var rowTeplates = new List<int>();
                        foreach (Row row in tempTable.Rows.Cast<Row>().ToList())
                        {
                            if (row.Index != 1)
                            {
                                // Split again on every row, as a deleted row takes its entry
                                // out of Descr.
                                var assignIds = tempTable.Descr.Split(':');
                                // In a template table Descr has no leading entry before the
                                // assignments. Row 2, the first data row, therefore reads
                                // assignIds[1], i.e. row.Index - 1. This differs from the plain
                                // table branch, which reads assignIds[row.Index].
                                int descStart = row.Index - 1;
                                var tickField = GetTickFromAssignID(assignIds[descStart]);
                                var idField = GetIdFromAssignID(assignIds[descStart]);
                                ProcedureDetail proField;
                                if (!idList.Contains(idField))
                                {
                                    var cellArray = tempTable.Descr.Split(':').ToList();
                                    cellArray.RemoveAt(descStart);
                                    tempTable.Descr = string.Join(":", cellArray);
                                    row.Delete();
                                }
                                else
                                {

                                    proField = RalbedorCacheManager.GetTestprocedure(idField);
                                    long? ticksField = proField?.updated.Ticks;

                                    rowTeplates.Add(idField);
                                    // Same refresh rule as the table branch: a newer cached
                                    // procedure during a refresh, or TimeStamp_clicked regardless
                                    // of ticks.
                                    if ((ticksField > tickField && Refresh_clicked) || TimeStamp_clicked)
                                    {
                                        UpdateSingleProcedure(doc, contentControl, proField, row.Index, ccs, tempTable);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }
        //Function designed to update a particular procedure. 
        private static void UpdateSingleProcedure(Document doc, ContentControl contentControl, ProcedureDetail p, int rowIndex = 2, List<ContentControl> ccs = null, Table table = null)
        {
            // Writes one procedure's fields in the control's layout; rowIndex defaults to 2, the
            // first row under a header. Exceptions are logged by the catch at the end and not
            // rethrown, so one failing procedure does not stop UpdateAllProcedures from handling
            // the rest.
            try
            {
                var tag = contentControl.Tag;
                var isList = IsList(tag);
                var isTable = IsTable(tag);
                var isTemplate = IsTemplate(tag);
                // Callers that already hold the child controls pass them in; otherwise they are
                // read here.
                if (IsNull<List<ContentControl>>(ccs)) { ccs = GetChildContentControls(contentControl); }
                bool noError = true;
                var proceedureId = p.id;
                if (isList)
                {
                    // List fields are written in a fixed order, from identifier through tags, and
                    // the first AddValue that returns false skips every later field of this
                    // procedure. The identifier alone is written without that check, and rowIndex
                    // is not used in this layout.
                    if (IncludeIdentifierP(tag))
                    {
                        var identifier = GetIdentifierP(p);
                        noError = AddValue(ccs, p.updated, identifier, pIdentifierKW, proceedureId);
                    }
                    if (IncludeDescriptionP(tag) && noError)
                    {
                        var description = GetDescriptionP(p);
                        noError = AddValue(ccs, p.updated, description, pDescriptionKW, proceedureId);
                    }
                    if (IncludeUUTP(tag) && noError)
                    {
                        var uUT = GetUUTP(p);
                        noError = AddValue(ccs, p.updated, uUT, pUUTKW, proceedureId);
                    }
                    if (IncludeStepsP(tag) && noError)
                    {
                        var steps = GetStepCountP(p);
                        noError = AddValue(ccs, p.updated, steps, pStepsKW, proceedureId);
                    }
                    if (IncludeRunsP(tag) && noError)
                    {
                        var runs = GetRunCountP(p);
                        noError = AddValue(ccs, p.updated, runs, pRunsKW, proceedureId);
                    }
                    if (IncludeCreatorP(tag) && noError)
                    {
                        var creator = GetCreatorP(p);
                        noError = AddValue(ccs, p.updated, creator, pCreatorKW, proceedureId);
                    }
                    if (IncludeTagsP(tag) && noError)
                    {
                        var tags = GetTagsP(p);
                        noError = AddValue(ccs, p.updated, tags, pTagsKW, proceedureId);
                    }
                }
                //Since only one table will be present and that is to be the main content control holding one procedure we discard all other tables
                else if (isTable)//Table
                {
                    // With no tables in the control, nothing is written.
                    if (contentControl.Range.Tables.Count > 0)
                    {
                        var tempTable = table;
                        // A table passed in by UpdateAllProcedures is used as is. Only a call
                        // without one searches the control and deletes tables not named tableKW.
                        if (table == null)
                        {
                            foreach (Table tempField in contentControl.Range.Tables)
                            {
                                if (GetTableName(tempField) == tableKW) { tempTable = tempField; }
                                else
                                {
                                    var range = tempField.Range;
                                    range.Delete();
                                    tempField.Delete();
                                }
                            }
                        }

                        //We must make sure the row is on the table and we are exactly talking of the procedure we need to update
                        if (!IsNull<Table>(tempTable) && UpdateAvailableTale(tempTable,p.updated,rowIndex))
                        {
                            // Table cells take the values without their list labels (the true
                            // argument), and no result of UpdateTableField is checked, so each
                            // field is attempted. The identifier goes into the column keyed by
                            // NameKW.
                            if (IncludeIdentifierP(tag))
                            {
                                var identifier = GetIdentifierP(p, true);
                                UpdateTableField(tempTable, p.updated, NameKW, identifier, rowIndex);
                            }
                            if (IncludeDescriptionP(tag))
                            {
                                var description = GetDescriptionP(p, true);
                                UpdateTableField(tempTable, p.updated, DescKW, description, rowIndex);
                            }
                            if (IncludeUUTP(tag))
                            {
                                var uUT = GetUUTP(p, true);
                                UpdateTableField(tempTable, p.updated, UUTKW, uUT, rowIndex);
                            }
                            if (IncludeStepsP(tag))
                            {
                                var steps = GetStepCountP(p, true);
                                UpdateTableField(tempTable, p.updated, NStepsKW, steps, rowIndex);
                            }
                            if (IncludeRunsP(tag))
                            {
                                var runs = GetRunCountP(p, true);
                                UpdateTableField(tempTable, p.updated, NRunsKW, runs, rowIndex);
                            }
                            if (IncludeCreatorP(tag))
                            {
                                var creator = GetCreatorP(p, true);
                                UpdateTableField(tempTable, p.updated, CreatorKW, creator, rowIndex);
                            }
                            if (IncludeTagsP(tag))
                            {
                                var tags = GetTagsP(p, true);
                                UpdateTableField(tempTable, p.updated, TagsKW, tags, rowIndex);
                            }
                        }
                    }

                }
                else if (isTemplate)//Template
                {
                    // Unlike table layout, no UpdateAvailableTale check is made here; the only
                    // ticks check is the one UpdateAllProcedures makes before calling.
                    if (contentControl.Range.Tables.Count > 0)
                    {
                        var tempTable = table;
                        if (table == null)
                        {
                            foreach (Table tempField in contentControl.Range.Tables)
                            {
                                if (GetTableName(tempField) == templateKW) { tempTable = tempField; }
                                else
                                {
                                    var range = tempField.Range;
                                    range.Delete();
                                    tempField.Delete();
                                }
                            }
                        }
                        //Get the Template Config
                        var updateOptions = tempTable.Descr.Split(':').LastOrDefault().Replace("\r\u0007", "|").Replace("\u0007\r", "|").Replace("\n", "|").Split('|');
                        // The last Descr entry holds one template text per column. Cell end marks
                        // and newlines become |, and the last two parts are dropped. Texts X and Y
                        // followed by an extra end mark become "X|Y||", split into X, Y, "" and
                        // "", and end as X and Y.
                        updateOptions = updateOptions.Reverse().Skip(2).Reverse().ToArray();
                        //Goes through each cell and looks at the template cell CC
                        foreach (Cell cell in tempTable.Rows[rowIndex].Cells)
                        {
                            // ColumnIndex is 1-based, so column 1 reads option 0. A column whose
                            // option is empty keeps its current text.
                            if (updateOptions[cell.ColumnIndex-1] != "")
                            {
                                // The whole cell text is replaced with what ModifyTemplateTextP
                                // returns for this procedure and that column's template text.
                                cell.Range.Text = ModifyTemplateTextP(p, updateOptions[cell.ColumnIndex-1]);
                            }
                        }
                    }
                }
            }
            catch(Exception ex) { Ralbedor.Common.LoggingManager.Log.Error(ex.Message, ex); }

        }
        #endregion
    }

    #endregion
}
