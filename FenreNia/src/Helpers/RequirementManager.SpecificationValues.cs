/*
 * Builds and refreshes the requirement fields shown inside a Word content control for a list of
 * requirement ids. The *ValueS methods read each requirement from RalbedorCacheManager and return
 * a RequirementUpdateInfo holding three parallel tab-terminated strings: values, update ticks and
 * ids. AddColumnToVeriTableForSpecification splits those strings to fill one table column from row
 * 2 down. SpecificationListChecked, the only public method, removes old tables. It then refreshes
 * or creates a child content control for each field the tag asks for, and finally blanks the
 * trailing separator. VerificationsTableHandlerSpecification keeps a verification table's rows in
 * step with its Descr string, while UpdateVeriTable and UpdateReqVeriTable write per-field text
 * into a single row.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralbedor.DataAccess.Domain;
using Range = Microsoft.Office.Interop.Word.Range;
using Row = Microsoft.Office.Interop.Word.Row;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        /// <summary>
        /// Looks up each id in RalbedorCacheManager and appends the requirement's tags text, its
        /// updated ticks and its id, each followed by a tab, so the three strings stay parallel.
        /// Ids that are not in the cache are skipped in all three. Example: ids [5, 9] with 9 not
        /// cached give requirementIds "5\t" and one entry each in data and updates; an empty list
        /// gives three empty strings.
        /// </summary>
        private static RequirementUpdateInfo GetTagsValueS(List<int> reqIds, string separator)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates += req.updated.Ticks.ToString() + "\t";
                    data += GetTagsValue(req, true, "") + "\t";
                    requirementIds += $"{reqId}\t";
                }
            }

            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }
        /// <summary>
        /// Same per-id loop as GetTagsValueS, but each data entry is the requirement's last-updated
        /// value.
        /// </summary>
        private static RequirementUpdateInfo GetLastUpdatedValueS(List<int> reqIds, string separator)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates += req.updated.Ticks.ToString() + "\t";
                    data += GetLastUpdatedValue(req, true, "") + "\t";
                    requirementIds += $"{reqId}\t";
                }
            }

            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }
        /// <summary>
        /// Same per-id loop as GetTagsValueS, but each data entry is the requirement's section
        /// value.
        /// </summary>
        private static RequirementUpdateInfo GetSectionValueS(List<int> reqIds, string separator)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates += req.updated.Ticks.ToString() + "\t";
                    data += GetSectionValue(req, true, "") + "\t";
                    requirementIds += $"{reqId}\t";
                }
            }

            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }
        /// <summary>
        /// Same per-id loop as GetTagsValueS, but each data entry is the requirement's created
        /// value.
        /// </summary>
        private static RequirementUpdateInfo GetCreatedValueS(List<int> reqIds, string separator)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates = updates + req.updated.Ticks.ToString() + "\t";
                    data = data + GetCreatedValue(req, true, "") + "\t";
                    requirementIds += $"{reqId}\t";
                }
            }

            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }

        /// <summary>
        /// Adds one column through AddColumn, then writes one value per data row, top to bottom, in
        /// the order the ids were listed.
        /// </summary>
        private static void AddColumnToVeriTableForSpecification(Table table, Document document, string tag, string header, RequirementUpdateInfo requirementUpdateInfo, string keyWord)
        {
            Column column = AddColumn(table, tag, header, keyWord, true, true);

            // The last split piece is the empty string after the final tab, so it is dropped:
            // "a\tb\t" splits to ["a","b",""] and becomes ["a","b"]. An empty data string splits
            // to [""], becomes empty, and no cell is written.
            string[] values = requirementUpdateInfo.data.Split('\t').Reverse().Skip(1).Reverse().ToArray(); //Spliting the string 
            // updates keeps its trailing empty piece. For the plain per-id loops above it
            // therefore has one more element than values, and updates[counter - 2] stays in range.
            string[] updates = requirementUpdateInfo.updates.Split('\t'); //Spliting the string 
            var reqIds = requirementUpdateInfo.requirementIds.Split('\t');
            // Row 1 of the table is the header, so the data rows start at index 2. This means
            // updates[counter - 2] lines up with values[counter - 2].
            int counter = 2;
            foreach (var item in values)
            {
                // Cells are addressed as Rows.Count grows. If values has more items than the column
                // has rows below the header, the COM call throws.
                column.Cells[counter].Range.Text = item ?? "";
                var update = updates[counter - 2];
                var cell = column.Cells[counter];
                counter = counter + 1;
            }
        }
        /// <summary>
        /// Appends "," to a non-empty value, then the separator char. "Yes" with '\t' gives
        /// "Yes,\t", while "" gives just "\t", so an empty field still takes one tab-separated
        /// slot.
        /// </summary>
        static string PutComma(string value, char seprator)
        {
            if (value.Length > 0)
            {
                value += ",";
            }
            return value + seprator.ToString();
        }
        /// <summary>
        /// Strips trailing commas and any whitespace after them, one comma per loop pass, and maps
        /// null to "". Example: "a, b, , " trims to "a, b, ,", drops that comma to "a, b, ", and
        /// the next pass trims and drops again to give "a, b". Text with no trailing comma comes
        /// back unchanged, trailing whitespace included.
        /// </summary>
        static string RemoveCommaFromEnd(string data)
        {
            if (data == null)
            {
                return "";
            }
            while (data.EndsWith(",") || data.EndsWith(", "))
            {
                // TrimEnd is needed for the ", " case. Otherwise the space stays behind the comma
                // and EndsWith(",") fails, so the comma would never be removed.
                data = data.TrimEnd();
                if (data.EndsWith(","))
                {
                    data = data.Remove(data.LastIndexOf(","));
                }
            }
            return data ?? "";
        }

        /// <summary>
        /// Removes a trailing newline, optionally followed by a comma, that sits just before the
        /// final separator, and keeps the separator. With seprator "\t", "A\nB\n,\t" loses
        /// everything from its last "\n" and becomes "A\nB\t". The loop repeats for stacked breaks,
        /// so "A\n\n\t" becomes "A\n\t" and then "A\t".
        /// </summary>
        static string RemoveNewLineFromEnd(string data, string seprator)
        {
            if (data == null)
            {
                return "";
            }
            if (data != null)
            {
                while (data.EndsWith("\n" + seprator) || data.EndsWith("\n," + seprator))
                {
                    // As long as the separator has no "\n" of its own, the last "\n" is the one
                    // right before the separator or ",separator". Only that tail is cut.
                    var lastIndex = data.LastIndexOf("\n");
                    data = data.Remove(lastIndex) + seprator;
                }
            }
            return data ?? "";
        }

        /// <summary>
        /// For each requirement, the methods text is requested with "\n" between entries, and
        /// PutComma then adds "," and a tab. A tab marks the end of each requirement's entry
        /// because newlines already occur inside one entry.
        /// </summary>
        private static RequirementUpdateInfo GetMethodsValueS(List<int> reqIds, string tag, string seprator = " ")
        {
            String data = "", updates = "", requirementIds = "";
            char tagS = '\t';// seperating tags by \t because of \n used for newline
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates = updates + req.updated.Ticks.ToString() + tagS;
                    data += PutComma(GetMethodsValue(req, tag, "\n").data, tagS);
                    // This runs on the whole accumulated string after every append. A value ending
                    // in "\n" therefore loses that break together with the comma PutComma just
                    // added: "M1\nM2\n,\t" becomes "M1\nM2\t".
                    data = RemoveNewLineFromEnd(data, tagS.ToString());
                    requirementIds += $"{reqId}\t";
                }
            }
            // Cuts from the last comma in the whole string and puts back one tab, so only the
            // final comma goes: "a,\tb,\t" becomes "a,\tb\t". Anything after that comma is cut as
            // well, so "a,\t\t" becomes "a\t".
            if (data.Contains(","))
            {
                data = data.Remove(data.LastIndexOf(",")) + tagS;
            }

            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }
        /// <summary>
        /// Same shape as GetMethodsValueS, but the component text is joined by ", " with true
        /// passed to the bracket helper. Here the last-comma cut and RemoveNewLineFromEnd each run
        /// once, after the loop, in that order.
        /// </summary>
        private static RequirementUpdateInfo GetComponentsValueS(List<int> reqIds, string tag)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates = updates + req.updated.Ticks.ToString() + "\t";
                    data += PutComma(GetComponentsValueWithSquareBrackets(req, tag, ", ", true).data, '\t');
                    requirementIds += $"{reqId}\t";
                }
            }
            // Only the final comma in the whole string is replaced by a tab, as in
            // GetMethodsValueS.
            if (data.Contains(","))
            {
                data = data.Remove(data.LastIndexOf(",")) + '\t';
            }
            data = RemoveNewLineFromEnd(data, '\t'.ToString());
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds }; ;
        }
        /// <summary>
        /// Same as GetComponentsValueS for closeout text, except that the helper gets an empty
        /// separator and no fourth argument.
        /// </summary>
        private static RequirementUpdateInfo GetCloseoutValueS(List<int> reqIds, string tag)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates = updates + req.updated.Ticks.ToString() + "\t";
                    data += PutComma(GetCloseoutValueWithSquareBrackets(req, tag, "").data, '\t');
                    requirementIds += $"{reqId}\t";
                }
            }
            if (data.Contains(","))
            {
                data = data.Remove(data.LastIndexOf(",")) + '\t';
            }
            data = RemoveNewLineFromEnd(data, '\t'.ToString());
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }
        /// <summary>
        /// Same as GetComponentsValueS, using the status text of each requirement.
        /// </summary>
        private static RequirementUpdateInfo GetStatusValueS(List<int> reqIds, string tag)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates = updates + req.updated.Ticks.ToString() + "\t";
                    data += PutComma(GetStatusValueWithSquareBrackets(req, tag, ", ", true).data, '\t');
                    requirementIds += $"{reqId}\t";
                }
            }
            if (data.Contains(","))
            {
                data = data.Remove(data.LastIndexOf(",")) + '\t';
            }
            data = RemoveNewLineFromEnd(data, '\t'.ToString());
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }
        /// <summary>
        /// Same as GetComponentsValueS, using the compliance text of each requirement.
        /// </summary>
        private static RequirementUpdateInfo GetComplianceValueS(List<int> reqIds, string tag)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates = updates + req.updated.Ticks.ToString() + "\t";
                    data += PutComma(GetComplianceValueWithSquareBrackets(req, tag, ", ", true).data, '\t');
                    requirementIds += $"{reqId}\t";
                }
            }
            if (data.Contains(","))
            {
                data = data.Remove(data.LastIndexOf(",")) + '\t';
            }
            data = RemoveNewLineFromEnd(data, '\t'.ToString());
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }

        /// <summary>
        /// Same as GetComponentsValueS, using the verification comment text of each requirement.
        /// </summary>
        private static RequirementUpdateInfo GetVeriCommentValueS(List<int> reqIds, string tag)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates = updates + req.updated.Ticks.ToString() + "\t";
                    data += PutComma(GetVeriCommentValueWithSquareBrackets(req, tag, ", ", true).data, '\t');
                    requirementIds += $"{reqId}\t";
                }
            }
            if (data.Contains(","))
            {
                data = data.Remove(data.LastIndexOf(",")) + '\t';
            }
            data = RemoveNewLineFromEnd(data, '\t'.ToString());
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }
        /// <summary>
        /// Same as GetComponentsValueS, using the compliance comment text of each requirement.
        /// </summary>
        private static RequirementUpdateInfo GetComplianceCmntValueS(List<int> reqIds, string tag)
        {
            String data = "", updates = "", requirementIds = "";
            foreach (int reqId in reqIds)
            {
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req != null)
                {
                    updates = updates + req.updated.Ticks.ToString() + "\t";
                    data += PutComma(GetComplianceCmtValueWithSquareBrackets(req, tag, ", ", true).data, '\t');
                    requirementIds += $"{reqId}\t";
                }
            }
            if (data.Contains(","))
            {
                data = data.Remove(data.LastIndexOf(",")) + '\t';
            }
            data = RemoveNewLineFromEnd(data, '\t'.ToString());
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = requirementIds };
        }

        /// <summary>
        /// Syncs the verification table rows with reqIds. It deletes rows for requirements that are
        /// no longer listed, refreshes stale rows, and appends missing ones. Descr holds one
        /// ':'-separated tick/id entry per row, and entry N maps to row N, with entry 0 kept for
        /// the header row.
        /// </summary>
        private static void VerificationsTableHandlerSpecification(Table tabVerifications, Document document, List<int> reqIds, string separator, string tag)
        {
            // Collects the ids of rows that stay in the table. After the loop they show which
            // reqIds still need a new row.
            List<int> rowReqs = new List<int>();
            // The rows are copied to a list first because rows are deleted inside the loop.
            foreach (Row r in tabVerifications.Rows.Cast<Row>().ToList())
            {
                // Row 1 is the header and has no requirement entry to check.
                if (r.Index != 1)
                {
                    // Descr is re-split for every row because a deletion earlier in the loop
                    // removes one of its segments. descrs[r.Index] must be the entry of the
                    // current row.
                    string[] descrs = tabVerifications.Descr.Split((":").ToCharArray());
                    long rowTicks = GetTickFromID(descrs[r.Index]);
                    int rId = GetReqIdFromID(descrs[r.Index]);
                    // A row whose requirement is no longer in reqIds loses both its Descr segment
                    // and the row itself. The segment at the same index is removed so that later
                    // entries still line up with later rows.
                    if (!reqIds.Contains(rId))
                    {
                        List<string> segments = tabVerifications.Descr.Split((":").ToCharArray()).ToList();
                        segments.RemoveAt(r.Index);
                        tabVerifications.Descr = String.Join(":", segments);
                        r.Delete();
                    }
                    else
                    {
                        rowReqs.Add(rId);
                        var req = RalbedorCacheManager.GetRequirement(rId);
                        // Rewrites the row in two cases: when the cached requirement is newer than
                        // the ticks recorded in Descr and Refresh_clicked is set, or whenever
                        // TimeStamp_clicked is set. Example: stored 100 and cached 150 with
                        // Refresh_clicked gives an update; stored 150 and cached 150 leaves the
                        // row alone unless TimeStamp_clicked is set. A null req makes the tick
                        // comparison false.
                        if (((req?.updated.Ticks) > rowTicks && RalbedorHelper.Refresh_clicked) || RalbedorHelper.TimeStamp_clicked)
                        {
                            UpdateVeriTable(tabVerifications, r, req, tag);
                            // The stored entry is replaced with one carrying the current ticks, so
                            // the same row does not count as stale on the next sync.
                            tabVerifications.Descr = tabVerifications.Descr.Replace(descrs[r.Index], GetIdAssignment((req.updated.Ticks).ToString(), req.id));
                        }
                    }
                }
            }
            // Rows.Count - 1 leaves out the header. Example: a header plus two rows against three
            // reqIds gives 2 != 3, so the one id not in rowReqs gets a new row.
            if (tabVerifications.Rows.Count - 1 != reqIds.Count)
            {
                foreach (int r in reqIds.Where(x => !rowReqs.Contains(x)))
                {
                    var req = RalbedorCacheManager.GetRequirement(r);
                    // Rows.Add appends at the bottom, and the new Descr entry is appended at the
                    // end, keeping entry N matched to row N.
                    Row row = tabVerifications.Rows.Add();
                    UpdateVeriTable(tabVerifications, row, req, tag);
                    tabVerifications.Descr = tabVerifications.Descr + ":" + GetIdAssignment((req.updated.Ticks).ToString(), req.id);
                }
            }
        }

        /// <summary>
        /// For each verification field the tag asks for and the table has a column for, fetches the
        /// requirement's value joined by ", ". It drops the text from the last ", " onward and
        /// writes the rest into that column's cell in row r. Example: "Test, Analysis, " becomes
        /// "Test, Analysis". Each value must contain ", ", because LastIndexOf otherwise returns -1
        /// and String.Remove throws on a negative index.
        /// </summary>
        private static void UpdateVeriTable(Table tabVerifications, Row r, Ralbedor.DataAccess.Domain.Requirements requirement, string tag)
        {
            if (IncludeMethods(tag) && TableInclude(methodsKW, tabVerifications))
            {
                var clmnIndex = FindColumn(methodsKW, tabVerifications);
                var upt = GetMethodsValue(requirement, tag, ", ");
                String data = upt.data;
                data = data.Remove(data.LastIndexOf(", "));
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = data;
            }
            if (IncludeComponents(tag) && TableInclude(cmptKW, tabVerifications))
            {
                var clmnIndex = FindColumn(cmptKW, tabVerifications);
                var upt = GetComponentsValue(requirement, tag, ", ");
                String data = upt.data;
                data = data.Remove(data.LastIndexOf(", "));
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = data;
            }
            if (IncludeCloseOut(tag) && TableInclude(closeoutKW, tabVerifications))
            {
                var clmnIndex = FindColumn(closeoutKW, tabVerifications);
                var upt = GetCloseoutValue(requirement, tag, ", ");
                String data = upt.data;
                data = data.Remove(data.LastIndexOf(", "));
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = data;
            }
            if (IncludeStatus(tag) && TableInclude(statusKW, tabVerifications))
            {
                var clmnIndex = FindColumn(statusKW, tabVerifications);
                var upt = GetStatusValue(requirement, tag, ", ");
                String data = upt.data;
                data = data.Remove(data.LastIndexOf(", "));
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = data;
            }
            if (IncludeVeriComment(tag) && TableInclude(veri_commentKW, tabVerifications))
            {
                var clmnIndex = FindColumn(veri_commentKW, tabVerifications);
                var upt = GetVeriCommentValue(requirement, tag, ", ");
                String data = upt.data;
                data = data.Remove(data.LastIndexOf(", "));
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = data;
            }
            if (IncludeCompliance(tag) && TableInclude(complianceKW, tabVerifications))
            {
                var clmnIndex = FindColumn(complianceKW, tabVerifications);
                var upt = GetComplianceValue(requirement, tag, ", ");
                String data = upt.data;
                data = data.Remove(data.LastIndexOf(", "));
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = data;
            }
            if (IncludeComplianceCmnt(tag) && TableInclude(compliance_commentKW, tabVerifications))
            {
                var clmnIndex = FindColumn(compliance_commentKW, tabVerifications);
                var upt = GetComplianceCmntValue(requirement, tag, ", ");
                String data = upt.data;
                data = data.Remove(data.LastIndexOf(", "));
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = data;
            }
        }

        /// <summary>
        /// Same field-by-field pattern as UpdateVeriTable, but the source is one
        /// VerificationMethod. Each cell gets the helper's Values text as returned, built with " "
        /// as separator and with no trailing cut.
        /// </summary>
        private static void UpdateReqVeriTable(Table tabVerifications, Row r, Ralbedor.DataAccess.Domain.VerificationMethod veri, string tag)
        {

            if (IncludeMethods(tag) && TableInclude(methodsKW, tabVerifications))
            {
                var clmnIndex = FindColumn(methodsKW, tabVerifications);
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = GetUpdateMethodsValue(veri, tag, " ").Values;
            }
            if (IncludeComponents(tag) && TableInclude(cmptKW, tabVerifications))
            {
                var clmnIndex = FindColumn(cmptKW, tabVerifications);
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = GetUpdateComponentsValue(veri, tag, " ").Values;
            }
            if (IncludeCloseOut(tag) && TableInclude(closeoutKW, tabVerifications))
            {
                var clmnIndex = FindColumn(closeoutKW, tabVerifications);
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = GetUpdateCloseoutValue(veri, tag, " ").Values;
            }
            if (IncludeStatus(tag) && TableInclude(statusKW, tabVerifications))
            {
                var clmnIndex = FindColumn(statusKW, tabVerifications);
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = GetUpdateStatusValue(veri, tag, " ").Values;
            }
            if (IncludeVeriComment(tag) && TableInclude(veri_commentKW, tabVerifications))
            {
                var clmnIndex = FindColumn(veri_commentKW, tabVerifications);
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = GetUpdateVeriCommentValue(veri, tag, " ").Values;
            }
            if (IncludeCompliance(tag) && TableInclude(complianceKW, tabVerifications))
            {
                var clmnIndex = FindColumn(complianceKW, tabVerifications);
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = GetUpdateComplianceValue(veri, tag, " ").Values;
            }
            if (IncludeComplianceCmnt(tag) && TableInclude(compliance_commentKW, tabVerifications))
            {
                var clmnIndex = FindColumn(compliance_commentKW, tabVerifications);
                tabVerifications.Cell(r.Index, clmnIndex).Range.Text = GetUpdateComplianceCmntValue(veri, tag, " ").Values;
            }
        }
        public static void SpecificationListChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // The tag decides which fields are shown. tagTokens is its ':'-split form, which the
            // header check at the end uses.
            string tag = contentControl.Tag;
            string[] tagTokens = contentControl.Tag.Split(':');
            List<ContentControl> childCCs = GetChildContentControls(contentControl);
            // "\x0B" is Word's manual line break. It is handed to every field helper as the
            // separator between values.
            string separator = "\x0B";
            // format stays 0. It is passed to every helper and is also written into the tag of the
            // last field's control at the end.
            int format = 0;
            Table tableVeri = null;
            // Tables named tableKW or templateKW are deleted with their contents. The verification
            // table is kept and remembered for the clearing step below.
            foreach (Table item in contentControl.Range.Tables)
            {
                if (GetTableName(item) == tableKW || GetTableName(item) == templateKW)
                {
                    item.Range.Delete();
                    item.Delete();
                }
                else if (GetTableName(item) == verification)
                {
                    tableVeri = item;
                }
            }
            // Enumerable.Last throws on an empty list, so the control must already hold at least
            // one child content control.
            var lastChildCC = childCCs.Last();
            if (lastChildCC != null)
            {
                // Everything after the last child control, up to the end of the parent, is cleared
                // only when no verification table was found.
                int start = lastChildCC.Range.End + 1;
                if (tableVeri == null)
                {
                    currentDocument.Range(start, contentControl.Range.End).Text = "";
                }
            }

            // Every field block follows one pattern. If child controls for that field exist, their
            // text is refreshed. Otherwise new ones are created through AddCCInSpecification with
            // the field's callback, display name and keyword.
            if (IncludeIdentifier(tag))
            {
                if (GetAllSameChildCC(childCCs, identifier).Count > 0)
                {
                    AddIdentifierSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    AddCCInSpecification(new CallBack(AddIdentifierCCs), childCCs, tag, format, separator, "Identifier", identifier);
                }
            }
            if (IncludeTitle(tag))
            {
                if (GetAllSameChildCC(childCCs, title).Count > 0)
                {
                    AddTitleSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    // The list is re-read before creating controls because an earlier block may
                    // have created some that the list taken at the start does not hold.
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddTitleCCs), childCCs, tag, format, separator, "Title", title);
                }
            }
            if (IncludeText(tag))
            {
                if (GetAllSameChildCC(childCCs, textKW).Count > 0)
                {
                    AddTextSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddTextCCs), childCCs, tag, format, separator, "Text", textKW);
                }
            }
            if (IncludeRationale(tag))
            {
                if (GetAllSameChildCC(childCCs, rationale).Count > 0)
                {
                    AddRationaleSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddRationaleCCs), childCCs, tag, format, separator, "Rationale", rationale);
                }
            }
            // Images are handled differently. When no image controls exist, InsertImage is called
            // with the parent control and the requirement ids instead of AddCCInSpecification.
            if (IncludeImage(tag))
            {
                if (GetAllSameChildCC(childCCs, image).Count > 0)
                {
                    AddImagesSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    InsertImage(contentControl, reqIds);
                }
            }
            if (IncludeSection(tag))
            {
                if (GetAllSameChildCC(childCCs, section).Count > 0)
                {
                    AddSectionSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddSectionCCs), childCCs, tag, format, separator, "Section", section);
                }
            }
            if (IncludeParents(tag))
            {
                if (GetAllSameChildCC(childCCs, parents).Count > 0)
                {
                    AddParentsSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddParentsCCs), childCCs, tag, format, separator, "Parents", parents);
                }
            }
            if (IncludeChildren(tag))
            {
                if (GetAllSameChildCC(childCCs, children).Count > 0)
                {
                    AddChildrenSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddChildrenCCs), childCCs, tag, format, separator, "Children", children);
                }
            }
            if (IncludeTags(tag))
            {
                if (GetAllSameChildCC(childCCs, tags).Count > 0)
                {
                    AddTagsSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddTagsCCs), childCCs, tag, format, separator, "Tags", tags);
                }
            }
            if (IncludeCreated(tag))
            {
                if (GetAllSameChildCC(childCCs, created).Count > 0)
                {
                    AddCreatedSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddCreatedCCs), childCCs, tag, format, separator, "Created", created);
                }
            }
            if (IncludeUpdate(tag))
            {
                if (GetAllSameChildCC(childCCs, updated).Count > 0)
                {
                    AddUpdatedSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddUpdatedCCs), childCCs, tag, format, separator, "Updated", updated);
                }
            }
            // The methods field is shown for either the full or the abbreviated tag form, and both
            // forms share the same child controls.
            if (IncludeMethods(tag) || IncludeMethodsAbb(tag))
            {
                if (GetAllSameChildCC(childCCs, veriMethodsKw).Count > 0)
                {
                    AddMethodsSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddVeriMethodsCCs), childCCs, tag, format, separator, methodsKW, veriMethodsKw);
                }
            }
            if (IncludeComponents(tag))
            {
                if (GetAllSameChildCC(childCCs, veriCompKw).Count > 0)
                {
                    AddComponentsSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddVeriComponentCCs), childCCs, tag, format, separator, cmptKW, veriCompKw);
                }
            }
            if (IncludeCloseOut(tag))
            {
                if (GetAllSameChildCC(childCCs, veriClosetKw).Count > 0)
                {
                    AddClouseOutSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddVeriCloseoutCCs), childCCs, tag, format, separator, closeoutKW, veriClosetKw);
                }
            }
            if (IncludeStatus(tag))
            {
                if (GetAllSameChildCC(childCCs, veriStatusKw).Count > 0)
                {
                    AddStatusSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddVeriStatusCCs), childCCs, tag, format, separator, statusKW, veriStatusKw);
                }
            }
            if (IncludeVeriComment(tag))
            {
                if (GetAllSameChildCC(childCCs, veriCommentsKw).Count > 0)
                {
                    AddCommentSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddVeriCmtCCs), childCCs, tag, format, separator, veri_commentKW, veriCommentsKw);
                }
            }
            if (IncludeCompliance(tag))
            {
                if (GetAllSameChildCC(childCCs, veriComplianceKw).Count > 0)
                {
                    AddComplianceSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddVeriCompCCs), childCCs, tag, format, separator, complianceKW, veriComplianceKw);
                }
            }
            if (IncludeComplianceCmnt(tag))
            {
                if (GetAllSameChildCC(childCCs, veriComplianceCmtKw).Count > 0)
                {
                    AddComplianceCmtSpecification(childCCs, tag, format, separator);
                }
                else
                {
                    childCCs = GetChildContentControls(contentControl);
                    AddCCInSpecification(new CallBack(AddVeriCompCmtCCs), childCCs, tag, format, separator, compliance_commentKW, veriComplianceCmtKw);
                }
            }

            // The list is re-read once more so this step sees every control created above.
            childCCs = GetChildContentControls(contentControl);
            // The last field control whose text is not the zero-width space marker is the last one
            // actually showing a value.
            var lastCC = childCCs.FindLast(cc => IsChildContentControl(cc.Tag) && cc.Range.Text != "\u200B");
            if (lastCC != null)
            {
                var reqId = GetReqIdFromChildTag(lastCC.Tag);
                var field = GetFieldFromTag(lastCC.Tag);
                var ccSeprator = FindChildSepratorCCForSpeciSection(childCCs, field, reqId);
                if (ccSeprator != null)
                {
                    // Setting that control's separator to the zero-width space leaves no visible
                    // break after the final value.
                    ccSeprator.Range.Text = "\u200B";
                    var cc = FindChildCC(childCCs, field);
                    if (cc != null)
                    {
                        // The tag is ':'-separated and element 3 holds the format. The tag needs
                        // at least four parts, or this assignment throws.
                        var tagParts = cc.Tag.Split(':');
                        tagParts[3] = $"{format}";
                        cc.Tag = String.Join(":", tagParts);
                    }
                }
            }

            // Find returns null when every tab-separated piece is empty, for example when the
            // check returns an empty string.
            var onlyData = CheckSpecificationSectionVerificationHeader(reqIds, tagTokens).Split('\t').ToList().Find(e => e != "");
        }

        /// <summary>
        /// For each identifier control, looks up the requirement by the id in the control's tag and
        /// writes the identifier when it is non-empty. An empty identifier leaves the control as it
        /// was.
        /// </summary>
        private static void AddIdentifierSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            foreach (var identifierCC in GetAllSameChildCC(childCCs, identifier))
            {
                var req = RalbedorCacheManager.GetRequirement(GetReqIdFromChildTag(identifierCC.Tag));
                // req and req.identifier must both be non-null here, because Length is read
                // without a check.
                if (req.identifier.Length > 0)
                {
                    AddTextToCC(childCCs, identifierCC, req.identifier, req, identifier, separator, tag, format, true);
                }
                
                // When the title is also shown and is non-empty, CheckIdentifierTitle gets the
                // identifier and the id. When the title is not shown, a separator after the
                // identifier that contains '-' becomes a line break and is retagged with the
                // zero-width marker.
                if (IncludeTitle(tag))
                {
                    if (req.title?.Length > 0)
                    {
                        CheckIdentifierTitle(childCCs, req.identifier,req.id,true);
                    }
                }
                else
                {
                    var cc = FindChildSepratorCCForSpeciSection(childCCs, identifier, req.id);
                    if (cc != null)
                    {
                        if (cc.Range.Text.Contains('-'))
                        {
                            cc.Range.Text = "\x0B";
                            cc.Tag = GetSeperatorCCTag("\u200B", identifier, req.id);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes "Section: " plus the group name into each section control. Example: a group named
        /// "Power" gives "Section: Power". A null or non-positive group, or a blank group name,
        /// leaves the control untouched.
        /// </summary>
        private static void AddSectionSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            foreach (var sectionCC in GetAllSameChildCC(childCCs, section))
            {
                var req = RalbedorCacheManager.GetRequirement(GetReqIdFromChildTag(sectionCC.Tag));
                if (req.group != null)
                {
                    // Only after the null check above is the cast to int reached, and group ids of
                    // 0 or below count as no section.
                    if (req.group > 0)
                    {
                        var group = RalbedorCacheManager.GetRequirementGroup((int)req.group);
                        if (!string.IsNullOrWhiteSpace(group.name))
                        {
                            string reqSecField = "Section: " + group.name;
                            AddTextToCC(childCCs, sectionCC, reqSecField, req, section, separator, tag, format, true);
                        }
                    }
                }
            }
        }
    }
}
