/*
 * Part of a Word add-in class that renders procedures, steps and runs from a cache into the active
 * document as tables and content controls, and parses the colon-separated tags stored on those
 * controls and tables. A parent tag carries an id and numeric flags (list, table, template,
 * template id and per-field include switches), and the GetTableHeader and GetTableBody builders
 * emit one tab-terminated cell for each included field in the same order, so header cells and data
 * cells line up. GenerateTableBody picks the row builder by tag kind and, when given a list,
 * records a kind marker plus one ticks+id assignment per row; the GetIds and GetTicks parsers read
 * such assignments back from a table's Descr. Value and separator controls use four-field tags,
 * and a cleared value holds a zero-width space instead of an empty string. Column helpers find
 * header cells by text and insert new columns at the position the header order gives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Text = Microsoft.Office.Interop.Word.Table;
using Ralbedor.DataAccess.Domain;
using Word = Microsoft.Office.Interop.Word;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Column = Microsoft.Office.Interop.Word.Column;

namespace FenreNia.Helpers
{
    internal partial class TestProcedureManager
    {
        #region General
        /// <summary>
        /// These three flags are read from RalbedorHelper on every access, so they always reflect
        /// its current state and are never cached here.
        /// </summary>
        private static bool RefreshProject { get { return RalbedorHelper.RefreshProject; } }
        private static bool Refresh_clicked { get { return RalbedorHelper.Refresh_clicked; } }
        private static bool TimeStamp_clicked { get { return RalbedorHelper.TimeStamp_clicked; } }
        /// <summary>
        /// Every tag and table description in this class is split and joined on this separator, so
        /// changing it changes how all existing tags are read.
        /// </summary>
        public static string TagSeprator { get { return ":"; } }
        /// <summary>
        /// Convert.ToChar on a one-character string yields that character, so this is ':' as a char
        /// for string.Split.
        /// </summary>
        public static char TagSepratorChar { get { return Convert.ToChar(TagSeprator); } }

        /// <summary>
        /// A zero-width space marks a value or separator control as empty while still giving it a
        /// character; ContentControlHasText and RemoveAllListField treat it the same as no text.
        /// </summary>
        private static string Zero_Width_Char { get { return "\u200B"; } }
        /// <summary>
        /// Word stores a manual line break as character 11, so appending this after an item's
        /// separator starts the next item on a new line within the same paragraph.
        /// </summary>
        private static string Tab_Vertical { get { return "\u000B"; } }
        private static string Tab { get { return "\t"; } }


        /// <summary>
        /// Both properties go back to the running Word application on each access, so they follow
        /// the selection and document that are current at the moment of the call.
        /// </summary>
        private static Selection selection { get { return Globals.ThisAddIn.Application.Selection; } }
        private static Document activeDoc { get { return Globals.ThisAddIn.Application.ActiveDocument; } }

        /// <summary>
        /// Each included field adds its keyword plus a tab, in the same order GetTableBodyP adds
        /// cells, so the result always ends with a tab. With only the identifier and UUT flags set
        /// it is NameKW, tab, UUTKW, tab; with no flags set it is an empty string.
        /// </summary>
        public static string GetTableHeaderP(string tag)
        {
            string header = "";
            if (IncludeIdentifierP(tag))
                header += NameKW + Tab;
            if (IncludeDescriptionP(tag))
                header += DescKW + Tab;
            if (IncludeUUTP(tag))
                header += UUTKW + Tab;
            if (IncludeStepsP(tag))
                header += NStepsKW + Tab;
            if (IncludeRunsP(tag))
                header += NRunsKW + Tab;
            if (IncludeCreatorP(tag))
                header += CreatorKW + Tab;
            if (IncludeTagsP(tag))
                header += TagsKW + Tab;
            return header;
        }
        /// <summary>
        /// Same scheme as GetTableHeaderP for step fields; the order here must match GetTableBodyS
        /// cell for cell.
        /// </summary>
        public static string GetTableHeaderS(string tag)
        {
            string header = "";
            if (IncludeTestIdentifierS(tag))
                header += TPIndetifierKW + Tab;
            if (IncludeStepIdentifierS(tag))
                header += TSIdentifierKW + Tab;
            if (IncludeTitleS(tag))
                header += TitleKW + Tab;
            if (IncludeDetailsS(tag))
                header += TextKW + Tab;
            if (IncludeRequirementsS(tag))
                header += RequirementsKW + Tab;
            if (IncludeSubStepsS(tag))
                header += SubStepsKW + Tab;
            if (IncludeAttachmentsS(tag))
                header += AttachmentsKW + Tab;
            if (IncludeStepTagsS(tag))
                header += TagsKW + Tab;
            if (IncludeCreatedS(tag))
                header += CreatedKW + Tab;
            if (IncludeUpdatedS(tag))
                header += UpdatedKW + Tab;
            return header;
        }
        /// <summary>
        /// Same scheme for run fields; the order must match GetTableBodyR. Both run and procedure
        /// headers use NameKW, UUTKW and TagsKW.
        /// </summary>
        public static string GetTableHeaderR(string tag)
        {
            string header = "";
            if (IncludeNameR(tag))
                header += NameKW + Tab;
            if (IncludeUUTR(tag))
                header += UUTKW + Tab;
            if (IncludeTestIdentifierR(tag))
                header += TPIndetifierKW + Tab;
            if (IncludeStepIdentifierR(tag))
                header += TSIdentifierKW + Tab;
            if (IncludeTesterR(tag))
                header += TesterKW + Tab;
            if (IncludeApproverR(tag))
                header += ApproverKW + Tab;
            if (IncludeRequirementsR(tag))
                header += RequirementsKW + Tab;
            if (IncludeStatusR(tag))
                header += StatusKW + Tab;
            if (IncludeNotesR(tag))
                header += NotesKW + Tab;
            if (IncludeAttachmentsR(tag))
                header += AttachmentsKW + Tab;
            if (IncludeRunStatusR(tag))
                header += ApprovedStatusKW + Tab;
            if (IncludeTagsR(tag))
                header += TagsKW + Tab;
            return header;
        }

        /// <summary>
        /// Turns tag string into boolean
        /// </summary>
        /// <param name="value">
        /// tag string value to be converted
        /// </param>
        /// <returns>
        /// boolean Value
        /// </returns>
        private static bool ConvertToBool(string value)
        {
            // The string goes through Int16 first, so "0" gives false and any other number such as
            // "1" or "2" gives true; text that is not a number throws FormatException.
            return Convert.ToBoolean(Convert.ToInt16(value));
        }
        /// <summary>
        /// Trun boolean value to int
        /// true => 1
        /// false => 0
        /// </summary>
        /// <param name="data">
        /// True OR False
        /// </param>
        /// <returns>
        /// 1 => True
        /// 0 => False
        /// </returns>
        public static int ConvertToInt(bool data)
        {
            return Convert.ToInt32(data);
        }
        private static string[] TagSplit(string tag)
        {
            // No trimming or empty-entry removal, so "a::b" gives three parts, the middle one
            // empty, and field positions stay fixed.
            return tag.Split(TagSepratorChar);
        }
        #endregion

        #region Tag Check
        /// <summary>
        /// Fields 2 to 5 of a parent tag hold the list, table and template flags and the template
        /// id. These checks index directly, so a tag with too few fields throws
        /// IndexOutOfRangeException rather than returning false.
        /// </summary>
        public static bool IsList(string tag)
        {
            return tag != null && ConvertToBool(TagSplit(tag)[2]);
        }
        public static bool IsTable(string tag)
        {
            return tag != null && ConvertToBool(TagSplit(tag)[3]);
        }
        public static bool IsTemplate(string tag)
        {
            return tag != null && ConvertToBool(TagSplit(tag)[4]);
        }
        public static int GetTemplateId(string tag)
        {
            // A null tag and a field that fails to parse both give 0.
            if (tag == null)
                return 0;
            int.TryParse(TagSplit(tag)[5], out int id);
            return id;
        }
        /// <summary>
        /// For a non-nullable value type T this is always false.
        /// </summary>
        private static bool IsNull<T>(T item)
        {
            return item == null;
        }
        /// <summary>
        /// Field 3 of a four-field value or separator tag holds the item id; unlike GetIdFromCCTag
        /// this does not check which kind of tag it gets.
        /// </summary>
        private static int GetIdFromChildTag(string tag)
        {
            if (tag == null)
                return 0;
            int.TryParse(TagSplit(tag)[3], out int id);
            return id;
        }
        /// <summary>
        /// True for the value and separator controls of an item, the pieces a list block is made
        /// of; false for block controls and any other control.
        /// </summary>
        internal static bool IsNonListCC(string tag)
        {
            return IsChildContentControl(tag) || IsSeparatorCC(tag);
        }
        /// <summary>
        /// Item id held by a value or separator control; 0 for any other control, whose tag may
        /// have fewer fields than GetIdFromChildTag reads.
        /// </summary>
        internal static int GetIdFromCCTag(string tag)
        {
            return IsNonListCC(tag) ? GetIdFromChildTag(tag) : 0;
        }
        /// <summary>
        /// Run id held by a value or separator control of a run field (keywords rName to rTags);
        /// -1 for any other control.
        /// </summary>
        internal static int GetIdFromRun(string tag)
        {
            return IsNonListCC(tag) && GetFieldFromTag(tag).StartsWith("r") ? GetIdFromChildTag(tag) : -1;
        }
        /// <summary>
        /// Step id held by a value or separator control of a step field (keywords sPIdentifier to
        /// sUpdated); -1 for any other control.
        /// </summary>
        internal static int GetIdFromStep(string tag)
        {
            return IsNonListCC(tag) && GetFieldFromTag(tag).StartsWith("s") ? GetIdFromChildTag(tag) : -1;
        }
        /// <summary>
        /// Field 1 of a value tag is read as a number; for a separator tag field 1 is separatorKW,
        /// so parsing fails and the result is 0.
        /// </summary>
        private static long GetLastUpdateFromChildTag(string tag)
        {
            if (tag == null)
                return 0;
            long.TryParse(TagSplit(tag)[1], out long id);
            return id;
        }
        /// <summary>
        /// Field 1 of a block tag holds the id of the procedure, step or run (or the procedure that
        /// owns a collection) that GenerateTableBody looks up.
        /// </summary>
        private static int GetIdFromParentTag(string tag)
        {
            if (tag == null)
                return 0;
            int.TryParse(TagSplit(tag)[1], out int id);
            return id;
        }
        /// <summary>
        /// Checks if CC is content CC
        /// </summary>
        /// <param name="tag">
        /// Tag Value
        /// </param>
        /// <returns>
        /// True => Contentcontrol
        /// False => any other CC
        /// </returns>
        public static bool IsChildContentControl(string tag)
        {
            // Exactly four fields are required, so longer block tags never match; field 1 then
            // decides between value control and separator.
            if (tag == null)
                return false;
            string[] allTags = TagSplit(tag);
            return allTags.Length == 4 && allTags[1] != separatorKW;
        }
        private static string GetFieldFromTag(string tag)
        {
            // Assumes at least three fields; a shorter non-null tag throws
            // IndexOutOfRangeException.
            return tag == null ? null : TagSplit(tag)[2];
        }
        public static bool IsSeparatorCC(string tag)
        {
            if (tag == null)
                return false;
            string[] allTags = TagSplit(tag);
            return allTags.Length == 4 && allTags[1] == separatorKW;
        }
        private static string GetTableName(Word::Table t)
        {
            // Only the part of Descr before the first ':' is returned; a null Descr gives null, a
            // null table gives an empty string.
            return t != null ? t.Descr?.Split(TagSepratorChar)[0] : "";
        }

        /// <summary>
        /// For example ticks "100" and id 5 give "100+5", which GetTickFromAssignID and
        /// GetIdFromAssignID split back into 100 and 5.
        /// </summary>
        internal static string GetIdAssignment<T>(string ticks, T id)
        {
            return ticks + "+" + id;
        }

        /// <summary>
        /// For a description "stepcollectionralbedor:100+5:200+7" the marker is skipped and the
        /// result is [5, 7]; a null description gives null instead of an empty list.
        /// </summary>
        internal static List<int> GetIdsFromTableDesc(string desc)
        {
            if (IsNull(desc))
                return null;
            // Only fields containing '+' count as assignments, so marker fields such as
            // "procedurecollectionralbedor" are skipped. An id that won't parse becomes 0 and is
            // still kept in the list.
            IEnumerable<string> allTags = TagSplit(desc)?.Where(t => t != "" && t.Contains("+"));
            return allTags?.Select(i => { int.TryParse(i.Split('+')[1], out int id); return id; }).ToList();
        }
        private static long GetTicksFromTable(Word::Table t)
        {
            if (IsNull(t))
                return 0;
            var tickList = GetTicksFromTableCollection(t.Descr);
            // Takes the ticks of the first "<ticks>+<id>" assignment in Descr, or 0 if there is
            // none.
            long ticks = tickList != null && tickList.Count > 0 ? tickList[0] : 0;
            return ticks;
        }

        internal static List<long> GetTicksFromTableCollection(string desc)
        {
            if (IsNull(desc))
                return null;
            // Reads the same assignments as GetIdsFromTableDesc but keeps the ticks side, so
            // "x:100+5:200+7" gives [100, 200] in the same order as the ids.
            IEnumerable<string> allTags = TagSplit(desc)?.Where(t => t != "" && t.Contains("+"));
            return allTags?.Select(i => { long.TryParse(i.Split('+')[0], out long id); return id; }).ToList();
        }

        private static long GetTickFromAssignID(string id)
        {
            // Without a '+' the whole string is parsed as the ticks, and a failed parse gives 0.
            if (id == null)
                return 0;
            long.TryParse(id.Split('+')[0], out long tick);
            return tick;
        }
        private static int GetIdFromAssignID(string id)
        {
            // Expects a '+' in the string; without one, reading the second part throws
            // IndexOutOfRangeException. The value is parsed as long and then cast to int.
            if (id == null)
                return 0;
            long.TryParse(id.Split('+')[1], out long newId);
            return (int)newId;
        }
        #endregion

        #region CC Check
        /// <summary>
        /// Plain substring checks on the whole tag. Each collection marker differs from its
        /// single-item marker (for example "runcollectionralbedor" does not contain "runralbedor"),
        /// so the single and collection tests do not overlap.
        /// </summary>
        internal static bool IsProcedure(string tag)
        {
            return !IsNull(tag) && tag.Contains("procedureralbedor");
        }
        internal static bool IsRun(string tag)
        {
            return !IsNull(tag) && tag.Contains("runralbedor");
        }
        internal static bool IsStep(string tag)
        {
            return !IsNull(tag) && tag.Contains("stepralbedor");
        }
        internal static bool IsProcedures(string tag)
        {
            return !IsNull(tag) && tag.Contains("procedurecollectionralbedor");
        }
        internal static bool IsRuns(string tag)
        {
            return !IsNull(tag) && tag.Contains("runcollectionralbedor");
        }
        internal static bool IsSteps(string tag)
        {
            return !IsNull(tag) && tag.Contains("stepcollectionralbedor");
        }
        #endregion

        #region ContentControl Operations
        private static bool ContentControlHasText(ContentControl cc)
        {
            // A control holding only the zero-width placeholder counts as having no text, just
            // like an empty one.
            string text = cc.Range.Text;
            return !string.IsNullOrEmpty(text) && text.Length > 0 && text != Zero_Width_Char;
        }

        private static ContentControl FindChildSepratorCC(List<ContentControl> childCCs, string field, int id)
        {
            // Field names compare case-insensitively here. Every control checked before the match
            // must have a tag with at least three fields, or GetFieldFromTag throws.
            return childCCs.Find(c => GetFieldFromTag(c.Tag).ToLower() == field.ToLower() && IsSeparatorCC(c.Tag) && GetIdFromChildTag(c.Tag) == id);
        }
        private static List<ContentControl> GetChildContentControls(ContentControl parent)
        {
            List<ContentControl> childCCs = new List<ContentControl>();
            // Collects every content control Word reports in the parent's range into a list so the
            // Find helpers can search it with predicates.
            foreach (ContentControl item in parent.Range.ContentControls)
                childCCs.Add(item);
            return childCCs;
        }
        private static List<ContentControl> FindCCsWithId(List<ContentControl> childCCs, int id)
        {
            // Matches on field 3 alone, so the value control and the separator of an item both
            // come back. Each tag checked needs four fields, or GetIdFromChildTag throws.
            return childCCs.FindAll(c => GetIdFromChildTag(c.Tag) == id);
        }
        private static ContentControl FindChildCC(List<ContentControl> childCCs, string field, int id)
        {
            // Same lookup as FindChildSepratorCC but limited to value controls, so one field and
            // one id give at most the first matching value control.
            return childCCs.Find(c => GetFieldFromTag(c.Tag).ToLower() == field.ToLower() && IsChildContentControl(c.Tag) && GetIdFromChildTag(c.Tag) == id);
        }
        private static List<ContentControl> GetAllSameChildCC(List<ContentControl> childCCs, string keyWord)
        {
            List<ContentControl> ccs = new List<ContentControl>();
            // Unlike FindChildCC, the field name compare here is case-sensitive.
            return childCCs.FindAll(cc => GetFieldFromTag(cc.Tag) == keyWord && IsChildContentControl(cc.Tag));
        }
        private static List<ContentControl> GetAllSameSepCC(List<ContentControl> childCCs, string keyWord)
        {
            List<ContentControl> ccs = new List<ContentControl>();
            return childCCs.FindAll(cc => GetFieldFromTag(cc.Tag) == keyWord && IsSeparatorCC(cc.Tag));
        }
        private static void AddTextToCC(List<ContentControl> childCCs, Microsoft.Office.Interop.Word.ContentControl cc, string data, DateTime updated, int id, string keyWord)
        {
            // The tag is rewritten with the new update time after the text is written, so later
            // reads of field 1 see when this value last changed.
            cc.Range.Text = data;
            cc.Tag = GetChildCCTag(updated, keyWord, id);
            var sepratorCC = FindChildSepratorCC(childCCs, keyWord, id);
            // The separator is filled only for real text. Empty data or the bare placeholder
            // leaves the separator as it was, so no line break is added for an item with nothing
            // to show.
            if (sepratorCC != null && data.Length > 0 && string.Compare(data, Zero_Width_Char) != 0)
            {
                // The separator gets the placeholder plus a manual line break, which puts the next
                // item on its own line; its tag is then rebuilt from the data.
                sepratorCC.Range.Text = Zero_Width_Char;
                sepratorCC.Range.Text += Tab_Vertical;
                sepratorCC.Tag = GetSeperatorCCTag(data, keyWord, id);
            }
        }
        private static void RemoveTextFromCC(List<ContentControl> childCCs, Microsoft.Office.Interop.Word.ContentControl cc, DateTime updated, int id, string keyWord)
        {
            // The value is set to the placeholder instead of an empty string, matching what
            // ContentControlHasText treats as empty.
            cc.Range.Text = Zero_Width_Char;
            cc.Tag = GetChildCCTag(updated, keyWord, id);
            var sepratorCC = FindChildSepratorCC(childCCs, keyWord, id);
            if (sepratorCC != null)
            {
                // Without the vertical tab, a cleared item no longer starts a new line after it.
                sepratorCC.Range.Text = Zero_Width_Char;
                sepratorCC.Tag = GetSeperatorCCTag(Zero_Width_Char, keyWord, id);
            }
        }
        private static void RemoveAllListField(List<ContentControl> childCCs)
        {
            foreach (ContentControl childCC in childCCs){
                // Controls that are already empty or hold only the placeholder are left as they
                // are, tags included.
                if (childCC.Range.Text != "" && childCC.Range.Text != "\u200B"){
                    childCC.Range.Text = Zero_Width_Char;
                    if (IsSeparatorCC(childCC.Tag)){
                        var tempTag = childCC.Tag.Split(TagSepratorChar);
                        // Only separators get field 0 of their tag reset to "0"; value controls
                        // keep their tags as they were.
                        tempTag[0] = "0";
                        childCC.Tag = string.Join(TagSeprator, tempTag);
                    }
                }
            }
        }

        #endregion

        #region Table Operations
        private static bool TableInclude(Word::Table tab, string keyWord)
        {
            // FindColumn returns a 1-based column index or 0, so any positive result means the
            // keyword is in the header row.
            return tab != null && FindColumn(tab, keyWord) > 0;
        }
        private static int FindColumn(Word::Table tab, string keyWord)
        {
            foreach (Cell headerCell in tab.Rows[1].Cells){
                // Word ends each cell's text with "\r\a", which is removed before the
                // case-insensitive compare with the keyword.
                if (headerCell.Range.Text.Replace("\r\a", "").ToLower() == keyWord.ToLower()){
                    return headerCell.ColumnIndex;
                }
            }
            return 0;
        }
        private static int FindColumnOrder(string keyWord, string tag, bool isProcedure, bool isRun, bool isStep)
        {
            var tags = TagSplit(tag);
            // The header is built from the tag's own flags, so the keyword is found only if its
            // include flag is already set. Splitting the tab-terminated header leaves an empty
            // last entry, which can never match a keyword.
            List<string> header = (isProcedure ? GetTableHeaderP(tag) : isRun ? GetTableHeaderR(tag) : isStep ? GetTableHeaderS(tag) : "").Split('\t').ToList();
            var headerIndex = header.FindIndex(key => key.ToLower() == keyWord.ToLower());
            // FindIndex is 0-based and Word columns are 1-based, so a keyword in third place gives
            // 3, and a missing keyword (-1) gives 0.
            return headerIndex + 1;
        }
        private static Word::Column AddColumn(Word::Table table, string tag, string header, string keyWord, bool isProcedure, bool isRun, bool isStep)
        {
            // The position comes from the header text passed in, not from keyWord. For a header
            // order A, B, C where the table has columns A and C, B gives position 2, so the new
            // column goes before C.
            var indexAt = FindColumnOrder(header, tag, isProcedure, isRun, isStep);
            Column column = null;
            // When the position is past the last column, Type.Missing makes Word append the column
            // at the right end.
            if (indexAt > table.Columns.Count){
                object missing = Type.Missing;
                column = table.Columns.Add(ref missing);
            }
            else{
                object beforeCell = table.Columns[indexAt];
                column = table.Columns.Add(ref beforeCell);
            }
            column.Cells[1].Range.Text = header;
            column.Cells[1].Range.Font.Bold = 1;
            // After a column is inserted, the widths are spread again and the header row is bolded
            // so the table still fills the page width.
            FormatTable(table, true);
            return column;
        }

        private static void FormatTable(Word::Table tab, bool makeHeaderBold)
        {
            if (tab != null){
                // DistributeWidth runs only when there are at least two columns; the 100 percent
                // preferred width is set either way.
                if (tab.Columns.Count > 1){
                    tab.Columns.DistributeWidth();
                }
                tab.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                tab.PreferredWidth = 100F;
                if (makeHeaderBold){
                    tab.Rows[1].Range.Font.Bold = 1;
                }
            }
        }
    
        private static void DeleteTableColumn(Word::Table tab, string keyWord)
        {
            // A table with one column is never reduced to none; the user gets a prompt and nothing
            // changes.
            if (tab.Columns.Count == 1){
                RalbedorHelper.ShowPromptMessage("Atleast one field to be selected");
                return;
            }
            int findIndex = FindColumn(tab, keyWord);
            // A keyword that is not in the header row leaves the table as it is.
            if (findIndex > 0){
                tab.Columns[findIndex].Delete();
                if (tab != null && tab.Columns.Count > 0){
                    FormatTable(tab, true);
                }
            }
        }
        #endregion

        private static string GenerateHeader(string tag)
        {
            // The single and collection form of each kind share one header builder; any other tag
            // gives an empty header.
            if (IsRun(tag) || IsRuns(tag))
            {
                return GetTableHeaderR(tag);
            }
            if (IsStep(tag) || IsSteps(tag))
            {
                return GetTableHeaderS(tag);
            }
            if (IsProcedures(tag) || IsProcedure(tag))
            {
                return GetTableHeaderP(tag);
            }
            return "";
        }

        /// <summary>
        /// A single item gives one row that still ends with a tab. Each collection row has its
        /// trailing tab removed and the rows are joined with tabs, so rows "a, tab, b, tab" and "c,
        /// tab, d, tab" give a, b, c, d separated by single tabs with no tab at the end.
        /// </summary>
        private static string GenerateTableBody(string tag, List<string> assignIds)
        {
            if (IsProcedure(tag))
            {
                var tpId = GetIdFromParentTag(tag);
                ProcedureDetail p = RalbedorCacheManager.GetTestprocedure(tpId);
                // A null assignIds skips all recording. Otherwise a kind marker is added, followed
                // by one "ticks+id" entry per item in the same order as the rows.
                if(!IsNull(assignIds))
                {
                    assignIds.Add("procedureralbedor");
                    assignIds.Add(GetIdAssignment(p.updated.Ticks.ToString(), tpId));
                }
                return GetTableBodyP(p, tag);
            }
            else
                if (IsProcedures(tag))
            {
                var tpCollection = RalbedorCacheManager.GetTestprocedures(GetIdFromParentTag(tag));
                if (!IsNull(assignIds))
                {
                    assignIds.Add("procedurecollectionralbedor");
                    tpCollection.Select(p => GetIdAssignment(p.updated.Ticks.ToString(), p.id)).ToList().ForEach(e => assignIds.Add(e));
                }
                // A row with no included fields is an empty string, so LastIndexOf gives -1 and
                // Remove throws ArgumentOutOfRangeException.
                var allRows = tpCollection.Select(p => GetTableBodyP(p, tag)).Select(p => p.Remove(p.LastIndexOf(Tab)));
                return string.Join(Tab, allRows);
            }
                else
            if (IsStep(tag))
            {
                var sid = GetIdFromParentTag(tag);
                TestSteps s = RalbedorCacheManager.GetTestStep(sid);
                if (!IsNull(assignIds))
                {
                    assignIds.Add("stepralbedor");
                    assignIds.Add(GetIdAssignment(s.updated.Ticks.ToString(), sid));
                }
                return GetTableBodyS(s, tag);
            }
                else
            if (IsSteps(tag))
            {
                // The '?.' only guards the procedure lookup. If it is null, the sort below
                // throws.
                var sCollection = RalbedorCacheManager.GetTestprocedure(GetIdFromParentTag(tag))?.steps;
                // Sorted before the assignments are recorded, so that assignment n belongs to row n.
                SortStepIdentifiers(sCollection);
                if (!IsNull(assignIds))
                {
                    assignIds.Add("stepcollectionralbedor");
                    sCollection.Select(p => GetIdAssignment((p.updated.Ticks.ToString()), p.id)).ToList().ForEach(e => assignIds.Add(e));
                }
                var allRows = sCollection.Select(p => GetTableBodyS(p, tag)).Select(p => p.Remove(p.LastIndexOf(Tab)));
                return string.Join(Tab, allRows);
            }
                else
            if (IsRun(tag))
            {
                var rid = GetIdFromParentTag(tag);
                TestRuns r = RalbedorCacheManager.GetTestRun(rid);
                if (!IsNull(assignIds))
                {
                    assignIds.Add("runralbedor");
                    assignIds.Add(GetIdAssignment(r.updated.Ticks.ToString(), rid));
                }
                return GetTableBodyR(r, tag);
            }
            if (IsRuns(tag))
            {
                // There is no null check on the procedure here, so an id the cache cannot resolve
                // throws NullReferenceException.
                var rCollection = RalbedorCacheManager.GetTestprocedure(GetIdFromParentTag(tag)).runs;
                if (!IsNull(assignIds))
                {
                    assignIds.Add("runcollectionralbedor");
                    rCollection.Select(p => GetIdAssignment((p.updated.Ticks.ToString()), p.id)).ToList().ForEach(e => assignIds.Add(e));
                }
                var allRows = rCollection.Select(p => GetTableBodyR(p, tag)).Select(p => p.Remove(p.LastIndexOf(Tab)));
                return string.Join(Tab, allRows);
            }
            return "";
        }

        /// <summary>
        /// Identifiers compare part by part as integers, so "1.2" sorts before "1.10" because 2
        /// minus 10 is negative. When one identifier is a prefix of the other, the shorter sorts
        /// first: "1.2" comes before "1.2.1". A part that is not an integer makes int.Parse throw
        /// FormatException. The list is sorted in place.
        /// </summary>
        private static void SortStepIdentifiers(List<TestSteps> testStepCollection)
        {
            testStepCollection.Sort(new Comparison<TestSteps>((x, y) =>
            {
                int resultSortValue = 0;
                List<int> tempXinput = x.testIdentifier.Split(".".ToCharArray()).ToList().Select(z => int.Parse(z)).ToList();
                List<int> tempYinput = y.testIdentifier.Split(".".ToCharArray()).ToList().Select(z => int.Parse(z)).ToList();
                for (int i = 0; i < Math.Max(tempXinput.Count, tempYinput.Count); i++)
                {
                    if (tempXinput.Count - 1 < i)
                    {
                        resultSortValue = -1;
                        return resultSortValue;
                    }
                    if (tempYinput.Count - 1 < i)
                    {
                        resultSortValue = 1;
                        return resultSortValue;
                    }
                    resultSortValue = tempXinput[i] - tempYinput[i];
                    if (resultSortValue != 0) { return resultSortValue; }
                }
                return resultSortValue;
            }));
        }

        /// <summary>
        /// Cells are added in the same order as GetTableHeaderP and each is followed by a tab, so a
        /// row has exactly one cell per header entry.
        /// </summary>
        private static string GetTableBodyP(ProcedureDetail procedure, string tag)
        {
            string dataRow = "";
            if (IncludeIdentifierP(tag))
                dataRow += GetIdentifierP(procedure, true) + Tab;
            if (IncludeDescriptionP(tag))
                dataRow += GetDescriptionP(procedure, true) + Tab;
            if (IncludeUUTP(tag))
                dataRow += GetUUTP(procedure, true) + Tab;
            if (IncludeStepsP(tag))
                dataRow += GetStepCountP(procedure, true) + Tab;
            if (IncludeRunsP(tag))
                dataRow += GetRunCountP(procedure, true) + Tab;
            if (IncludeCreatorP(tag))
                dataRow += GetCreatorP(procedure, true) + Tab;
            if (IncludeTagsP(tag))
                dataRow += GetTagsP(procedure, true) + Tab;
            return dataRow;
        }
        private static string GetTableBodyS(TestSteps step, string tag)
        {
            string dataRow = "";
            if (IncludeTestIdentifierS(tag))
                dataRow += GetTestIdentifierS(step, true) + Tab;
            if (IncludeStepIdentifierS(tag))
                dataRow += GetStepIdentifierS(step, true) + Tab;
            if (IncludeTitleS(tag))
                dataRow += GetTitleS(step, true) + Tab;
            if (IncludeDetailsS(tag))
                dataRow += GetDetailsS(step, true) + Tab;
            if (IncludeRequirementsS(tag))
                dataRow += GetRequirementsS(step, true) + Tab;
            if (IncludeSubStepsS(tag))
                dataRow += GetSubStepS(step, true) + Tab;
            if (IncludeAttachmentsS(tag))
                dataRow += GetAttachmentsS(step, true) + Tab;
            if (IncludeStepTagsS(tag))
                dataRow += GetTagsS(step, true) + Tab;
            if (IncludeCreatedS(tag))
                dataRow += GetCreatedS(step, true) + Tab;
            if (IncludeUpdatedS(tag))
                dataRow += GetUpdatedS(step, true) + Tab;
            return dataRow;
        }
        private static string GetTableBodyR(TestRuns run, string tag)
        {
            string dataRow = "";
            if (IncludeNameR(tag))
                dataRow += GetNameR(run, true) + Tab;
            if (IncludeUUTR(tag))
                dataRow += GetUUTR(run, true) + Tab;
            if (IncludeTestIdentifierR(tag))
                dataRow += GetTestProcedureIdentifierR(run, true) + Tab;
            if (IncludeStepIdentifierR(tag))
                dataRow += GetStepIdentifierR(run, true) + Tab;
            if (IncludeTesterR(tag))
                dataRow += GetTesterR(run, true) + Tab;
            if (IncludeApproverR(tag))
                dataRow += GetApproverR(run, true) + Tab;
            if (IncludeRequirementsR(tag))
                dataRow += GetRequirementsR(run, true) + Tab;
            if (IncludeStatusR(tag))
                dataRow += GetStatusR(run, true) + Tab;
            if (IncludeNotesR(tag))
                dataRow += GetNotesR(run, true) + Tab;
            if (IncludeAttachmentsR(tag))
                dataRow += GetAttachmentsR(run, true) + Tab;
            if (IncludeRunStatusR(tag))
                dataRow += GetApprovedStatusR(run, true) + Tab;
            if (IncludeTagsR(tag))
                dataRow += GetTagsR(run, true) + Tab;
            return dataRow;
        }

        /// <summary>
        /// Procedure include flags sit at fields 6 to 12 of the tag, in the same order the
        /// procedure header lists them: identifier at 6 through tags at 12.
        /// </summary>
        public static bool IncludeTagsP(string tag) { return tag != null && ConvertToBool(TagSplit(tag)[12]); }
        public static bool IncludeCreatorP(string tag) { return tag != null && ConvertToBool(TagSplit(tag)[11]); }
        public static bool IncludeRunsP(string tag) { return tag != null && ConvertToBool(TagSplit(tag)[10]); }
        public static bool IncludeStepsP(string tag) { return tag != null && ConvertToBool(TagSplit(tag)[9]); }
        public static bool IncludeUUTP(string tag) { return tag != null && ConvertToBool(TagSplit(tag)[8]); }
        public static bool IncludeDescriptionP(string tag) { return tag != null && ConvertToBool(TagSplit(tag)[7]); }
        public static bool IncludeIdentifierP(string tag) { return tag != null && ConvertToBool(TagSplit(tag)[6]); }

    #region ProcedureCollectionOperations
    /// <summary>
    /// Inserts the procedures one after another, each starting from the range the previous insert
    /// returned. The shared firstOnward flag is false for the first insert and true for each later
    /// one, and it is reset to false after the loop. Then one rich text control is added from the
    /// original selection start to one character past the last range and given a
    /// procedure-collection tag. The project id is read before any insertion.
    /// </summary>
    private static void InsertProcedureCollection(List<ProcedureDetail> testProcedureCollection)
        {
            Word::Range range = selection.Range;
            int projectID = RalbedorHelper.CurrentProject.ProjectID;
            int start = range.Start;
            foreach (ProcedureDetail p in testProcedureCollection)
            {
                range = InsertIndividualProcedure(range, p, false);
                firstOnward = true;
            }
            firstOnward = false;
            int end = range.End +1;
            Word.ContentControl CC_Parent = activeDoc.ContentControls.Add(Word::WdContentControlType.wdContentControlRichText, activeDoc.Range(start, end));
            CC_Parent.Tag = GetProcedureTag(true, projectID, true, false, false, -1, true, true, false, true, true, false, false);
        }
        #endregion
    }
}
