/*
 * Keeps Word content-control blocks for test procedures, steps and runs in step with the cached
 * item data, and switches each block between list, table and template layouts.
 * RefreshSingleTestComponent reads a block's tag to find the kind and id, loads the item from
 * RalbedorCacheManager and passes it to the per-kind update methods. The UpdateAvailable helpers
 * use the TimeStamp_clicked and Refresh_clicked flags and stored ticks to decide whether a field
 * or table row is rewritten. The three layout handlers record the choice with UpdateCCRadioTag,
 * clear the previous layout and insert the new one after the block's last list field. Data and
 * template tables carry a Descr string with one ticks+id assignment per row, which later refreshes
 * read back; uploaded templates are filled in a separate Word instance through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Common;
using Ralbedor.Services;
using WpfMath;
using User = Ralbedor.DataAccess.Domain.User;
using Window = System.Windows.Window;
using AddinWord = Microsoft.Office.Tools.Word;
using Row = Microsoft.Office.Interop.Word.Row;

namespace FenreNia.Helpers
{
    internal partial class TestProcedureManager
    {
        #region Public Methods        

        #region Update
        /// <summary>
        /// Refreshes one block, chosen by the prefix of its tag. When RefreshProject is set, a
        /// block whose item belongs to a project other than the current one is returned from
        /// untouched.
        /// </summary>
        internal static void RefreshSingleTestComponent(Document doc, ContentControl contentControl)
        {
            if (contentControl == default(ContentControl)) return;
            // A null tag becomes "" so the string checks below cannot throw.
            string tag = contentControl.Tag ?? "";
            // Returns unless the tag is non-blank and ends with the add-in's user identifier.
            if (!(tag.EndsWith(ThisAddIn.UserIdentifier) && !string.IsNullOrWhiteSpace(tag))) return;

            #region Procedure update

            if (tag.StartsWith(SingleTestProcedureTag))
            {
                // The id parsed from the tag names one procedure; a missing procedure or one whose
                // id is not positive is skipped.
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(GetIdFromParentTag(tag));

                if (testProcedure != default(ProcedureDetail) && testProcedure.id > 0)
                {
                    if (RefreshProject && testProcedure.project != RalbedorHelper.CurrentProject.ProjectID)
                        return;
                    UpdateSingleProcedure(doc, contentControl, testProcedure);

                }
            }
            if (tag.StartsWith(TestProcedureCollectionTag))
            {
                // For a collection block the tag's id is a project id, and all of that project's
                // cached procedures are refreshed together; a null or empty list leaves the block
                // as it is.
                int projID = GetIdFromParentTag(tag);
                List<ProcedureDetail> testprocedureCollection = RalbedorCacheManager.GetTestprocedures(projID);
                if (testprocedureCollection != null && testprocedureCollection.Count > 0)
                {
                    if (RefreshProject && projID != RalbedorHelper.CurrentProject.ProjectID)
                        return;
                    UpdateAllProcedures(doc, contentControl, testprocedureCollection);
                }
            }
            #endregion

            #region Steps update
            if (tag.StartsWith(SingleTestStepTag))
            {
                TestSteps testStep = RalbedorCacheManager.GetTestStep(GetIdFromParentTag(tag));
                if (testStep != default(TestSteps) && testStep.id > 0)
                {
                    if (RefreshProject && testStep.project != RalbedorHelper.CurrentProject.ProjectID)
                        return;
                    UpdateSingleStep(doc, contentControl, testStep);
                }

            }

            if (tag.StartsWith(TestStepCollectionTag))
            {
                int projID = GetIdFromParentTag(tag);
                // For a step collection the tag's id names a procedure, and the steps come from
                // that procedure's cached record; the ?. makes a missing procedure count as no
                // steps.
                List<TestSteps> testStepCollection = RalbedorCacheManager.GetTestprocedure(projID)?.steps;
                if (testStepCollection != null && testStepCollection.Count > 0)
                {
                    // The procedure is looked up again here to compare its project with the
                    // current one.
                    if (RefreshProject && RalbedorCacheManager.GetTestprocedure(projID).project != RalbedorHelper.CurrentProject.ProjectID)
                        return;
                    UpdateAllSteps(doc, contentControl, testStepCollection);
                }
            }
            #endregion

            #region Run updates
            if (tag.StartsWith(SingleTestRunTag))
            {
                TestRuns testRun = RalbedorCacheManager.GetTestRun(GetIdFromParentTag(tag));
                if (testRun != default(TestRuns) && testRun.id > 0)
                {
                    // This check reads RalbedorHelper.RefreshProject, while the other sections
                    // read RefreshProject.
                    if (RalbedorHelper.RefreshProject && testRun.project != RalbedorHelper.CurrentProject.ProjectID)
                        return;
                    UpdateSingleRun(doc, contentControl, testRun);
                }
            }
            if (tag.StartsWith(TestRunCollectionTag))
            {
                int projID = GetIdFromParentTag(tag);
                // Same pattern as the step collection: the runs come from the procedure named by
                // the tag's id.
                List<TestRuns> testRunCollection = RalbedorCacheManager.GetTestprocedure(projID)?.runs;
                if (testRunCollection != null && testRunCollection.Count > 0)
                {
                    if (RefreshProject && RalbedorCacheManager.GetTestprocedure(projID).project != RalbedorHelper.CurrentProject.ProjectID)
                        return;
                    UpdateAllRuns(doc, contentControl, testRunCollection);
                }
            }
            #endregion
        }
        /// <summary>
        /// Decides whether a child field must be rewritten. With TimeStamp_clicked every existing
        /// child is rewritten; otherwise, with Refresh_clicked, only when the item's updated ticks
        /// are later than the ticks stored in the child's tag, e.g. stored 100 and updated 150
        /// gives true, while 150 and 150 gives false. A null child, or neither flag set, gives
        /// false.
        /// </summary>
        private static bool UpdateAvailableChild(ContentControl child, DateTime updated)
        {
            if (!IsNull(child))
            {
                if (TimeStamp_clicked)
                    return true;
                if (Refresh_clicked)
                {
                    long last = GetLastUpdateFromChildTag(child.Tag);
                    return updated.Ticks > last;
                }
            }
            return false;
        }
        /// <summary>
        /// Table counterpart of UpdateAvailableChild. The stored ticks for data row rowIndex are
        /// read from the table's Descr at index rowIndex - 2, because row 1 is the header; the
        /// default row 2 reads entry 0, row 4 reads entry 2.
        /// </summary>
        private static bool UpdateAvailableTale(Table tab, DateTime updated, int rowIndex = 2)
        {
            if (!IsNull(tab))
            {
                if (TimeStamp_clicked)
                    return true;
                if (Refresh_clicked)
                {
                    return GetTicksFromTableCollection(tab.Descr)[rowIndex - 2] < updated.Ticks;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true whenever the field was due for an update, even when text is empty and the
        /// field is left unchanged, so the caller counts it as handled. text must not be null.
        /// </summary>
        private static bool AddValue(List<ContentControl> childCCs, DateTime updated, string text, string KW, int id)
        {
            ContentControl valueCC = FindChildCC(childCCs, KW, id);
            if (UpdateAvailableChild(valueCC, updated))
            {
                if (text.Length > 0)
                    AddTextToCC(childCCs, valueCC, text, updated, id, KW);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes text into row rIndex of the column headed tableHead. A non-positive FindColumn
        /// result leaves the table unchanged, and a null text writes an empty cell.
        /// </summary>
        private static void UpdateTableField(Table tab, DateTime update, string tableHead, string text, int rIndex = 2)
        {
            #region for Name
            int ticksColumn = FindColumn(tab, tableHead);
            if (ticksColumn > 0)
            {
                string ticks = update.Ticks.ToString();
                tab.Columns[ticksColumn].Cells[rIndex].Range.Text = text??"";
            }

            #endregion
        }
        #endregion

        #region tag-related
        /// <summary>
        /// Resolves tag ids to names through the cache, drops unknown ids and empty names, and
        /// joins the rest with ", ". For ids 3, 9 and 4 where 9 is unknown, the result is the names
        /// of 3 and 4 separated by a comma; an empty list gives "".
        /// </summary>
        internal static string GetTags(List<int> tags)
        {

            IEnumerable<string> strTags = tags.Select(t => RalbedorCacheManager.GetTag(t)?.name ?? "").Where(s => s != "");
            return string.Join(", ", strTags) ?? "";
        }
        /// <summary>
        /// Same join built from tag objects; null entries and empty names are skipped.
        /// </summary>
        internal static string GetTags(List<Tags> tags)
        {
            IEnumerable<string> strTags = tags.Select(t => t?.name ?? "").Where(s => s != "");
            return string.Join(", ", strTags) ?? "";
        }
        #endregion

        #region object
        /// <summary>
        /// Inserts each argument that is not null, in the fixed order procedure, step, run, step
        /// collection, run collection, procedure collection, so one call can insert several blocks.
        /// </summary>
        internal static void Insert(ProcedureDetail testProcedure, TestSteps testStep, TestRuns testRun, List<TestSteps> testStepCollection, List<TestRuns> testRunCollection, List<ProcedureDetail> testProcedureCollection)
        {
            if (testProcedure != null)
                InsertProcedure(testProcedure);
            if (testStep != null)
                InsertStep(testStep);
            if (testRun != null)
                InsertRun(testRun);
            if (testStepCollection != null)
                InsertStepCollection(testStepCollection);
            if (testRunCollection != null)
                InsertRunCollection(testRunCollection);
            if (testProcedureCollection != null)
                InsertProcedureCollection(testProcedureCollection);
        }

        /// <summary>
        /// Writes one field value after startRange and wraps it in a hidden rich-text content
        /// control whose tag holds keyword, id and updated ticks. It then adds a hidden separator
        /// control after it and returns the separator's range, so the next field chains from there.
        /// For a single item's last keyword no separator is added, and the value control's range is
        /// returned instead.
        /// </summary>
        private static Range InsertFieldWithContentControls(Microsoft.Office.Interop.Word.Document doc, Range startRange, string keyword, string startKeyword, string defaultInsertKeyword, string lastKeyword, string text, DateTime updated, int id, bool isSingle = false)
        {
            #region dynamic asserter value parameters
            int pos = startRange.Start = startRange.End;
            pos = startRange.Start = startRange.End;
            // A one-position gap is left before every field except the starting keyword, and
            // before all fields once firstOnward is set.
            if (keyword != startKeyword || firstOnward)
                pos++;
            #endregion
            object start = pos;
            Range contentRange = doc.Range(ref start, ref start);
            // Null or empty text is written as Zero_Width_Char; non-empty text is trimmed before
            // it is written.
            contentRange.Text = text?.Length > 0 ? text.Trim() : Zero_Width_Char;
            #region Asserter Content Control Insertion
            object end = contentRange.End;
            Range startContentRange = doc.Range(ref start, ref end);

            ContentControls ccs = doc.ContentControls;
            object ccRange = startContentRange;
            ContentControl newCC = ccs.Add(WdContentControlType.wdContentControlRichText, ref ccRange);
            // The updated ticks in this tag are what UpdateAvailableChild later compares against
            // the item's new timestamp.
            newCC.Tag = GetChildCCTag(updated, keyword, id);
            newCC.Appearance = WdContentControlAppearance.wdContentControlHidden;

            if (keyword == lastKeyword && isSingle)
                return newCC.Range;
            
            #endregion

            #region Seperator Content Control Insertion
            // The separator starts one position after the value control's range.
            pos = newCC.Range.End + 1;
            start = pos;
            Range seperatorRange = doc.Range(ref start, ref start);
            seperatorRange.Text = Zero_Width_Char ?? "";
            end = seperatorRange.End;
            Range endContentRange = doc.Range(ref start, ref end);

            ccs = doc.ContentControls;

            ccRange = endContentRange;
            ContentControl seperatorCC = ccs.Add(WdContentControlType.wdContentControlRichText, ref ccRange);

            // The separator's tag is built from the value text as well as the keyword and id.
            seperatorCC.Tag = GetSeperatorCCTag(text, keyword, id);
            // Only a field with real text gets Zero_Width_Char followed by Tab_Vertical in its
            // separator; an empty field's separator keeps just the text written at creation.
            if (text != Zero_Width_Char&&text?.Length>0)
            {
                seperatorCC.Range.Text = Zero_Width_Char ?? "";
                seperatorCC.Range.Text += Tab_Vertical;
            }
            seperatorCC.Appearance = WdContentControlAppearance.wdContentControlHidden;
            #endregion

            return seperatorCC.Range;
        }

        /// <summary>
        /// Switches a block to table layout. It records the choice in the radio tag, keeps an
        /// existing data table and deletes any template table. If no data table was found, it
        /// removes the list fields and builds one from the tag. Finally it clears everything from
        /// the table's end to the block's end, dropping text left by an earlier layout.
        /// </summary>
        internal static void rbTable_Checked(ContentControl contentControl)
        {
            string tag = contentControl.Tag;
            UpdateCCRadioTag(contentControl, 1, 0, 0, 0);
            List<ContentControl> childCCs = GetChildContentControls(contentControl);
            Table table = null;
            foreach (Table tab in contentControl.Range.Tables)
            {
                // If more than one table is named tableKW, the last one found is kept.
                if (GetTableName(tab) == tableKW)
                    table = tab;
                if (GetTableName(tab) == templateKW)
                {
                    tab.Range.Delete();
                    tab.Delete();
                }
            }
            if (IsNull(table))
            {
                RemoveAllListField(childCCs);
                table = InsertTable(contentControl, tag);
            }
            if (!IsNull(table))
            {
                object start = table.Range.End;
                object end = contentControl.Range.End;
                activeDoc.Range(ref start, ref end).Text = "";
            }
        }

        /// <summary>
        /// Builds the data table of a procedure, step or run block from its tag, right after the
        /// block's last list field, and names it with a Descr that the refresh and the column
        /// handlers read back.
        /// </summary>
        private static Table InsertTable(ContentControl contentControl, string tag)
        {
            // GenerateTableBody adds one ticks+id entry per body row here, and these become the
            // Descr.
            List<string> assignIds = new List<string>();
            string header = GenerateHeader(tag);
            string body = GenerateTableBody(tag, assignIds);
            // A single item's row keeps its closing tab, which would open an extra cell; the
            // collections already drop it from every row.
            if (IsProcedure(tag) || IsStep(tag) || IsRun(tag))
                body = body.Remove(body.LastIndexOf(Tab));
            // InsertTableInRange takes its column count from the tabs in the header.
            Table table = InsertTableInRange(GetChildContentControls(contentControl).Last().Range, header + body, header);
            if (!IsNull(table))
            {
                table.Descr = GetTableDescr(assignIds);
                FormatTable(table, true);
            }
            return table;
        }

        /// <summary>
        /// Descr of a data table: its name, then what GenerateTableBody records, the kind marker and
        /// one "ticks+id" assignment per data row. Split on ':', entry n belongs to row n; the
        /// assignments alone list row n at index n - 2.
        /// </summary>
        internal static string GetTableDescr(List<string> assignIds)
        {
            return tableKW + TagSeprator + string.Join(TagSeprator, assignIds);
        }

        /// <summary>
        /// Switches a block back to the list layout. The list fields stay in the block, blanked,
        /// under a table or template, so each shown field is refilled in place by its own
        /// Checked handler, in header order.
        /// </summary>
        internal static void rbList_Checked(ContentControl contentControl)
        {
            UpdateCCRadioTag(contentControl, 0, 1, 0, 0);
            string tag = contentControl.Tag;
            // The old table or template and its trailing text go first, so the refilled list
            // fields do not sit above stale content.
            RemoveLayoutTables(contentControl, GetChildContentControls(contentControl));
            (Func<string, bool> include, Action<ContentControl> check)[] fields;
            if (IsProcedure(tag) || IsProcedures(tag))
                fields = new (Func<string, bool>, Action<ContentControl>)[] { (IncludeIdentifierP, Identifier_Checked_P),
                    (IncludeDescriptionP, Description_Checked_P), (IncludeUUTP, UUT_Checked_P), (IncludeStepsP, Step_Checked_P),
                    (IncludeRunsP, Run_Checked_P), (IncludeCreatorP, Creator_Checked_P), (IncludeTagsP, Tags_Checked_P) };
            else if (IsStep(tag) || IsSteps(tag))
                fields = new (Func<string, bool>, Action<ContentControl>)[] { (IncludeTestIdentifierS, TestIdentifier_Checked_S),
                    (IncludeStepIdentifierS, StepIdentifier_Checked_S), (IncludeTitleS, Title_Checked_S), (IncludeDetailsS, Details_Checked_S),
                    (IncludeRequirementsS, Requirements_Checked_S), (IncludeSubStepsS, SubSteps_Checked_S),
                    (IncludeAttachmentsS, Attachments_Checked_S), (IncludeStepTagsS, Tags_Checked_S),
                    (IncludeCreatedS, Created_Checked_S), (IncludeUpdatedS, Updated_Checked_S) };
            else
                fields = new (Func<string, bool>, Action<ContentControl>)[] { (IncludeNameR, Name_Checked_R), (IncludeUUTR, UUT_Checked_R),
                    (IncludeTestIdentifierR, TestIdentifier_Checked_R), (IncludeStepIdentifierR, StepIdentifier_Checked_R),
                    (IncludeTesterR, Tester_Checked_R), (IncludeApproverR, Approver_Checked_R),
                    (IncludeRequirementsR, Requirements_Checked_R), (IncludeStatusR, Status_Checked_R), (IncludeNotesR, Notes_Checked_R),
                    (IncludeAttachmentsR, Attachments_Checked_R), (IncludeRunStatusR, ApprovedStatus_Checked_R), (IncludeTagsR, Tags_Checked_R) };
            foreach (var field in fields)
            {
                // Fields whose predicate is false stay blank.
                if (field.include(tag))
                    field.check(contentControl);
            }
        }

        /// <summary>
        /// Switches a block to the chosen template, filled with the block's item or items. The
        /// combo's blank first entry (TemplateID 0), which it also falls back to when the user
        /// leaves the template layout, and no pick at all leave the block as it is.
        /// </summary>
        internal static void rbTemplate_Checked(ContentControl contentControl, TemplatePreferences template)
        {
            if (IsNull(template) || template.TemplateID == 0)
                return;
            // The TemplateID is stored in the radio tag alongside the layout choice.
            UpdateCCRadioTag(contentControl, 0, 0, 1, template.TemplateID);
            string tag = contentControl.Tag;
            int id = GetIdFromParentTag(tag);
            List<ContentControl> childCCs = GetChildContentControls(contentControl);
            // The list fields are blanked and the old layout removed before lastField is read, so
            // the template lands after the blanked last field.
            RemoveAllListField(childCCs);
            RemoveLayoutTables(contentControl, childCCs);
            Range lastField = childCCs.Last().Range;
            if (IsProcedure(tag) || IsProcedures(tag))
            {
                // For a collection tag the id is a project id; for a single procedure it is the
                // procedure's own id.
                List<ProcedureDetail> procedures = IsProcedures(tag) ? RalbedorCacheManager.GetTestprocedures(id)
                    : new List<ProcedureDetail> { RalbedorCacheManager.GetTestprocedure(id) };
                if (template.isUploaded)
                    InsertUploadedTemplateP(template, procedures, lastField, activeDoc);
                else
                    InsertTemplateText(lastField, template.TemplateText, procedures, ModifyTemplateTextP, p => GetIdAssignment(p.updated.Ticks.ToString(), p.id));
            }
            else if (IsStep(tag) || IsSteps(tag))
            {
                // For a step collection the id names a procedure, and a missing procedure yields a
                // null list.
                List<TestSteps> steps = IsSteps(tag) ? RalbedorCacheManager.GetTestprocedure(id)?.steps
                    : new List<TestSteps> { RalbedorCacheManager.GetTestStep(id) };
                if (template.isUploaded)
                    InsertUploadedTemplateS(template, steps, lastField, activeDoc);
                else
                    InsertTemplateText(lastField, template.TemplateText, steps, ModifyTemplateTextS, s => GetIdAssignment(s.updated.Ticks.ToString(), s.id));
            }
            else if (IsRun(tag) || IsRuns(tag))
            {
                List<TestRuns> runs = IsRuns(tag) ? RalbedorCacheManager.GetTestprocedure(id)?.runs
                    : new List<TestRuns> { RalbedorCacheManager.GetTestRun(id) };
                if (template.isUploaded)
                    InsertUploadedTemplateR(template, runs, lastField, activeDoc);
                else
                    InsertTemplateText(lastField, template.TemplateText, runs, ModifyTemplateTextR, r => GetIdAssignment(r.updated.Ticks.ToString(), r.id));
            }
        }

        /// <summary>
        /// Removes the data table or template a block shows under its list fields, together with
        /// any text after the last field.
        /// </summary>
        private static void RemoveLayoutTables(ContentControl contentControl, List<ContentControl> childCCs)
        {
            foreach (Table tab in contentControl.Range.Tables)
            {
                if (GetTableName(tab) == tableKW || GetTableName(tab) == templateKW)
                {
                    tab.Range.Delete();
                    tab.Delete();
                }
            }
            // Clearing starts one past the last field's end, so the field itself is kept.
            object start = childCCs.Last().Range.End + 1;
            object end = contentControl.Range.End;
            activeDoc.Range(ref start, ref end).Text = "";
        }

        /// <summary>
        /// Fills a written (not uploaded) template in after the block's last list field. A template
        /// with a "--- | ---" table becomes one template table with a row per item, row 2 of the
        /// template being the pattern of every row; its Descr is that of an uploaded template,
        /// "template:ticks+id:…:pattern row", which the refresh reads. Other templates are written
        /// as text, once per item.
        /// </summary>
        private static void InsertTemplateText<T>(Range lastField, string templateText, List<T> items, Func<T, string, string> modify, Func<T, string> assignId)
        {
            // Text without a "-- | --" marker is filled once per item, and the results are joined
            // with Tab_Vertical and written one position after the last field.
            if (!templateText.Contains("-- | --"))
            {
                object start = lastField.End + 1;
                activeDoc.Range(ref start, ref start).Text = string.Join(Tab_Vertical, items.Select(i => modify(i, templateText)));
                return;
            }
            // A null table means the conversion failed or no table was built; nothing more is
            // written.
            Table table = HandleTemplateTextInsertion(lastField, templateText);
            if (IsNull(table))
                return;
            // patternRow keeps the raw row text for the Descr, while pattern stores each cell
            // without Word's "\r\a" end-of-cell mark so its placeholders can be replaced cleanly.
            string patternRow = table.Rows[2].Range.Text;
            List<string> pattern = new List<string>();
            foreach (Cell cell in table.Rows[2].Cells)
                pattern.Add(cell.Range.Text.Replace("\r\a", ""));
            // The template already has one data row, so n items need n - 1 added rows: 3 items add
            // 2, filling rows 2 to 4. With no items, the pattern row stays as written.
            for (int i = 1; i < items.Count; i++)
                table.Rows.Add();
            table.Descr = templateKW + TagSeprator + string.Join(TagSeprator, items.Select(assignId)) + TagSeprator + patternRow;
            for (int i = 0; i < items.Count; i++)
            {
                // Item i fills row i + 2. ColumnIndex is 1-based, so column 1 takes pattern[0];
                // every row is expected to have as many cells as the pattern row.
                foreach (Cell cell in table.Rows[i + 2].Cells)
                    cell.Range.Text = modify(items[i], pattern[cell.ColumnIndex - 1]);
            }
        }

        #region insertion helper

        /// <summary>
        /// Writes the tab-separated text at a collapsed point one position after range and converts
        /// it to a table with as many columns as there are tab characters in header, e.g. three
        /// tabs give three columns. A failed conversion is logged and gives null.
        /// </summary>
        private static Table InsertTableInRange(object range, string tableValues, string header)
        {
            object seperationType = WdTableFieldSeparator.wdSeparateByTabs;
            object defaultType = 1;
            object numColumns = header.Count(t => t == '\t');
            object missing = Type.Missing;
            Range insertRange = (Range)range;
            insertRange.Start = insertRange.End + 1;
            insertRange.End = insertRange.Start;

            insertRange.Text = tableValues;

            // The text is unbolded before conversion, so only the header row is set bold
            // afterwards.
            insertRange.Bold = 0;

            try
            {
                Table table = insertRange.ConvertToTable(ref seperationType, ref defaultType, ref numColumns, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);

                // Resetting the font drops character formatting picked up from the surrounding
                // text.
                table.Range.Font.Reset();

                table.Borders.InsideLineStyle = WdLineStyle.wdLineStyleSingle;
                table.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleSingle;
                table.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitContent);
                table.Rows[1].Range.Font.Bold = 1;

                return table;
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
                LoggingManager.Log.Debug("Table values " + tableValues);
            }

            return null;
        }
        #endregion

        #region Template

        /// <summary>
        /// Replaces each known {{keyword}} placeholder with the step's value. String.Replace
        /// replaces every occurrence, placeholders not listed here are left as they are, and every
        /// getter runs even when its placeholder is absent.
        /// </summary>
        private static string ModifyTemplateTextS(TestSteps step, string templateData)
        {
            string tempData = templateData;
            // Only this first replacement reads templateData; the later ones chain on tempData.
            tempData = templateData.Replace(GetReplacementString(TPIndetifierKWT), GetTestIdentifierS(step, true));
            tempData = tempData.Replace(GetReplacementString(SIdentifierKWT), GetStepIdentifierS(step, true));
            tempData = tempData.Replace(GetReplacementString(TitleKWT), GetTitleS(step, true));
            tempData = tempData.Replace(GetReplacementString(TextKWT), GetDetailsS(step, true));
            tempData = tempData.Replace(GetReplacementString(RequirementsKWT), GetRequirementsS(step, true));
            tempData = tempData.Replace(GetReplacementString(SubStepsKWT), GetSubStepS(step, true));
            tempData = tempData.Replace(GetReplacementString(AttachmentsKWT), GetAttachmentsS(step, true));
            tempData = tempData.Replace(GetReplacementString(TagsKWT), GetTagsS(step, true));
            tempData = tempData.Replace(GetReplacementString(CreatedKWT), GetCreatedS(step, true));
            tempData = tempData.Replace(GetReplacementString(UpdatedKWT), GetUpdatedS(step, true));
            return tempData;
        }

        /// <summary>
        /// Run counterpart of ModifyTemplateTextS, with the run's own placeholder set.
        /// </summary>
        private static string ModifyTemplateTextR(TestRuns run, string templateData)
        {
            string tempData = templateData;
            tempData = templateData.Replace(GetReplacementString(NameKWT), GetNameR(run, true));
            tempData = tempData.Replace(GetReplacementString(UUTKWT), GetUUTR(run, true));
            tempData = tempData.Replace(GetReplacementString(TPIndetifierKWT), GetTestProcedureIdentifierR(run, true));
            tempData = tempData.Replace(GetReplacementString(SIdentifierKWT), GetStepIdentifierR(run, true));
            tempData = tempData.Replace(GetReplacementString(TesterKWT), GetTesterR(run, true));
            tempData = tempData.Replace(GetReplacementString(ApproverKWT), GetApproverR(run, true));
            tempData = tempData.Replace(GetReplacementString(RequirementsKWT), GetRequirementsR(run, true));
            tempData = tempData.Replace(GetReplacementString(StatusKWT), GetStatusR(run, true));
            tempData = tempData.Replace(GetReplacementString(NotesKWT), GetNotesR(run, true));
            tempData = tempData.Replace(GetReplacementString(AttachmentsKWT), GetAttachmentsR(run, true));
            tempData = tempData.Replace(GetReplacementString(ApprovedStatusKWT), GetApprovedStatusR(run, true));
            tempData = tempData.Replace(GetReplacementString(TagsKWT), GetTagsR(run, true));
            return tempData;
        }

        /// <summary>
        /// Procedure counterpart; ReplaceTemplateTagsP also uses it for uploaded template cells.
        /// </summary>
        private static string ModifyTemplateTextP(ProcedureDetail p, string templateData)
        {
            string tempData = templateData;
            tempData = templateData.Replace(GetReplacementString(IdentifierKWT), GetIdentifierP(p, true));
            tempData = tempData.Replace(GetReplacementString(DescKWT), GetDescriptionP(p, true));
            tempData = tempData.Replace(GetReplacementString(UUTKWT), GetUUTP(p, true));
            tempData = tempData.Replace(GetReplacementString(NStepsKWT), GetStepCountP(p, true));
            tempData = tempData.Replace(GetReplacementString(NRunsKWT), GetRunCountP(p, true));
            tempData = tempData.Replace(GetReplacementString(CreatorKWT), GetCreatorP(p, true));
            tempData = tempData.Replace(GetReplacementString(TagsKWT), GetTagsP(p, true));
            return tempData;
        }

        /// <summary>
        /// Parses pipe-separated template text into a table. Lines come from splitting on '\n',
        /// with empty lines and lone "\r" removed. When the text has "-- | --" and at least two
        /// lines, every line except the "--- | ---" divider adds its trimmed cells, each followed
        /// by a tab. For example, "A | B", "--- | ---", "{{x}} | {{y}}" becomes
        /// "A\tB\t{{x}}\t{{y}}", a two-column, two-row table.
        /// </summary>
        private static Table HandleTemplateTextInsertion(Range rangeToInsert, string modifiedText)
        {
            string[] lines = modifiedText.Split('\n');
            lines = lines.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            lines = lines.Where(x => !string.Equals("\r", x)).ToArray();

            bool containsTable = modifiedText.Contains("-- | --");

            // insert into table
            if (containsTable && lines.Length > 1)
            {
                // A blank range, one holding Word's placeholder text or one holding a lone
                // paragraph mark is given a zero-width space before the table is placed after it.
                if (string.IsNullOrEmpty(rangeToInsert.Text) || rangeToInsert.Text.Equals("Click here to enter text.") || rangeToInsert.Text.Equals("\r"))
                    rangeToInsert.Text = "\u200B";
                string rowValues = "";
                object defaultType = 1;
                object numColumns = 2;
                object seperatorType;
                Range insertRange;
                for (int j = 0; j < lines.Length; j++)
                {
                    if (!lines[j].Contains("--- | ---"))
                    {
                        string[] rows = lines[j].Split('|');
                        rows = rows.Where(x => !string.IsNullOrEmpty(x)).ToArray();
                        rows = rows.Where(x => !string.Equals("\r", x)).ToArray();

                        // numColumns is reset on each line, so the last non-divider line sets the
                        // column count.
                        numColumns = rows.Length;
                        for (int i = 0; i < rows.Length; i++)
                        {
                            string rowValue = rows[i].Trim();
                            // "\\\\" is two backslash characters in the text, and each such pair
                            // becomes a paragraph break inside the cell.
                            rowValue = rowValue.Replace("\\\\", "\r");
                            rowValues += (string.Format("{0}{1}", rowValue.Trim(), '\t'));
                        }

                    }
                }


                // Drops the final tab so no empty cell follows the last value.
                rowValues = rowValues.Remove(rowValues.Length - 1);
                seperatorType = WdTableFieldSeparator.wdSeparateByTabs;
                object start = rangeToInsert.End + 1;
                insertRange = activeDoc.Range(ref start, ref start);
                insertRange.Text = rowValues;
                insertRange.Bold = 0;

                try
                {
                    object missing = Type.Missing;
                    Table table = insertRange.ConvertToTable(ref seperatorType, ref defaultType, ref numColumns, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                    table.Borders.InsideLineStyle = WdLineStyle.wdLineStyleSingle;
                    table.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleSingle;

                    table.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitContent);
                    FormatTable(table, false);
                    return table;
                }
                catch (Exception ex)
                {
                    LoggingManager.Log.Error(ex.Message, ex);
                    LoggingManager.Log.Debug("Table values " + rowValues);
                }

            }
            // insert default
            else if (!modifiedText.Contains("--- | ---"))
            {
                rangeToInsert.Text = modifiedText ?? "";
            }
            return null;
        }
        private static string GetReplacementString(string fieldName)
        {
            // e.g. "Title" gives "{{Title}}".
            return "{{" + fieldName + "}}";
        }

        /// <summary>
        ///  Insert an uploaded word template  
        /// </summary>
        /// <param name="template"> template preferences holding the path of the template file </param>
        /// <param name="procedures"> procedures filled into the template table </param>
        /// <param name="insertRange"> doc end of selection</param>
        /// <param name="document"> active document</param>
        private static void InsertUploadedTemplateP(TemplatePreferences template, List<ProcedureDetail> procedures, Range insertRange, Microsoft.Office.Interop.Word.Document document)

        {
            // Missing.Value fills the optional COM arguments below.
            object missing = System.Reflection.Missing.Value;
            // The insertion point, one position after insertRange, is fixed before the second Word
            // instance opens.
            Range range = document.Range(insertRange.End + 1, insertRange.End + 1);
            Process[] dProcesses = Process.GetProcessesByName("WINWORD");

            if (dProcesses != null && dProcesses.Length != 0)
            {
                // Word processes started earlier by the insert methods and left with an empty main
                // window title are killed before a fresh instance is started.
                var linqProcess = dProcesses.Where(p => startedWordIds.Contains(p.Id) && p.MainWindowTitle == "");

                if (linqProcess != null)
                {
                    foreach (var process in linqProcess)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                            // A process that cannot be ended is left running.
                        }
                    }
                }
            }
            // TemplateText holds a file path for uploaded templates; when no file is found,
            // nothing is inserted, though the cleanup above has already run.
            string templateLoc = template.TemplateText;
            if (File.Exists(templateLoc))
            {
                // The template is filled in a separate Word Application; RecordStartedWord
                // receives the process list taken before it was started.
                Microsoft.Office.Interop.Word.Application dWordApplication = new Microsoft.Office.Interop.Word.Application();
                RecordStartedWord(dProcesses);
                try
                {
                    // Prep a documnet //
                    string tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "temp");
                    string tempFile = tempFolder + "\\dgffd.doc";
                    if (!Directory.Exists(tempFolder))
                        Directory.CreateDirectory(tempFolder);
                    if (!File.Exists(tempFile))
                    {
                        Microsoft.Office.Interop.Word._Document myDoc = new Microsoft.Office.Interop.Word.Document();

                        object filepath = tempFile;
                        myDoc.SaveAs2(ref filepath);
                        myDoc.Close(ref missing, ref missing, ref missing);


                    }
                    // Prepare all the required reference(processes, docs) //
                    Microsoft.Office.Interop.Word.Documents dWordDocuments = dWordApplication.Documents;
                    Microsoft.Office.Interop.Word.Document dWordDocument = dWordDocuments.Open(tempFile, ReadOnly: false, Visible: false);
                    try
                    {

                        // Remove everything from the document, insert the chosen file to that doc // 
                        Microsoft.Office.Interop.Word.Document destDoc = dWordDocument;
                        // Emptying the temp document before inserting the template file leaves it
                        // holding only the template's content.
                        destDoc.Range(missing, missing).Delete(missing, missing);
                        destDoc.Range(missing, missing).InsertFile(templateLoc, missing, missing, missing, missing);
                        dWordDocument.Save();


                        // Populate the temp table with items in the current row // 
                        Microsoft.Office.Interop.Word.Tables tables = dWordDocument.Tables;
                        // Only a template with exactly one table is filled. Otherwise a log entry
                        // is written, and the saved, unfilled template is still inserted below.
                        if (tables.Count == 1)
                        {
                            Microsoft.Office.Interop.Word.Table doc_table = null;
                            foreach (Microsoft.Office.Interop.Word.Table table in tables)
                            {
                                doc_table = table;
                            }
                            // Row 2 already holds the pattern, so n procedures need n - 1 added
                            // rows: 3 procedures add 2.
                            for (int i = 1; i < procedures.Count; i++)
                            {
                                if (doc_table != null)
                                {
                                    Microsoft.Office.Interop.Word.Rows row = doc_table.Rows;
                                    row.Add(ref missing);
                                }
                            }

                            // insert descr parameter into first available table
                            try
                            {

                                // The pattern row's text is captured before it is copied into the
                                // new rows, for the Descr.
                                string templateRowText = doc_table.Rows[2].Range.Text;
                                if (procedures.Count > 1)
                                {
                                    // Several procedures are sorted by id, and the same sorted
                                    // list later fills the rows, so row order and Descr order
                                    // match; ids 7 and 5 give the assignment for 5 first.
                                    procedures = procedures.OrderBy(o => o.id).ToList();
                                    var assignments = string.Join(":", procedures.Select(r => GetIdAssignment(r.updated.Ticks.ToString(), r.id)));

                                    doc_table.Descr = "template:" + assignments + ":" + templateRowText;
                                }

                                else
                                {
                                    // A single procedure gets the same ticks+id assignment, which
                                    // the refresh reads. FirstOrDefault returns null on an empty
                                    // list, and the exception that follows is caught and logged,
                                    // so Descr is left unset.
                                    doc_table.Descr = string.Format("template:{0}:{1}", GetIdAssignment(procedures.FirstOrDefault().updated.Ticks.ToString(), procedures.FirstOrDefault().id), templateRowText);
                                }
                            }
                            catch (Exception ex)
                            {

                                LoggingManager.Log.Fatal("Table desc failed" + ex.Message);
                            }
                            dWordDocument.Save();

                            // Replace *tags* with content according to text mapping // 
                            Row headerRow = doc_table.Rows[2];
                            int rowIndex = 1;
                            // Copies the pattern column by column into rows 3 onward, with
                            // rowIndex serving as the column number here: with 3 procedures and 2
                            // columns, column 1 goes into rows 3 and 4, then column 2.
                            if (procedures.Count > 1)
                            {


                                foreach (Microsoft.Office.Interop.Word.Cell cellHeader in headerRow.Cells)
                                {
                                    for (int k = 3; k <= doc_table.Rows.Count; k++)
                                    {
                                        doc_table.Rows[k].Cells[rowIndex].Range.Text = cellHeader.Range.Text;
                                    }
                                    rowIndex = rowIndex + 1;
                                }

                            }
                            // rowIndex now counts rows: row 1, the header, is skipped, and row r
                            // is filled from procedures[r - 2].
                            rowIndex = 0;
                            foreach (Microsoft.Office.Interop.Word.Row dOfficeRow in doc_table.Rows)
                            {
                                rowIndex += 1;
                                if (rowIndex != 1)
                                {
                                    foreach (Microsoft.Office.Interop.Word.Cell dWordCell in dOfficeRow.Cells)
                                    {
                                        ReplaceTemplateTagsP(dWordCell, procedures[rowIndex - 2], dWordDocument);
                                    }
                                }

                            }
                            dWordDocument.Save();
                        }
                        else { LoggingManager.Log.Fatal("Table insertion failed: count " + tables.Count); }
                    }
                    catch (Exception excep)
                    {
                        LoggingManager.Log.Fatal(excep.Message, excep);
                    }
                    // The temp document is closed and saved content is pulled into the active
                    // document. After a logged failure above, this is whatever the temp file last
                    // held.
                    dWordDocument.Close(missing, missing, missing);
                    document.Activate();
                    range.InsertFile(tempFile, ref missing, ref missing, ref missing, ref missing);

                }
                catch (Exception excep)
                {
                    LoggingManager.Log.Fatal(excep.Message, excep);
                }

                // The separate Word instance is quit on both paths, since the catches above do not
                // rethrow, and GC.Collect then runs a collection so the COM wrappers created here
                // can be released.
                dWordApplication.Quit(ref missing, ref missing, ref missing);

                GC.Collect();
            }
        }




        /// <summary>
        /// Only cells containing both "{{" and "}}" are rewritten, using the same placeholder
        /// filling as written templates.
        /// </summary>
        private static void ReplaceTemplateTagsP(Microsoft.Office.Interop.Word.Cell cell, ProcedureDetail procedure, Microsoft.Office.Interop.Word.Document tempDoc)
        {
            Microsoft.Office.Interop.Word.Range range = cell.Range;
            if (range != null && !string.IsNullOrEmpty(range.Text) && range.Text.Contains("{{") && range.Text.Contains("}}"))
            {
                string content = ModifyTemplateTextP(procedure, range.Text);
                range.Text = content;
            }
        }




        #endregion
        #endregion
        #endregion
    }
}
