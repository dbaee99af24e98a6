/*
 * Inserts test procedures and test steps into the active Word document and adds or removes single
 * fields of items already inserted. Each insert starts at the current selection and writes its
 * fields one after another, passing the range returned by each field insert to the next. It then
 * wraps the whole span in a rich-text content control whose tag is a separator-joined list of
 * flags and ids. Every checked handler writes a 1 into its field's tag position, and every
 * unchecked handler writes a 0, before changing the document. Both then branch on the tag's
 * layout: for a list they add or delete per-item child controls, and for a table they add or
 * delete a column. `activeDoc`, `selection` and `firstOnward` are shared state read or set across
 * these methods.
 */
using log4net;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using Ralbedor.DataAccess;
using Exception = System.Exception;
using Ralbedor.Common;
using Bookmark = Microsoft.Office.Interop.Word.Bookmark;
using Range = Microsoft.Office.Interop.Word.Range;
using System.Windows.Forms;

namespace FenreNia.Helpers
{
    partial class TestProcedureManager
    {
        #region InsertProcedure
        /// <summary>
        /// Wraps one procedure in a parent content control. The start offset is taken before any
        /// text is written. The end is the range returned after the last field plus one character,
        /// so the control covers every field written. The tag built from the procedure id and a
        /// fixed set of flags lets the checked and unchecked handlers later tell this control's
        /// layout apart.
        /// </summary>
        private static void InsertProcedure(ProcedureDetail testProcedure)
        {
            Range r = selection.Range;
            int testId = testProcedure.id;
            int startPoint = r.Start;
            r = InsertIndividualProcedure(r, testProcedure, true);
            int endPoint = r.End + 1;
            // The parent control is added only after the fields exist, so the child controls that
            // `InsertFieldWithContentControls` created end up nested inside it.
            ContentControl PCC = activeDoc.ContentControls.Add(WdContentControlType.wdContentControlRichText, activeDoc.Range(startPoint, endPoint));
            PCC.Tag = GetProcedureTag(false, testId, true, false, false, -1, true, true, false, true, true, false, false);
        }

        /// <summary>
        /// Writes four fields in a fixed order: name, description, step count and run count. Each
        /// call returns the range after the field it wrote, and that range is fed to the next call.
        /// Changing the call order therefore changes the order of the fields in the document.
        /// </summary>
        private static Range InsertIndividualProcedure(Range startRange, ProcedureDetail procedure, bool isSingle)
        {
            DateTime updated = procedure.updated;
            int testProcedureId = procedure.id;
            startRange = InsertFieldWithContentControls(activeDoc, startRange, pIdentifierKW, pIdentifierKW, pRunsKW, pTagsKW, procedure.name, updated, testProcedureId, isSingle);
            startRange = InsertFieldWithContentControls(activeDoc, startRange, pDescriptionKW, pIdentifierKW, pRunsKW, pTagsKW, procedure.description, updated, testProcedureId, isSingle);
            // A null steps list prints "0" rather than throwing. For example, a procedure with 3
            // steps gives `stepsNumber` + "3".
            startRange = InsertFieldWithContentControls(activeDoc, startRange, pStepsKW, pIdentifierKW, pRunsKW, pTagsKW, stepsNumber + (procedure.steps?.Count.ToString() ?? "0"), updated, testProcedureId, isSingle);
            startRange = InsertFieldWithContentControls(activeDoc, startRange, pRunsKW, pIdentifierKW, pRunsKW, pTagsKW, runsNumber + (procedure.runs?.Count.ToString() ?? "0"), updated, testProcedureId, isSingle);

            return startRange;
        }
        #endregion

        #region Procedure Checked
        /// <summary>
        /// Shared entry point for every procedure "field checked" handler. A null control does
        /// nothing. For a list layout, `listCallback` inserts new child controls and
        /// `tableCallBack` supplies the text. For a table layout, a column is added and filled
        /// using `tableCallBack` alone.
        /// </summary>
        internal static void Procedure_Checked(ContentControl currentContentControl, ProcedureListCallback listCallback, ProcedureTableCallback tableCallBack, string KW, string header)
        {
            if (currentContentControl != null)
            {
                string tag = currentContentControl.Tag;
                if (IsList(tag))
                {
                    List<ContentControl> childCCs = GetChildContentControls(currentContentControl);
                    AddCCsToP(listCallback, tableCallBack, childCCs, tag, header, KW);
                }
                else if (IsTable(tag))
                {
                    Microsoft.Office.Interop.Word.Table tab = null;
                    // The loop does not stop at the first match. If several tables in the control
                    // carry the table name, the last one found is used.
                    foreach (Microsoft.Office.Interop.Word.Table t in currentContentControl.Range.Tables)
                    {
                        if (GetTableName(t) == tableKW)
                            tab = t;
                    }

                    if (!IsNull(tab))
                    {
                        AddColumnToTableP(tableCallBack, tab, tag, header, KW);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a visible table header text back to the field keyword used in child control tags. A
        /// header not listed here yields null.
        /// </summary>
        private static string GetFieldFromHeaderP(string element)
        {
            switch (element)
            {
                case "Name":
                    return pIdentifierKW;
                case "Description":
                    return pDescriptionKW;
                case "# Steps":
                    return pStepsKW;
                case "# Runs":
                    return pRunsKW;
                case "Creator":
                    return pCreatorKW;
                case "Tags":
                    return pTagsKW;
                case "Units Under Test":
                    return pUUTKW;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Two cases. When no child control with this keyword exists yet, the field is being added.
        /// The header's position in the tag's header list picks the neighbouring field whose
        /// controls anchor the new ones. When such controls already exist, their text is refreshed
        /// from the cached procedure data instead. A header that is not found (index -1), or that
        /// is the only header, inserts nothing.
        /// </summary>
        private static void AddCCsToP(ProcedureListCallback callback, ProcedureTableCallback tableCallBack, List<ContentControl> childCCs, string tag, string head, string keyword)
        {
            List<ContentControl> sameCCs = GetAllSameChildCC(childCCs, keyword);
            if (sameCCs.Count == 0)
            {
                // Empty entries are removed so that consecutive tabs do not shift the indexes. For
                // example, "Name\t\tDescription" becomes ["Name","Description"]. For head
                // "Description", index is 1, and the previous header "Name" maps to
                // `pIdentifierKW`.
                List<string> headers = GetTableHeaderP(tag).Split('\t').ToList();
                headers.RemoveAll(h => h == "");
                int index = headers.FindIndex(h => h.Equals(head));
                if(index > 0)
                {
                    string prevHead = GetFieldFromHeaderP(headers.ElementAt(index - 1));
                    // The new field goes after the previous field. The anchors are that field's
                    // separator controls, and the callback receives isFirst = false.
                    List<ContentControl> prevCCs = GetAllSameSepCC(childCCs, prevHead);
                    callback(prevCCs, false);
                }
                else if(index == 0 && headers.Count > 1)
                {
                    // Add ContentControl to begining
                    string nextHead = GetFieldFromHeaderP(headers.ElementAt(index + 1));
                    // The new field goes first, so it is anchored on the next field's own child
                    // controls, and the callback receives isFirst = true to insert before them.
                    List<ContentControl> nextCCs = GetAllSameChildCC(childCCs, nextHead);
                    callback(nextCCs, true);
                }
            }
            else
            {
                List<ContentControl> separators = GetAllSameSepCC(childCCs, keyword);
                foreach (var s in sameCCs)
                {
                    // The procedure id is read back from each child tag, and the current values
                    // come from the cache rather than from the document.
                    int id = GetIdFromChildTag(s.Tag);
                    ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(id);

                    string value = tableCallBack(testProcedure);
                    // An empty value is replaced by the zero-width character, so the control still
                    // holds at least one character.
                    string text = value.Length > 0 ? value : Zero_Width_Char;
                    s.Range.Text = text;
                    // Only a non-empty field gets its separator refilled with the zero-width
                    // character followed by a vertical tab. The separator is looked up by keyword
                    // and procedure id.
                    if (value.Length > 0)
                    {
                        ContentControl separator = FindChildSepratorCC(separators, keyword, id);
                        separator.Range.Text = Zero_Width_Char ?? "";
                        separator.Range.Text += Tab_Vertical;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a keyword string to the label prefix printed before that field in list layout. The
        /// cases compare against these literal strings, and any other input returns "".
        /// </summary>
        private static string getInitialString(string kw)
        {
            switch (kw)
            {
                case "pSteps":
                    return stepsNumber;
                case "pUUT":
                    return unitUnderTest;
                case "pRuns":
                    return runsNumber;
                case "pCreator":
                    return creator;
                case "pTags":
                    return tags;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Fills a newly added procedure column row by row. Row 1 is the header and is skipped. Row
        /// n maps to `testIds[n - 2]`, so row 2 reads the first id in the table description. The
        /// ids must therefore be listed in row order. The getter is called with isTable = true, so
        /// list labels are left out, and a null result becomes an empty cell.
        /// </summary>
        private static void AddColumnToTableP(ProcedureTableCallback tableCallBack, Microsoft.Office.Interop.Word.Table tab, string tag, string header, string KW)
        {
            if (tab != null)
            {
                Microsoft.Office.Interop.Word.Column col = AddColumn(tab, tag, header, KW, true, false, false);
                List<int> testIds = GetIdsFromTableDesc(tab.Descr);
                foreach (Microsoft.Office.Interop.Word.Cell cell in col.Cells)
                {
                    if (cell.RowIndex != 1)
                    {
                        ProcedureDetail p = RalbedorCacheManager.GetTestprocedure(testIds[cell.RowIndex - 2]);
                        cell.Range.Text = tableCallBack(p, true) ?? "";
                    }
                }
            }
        }
        /// <summary>
        /// For each existing child control with the keyword, the value is recomputed from the
        /// cache. It is passed to `AddTextToCC` only when non-empty, together with the procedure's
        /// update time and id.
        /// </summary>
        private static void AddValue(List<ContentControl> childCCs, string KW, ProcedureTableCallback p)
        {
            List<ContentControl> idCCs = GetAllSameChildCC(childCCs, KW);
            foreach (ContentControl cc in idCCs)
            {
                int id = GetIdFromChildTag(cc.Tag);
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(id);
                string value = p(testProcedure);
                if (value.Length > 0)
                {
                    AddTextToCC(childCCs ,cc, value, testProcedure.updated, testProcedure.id, KW);
                }
            }
        }

        /// <summary>
        /// Inserts the name field for each neighbour control. Unlike the other Add…P methods, the
        /// position does not depend on isFirst. It is always one character before the neighbour's
        /// start, so the name lands ahead of it.
        /// </summary>
        private static void AddIdentifierP(List<ContentControl> nearCCs, bool isFirst)
        {
            foreach (ContentControl cc in nearCCs)
            {
                var testId = GetIdFromChildTag(cc.Tag);
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(testId);
                int start = cc.Range.Start - 1;
                Range range = activeDoc.Range(start, start);
                string value = GetIdentifierP(testProcedure);
                // The zero-width character stands in for an empty name so the new field control is
                // not created empty.
                string text = value.Length > 0 ? value : Zero_Width_Char;
                InsertFieldWithContentControls(activeDoc, range, pIdentifierKW, pIdentifierKW, pRunsKW, pTagsKW, text,
                    testProcedure.updated, testId, isSingle: false);
            }
        }

        /// <summary>
        /// Returns the procedure name, or "" for a null procedure or a null name. isTable does not
        /// change the result.
        /// </summary>
        internal static string GetIdentifierP(ProcedureDetail p, bool isTable = false)
        {
            return p?.name ?? "";
        }

        /// <summary>
        /// Position rule shared by the Add…P methods below: with isFirst, the field goes two
        /// characters before the neighbour's start; otherwise it goes exactly at the neighbour's
        /// end. The tag id and cached procedure supply the value.
        /// </summary>
        private static void AddDescriptionP(List<ContentControl> nearCCs, bool isFirst)
        {
            foreach (ContentControl cc in nearCCs)
            {
                var testId = GetIdFromChildTag(cc.Tag);
                Int32 start = 0;
                if (isFirst)
                    start = cc.Range.Start - 2;
                else if (!isFirst)
                    start = cc.Range.End;
                Range range = activeDoc.Range(start, start);
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(testId);
                string value = GetDescriptionP(testProcedure);
                string text = value.Length > 0 ? value : Zero_Width_Char;
                InsertFieldWithContentControls(activeDoc, range, pDescriptionKW, pIdentifierKW, pRunsKW, pTagsKW, text,
                    testProcedure.updated, testId, isSingle: false);
            }
        }

        /// <summary>
        /// Returns the description or "". The procedure itself must not be null, because it is
        /// dereferenced directly.
        /// </summary>
        internal static string GetDescriptionP(ProcedureDetail p, bool isTable = false)
        {
            return p.description ?? "";
        }

        /// <summary>
        /// Inserts the units-under-test field beside each neighbour control, using the isFirst
        /// position rule and the zero-width fallback for empty values.
        /// </summary>
        private static void AddUUTP(List<ContentControl> nearCCs, bool isFirst)
        {
            foreach (ContentControl cc in nearCCs)
            {
                var testId = GetIdFromChildTag(cc.Tag);
                Int32 start = 0;
                if (isFirst)
                    start = cc.Range.Start - 2;
                else if (!isFirst)
                    start = cc.Range.End;
                Range range = activeDoc.Range(start, start);
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(testId);
                string value = GetUUTP(testProcedure);
                string text = value.Length > 0 ? value : Zero_Width_Char;
                InsertFieldWithContentControls(activeDoc, range, pUUTKW, pIdentifierKW, pRunsKW, pTagsKW, text,
                    testProcedure.updated, testId, isSingle: false);
            }
        }

        /// <summary>
        /// Resolves each unit id through the component cache and keeps only non-null, non-empty
        /// names, joined with ", ". For example, ids whose names are "Pump" and "" give "Pump". The
        /// label prefix is added only outside tables. A null unit list returns "" even in list
        /// layout, where creator and tags still return their label.
        /// </summary>
        internal static string GetUUTP(ProcedureDetail p, bool isTable = false)
        {
            if (!IsNull(p?.units_under_test))
            {
                var uutNames = p.units_under_test.Select(u => RalbedorCacheManager.GetComponent(u)?.Name)
                                                  .Where(n => n != null && n != "");
                var uut = String.Join(", ", uutNames);
                return (isTable ? "" : unitUnderTest) + uut;
            }
            else
                return "";
        }

        /// <summary>
        /// Inserts the step-count field beside each neighbour control, with the same positioning
        /// and zero-width fallback as the other Add…P methods.
        /// </summary>
        private static void AddStepCountP(List<ContentControl> nearCCs, bool isFirst)
        {
            foreach (ContentControl cc in nearCCs)
            {
                var testId = GetIdFromChildTag(cc.Tag);
                Int32 start = 0;
                if (isFirst)
                    start = cc.Range.Start - 2;
                else if (!isFirst)
                    start = cc.Range.End;
                Range range = activeDoc.Range(start, start);
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(testId);
                string value = GetStepCountP(testProcedure);
                string text = value.Length > 0 ? value : Zero_Width_Char;
                InsertFieldWithContentControls(activeDoc, range, pStepsKW, pIdentifierKW, pRunsKW, pTagsKW, text,
                    testProcedure.updated, testId, isSingle: false);
            }
        }

        /// <summary>
        /// For 5 steps, list layout gives `stepsNumber` + "5" and table layout gives "5". A null
        /// steps list counts as "0".
        /// </summary>
        internal static string GetStepCountP(ProcedureDetail p, bool isTable = false)
        {
            return (isTable ? "" : stepsNumber) + (p.steps?.Count.ToString() ?? "0");
        }

        /// <summary>
        /// Inserts the run-count field beside each neighbour control, with the same positioning and
        /// fallback rules.
        /// </summary>
        private static void AddRunCountP(List<ContentControl> nearCCs, bool isFirst)
        {
            foreach (ContentControl cc in nearCCs)
            {
                var testId = GetIdFromChildTag(cc.Tag);
                Int32 start = 0;
                if (isFirst)
                    start = cc.Range.Start - 2;
                else if (!isFirst)
                    start = cc.Range.End;
                Range range = activeDoc.Range(start, start);
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(testId);
                string value = GetRunCountP(testProcedure);
                string text = value.Length > 0 ? value : Zero_Width_Char;
                InsertFieldWithContentControls(activeDoc, range, pRunsKW, pIdentifierKW, pRunsKW, pTagsKW, text,
                    testProcedure.updated, testId, isSingle: false);
            }
        }

        /// <summary>
        /// Same shape as the step count: an optional label followed by the runs count, with "0" for
        /// a null list.
        /// </summary>
        internal static string GetRunCountP(ProcedureDetail p, bool isTable = false)
        {
            return (isTable ? "" : runsNumber) + (p.runs?.Count.ToString() ?? "0");
        }

        /// <summary>
        /// Inserts the creator field beside each neighbour control. Because `GetCreatorP` returns
        /// at least the label in list layout, the zero-width fallback applies only when that label
        /// itself is empty.
        /// </summary>
        private static void AddCreatorP(List<ContentControl> nearCCs, bool isFirst)
        {
            foreach (ContentControl cc in nearCCs)
            {
                var testId = GetIdFromChildTag(cc.Tag);
                Int32 start = 0;
                if (isFirst)
                    start = cc.Range.Start - 2;
                else if (!isFirst)
                    start = cc.Range.End;
                Range range = activeDoc.Range(start, start);
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(testId);
                string value = GetCreatorP(testProcedure);
                string text = value.Length > 0 ? value : Zero_Width_Char;
                InsertFieldWithContentControls(activeDoc, range, pCreatorKW, pIdentifierKW, pRunsKW, pTagsKW, text,
                    testProcedure.updated, testId, isSingle: false);
            }
        }

        /// <summary>
        /// The creator is a nullable id that is looked up in the user cache. If the user or the
        /// username is missing, concatenation with null leaves just the label in list layout, or ""
        /// in a table. With no creator at all, the list gets the bare label and the table gets an
        /// empty cell.
        /// </summary>
        internal static string GetCreatorP(ProcedureDetail p, bool isTable = false)
        {
            if (!IsNull(p.creator))
            {
                var user = RalbedorCacheManager.GetUser(p.creator.Value);
                return (isTable ? "" : creator) + user?.username;
            }
            else if (!isTable)
                return creator;
            else
                return "";
        }

        /// <summary>
        /// Inserts the tags field beside each neighbour control, with the same position rule as the
        /// other Add…P methods.
        /// </summary>
        private static void AddTagsP(List<ContentControl> nearCCs, bool isFirst)
        {
            foreach (ContentControl cc in nearCCs)
            {
                var testId = GetIdFromChildTag(cc.Tag);
                Int32 start = 0;
                if (isFirst)
                    start = cc.Range.Start - 2;
                else if (!isFirst)
                    start = cc.Range.End;
                Range range = activeDoc.Range(start, start);
                ProcedureDetail testProcedure = RalbedorCacheManager.GetTestprocedure(testId);
                string value = GetTagsP(testProcedure);
                string text = value.Length > 0 ? value : Zero_Width_Char;
                InsertFieldWithContentControls(activeDoc, range, pTagsKW, pIdentifierKW, pRunsKW, pTagsKW, text,
                    testProcedure.updated, testId, isSingle: false);
            }
        }

        /// <summary>
        /// Tags text is produced by `GetTags`, with the label prefix only outside tables. Null tags
        /// yield the bare label in list layout and "" in a table.
        /// </summary>
        internal static string GetTagsP(ProcedureDetail p, bool isTable = false)
        {
            if(!IsNull(p.tags))
                return (isTable ? "" : tags) + GetTags(p.tags);
            else if (!isTable)
                return tags;
            else
                return "";
        }

        #endregion
        #region Procedure Unchecked

        /// <summary>
        /// Overwrites one slot of a separator-joined tag and writes the tag back. The checked and
        /// unchecked handlers use slots 6 to 12, one per procedure field. A tag that is null or has
        /// no separator is replaced with "". A position beyond the number of slots throws.
        /// </summary>
        internal static void UpdateCCTag(ContentControl currentContentControl, int value, int position)
        {
            if (!IsNull(currentContentControl.Tag) && currentContentControl.Tag.Contains(TagSeprator))
            {
                string[] tags = TagSplit(currentContentControl.Tag);
                tags[position] = value.ToString();
                currentContentControl.Tag = String.Join(TagSeprator, tags);
            }
            else
                currentContentControl.Tag = "";
        }

        /// <summary>
        /// Rewrites slots 2 to 5 in one step. Slot 2 takes the list flag and slot 3 the table flag,
        /// which is the reverse of the parameter order, followed by the template flag and the
        /// template id. A tag without a separator is cleared, as in `UpdateCCTag`.
        /// </summary>
        internal static void UpdateCCRadioTag(ContentControl currentContentControl, int tableValue, int listValue, int templateValue, int templateId)
        {
            if (!IsNull(currentContentControl.Tag) && currentContentControl.Tag.Contains(TagSeprator))
            {
                string[] tags = TagSplit(currentContentControl.Tag);
                tags[2] = listValue.ToString();
                tags[3] = tableValue.ToString();
                tags[4] = templateValue.ToString();
                tags[5] = templateId.ToString();
                currentContentControl.Tag = String.Join(TagSeprator, tags);
            }
            else
                currentContentControl.Tag = "";
        }

        /// <summary>
        /// The tag flag is set before the document is changed. Each checked handler pairs a slot
        /// with its list inserter, its value getter, its child keyword and its table header.
        /// </summary>
        internal static void Identifier_Checked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 6);
            Procedure_Checked(currentContentControl, AddIdentifierP,  GetIdentifierP, pIdentifierKW, NameKW); ;
        }

        internal static void Description_Checked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 7);
            Procedure_Checked(currentContentControl, AddDescriptionP, GetDescriptionP,  pDescriptionKW, DescKW);
        }

        internal static void UUT_Checked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 8);
            Procedure_Checked(currentContentControl, AddUUTP, GetUUTP, pUUTKW, UUTKW);
        }

        internal static void Step_Checked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 9);
            Procedure_Checked(currentContentControl, AddStepCountP, GetStepCountP, pStepsKW, NStepsKW);
        }

        internal static void Run_Checked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 10);
            Procedure_Checked(currentContentControl, AddRunCountP, GetRunCountP, pRunsKW, NRunsKW);
        }

        internal static void Creator_Checked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 11);
            Procedure_Checked(currentContentControl, AddCreatorP, GetCreatorP, pCreatorKW, CreatorKW);
        }

        internal static void Tags_Checked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 1, 12);
            Procedure_Checked(currentContentControl, AddTagsP, GetTagsP, pTagsKW, TagsKW);
        }

        /// <summary>
        /// Removes one field from an inserted procedure block. For a list, every child control with
        /// the keyword and every matching separator is deleted. Delete(true) removes each control's
        /// text along with the control. For a table, the column with the given header is removed
        /// from the last table carrying the table name. A tag that is neither list nor table
        /// changes nothing.
        /// </summary>
        public static void ProcedureUnChecked(ContentControl contentControl, string keyword, string tableHeader)
        {
            string tag = contentControl.Tag;
            List<ContentControl> childCCs = GetChildContentControls(contentControl);
            if (IsList(tag))
            {
                var ids = GetAllSameChildCC(childCCs, keyword);
                var separators = GetAllSameSepCC(childCCs, keyword);
                foreach (var id in ids)
                {
                    id.Delete(true);
                }
                foreach(var separator in separators)
                {
                    separator.Delete(true);
                }
            }
            else if (IsTable(tag))
            {
                Microsoft.Office.Interop.Word.Table tab = null;
                foreach (Microsoft.Office.Interop.Word.Table t in contentControl.Range.Tables)
                {
                    if (GetTableName(t) == tableKW)
                        tab = t;
                }
                if (tab != null)
                    DeleteTableColumn(tab, tableHeader);
            }
        }

        /// <summary>
        /// Each unchecked handler clears the same tag slot its checked counterpart sets, then
        /// removes the field's controls or column.
        /// </summary>
        internal static void Identifier_UnChecked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 6);
            ProcedureUnChecked(currentContentControl, pIdentifierKW, NameKW);
        }

        internal static void Description_UnChecked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 7);
            ProcedureUnChecked(currentContentControl, pDescriptionKW, DescKW);
        }

        internal static void UUT_UnChecked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 8);
            ProcedureUnChecked(currentContentControl, pUUTKW, UUTKW);
        }

        internal static void Step_UnChecked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 9);
            ProcedureUnChecked(currentContentControl, pStepsKW, NStepsKW);
        }

        internal static void Run_UnChecked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 10);
            ProcedureUnChecked(currentContentControl, pRunsKW, NRunsKW);
        }

        internal static void Creator_Unchecked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 11);
            ProcedureUnChecked(currentContentControl, pCreatorKW, CreatorKW);
        }

        internal static void Tags_UnChecked_P(ContentControl currentContentControl)
        {
            UpdateCCTag(currentContentControl, 0, 12);
            ProcedureUnChecked(currentContentControl, pTagsKW, TagsKW);
        }

        #endregion

        #region Steps

        /// <summary>
        /// Each Include…S method reads one flag from the step tag at the slot given by
        /// `CheckedCount`. A null tag reads as false. A tag with too few slots throws.
        /// </summary>
        public static bool IncludeTestIdentifierS(string tag)
        {
            return (!IsNull(tag) ) ? ConvertToBool(TagSplit(tag)[CheckedCount.TestIdentifier]) : false;
        }

        public static bool IncludeStepIdentifierS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.StepIdentifier]) : false;
        }

        public static bool IncludeTitleS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.Title]) : false;
        }

        public static bool IncludeDetailsS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.Details]) : false;
        }

        public static bool IncludeRequirementsS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.Requirements]) : false;
        }

        public static bool IncludeSubStepsS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.SubStapes]) : false;
        }

        public static bool IncludeAttachmentsS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.Attachments]) : false;
        }

        public static bool IncludeStepTagsS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.Tags]) : false;
        }

        public static bool IncludeCreatedS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.Created]) : false;
        }
        public static bool IncludeUpdatedS(string tag)
        {
            return (!IsNull(tag)) ? ConvertToBool(TagSplit(tag)[CheckedCount.Updated]) : false;
        }

        #endregion
        #region InsertStep
        /// <summary>
        /// Inserts several steps under a single parent control. The steps are sorted first, so they
        /// appear in identifier order. The tag takes the procedure id from the first step, which
        /// means an empty list throws there. `firstOnward` becomes true after the first step is
        /// written, so every later step sees it set. It is reset to false once the loop ends.
        /// </summary>
        private static void InsertStepCollection(List<TestSteps> testStepCollection)
        {
            SortStepIdentifiers(testStepCollection);
            Range r = selection.Range;
            int testId = testStepCollection.FirstOrDefault().test_procedure.id;
            int startPoint = r.Start;
            foreach (TestSteps testStep in testStepCollection)
            {
                r = InsertIndividualStep(r, testStep, isSingle: false);
                firstOnward = true;
            }
            firstOnward = false;
            // One character past the last field, as in `InsertProcedure`, so the parent control
            // covers every step written.
            int endPoint = r.End + 1;
            ContentControl SCC = activeDoc.ContentControls.Add(WdContentControlType.wdContentControlRichText, activeDoc.Range(startPoint, endPoint));
            SCC.Tag = GetStepsTag(true, testId, true, false, false, -1, true, false, true, true, false, false, false, false, false, false);
        }

        /// <summary>
        /// Single-step variant. Its tag carries the step's own id and a false first flag, where the
        /// collection variant carries the procedure id and a true first flag.
        /// </summary>
        private static void InsertStep(TestSteps testStep)
        {
            Range r = selection.Range;
            int testId = testStep.id;
            int startPoint = r.Start;
            r = InsertIndividualStep(r, testStep, isSingle: true);
            int endPoint = r.End + 1;
            ContentControl SCC = activeDoc.ContentControls.Add(WdContentControlType.wdContentControlRichText, activeDoc.Range(startPoint, endPoint));
            SCC.Tag = GetStepsTag(false, testId, true, false, false, -1, true, false, true, true, false, false, false, false, false, false); ;
        }

        /// <summary>
        /// Writes three fields in order: procedure identifier, title and details. Each call is
        /// chained on the range returned by the previous one, as in `InsertIndividualProcedure`.
        /// </summary>
        private static Range InsertIndividualStep(Range startRange, TestSteps testStep, bool isSingle)
        {
            DateTime updated = testStep.updated;
            int testStepId = testStep.id;
            startRange = InsertFieldWithContentControls(activeDoc, startRange, sPIdentifierKW, sPIdentifierKW, sDetailsKW, sUpdatedKW, GetTestIdentifierS(testStep), updated, testStepId, isSingle);
            startRange = InsertFieldWithContentControls(activeDoc, startRange, sTitleKW, sPIdentifierKW, sDetailsKW, sUpdatedKW, GetTitleS(testStep), updated, testStepId, isSingle);
            startRange = InsertFieldWithContentControls(activeDoc, startRange, sDetailsKW, sPIdentifierKW, sDetailsKW, sUpdatedKW, GetDetailsS(testStep), updated, testStepId, isSingle);
            return startRange;
        }

        #endregion
        #region Steps Checked
        /// <summary>
        /// Step counterpart of `Procedure_Checked`. In list layout, `AddStep` receives the value
        /// getter directly instead of a separate inserter callback. In table layout, a column is
        /// added to the last table found with the table name.
        /// </summary>
        internal static void Steps_Checked(ContentControl currentContentControl, StepCallback tableCallBack, string KW, string header)
        {
            if (currentContentControl != null)
            {
                string tag = currentContentControl.Tag;
                if (IsList(tag))
                {
                    List<ContentControl> childCCs = GetChildContentControls(currentContentControl);
                    AddStep(childCCs, tableCallBack,  KW, tag, header);
                }
                else if (IsTable(tag))
                {
                    Microsoft.Office.Interop.Word.Table tab = null;
                    foreach (Microsoft.Office.Interop.Word.Table t in currentContentControl.Range.Tables)
                    {
                        if (GetTableName(t) == tableKW)
                            tab = t;
                    }

                    if (!IsNull(tab))
                    {
                        AddColumnToTableS(tableCallBack, tab, tag, header, KW);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a new step column the same way as the procedure version: the header row is
        /// skipped, and row n reads step id `testIds[n - 2]` from the cache. `AddColumn` is called
        /// with different flags here.
        /// </summary>
        private static void AddColumnToTableS(StepCallback tableCallBack, Microsoft.Office.Interop.Word.Table tab, string tag, string header, string KW)
        {
            if (tab != null)
            {
                Microsoft.Office.Interop.Word.Column col = AddColumn(tab, tag, header, KW, false, false, true);
                List<int> testIds = GetIdsFromTableDesc(tab.Descr);
                foreach (Microsoft.Office.Interop.Word.Cell cell in col.Cells)
                {
                    if (cell.RowIndex != 1)
                    {
                        TestSteps step = RalbedorCacheManager.GetTestStep(testIds[cell.RowIndex - 2]);
                        cell.Range.Text = tableCallBack(step, true) ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// Maps a step table header to its child keyword. The "Text" header maps to the details
        /// keyword, and unknown headers give null.
        /// </summary>
        private static string GetFieldFromHeaderS(string element)
        {
            switch (element)
            {
                case "Test Procedure Identifier":
                    return sPIdentifierKW;
                case "Test Step Identifier":
                    return sSIdentifierKW;
                case "Title":
                    return sTitleKW;
                case "Text":
                    return sDetailsKW;
                case "Requirements":
                    return sRequirementsKW;
                case "Sub Steps":
                    return sSubStepsKW;
                case "Attachments":
                    return sAttachmentsKW;
                case "Tags":
                    return sTagsKW;
                case "Created":
                    return sCreatedKW;
                case "Updated":
                    return sUpdatedKW;
                default:
                    return null;
            }
        }
        #endregion
    }
}
