/*
 * Turns requirement data into text for Word output and inserts tables, images and requirement
 * groups into the active Word document through ranges and content controls. Column choices come
 * from tags split on ':', whose tokens at fixed positions are read as numeric flags, and the
 * heading builders and the verification value builders read the same positions so headings and
 * cells line up. Pipe-table template text is converted into Word tables. Image content controls
 * are filled or, when absent, created next to the neighbouring field in heading order. Group
 * insertion walks child groups before requirements, passing each returned range on to the next
 * insertion, and shares the static firstRequirementOnward flag with set and
 * InsertRequirementsGroup, which both reset it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        #region Methods

        /// <summary>
        /// Splits the content-control tag on ':' and reads positions 6 to 16 as numeric flags,
        /// where any nonzero integer turns a heading on. A non-numeric token throws
        /// FormatException, and a tag with fewer than 17 tokens throws IndexOutOfRangeException.
        /// Every heading is followed by a tab, so a non-empty result ends in a tab. Section is
        /// appended after Image here, unlike GetTableHeads, and InsertImage relies on this order to
        /// find which field sits next to Image.
        /// </summary>
        static string GetCCInsertionHeads(string tag)
        {
            string result = string.Empty;
            string[] tagtokens = tag.Split(new[] { ':' });

            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[7]))) result += string.Format(@"{0}{1}", "Identifier", '\t');

            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[8]))) result += string.Format(@"{0}{1}", "Title", '\t');

            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[9]))) result += string.Format(@"{0}{1}", "Text", '\t');

            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[10]))) result += string.Format(@"{0}{1}", "Rationale", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[11]))) result += string.Format(@"{0}{1}", "Image", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[6]))) result += string.Format(@"{0}{1}", "Section", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[12]))) result += string.Format(@"{0}{1}", "Parents", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[13]))) result += string.Format(@"{0}{1}", "Children", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[14]))) result += string.Format(@"{0}{1}", "Tags", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[15]))) result += string.Format(@"{0}{1}", "Created", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[16]))) result += string.Format(@"{0}{1}", "Updated", '\t');

            // The verification headings come last and are chosen by the Include helpers from the
            // whole tag. Method name and method abbreviation share one methods column, so either
            // flag adds it only once.
            if (IncludeMethods(tag) || IncludeMethodsAbb(tag)) result = result + methodsKW + "\t";
            if (IncludeComponents(tag)) result = result + cmptKW + "\t";
            if (IncludeCloseOut(tag)) result = result + closeoutKW + "\t";
            if (IncludeStatus(tag)) result = result + statusKW + "\t";
            if (IncludeVeriComment(tag)) result = result + veri_commentKW + "\t";
            if (IncludeCompliance(tag)) result = result + complianceKW + "\t";
            if (IncludeComplianceCmnt(tag)) result = result + compliance_commentKW + "\t";

            return result;
        }

        /// <summary>
        /// Uses the same flag positions as GetCCInsertionHeads but takes tokens that are already
        /// split, puts Section first and only for a specification, and adds no verification
        /// headings. Example: tokens 7, 8 and 12 set to 1 with isSpecification false give
        /// Identifier\tTitle\tParents\t.
        /// </summary>
        static string GetTableHeads(string[] tagtokens, bool isSpecification)
        {
            string result = string.Empty;
            if (isSpecification)
            {
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[6]))) result += string.Format(@"{0}{1}", "Section", '\t');
            }
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[7]))) result += string.Format(@"{0}{1}", "Identifier", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[8]))) result += string.Format(@"{0}{1}", "Title", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[9]))) result += string.Format(@"{0}{1}", "Text", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[10]))) result += string.Format(@"{0}{1}", "Rationale", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[11]))) result += string.Format(@"{0}{1}", "Image", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[12]))) result += string.Format(@"{0}{1}", "Parents", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[13]))) result += string.Format(@"{0}{1}", "Children", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[14]))) result += string.Format(@"{0}{1}", "Tags", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[15]))) result += string.Format(@"{0}{1}", "Created", '\t');
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[16]))) result += string.Format(@"{0}{1}", "Updated", '\t');

            return result;
        }

        /// <summary>
        /// Builds one separator-joined run of verification cells for a requirement, returning null
        /// when it has no verification methods. Methods are taken in ascending id order. For each
        /// method, the flags at tokens 17 to 25 (23 is not read) decide which cells it adds, always
        /// in the order method, component, status, close-out, comment, compliance statement,
        /// compliance comment, so a requirement with two methods yields two consecutive runs of the
        /// same columns.
        /// </summary>
        static string GetValuesForVerificationTable(Requirements requirement, string[] tagtokens, string seprator = "\t")
        {
            if (requirement.verification_methods == null || requirement.verification_methods.Count <= 0) return null;

            string data = string.Empty;
            List<ViewModel.ComponentDetail> components = null;

            // The component list is fetched from the cache once, and only when the component flag
            // at token 19 is set; otherwise it stays null and no component names are looked up.
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[19]))) components = RalbedorCacheManager.GetComponent();

            foreach (VerificationMethod verification in requirement.verification_methods.OrderBy(v => v.id).ToList())
            {
                string tmpMethodData = string.Empty;
                string tmpComponentData = string.Empty;
                string tmpStatusData = string.Empty;
                string tmpCloseOutData = string.Empty;
                string tmpCommentData = string.Empty;
                string tmpComplianceStmData = string.Empty;
                string tmpComplianceComData = string.Empty;

                // Token 17 adds the method name and token 18 its abbreviation. With both set the
                // cell reads name - abbr, and with only 18 set it holds just the abbreviation. A
                // null method leaves the cell empty, but the cell is still emitted after the loop.
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[17])) && verification.method != null) tmpMethodData += verification.method.name;
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[18])) && verification.method != null)
                {
                    if (!string.IsNullOrEmpty(tmpMethodData)) tmpMethodData += " - ";
                    tmpMethodData += verification.method.abbr;
                }
                // Each verification under the method contributes one value per enabled column, and
                // the values of all of them are concatenated into the same cell.
                foreach (Verification item in verification.component_vms)
                {
                    // The flag is true for every item whose id differs from the first item's id,
                    // so two spaces go before each value after the first. With statuses Open and
                    // Closed the status cell becomes "Open  Closed".
                    bool isFirstItem = item.id != verification.component_vms.First().id;

                    if (Convert.ToBoolean(Convert.ToInt32(tagtokens[19])) && components != null && components.Count > 0)
                    {
                        // A component id with no match in the cached list adds nothing, and its
                        // spacer is skipped too.
                        ViewModel.ComponentDetail component = components.Find(c => c.ID == item.component);
                        if (component != null)
                        {
                            if (isFirstItem) tmpComponentData += "  ";
                            tmpComponentData += component.Name;
                        }
                    }

                    if (Convert.ToBoolean(Convert.ToInt32(tagtokens[21])))
                    {
                        if (isFirstItem) tmpStatusData += "  ";
                        tmpStatusData += item.status;
                    }
                    if (Convert.ToBoolean(Convert.ToInt32(tagtokens[20])))
                    {
                        if (isFirstItem) tmpCloseOutData += "  ";
                        tmpCloseOutData += item.closeout_reference;
                    }
                    if (Convert.ToBoolean(Convert.ToInt32(tagtokens[22])))
                    {
                        if (isFirstItem) tmpCommentData += "  ";
                        tmpCommentData += item.comment;
                    }
                    if (Convert.ToBoolean(Convert.ToInt32(tagtokens[24])))
                    {
                        if (isFirstItem) tmpComplianceStmData += "  ";
                        tmpComplianceStmData += item.compliance_statement;
                    }
                    if (Convert.ToBoolean(Convert.ToInt32(tagtokens[25])))
                    {
                        if (isFirstItem) tmpComplianceComData += "  ";
                        tmpComplianceComData += item.compliance_comment;
                    }
                }

                // Cells are appended only after the inner loop, so each enabled column gets
                // exactly one cell per method, empty or not, which keeps the cells under their
                // headings.
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[17])) || Convert.ToBoolean(Convert.ToInt32(tagtokens[18]))) data += tmpMethodData + seprator;
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[19]))) data += tmpComponentData + seprator;
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[21]))) data += tmpStatusData + seprator;
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[20]))) data += tmpCloseOutData + seprator;
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[22]))) data += tmpCommentData + seprator;
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[24]))) data += tmpComplianceStmData + seprator;
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[25]))) data += tmpComplianceComData + seprator;
            }

            // Drops only the final separator, so Test\tOpen\t becomes Test\tOpen. Text that starts
            // with the separator, as happens when the first enabled cell is empty, keeps its
            // trailing separator.
            if (!data.StartsWith(seprator) && data.EndsWith(seprator))
            {
                data = data.Remove(data.LastIndexOf(seprator));
            }

            return data;
        }

        /// <summary>
        /// Post-processes GetValuesForVerificationTable output for a caller-given separator into
        /// one line of text. Returns an empty string when there are no methods or the result is a
        /// single bare separator.
        /// </summary>
        static string GetValuesForVerificationTable2(Requirements requirement, string[] tagtokens, string seprator)
        {
            string data = GetValuesForVerificationTable(requirement, tagtokens, seprator);

            if (data == null || data == seprator) return "";

            // Remove all separator and trim hanging from the end check
            while (data.EndsWith(", \t") || data.EndsWith(" "))
            {
                // TrimEnd strips every trailing whitespace character, tabs included, and the loop
                // repeats while the text ends in a space or ", \t". Example with separator ", ":
                // the base result ", Open, " is trimmed to ", Open," and then loses its comma
                // below, giving ", Open".
                data = data.TrimEnd();
                if(data.EndsWith(", \t")) data = data.Remove(data.LastIndexOf(","));
            }

            // Only the leading comma is dropped, so text starting with ", \t" keeps its space and
            // tab.
            if (data.StartsWith(", \t")) data = data.Substring(1);
            if (data.EndsWith(",")) data = data.Remove(data.LastIndexOf(","));

            // A comma directly after a tab is removed, so a cell that began with a comma loses it.
            return data.Replace("\t,", "\t");
        }

        /// <summary>
        /// Builds the verification cells for the list-to-table layout. The method column, when
        /// enabled, is always an empty cell. Each other enabled column takes the data of the
        /// matching square-bracket helper, called with ", " as the joiner, in the order component,
        /// status, close-out, comment, compliance statement, compliance comment. Every cell, the
        /// last included, is followed by the separator.
        /// </summary>
        static string GetListToTableVerificationValues(Requirements requirement, string[] tagtokens, string seprator = "\t")
        {
            string data = "";

            // Without verification methods the row still gets one empty cell per verification
            // column, so the cells of later rows stay under their headers.
            if (requirement.verification_methods == null || requirement.verification_methods.Count <= 0)
                return string.Concat(Enumerable.Repeat(seprator, GetHeadersForVerificationTable(null, tagtokens, true).Count(c => c == '\t')));

            List<VerificationMethod> verification = requirement.verification_methods.OrderBy(v => v.id).ToList();
            // The helpers read their flags from a tag string, so the tokens are joined back with
            // ':' to keep the same positions as the split tag.
            string tag = string.Join(":", tagtokens);

            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[17])) || Convert.ToBoolean(Convert.ToInt32(tagtokens[18])))
                data += seprator;

            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[19])))
                data += GetComponentsValueWithSquareBrackets(requirement, tag, ", ", true).data + seprator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[21])))
                data += GetStatusValueWithSquareBrackets(requirement, tag, ", ", true).data + seprator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[20])))
                data += GetCloseoutValueWithSquareBrackets(requirement, tag, ", ").data + seprator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[22])))
                data += GetVeriCommentValueWithSquareBrackets(requirement, tag, ", ", true).data + seprator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[24])))
                data += GetComplianceValueWithSquareBrackets(requirement, tag, ", ", true).data + seprator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[25])))
                data += GetComplianceCmtValueWithSquareBrackets(requirement, tag, ", ", true).data + seprator;

            return data;
        }

        /// <summary>
        /// Inserts template text just after the target range: as a Word table when the text holds a
        /// pipe table with its dash separator and more than one non-empty line, otherwise as plain
        /// text. Returns the new table, or null when plain text or nothing was inserted or when the
        /// table conversion failed and was logged.
        /// </summary>
        private static Microsoft.Office.Interop.Word.Table HandleTemplateTextInsertion(Microsoft.Office.Interop.Word.Range rangeToInsert, Microsoft.Office.Interop.Word.Document currentDocument, string modifiedText)
        {
            var data = modifiedText.Split(new[] { '\n' });
            // Lines that are empty or hold only a carriage return are dropped before the line
            // count is checked, so blank lines do not count towards the two lines the table path
            // needs.
            data = data.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            data = data.Where(x => !string.Equals("\r", x)).ToArray();
            if (modifiedText.Contains("-- | --") && data.Length > 1)
            {
                // An empty range, Word's placeholder prompt or a lone paragraph mark is replaced
                // by a zero-width space before the table text is placed after it.
                if (string.IsNullOrEmpty(rangeToInsert.Text) || rangeToInsert.Text.Equals("Click here to enter text.") || rangeToInsert.Text.Equals("\r"))
                {
                    rangeToInsert.Text = "\u200B";
                }

                string tableValues = string.Empty;

                // begin fills Word's NumRows argument and numRows fills the NumColumns argument in
                // the ConvertToTable call below.
                Object begin = 1;
                Object numRows = 2; // Add header row

                for (int i = 0; i < data.Length; i++)
                {
                    // The dash separator row is skipped. Every other line, header included, is a
                    // row, and the cells of all rows go into one tab-joined string.
                    if (!data[i].Contains("--- | ---"))
                    {
                        string[] alist = data[i].Split(new[] { '|' });
                        alist = alist.Where(x => !string.IsNullOrEmpty(x)).ToArray();
                        alist = alist.Where(x => !string.Equals("\r", x)).ToArray();
                        // Each row overwrites this value, so the count passed to Word is the cell
                        // count of the last row. Example: rows "| A | B |" and "| 1 | 2 |" split
                        // into two non-empty cells each, giving the text A\tB\t1\t2 with a count
                        // of 2.
                        numRows = alist.Length; // Add row the table multiple rows are inserted
                        for (int j = 0; j < alist.Length; j++)
                        {
                            string trimmedValue = alist[j].Trim(); // remove space from both the end
                            // A doubled backslash in a cell becomes a paragraph mark, which gives
                            // a line break inside the Word cell. The cell is trimmed again
                            // afterwards.
                            trimmedValue = trimmedValue.Replace("\\\\", "\r").Trim();
                            tableValues += string.Format(@"{0}{1}", trimmedValue.Trim(), '\t');
                        }
                    }
                }

                // Removes the tab that follows the last cell.
                tableValues = tableValues.Remove(tableValues.Length - 1);

                Object seperator = Microsoft.Office.Interop.Word.WdTableFieldSeparator.wdSeparateByTabs;
                Object missing = Type.Missing;

                // The table text is written into a collapsed range one position past the end of
                // the target range, so the target's own content stays in place.
                Object start = rangeToInsert.End + 1;
                Object end = rangeToInsert.End + 1;
                Microsoft.Office.Interop.Word.Range newrange = currentDocument.Range(ref start, ref end);
                newrange.Text = tableValues;
                newrange.Bold = 0;

                try
                {
                    // Word splits the text at tabs. All inside and outside borders are set to
                    // single lines and the columns are sized to their content before
                    // FormatTable(table, true) applies further formatting.
                    Microsoft.Office.Interop.Word.Table table = newrange.ConvertToTable(ref seperator, ref begin, ref numRows, ref missing,
                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                    table.Borders.InsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    table.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    table.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);
                    FormatTable(table, true);
                    return table;
                }
                catch (Exception ex)
                {
                    // A failed conversion is logged along with the raw cell text and falls through
                    // to return null. The text written above is not removed.
                    Ralbedor.Common.LoggingManager.Log.Error(ex.Message, ex);
                    Ralbedor.Common.LoggingManager.Log.Debug("Table values " + tableValues);
                }
            }
            else if(!modifiedText.Contains("--- | ---"))
            {
                // Text that contains a separator row but fails the table check is left out
                // entirely rather than printed as raw markup. Plain text goes after the target
                // range, as a table does, and leaves the range's own content alone.
                Object textAt = rangeToInsert.End + 1;
                currentDocument.Range(ref textAt, ref textAt).Text = modifiedText ?? "";
            }

            return null;
        }

        /// <summary>
        /// Fills the existing image content controls under cc. Each requirement id is matched to
        /// its image child control through the id in the child tag, and every image whose object id
        /// equals that requirement id is inserted into that control's range. Returns true if at
        /// least one image was inserted. Requirement ids without an image child control are
        /// skipped.
        /// </summary>
        private static bool InsertRequirementImage(Microsoft.Office.Interop.Word.ContentControl cc, List<int> reqIds)
        {
            bool isImageInserted = false;
            // The cache is asked once for all images of the project named in the tag. They are
            // filtered per requirement below.
            List<ImageData> allImages = RalbedorCacheManager.GetFilesData(GetProjectId(cc.Tag));
            List<Microsoft.Office.Interop.Word.ContentControl> ccChilds = GetChildContentControls(cc);
            List<Microsoft.Office.Interop.Word.ContentControl> allSameChildCCs = GetAllSameChildCC(ccChilds, image);
            foreach (var reqId in reqIds)
            {
                List<ImageData> images = allImages.Where(l => l.object_id.Value == reqId).ToList();
                Microsoft.Office.Interop.Word.ContentControl reqCC = allSameChildCCs.Find(c => GetReqIdFromChildTag(c.Tag) == reqId);
                if (reqCC != null)
                {
                    // Insert Image
                    foreach (ImageData img in images)
                    {
                        isImageInserted = true;
                        ImageManager.InsertImages(img, reqCC.Range, appDataRequirementsFolder);
                    }
                    // Insert line break between images
                    Microsoft.Office.Interop.Word.ContentControl sepCC = ccChilds.Find(c => IsSeparatorCC(c.Tag) && GetReqIdFromSeparatorTag(c.Tag) == reqId && GetFieldFromTag(c.Tag) == image);
                    // When the requirement has images, its separator control for the image field
                    // gets a vertical tab, which Word shows as a manual line break. With no images
                    // the separator is left as it is.
                    if (sepCC != null && images.Count > 0)
                    {
                        sepCC.Range.Text = "\u000B";
                    }
                }
            }

            return isImageInserted;
        }

        /// <summary>
        /// Creates image content controls under c when none exist yet and fills them, returning
        /// whether any image was inserted. New controls go after the separator controls of the
        /// field that precedes Image in the heading order. When Image is the first heading, they go
        /// in front of the group controls of the field that follows it. If image controls already
        /// exist, Image is not selected, or it is the only heading, nothing is inserted and false
        /// is returned.
        /// </summary>
        private static bool InsertImage(Microsoft.Office.Interop.Word.ContentControl c, List<int> reqIds)
        {
            bool isImages = false;
            string separator = "";
            string originalTag = c.Tag;
            List<ImageData> allImages = RalbedorCacheManager.GetFilesData(GetProjectId(originalTag));

            List<Microsoft.Office.Interop.Word.ContentControl> childs = GetChildContentControls(c);

            // Inline layout separates with " | " and list layout with a vertical tab. When both
            // checks hold the list separator wins, because it is assigned last.
            if (IsInline(originalTag)) separator = " | ";

            if (IsList(originalTag)) separator = "\u000B";

            List<Microsoft.Office.Interop.Word.ContentControl> wrapSeparatorCCs = GetAllSameChildCC(childs, image);
            string head = "Image";
            if (wrapSeparatorCCs.Count == 0)
            {
                // There are no existing Parent separator content controls.

                // Get Insertion heads with this order
                List<string> order = GetCCInsertionHeads(originalTag).Split(new[] { '\t' }).ToList();
                // Each heading ends in a tab, so splitting leaves an empty last entry that must go
                // before positions are counted. Example: Identifier, Title and Image selected give
                // [Identifier, Title, Image] and pos 2, so the new controls follow the separators
                // found for GetFieldFromHeader("Title").
                order.RemoveAll(h => h == "");

                // Find appropriate position
                int pos = order.FindIndex(h => h.Equals(head));
                Microsoft.Office.Interop.Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
                if (pos > 0)
                {
                    string sepTagKeyAfter = GetFieldFromHeader(order.ElementAt(pos - 1));
                    List<Microsoft.Office.Interop.Word.ContentControl> parentSeparatorCCs = GetAllSameSepCC(childs, sepTagKeyAfter);
                    isImages = ImageFunction(c, childs, parentSeparatorCCs, allImages, separator, originalTag,false);
                }
                // If image is first, create a separator after it
                else if (pos == 0 && order.Count > 1)
                {
                    string grpTagKeyBefore = GetFieldFromHeader(order.ElementAt(pos + 1));
                    List<Microsoft.Office.Interop.Word.ContentControl> parentGroupCCs = GetAllSameChildCC(childs, grpTagKeyBefore);
                    isImages = ImageFunction(c, childs, parentGroupCCs, allImages, separator, originalTag, true);
                }
            }

            return isImages;
        }
        /// <summary>
        /// For each neighbouring control in CCs, works out a requirement id and an insertion point,
        /// adds a separator content control there for that requirement's image field, then inserts
        /// the requirement's images into the matching image child control. When isFirst is true,
        /// the point is two characters before the group control's start and the id comes from its
        /// child tag. Otherwise the point is the separator control's end and the id comes from its
        /// separator tag.
        /// </summary>
        private static bool ImageFunction(Microsoft.Office.Interop.Word.ContentControl contentcontrol, List<Microsoft.Office.Interop.Word.ContentControl> childs, List<Microsoft.Office.Interop.Word.ContentControl> CCs, List<ImageData> list, string separator, string tag, bool isFirst)
        {
            bool isImages = false;
            foreach (Microsoft.Office.Interop.Word.ContentControl groupCC in CCs)
            {
                int reqId = GetReqIdFromChildTag(groupCC.Tag);
                Microsoft.Office.Interop.Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;

                int startOfParentGrpCC = 0;
                if (isFirst)
                {
                    startOfParentGrpCC = groupCC.Range.Start - 2;
                }
                else
                {
                    startOfParentGrpCC = groupCC.Range.End;
                    reqId = GetReqIdFromSeparatorTag(groupCC.Tag);
                }

                var images = list.Where(l => l.object_id.Value == reqId).ToList();

                // The cached requirement supplies the updated value that is passed into the new
                // control.
                var req = RalbedorCacheManager.GetRequirement(reqId);

                // Insert Parent separator CC
                object rangeStart = startOfParentGrpCC;
                object rangeEnd = startOfParentGrpCC;
                Microsoft.Office.Interop.Word.Range range = doc.Range(ref rangeStart, ref rangeEnd);
                // The zero-width space gives the new field content. The call also carries the
                // image field key and the layout separator.
                Microsoft.Office.Interop.Word.Range parentSepCC = InsertFieldWithContentControls(doc, range,  "\u200B" ,req.updated, reqId, image, separator, true, 1);

                if (parentSepCC != null)
                {
                    Microsoft.Office.Interop.Word.ContentControl secondParentSepCC = parentSepCC.ParentContentControl;
                    if (secondParentSepCC != null && images.Count > 0)
                    {
                        // When the requirement has images, the control holding the returned range
                        // becomes a vertical tab line break, as in InsertRequirementImage.
                        secondParentSepCC.Range.Text = "\u000B";
                    }

                    // Inserting changed the document, so the child list is read again before it is
                    // searched. Later iterations also use the refreshed list.
                    childs = GetChildContentControls(contentcontrol);
                }

                Microsoft.Office.Interop.Word.ContentControl reqCC = childs.Find(ccc => GetReqIdFromChildTag(ccc.Tag) == reqId && GetFieldFromTag(ccc.Tag) == image);
                if (reqCC != null)
                {
                    // Insert Image
                    foreach (ImageData img in images)
                    {
                        isImages = true;
                        ImageManager.InsertImages(img, reqCC.Range, appDataRequirementsFolder);
                    }
                }
            }

            return isImages;
        }

        /// <summary>
        /// Wraps InsertRequirementGroup with timing and a final reset of firstRequirementOnward.
        /// Returns the range after the last inserted item.
        /// </summary>
        public static Microsoft.Office.Interop.Word.Range InsertRequirementsGroup(FenreNia.ViewModel.GroupDetail group, Microsoft.Office.Interop.Word.Range rng)
        {
            long startGroupInsert = DateTime.Now.Ticks;

            // If the insertion throws, this method exits before the reset below, but
            // InsertRequirementGroup clears the flag itself before rethrowing.
            Microsoft.Office.Interop.Word.Range result = InsertRequirementGroup(group, rng);
            try
            {
                long endGroupInsert = DateTime.Now.Ticks;
                // DateTime ticks are 100-nanosecond units, so the difference maps directly to a
                // TimeSpan; a difference of 25,000,000 ticks logs 2.5 sec. Failures while logging
                // are ignored.
                System.TimeSpan timeTakenToInsert = new System.TimeSpan(endGroupInsert - startGroupInsert);

                Ralbedor.Common.LoggingManager.Log.Debug(string.Format("Time -> insert group is {0} sec", timeTakenToInsert.TotalSeconds));
            }
            catch { }

            // Reset flag.
            firstRequirementOnward = false;

            return result;
        }

        /// <summary>
        /// Clears the shared firstRequirementOnward flag, as InsertRequirementsGroup does after a
        /// group insertion.
        /// </summary>
        public static void set(Microsoft.Office.Interop.Word.ContentControl control)
        {
            firstRequirementOnward = false;
        }

        /// <summary>
        /// Inserts a group depth first: all child groups, recursively, before the group's own
        /// requirements. Each insertion starts from the range the previous one returned, so items
        /// follow in tree order. firstRequirementOnward is set after every inserted child group and
        /// requirement, so within one call it is true for every insertion after the first. On any
        /// exception the flag is cleared, the error is logged and the exception is rethrown.
        /// </summary>
        public static Microsoft.Office.Interop.Word.Range InsertRequirementGroup(FenreNia.ViewModel.GroupDetail group, Microsoft.Office.Interop.Word.Range rng)
        {
            try
            {
                if (group.ChildGroups != null && group.ChildGroups.Count > 0)
                {
                    foreach (ViewModel.GroupDetail childGrp in group?.ChildGroups)
                    {
                        rng = InsertRequirementGroup(childGrp, rng);
                        firstRequirementOnward = true;
                    }
                }

                if (group.Requirements != null && group.Requirements.Count > 0)
                {
                    foreach (ViewModel.RequirementDetail req in group?.Requirements)
                    {
                        int reqId = req.ID;
                        rng = InsertRequirementForSpecOrSectionAtCurrenLocation(req.ID, rng);
                        firstRequirementOnward = true;
                    }
                }
            }
            catch (Exception ex)
            {
                firstRequirementOnward = false;
                Ralbedor.Common.LoggingManager.Log.Error(ex.Message, ex);
                throw ex;
            }

            return rng;
        }

        /// <summary>
        /// Collects the requirements of a group tree into reqs in the same depth-first order that
        /// InsertRequirementGroup inserts them, child groups first. Items are appended to whatever
        /// the list already holds, without checking for duplicates.
        /// </summary>
        public static void GetRequirementGroup(FenreNia.ViewModel.GroupDetail group, List<FenreNia.ViewModel.RequirementDetail> reqs)
        {
            if (group.ChildGroups != null && group.ChildGroups.Count > 0)
            {
                foreach (ViewModel.GroupDetail childGrp in group?.ChildGroups)
                {
                    GetRequirementGroup(childGrp, reqs);
                }
            }

            if (group.Requirements != null && group.Requirements.Count > 0)
            {
                foreach (ViewModel.RequirementDetail req in group?.Requirements)
                {
                    reqs.Add(req);
                }
            }
        }

        /// <summary>
        /// Writes tab-separated table text into a collapsed range just past the end of the given
        /// range. It converts that text into a single-row-argument table with one column per
        /// heading and bolds the first row as the heading row. The given Range object itself is
        /// moved past its old end. Returns null, after logging the error and the text, if
        /// conversion fails.
        /// </summary>
        private static Microsoft.Office.Interop.Word.Table InsertRequirementsTableInRange(Object range, Microsoft.Office.Interop.Word.Document currentDocument, string tableValues, string header)
        {
            Object seperator = Microsoft.Office.Interop.Word.WdTableFieldSeparator.wdSeparateByTabs;
            Object numRows = 1;
            // Each heading in the header ends with a tab, so the tab count equals the number of
            // headings; Identifier\tTitle\t gives two columns.
            Object numColumns = header.Count(t => t == '\t');
            Object missing = Type.Missing;

            Microsoft.Office.Interop.Word.Range rangeToInsert = (Microsoft.Office.Interop.Word.Range)range;
            rangeToInsert.Start = rangeToInsert.End + 1;
            rangeToInsert.End = rangeToInsert.Start;
            rangeToInsert.Text = tableValues;
            rangeToInsert.Bold = 0;

            try
            {
                Microsoft.Office.Interop.Word.Table table = rangeToInsert.ConvertToTable(ref seperator, ref numRows, ref numColumns, ref missing,
                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                // Clears character formatting taken from the insertion point before the borders,
                // content autofit and bold heading row are applied.
                table.Range.Font.Reset();
                table.Borders.InsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                table.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                table.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);
                table.Rows[1].Range.Font.Bold = 1;
                return table;
            }
            catch (Exception ex)
            {
                Ralbedor.Common.LoggingManager.Log.Error(ex.Message, ex);
                Ralbedor.Common.LoggingManager.Log.Debug("Table values " + tableValues);
            }

            return null;
        }

        static void InsertVerificationTableInRange(List<Microsoft.Office.Interop.Word.ContentControl> childCCs, Microsoft.Office.Interop.Word.Range range, Requirements requirement, Microsoft.Office.Interop.Word.Document currentDocument, string tag)
        {
        }

        /// <summary>
        /// Joins the identifiers of the parent requirements, looked up in the cache, with ", " and
        /// appends the separator. Outside tables the text is prefixed with "Parents: ". Example:
        /// parents 4 and 9 with identifiers R-4 and R-9 give "Parents: R-4, R-9" plus the
        /// separator. With no parents, a table gets a single space and the separator so the cell
        /// still exists, and other layouts get an empty string.
        /// </summary>
        static string GetParentsValue(Ralbedor.DataAccess.Domain.Requirements requirement, bool isTable, string separator = "")
        {
            string result = "";
            string data = string.Empty;

            if (requirement.parents != null && requirement.parents.Count > 0)
            {
                foreach (int parentId in requirement.parents)
                {
                    // The comma goes before every id that differs from the list's first id.
                    if (parentId != requirement.parents.First()) data += ", ";
                    Ralbedor.DataAccess.Domain.Requirements parentRequirement = RalbedorCacheManager.GetRequirement(parentId);
                    data += parentRequirement.identifier;
                }
                if (!isTable) result += "Parents: ";
            }

            if (!string.IsNullOrWhiteSpace(data))
                result = result + data + separator;
            else if (isTable)
                result = result + " " + separator;

            return result;
        }

        /// <summary>
        /// Follows the same rules as GetParentsValue for the child requirement ids, with the
        /// "Children: " label.
        /// </summary>
        static string GetChildrenValue(Ralbedor.DataAccess.Domain.Requirements requirement, bool isTable, string separator = "")
        {
            string result = "";
            string data = string.Empty;

            if (requirement.children != null && requirement.children.Count > 0)
            {
                foreach (int childId in requirement.children)
                {
                    if (childId != requirement.children.First())
                        data += ", ";
                    Ralbedor.DataAccess.Domain.Requirements childRequirement = RalbedorCacheManager.GetRequirement(childId);
                    data += childRequirement.identifier;
                }
                if (!isTable) result += "Children: ";
            }

            if (!string.IsNullOrWhiteSpace(data))
                result = result + data + separator;
            else if (isTable)
                result = result + " " + separator;

            return result;
        }

        /// <summary>
        /// Formats the creation date as a two-digit day, a two-digit month and a four-digit year.
        /// In a .NET custom format the slash is replaced by the current culture's date separator.
        /// The "Created: " label is added outside tables, and the separator always follows.
        /// </summary>
        static string GetCreatedValue(Ralbedor.DataAccess.Domain.Requirements requirement, bool isTable, string separator = "")
        {
            string result = "";
            if (!isTable) result += "Created: ";
            result = result + requirement.created.ToString("dd/MM/yyyy") + separator;

            return result;
        }

        /// <summary>
        /// Returns the name of the requirement's group from the cache, labelled "Section: " outside
        /// tables and followed by the separator. A null or non-positive group gives an empty string
        /// in every layout, with no placeholder cell and no separator.
        /// </summary>
        static string GetSectionValue(Ralbedor.DataAccess.Domain.Requirements requirement, bool isTable, string separator = "")
        {
            string result = "";
            if (requirement.group > 0)
            {
                Ralbedor.DataAccess.Domain.Groups reqGroup = RalbedorCacheManager.GetRequirementGroup(requirement.group.Value);
                if (!isTable) result += "Section: ";
                result = result + reqGroup.name + separator;
            }
            return result;
        }

        /// <summary>
        /// Works like GetCreatedValue but for the updated date, with the "Last updated: " label.
        /// </summary>
        static string GetLastUpdatedValue(Ralbedor.DataAccess.Domain.Requirements requirement, bool isTable, string separator = "")
        {
            string result = "";
            if (!isTable) result += "Last updated: ";
            result = result + requirement.updated.ToString("dd/MM/yyyy") + separator;

            return result;
        }

        #endregion Methods
    }
}
