using log4net;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using Row = Microsoft.Office.Interop.Word.Row;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        /// <summary>
        /// Writes each requirement's title into its title control and then fixes the separator
        /// between identifier and title. When the identifier is included and both parts exist, the
        /// joint is handed to CheckIdentifierTitle. When the identifier is excluded, any dash
        /// separator left from an identifier-title layout becomes a line break.
        /// </summary>
        private static void AddTitleSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var titlesCCs = GetAllSameChildCC(childCCs, RequirementManager.title);
            foreach (ContentControl item in titlesCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                    // A null title is skipped through the null-conditional length check, so
                    // requirements without a title leave their control as it is.
                    if (req.title?.Length > 0)
                    {
                        AddTextToCC(childCCs, item, req.title, req, RequirementManager.title, separator, tag, format);                       
                    }              
                
                // An included identifier with an empty value falls into the else branch, where the
                // inner test is false, so nothing is changed for that requirement.
                if (IncludeIdentifier(tag) && req.identifier.Length > 0)
                {
                    if (req.title?.Length > 0)
                    {
                        CheckIdentifierTitle(childCCs, req.identifier, req.id, true);
                    }
                }
                else
                {
                    // Only separators that still hold a dash are rewritten. A separator that is
                    // already a line break keeps its text and tag, so running this method again
                    // changes nothing further.
                    if (!IncludeIdentifier(tag))
                    {
                        var identifierSeparatorCC = FindChildSepratorCCForSpeciSection(childCCs, RequirementManager.identifier, req.id);
                        if (identifierSeparatorCC != null && identifierSeparatorCC.Range.Text.Contains('-'))
                        {
                            // "\v" is Word's manual line break. The tag is rebuilt with a
                            // zero-width space as its recorded value, so later lookups by field
                            // and requirement id still find this separator.
                            identifierSeparatorCC.Range.Text = "\v";
                            identifierSeparatorCC.Tag = GetSeperatorCCTag("\u200B", RequirementManager.identifier, req.id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the separator after the last text field of the list into a line break, so the list
        /// ends on its own line instead of with the usual field separator.
        /// </summary>
        private static void ListTextFieldHandler(List<ContentControl> childCCs)
        {
            var textCCs = GetAllSameChildCC(childCCs, RequirementManager.textKW);
            // The text controls come in document order, so Last() picks the final requirement.
            // Callers must pass at least one text control, because Last() throws on an empty
            // sequence.
            var lastChildCCReqId = GetReqIdFromChildTag(textCCs.Last().Tag);
            var sepratorCC = FindChildSepratorCCForSpeciSection(childCCs, RequirementManager.textKW, lastChildCCReqId);
            sepratorCC.Range.Text = "\v";

        }
        
        /// <summary>
        /// Copies each requirement's text into its text control. Unlike the title, the text is read
        /// without a null check, and an empty text leaves the control unchanged.
        /// </summary>
        private static void AddTextSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var textCCs = GetAllSameChildCC(childCCs, RequirementManager.textKW);

            foreach (ContentControl item in textCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req.text.Length > 0)
                {
                    AddTextToCC(childCCs, item, req.text, req, RequirementManager.textKW, separator, tag, format);
                }
            }
        }

        /// <summary>
        /// Fills each rationale control with the requirement's comment, prefixed with "Rationale:
        /// ". Requirements with a null or empty comment are skipped, so their controls keep their
        /// current content.
        /// </summary>
        private static void AddRationaleSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var rationaleCCs = GetAllSameChildCC(childCCs, RequirementManager.rationale);

            foreach (ContentControl item in rationaleCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if (req.comment != null)
                {
                    if (req.comment?.Length > 0)
                    {

                        string rationaleText = "Rationale: " + req.comment;

                        AddTextToCC(childCCs, item, rationaleText, req, RequirementManager.rationale, separator, tag, format);
                    }
                }
            }
        }
        /// <summary>
        /// Puts images into the image controls of each requirement. A requirement with no matching
        /// image leaves its control untouched, and several matches are all inserted into the same
        /// control range, one after another.
        /// </summary>
        private static void AddImagesSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var imagesCCs = GetAllSameChildCC(childCCs, RequirementManager.image);
            // The image list is fetched once per project id taken from the tag and is then
            // filtered per requirement, so each field receives every image whose object_id is its
            // requirement id.
            List<ImageData> images = RalbedorCacheManager.GetFilesData(GetProjectId(tag));
            foreach (ContentControl item in imagesCCs)
            {
               int reqId = GetReqIdFromChildTag(item.Tag);
                foreach (ImageData image in images.Where(img => img.object_id == reqId).ToList())
                {
                    ImageManager.InsertImages(image, item.Range, appDataRequirementsFolder);
                }
                
            }
        }

        /// <summary>
        /// Lists the identifiers of each requirement's parents after "Parents: ". For example,
        /// parent ids 7 and 9 whose requirements have identifiers "SYS-1" and "SYS-2" give
        /// "Parents: SYS-1, SYS-2".
        /// </summary>
        private static void AddParentsSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var parentCCs = GetAllSameChildCC(childCCs, RequirementManager.parents);

            foreach (ContentControl item in parentCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if ((req.parents != null) && (req.parents.Count > 0))
                {
                    string parentsString = "";
                    
                    foreach (var parent in req.parents)
                    {
                        // A comma is written before every entry except the one equal to the first
                        // element, so the list has no leading separator.
                        if (parent != req.parents.First())
                        {
                            parentsString += ", ";
                        }
                        // Each parent is loaded from the cache by its id, and only its identifier
                        // is shown, not its title.
                        var parentReq = RalbedorCacheManager.GetRequirement(parent);
                        parentsString += parentReq.identifier;
                    }
                    // If every parent has an empty identifier, the string holds only commas and
                    // spaces, or nothing at all. IsNullOrWhiteSpace rejects the all-empty case,
                    // but commas between empty identifiers are still written.
                    if (!string.IsNullOrWhiteSpace(parentsString))
                    {
                        string parentsText = "Parents: " + parentsString;                        

                        AddTextToCC(childCCs, item, parentsText, req, RequirementManager.parents, separator, tag, format);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the parents field but over req.children, labelled "Children: ". A requirement
        /// with a null or empty child list leaves its control untouched.
        /// </summary>
        private static void AddChildrenSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var childrenCCs = GetAllSameChildCC(childCCs, RequirementManager.children);

            foreach (ContentControl item in childrenCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if ((req.children != null) && (req.children.Count > 0))
                {
                    string childrenString = "";

                    foreach (var child in req.children)
                    {
                        if (child != req.children.First())
                        {
                            childrenString += ", ";
                        }
                        var childReq = RalbedorCacheManager.GetRequirement(child);
                        childrenString += childReq.identifier;
                    }
                    if (!string.IsNullOrWhiteSpace(childrenString))
                    {
                        string childrenText = "Children: " + childrenString;

                        AddTextToCC(childCCs, item, childrenText, req, RequirementManager.children, separator, tag, format);
                    }
                }
            }
        }
        
        /// <summary>
        /// Writes each requirement's tags, each in double quotes and separated by commas, after
        /// "Tags: ".
        /// </summary>
        private static void AddTagsSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var tagCCs = GetAllSameChildCC(childCCs, RequirementManager.tags);

            foreach (ContentControl item in tagCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                if ((req.tags != null) && (req.tags.Count > 0))
                {
                    string tagsString = "";

                    foreach (var tag_str in req.tags)
                    {
                        if (tag_str != req.tags.First())
                        {
                            tagsString += ", ";
                        }
                        // For example, tags alpha and beta become "Tags: \"alpha\", \"beta\"".
                        // Because of the quotes, the string is never whitespace-only once any tag
                        // is added.
                        tagsString += "\"" + tag_str + "\"";                        
                    }
                    if (!string.IsNullOrWhiteSpace(tagsString))
                    {
                        string tagsText = "Tags: " + tagsString;

                        AddTextToCC(childCCs, item, tagsText, req, RequirementManager.tags, separator, tag, format);
                    }
                }                
            }
        }
        /// <summary>
        /// Writes the creation date of each requirement. This is written for every control, as
        /// there is no empty case to skip.
        /// </summary>
        private static void AddCreatedSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var createdCCs = GetAllSameChildCC(childCCs, RequirementManager.created);

            foreach (ContentControl item in createdCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                // In a .NET custom format, "/" is replaced by the current culture's date
                // separator. So 5 March 2024 becomes "05/03/2024" with a slash separator and
                // "05.03.2024" with a dot separator.
                string createdText = "Created: " + req.created.ToString("dd/MM/yyyy");
                AddTextToCC(childCCs, item, createdText, req, RequirementManager.created, separator, tag, format);
            }
        }
        /// <summary>
        /// Same as the created field, but with the requirement's last update time and the label
        /// "Last updated: ".
        /// </summary>
        private static void AddUpdatedSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var updatedCCs = GetAllSameChildCC(childCCs, RequirementManager.updated);

            foreach (ContentControl item in updatedCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                string updatedText = "Last updated: " + req.updated.ToString("dd/MM/yyyy");
                // The unqualified updated here is the same RequirementManager field key that the
                // other methods qualify explicitly.
                AddTextToCC(childCCs, item, updatedText, req, updated, separator, tag, format);
            }
        }

        /// <summary>
        /// Writes the verification methods joined with ", " after the methods label. Unlike the
        /// other verification fields, no trailing separator is trimmed here.
        /// </summary>
        private static void AddMethodsSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var methodsCCs = GetAllSameChildCC(childCCs, RequirementManager.veriMethodsKw);

            foreach (ContentControl item in methodsCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                // If GetMethodsValue returns null, ?.data yields null and string concatenation
                // treats it as empty. The control then gets only the label and ": ".
                string methodsText = methodsKW + ": " + (GetMethodsValue(req, tag, ", "))?.data;
                AddTextToCC(childCCs, item, methodsText, req, RequirementManager.veriMethodsKw, separator, tag, format);
            }
        }

        /// <summary>
        /// Writes the verification components after the components label, built the same way as the
        /// methods field.
        /// </summary>
        private static void AddComponentsSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var componentsCCs = GetAllSameChildCC(childCCs, RequirementManager.veriCompKw);

            foreach (ContentControl item in componentsCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                string componentsText = cmptKW + ": " + (GetComponentsValue(req, tag, ", "))?.data;
                // RemoveSeparatorAtEnd strips a trailing ", " left by the value builder. For
                // example, "Components: A, B, " becomes "Components: A, B".
                componentsText = RemoveSeparatorAtEnd(componentsText, ", ");
                AddTextToCC(childCCs, item, componentsText, req, RequirementManager.veriCompKw, separator, tag, format);
            }
        }

        /// <summary>
        /// Writes the verification close-out values after the close-out label, with a trailing ", "
        /// removed. This works like the components field.
        /// </summary>
        private static void AddClouseOutSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var closeOutCCs = GetAllSameChildCC(childCCs, RequirementManager.veriClosetKw);

            foreach (ContentControl item in closeOutCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                string closeOutText = closeoutKW + ": " + (GetCloseoutValue(req, tag, ", "))?.data;
                closeOutText = RemoveSeparatorAtEnd(closeOutText, ", ");
                AddTextToCC(childCCs, item, closeOutText, req, RequirementManager.veriClosetKw, separator, tag, format);
            }
        }

        /// <summary>
        /// Writes the verification status values after the status label, with a trailing ", "
        /// removed.
        /// </summary>
        private static void AddStatusSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var statusCCs = GetAllSameChildCC(childCCs, RequirementManager.veriStatusKw);

            foreach (ContentControl item in statusCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                string statusText = statusKW + ": " + (GetStatusValue(req, tag, ", "))?.data;
                statusText = RemoveSeparatorAtEnd(statusText, ", ");
                AddTextToCC(childCCs, item, statusText, req, RequirementManager.veriStatusKw, separator, tag, format);
            }
        }

        /// <summary>
        /// Writes the verification comments after the verification-comment label, with a trailing
        /// ", " removed.
        /// </summary>
        private static void AddCommentSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var commentCCs = GetAllSameChildCC(childCCs, RequirementManager.veriCommentsKw);

            foreach (ContentControl item in commentCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                string commentText = veri_commentKW + ": " + (GetVeriCommentValue(req, tag, ", "))?.data;
                commentText = RemoveSeparatorAtEnd(commentText, ", ");
                AddTextToCC(childCCs, item, commentText, req, RequirementManager.veriCommentsKw, separator, tag, format);
            }
        }

        /// <summary>
        /// Writes the compliance values after the compliance label, with a trailing ", " removed.
        /// </summary>
        private static void AddComplianceSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var complianceCCs = GetAllSameChildCC(childCCs, RequirementManager.veriComplianceKw);

            foreach (ContentControl item in complianceCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                string complianceText = complianceKW + ": " + (GetComplianceValue(req, tag, ", "))?.data;
                complianceText = RemoveSeparatorAtEnd(complianceText, ", ");
                AddTextToCC(childCCs, item, complianceText, req, RequirementManager.veriComplianceKw, separator, tag, format);
            }
        }

        /// <summary>
        /// Writes the compliance comments after the compliance-comment label, with a trailing ", "
        /// removed.
        /// </summary>
        private static void AddComplianceCmtSpecification(List<ContentControl> childCCs, string tag, int format, string separator)
        {
            var complianceCMCCs = GetAllSameChildCC(childCCs, RequirementManager.veriComplianceCmtKw);

            foreach (ContentControl item in complianceCMCCs)
            {
                var reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                string complianceCMText = compliance_commentKW + ": " + (GetComplianceCmntValue(req, tag, ", "))?.data;
                complianceCMText = RemoveSeparatorAtEnd(complianceCMText, ", ");
                AddTextToCC(childCCs, item, complianceCMText, req, RequirementManager.veriComplianceCmtKw, separator, tag, format);
            }
        }


        /// <summary>
        /// Switches the given specification control to table layout for the requirements in reqIds.
        /// The order of reqIds must match the row order of the table, because images are placed in
        /// rows by index into that list. When the method ends, any text between the field table and
        /// the end of the control is cleared unless a verification table was found.
        /// </summary>
        public static void SpecificationTableChecked(ContentControl contentControl, Document currentDocument, 
            List<int> reqIds)
        {
            string contentControlTag = contentControl.Tag;
            // The tag is a colon-separated list of settings, and tagParts is passed on unchanged
            // to the header and table builders.
            var tagParts = contentControl.Tag.Split(':');
            var separator = '\t'.ToString(); // if not specified - 1 tab

            var childCCs = GetChildContentControls(contentControl);

            Microsoft.Office.Interop.Word.Table specTable = null;
            Microsoft.Office.Interop.Word.Table verTable = null;

            //check existing tabls in section and delete defaults and add / modify needed tables.
            foreach (Microsoft.Office.Interop.Word.Table table in contentControl.Range.Tables)
            {
                // Tables are recognised only by the name GetTableName reads from them. If several
                // tables share a name, the last one in range order wins.
                if (GetTableName(table) == tableKW)
                {
                    specTable = table;
                }
                if (GetTableName(table) == RequirementManager.verification)
                {
                    verTable = table;
                }
                if (GetTableName(table) == templateKW)
                {
                    // Missing.Value fills the optional COM arguments of Range.Delete. The table's
                    // content is deleted first and then the table itself.
                    object misValue = System.Reflection.Missing.Value;
                    table.Range.Delete(ref misValue, ref misValue);
                    table.Delete();
                }
            }

            // A new field table is built only when no named field table exists, so a repeated call
            // keeps the existing table instead of adding a second one.
            if (specTable == null) 
            { 
                // GetTableHeads returns tab-separated header names. The table is built only if at
                // least one of them is non-empty. For example, "\t\t" splits into three empty
                // strings, so nothing is built.
                if (GetTableHeads(tagParts, true).Split('\t').ToList().Find(x => x != "") != null)
                {
                    // The inline field controls are removed before the table is inserted, so the
                    // same requirement data is not shown both inline and in the table.
                    RemoveAllSpecificationSectionField(childCCs);
                    string tableHeadersVer = GetTableHeads(tagParts, true);
                    //Adding headers for req in Specification ContentControlText
                    tableHeadersVer += GetHeadersForVerificationTable(null, tagParts, true);
                    if (tableHeadersVer != null)
                    {
                        // The verification headers are appended to the specification headers, so
                        // both kinds of columns go into this one table.
                        specTable = InsertSpecificationSectionTable(contentControl, currentDocument, tableHeadersVer,
                            reqIds, tagParts, separator);
                        if (IncludeImage(contentControl.Tag))
                        {
                            string[] parts = contentControlTag.Split(':');
                            List<ImageData> images = RalbedorCacheManager.GetFilesData(GetProjectId(contentControlTag));
                            // The image column is found by its header name, and its cells are
                            // walked from the top row down.
                            int imageColumnIndex = FindColumn(RequirementManager.image, specTable);

                            foreach (Microsoft.Office.Interop.Word.Cell cell in specTable.Columns[imageColumnIndex].Cells)
                            {
                                // Word row indexes start at 1 and row 1 is the header. RowIndex 1
                                // gives 0 and is skipped, while RowIndex 2 gives 1, which reads
                                // reqIds[0]. The first requirement therefore lands in the second
                                // row.
                                var cellRowIndex = cell.RowIndex - 1;
                                if (cellRowIndex != 0)
                                {
                                    int reqId = reqIds[cellRowIndex - 1];
                                    var cellRange = cell.Range;

                                    foreach (ImageData image in images.Where(img => img.object_id == reqId).ToList())
                                    {
                                        ImageManager.InsertImages(image, cellRange, appDataRequirementsFolder);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (verTable == null) 
            {
                if (CheckSpecificationSectionVerificationHeader(reqIds, tagParts).Split('\t').ToList().Find(x => x == null) != null)
                {
                    // The position just after the field table is worked out for the verification
                    // part. If there is more than one character between the table's end and the
                    // control's end, it moves one character forward.
                    int verificationTableLocation = specTable.Range.End;
                    if (contentControl.Range.End - specTable.Range.End > 1)
                    {
                        verificationTableLocation = verificationTableLocation + 1;
                    }
                    if (contentControl.Range.End - specTable.Range.End == 0)
                    {
                        // If the table ends exactly where the control ends, there is no place
                        // outside the table to use. A row is added and converted to text, its
                        // content is replaced by a paragraph mark, and the position becomes the
                        // start of that new paragraph.
                        Row row = specTable.Rows.Add();
                        Microsoft.Office.Interop.Word.Range newRowRange = row.ConvertToText(WdTableFieldSeparator.wdSeparateByTabs);
                        object misValue = System.Reflection.Missing.Value;
                        newRowRange.Delete(ref misValue, ref misValue);
                        newRowRange.Text = "\r";
                        verificationTableLocation = newRowRange.Start;
                    }
                }
            }

            if (verTable == null && specTable != null)
            {
                // Without a verification table, everything from the end of the field table to the
                // end of the control is cleared. This removes leftover text, such as inline fields
                // after the table. If no field table exists, the step is skipped.
                currentDocument.Range(specTable.Range.End, contentControl.Range.End).Text = "";
            }
        }

        /// <summary>
        /// Builds the field table of a specification or section right after its last child
        /// control, one row per requirement in the order of reqIds, with the columns of headers.
        /// Descr is "table:0:" and then one "ticks+id" segment per row, so segment N belongs to
        /// row N and a refresh can match each row to its requirement.
        /// </summary>
        private static Table InsertSpecificationSectionTable(ContentControl contentControl, Document currentDocument, string headers,
            List<int> reqIds, string[] tagParts, string separator)
        {
            // The table is anchored after the last child control, so with no child controls there
            // is no anchor and nothing is built.
            List<ContentControl> childCCs = GetChildContentControls(contentControl);
            if (childCCs.Count == 0)
            {
                return null;
            }
            // The cell values are tab-separated in the same column order as the headers, and
            // headers + values is converted into the table.
            string values = GenerateRequirementValues(reqIds, tagParts, separator);
            // Every cell ends with the separator, and a final one would add an empty cell.
            if (values.EndsWith(separator))
            {
                values = values.Remove(values.LastIndexOf(separator));
            }
            // The insert point is a collapsed range at the end of the last child control, so the
            // table follows all the inline content.
            int end = childCCs.Last().Range.End;
            Table table = InsertRequirementsTableInRange(currentDocument.Range(end, end), currentDocument, headers + values, headers);
            if (table != null)
            {
                FormatTable(table);
                List<Requirements> requirements = reqIds.Select(id => RalbedorCacheManager.GetRequirement(id)).ToList();
                // The id list is built from the cached requirements in the same order as reqIds.
                // Each segment carries the requirement's update ticks, so a later refresh can tell
                // which rows are stale.
                table.Descr = tableKW + ":0:" + string.Join(":", requirements.Select(r => GetIdAssignment(r.updated.Ticks.ToString(), r.id)));
                // GenerateRequirementValues only reserves the methods cells, so the verification
                // cells are written row by row here.
                string tag = string.Join(":", tagParts);
                // Row 1 is the header, so requirement i sits in row i + 2. For example, 3
                // requirements and 4 rows give rows 2 to 4. The Rows.Count bound stops the loop if
                // the table has fewer rows than requirements.
                for (int i = 0; i < requirements.Count && i + 2 <= table.Rows.Count; i++)
                {
                    if (requirements[i].verification_methods != null && requirements[i].verification_methods.Count > 0)
                    {
                        updateVeriColumns(table, requirements[i], table.Rows[i + 2], tag);
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// Inserts an identifier field for each control in CCs, reading the requirement id from the
        /// control's child tag, and then fixes the separator between identifier and title. The new
        /// field always goes two characters before the start of the existing control.
        /// </summary>
        private static void AddIdentifierCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl item in CCs)
            {
                int reqId = GetReqIdFromChildTag(item.Tag);
                var req = RalbedorCacheManager.GetRequirement(reqId);
                Microsoft.Office.Interop.Word.Application application = Globals.ThisAddIn.Application;
                var currentDocument = application.ActiveDocument;                
                // The insert point is two characters before the control's start, so the new field
                // lands in front of the existing one, not inside it.
                Object insertPosition = item.Range.Start - 2;
                Microsoft.Office.Interop.Word.Range insertRange = currentDocument.Range(ref insertPosition, ref insertPosition);


                // An empty identifier becomes a zero-width space, so the field control is still
                // created and can be found and filled later, while showing nothing.
                string insertedText = req.identifier.Length > 0 ? req.identifier : "\u200B";

                InsertFieldWithContentControls(currentDocument, insertRange, insertedText, req.updated, reqId, RequirementManager.identifier, separator: separator);
                // Only a real identifier is joined to the title. Otherwise, when the title is
                // excluded from the tag, a dash separator becomes a line break and is retagged the
                // same way as in AddTitleSpecification.
                if (IncludeIdentifier(tag) && req.identifier.Length > 0)
                {
                    CheckIdentifierTitle(childCCs, req.identifier, req.id, true);
                }
                else
                {
                    if (!IncludeTitle(tag))
                    {
                        var identifierSeparatorCC = FindChildSepratorCCForSpeciSection(childCCs, RequirementManager.identifier, req.id);
                        if (identifierSeparatorCC != null && identifierSeparatorCC.Range.Text.Contains('-'))
                        {
                            identifierSeparatorCC.Range.Text = "\v";
                            identifierSeparatorCC.Tag = GetSeperatorCCTag("\u200B", RequirementManager.identifier, req.id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a title field for each control in CCs. When isFirst is true, the field goes
        /// before the control and the id comes from the child tag. When it is false, each control
        /// is a separator, the field goes after it, and the id comes from the separator tag.
        /// </summary>
        private static void AddTitleCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl item in CCs)
            {
                int reqId = GetReqIdFromChildTag(item.Tag);
                Microsoft.Office.Interop.Word.Application application = Globals.ThisAddIn.Application;
                var currentDocument = application.ActiveDocument;                
                int addPosition = 0;
                // The id read at the top of the loop is replaced here, because separator tags
                // store the requirement id in a different format than child tags.
                if (isFirst) addPosition = item.Range.Start - 2; else { addPosition = item.Range.End; reqId = GetReqIdFromSeparatorTag(item.Tag); }
                var req = RalbedorCacheManager.GetRequirement(reqId);
                Object insertPosition = addPosition;
                Microsoft.Office.Interop.Word.Range insertRange = currentDocument.Range(ref insertPosition, ref insertPosition);

                string insertedText = req.title?.Length > 0 ? req.title : "\u200B";

                InsertFieldWithContentControls(currentDocument, insertRange, insertedText, req.updated, reqId, RequirementManager.title, separator: separator);
                // The identifier-title join happens only when both parts are real. A zero-width
                // placeholder title is treated as empty, so no dash is added in front of an
                // invisible title.
                if (IncludeIdentifier(tag) && req.identifier.Length > 0 && insertedText.Length > 0 && insertedText != "\u200B")
                {
                    CheckIdentifierTitle(childCCs, req.identifier, req.id, true);
                }
                else
                {
                    if (!IncludeIdentifier(tag))
                    {
                        var identifierSeparatorCC = FindChildSepratorCCForSpeciSection(childCCs, RequirementManager.identifier, req.id);
                        if (identifierSeparatorCC != null && identifierSeparatorCC.Range.Text.Contains('-'))
                        {
                            identifierSeparatorCC.Range.Text = "\v";
                            identifierSeparatorCC.Tag = GetSeperatorCCTag("\u200B", RequirementManager.identifier, req.id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a text field for each control in CCs, choosing the position and the tag kind for
        /// the requirement id in the same way as AddTitleCCs.
        /// </summary>
        private static void AddTextCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl item in CCs)
            {
                int reqId = GetReqIdFromChildTag(item.Tag);
                Microsoft.Office.Interop.Word.Application application = Globals.ThisAddIn.Application;
                var currentDocument = application.ActiveDocument;
                int addPosition = 0;
                if (isFirst) addPosition = item.Range.Start - 2; else { addPosition = item.Range.End; reqId = GetReqIdFromSeparatorTag(item.Tag); }
                var req = RalbedorCacheManager.GetRequirement(reqId);
                Object insertPosition = addPosition;
                Microsoft.Office.Interop.Word.Range insertRange = currentDocument.Range(ref insertPosition, ref insertPosition);

                string insertedText = req.text.Length > 0 ? req.text : "\u200B";

                Microsoft.Office.Interop.Word.Range insertedTextRange = InsertFieldWithContentControls(currentDocument, 
                    insertRange, insertedText, req.updated, reqId, RequirementManager.textKW, separator: separator);
                // When real text was inserted, the range that InsertFieldWithContentControls
                // returns is overwritten with a zero-width space followed by a manual line break.
                // This puts the text on its own line after the preceding field.
                if (insertedText != "\u200B" && insertedTextRange != null)
                {
                    insertedTextRange.Text = "\u200B";
                    insertedTextRange.Text += "\v";
                }
            }
        }

        /// <summary>
        /// Inserts a rationale field for each control in CCs, choosing the position as AddTitleCCs
        /// does. The addPosition given before the if is always overwritten by one of its branches.
        /// </summary>
        private static void AddRationaleCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl item in CCs)
            {
                int reqId = GetReqIdFromChildTag(item.Tag);
                Microsoft.Office.Interop.Word.Application application = Globals.ThisAddIn.Application;
                var currentDocument = application.ActiveDocument;
                int addPosition = item.Range.Start - 2;
                if (isFirst) addPosition = item.Range.Start - 2; else { addPosition = item.Range.End; reqId = GetReqIdFromSeparatorTag(item.Tag); }
                var req = RalbedorCacheManager.GetRequirement(reqId);
                Object insertPosition = addPosition;
                Microsoft.Office.Interop.Word.Range insertRange = currentDocument.Range(ref insertPosition, ref insertPosition);

                // A null or empty comment yields the zero-width placeholder. Otherwise the text is
                // "Rationale: " followed by the comment, the same label that
                // AddRationaleSpecification uses.
                string insertedText = req.comment?.Length > 0 ? "Rationale: " + req.comment : "\u200B";

                InsertFieldWithContentControls(currentDocument, insertRange, insertedText, req.updated, reqId, RequirementManager.rationale, separator: separator);
            }
        }

        /// <summary>
        /// Inserts a section field for each control in CCs, showing the name of the requirement's
        /// group after "Section: ".
        /// </summary>
        private static void AddSectionCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl item in CCs)
            {
                int reqId = GetReqIdFromChildTag(item.Tag);
                Microsoft.Office.Interop.Word.Application application = Globals.ThisAddIn.Application;
                var currentDocument = application.ActiveDocument;
                int addPosition = item.Range.Start - 2;
                if (isFirst) addPosition = item.Range.Start - 2; else { addPosition = item.Range.End; reqId = GetReqIdFromSeparatorTag(item.Tag); }
                var req = RalbedorCacheManager.GetRequirement(reqId);
                Object insertPosition = addPosition;                    
                Microsoft.Office.Interop.Word.Range insertRange = currentDocument.Range(ref insertPosition, ref insertPosition);

                string insertedText = "\u200B";
                // Only a positive group id is looked up. A null or zero group, or a group with a
                // blank name, leaves the zero-width placeholder in the field.
                if ((req.group != null) && (req.group > 0))
                {
                    var reqGroup = RalbedorCacheManager.GetRequirementGroup(req.group.Value);

                    insertedText = !string.IsNullOrWhiteSpace(reqGroup.name) ? "Section: " + reqGroup.name : "\u200B";
                }
                InsertFieldWithContentControls(currentDocument, insertRange, insertedText, req.updated, reqId, RequirementManager.section, separator: separator);
            }
        }

        /// <summary>
        /// Inserts a parents field for each control in CCs, building the identifier list in the
        /// same way as AddParentsSpecification. Unlike that method, it always creates a field,
        /// using a placeholder when the list is empty.
        /// </summary>
        private static void AddParentsCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl item in CCs)
            {
                int reqId = GetReqIdFromChildTag(item.Tag);
                Microsoft.Office.Interop.Word.Application application = Globals.ThisAddIn.Application;
                var currentDocument = application.ActiveDocument;
                int addPosition = item.Range.Start - 2;
                if (isFirst) addPosition = item.Range.Start - 2; else { addPosition = item.Range.End; reqId = GetReqIdFromSeparatorTag(item.Tag); }
                var req = RalbedorCacheManager.GetRequirement(reqId);
                Object insertPosition = addPosition;
                Microsoft.Office.Interop.Word.Range insertRange = currentDocument.Range(ref insertPosition, ref insertPosition);

                string parentsString = "";
                if ((req.parents != null) && (req.parents.Count > 0))
                {
                    foreach (var parent in req.parents)
                    {
                        if (parent != req.parents.First())
                        {
                            parentsString += ", ";
                        }
                        var parentReq = RalbedorCacheManager.GetRequirement(parent);
                        parentsString += parentReq.identifier;
                    }
                }

                // For example, no parents, or parents whose identifiers are all empty, give the
                // zero-width placeholder instead of the "Parents: " label.
                string parentsText = !string.IsNullOrWhiteSpace(parentsString) ? "Parents: " + parentsString : "\u200B";

                InsertFieldWithContentControls(currentDocument, insertRange, parentsText, req.updated, reqId, RequirementManager.parents, separator: separator);
            }
        }

        /// <summary>
        /// Inserts a children field for each control in CCs, built like the parents field. The text
        /// is "Children: " followed by the identifiers, or the zero-width placeholder when none are
        /// found.
        /// </summary>
        private static void AddChildrenCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl item in CCs)
            {
                int reqId = GetReqIdFromChildTag(item.Tag);
                Microsoft.Office.Interop.Word.Application application = Globals.ThisAddIn.Application;
                var currentDocument = application.ActiveDocument;
                int addPosition = item.Range.Start - 2;
                if (isFirst) addPosition = item.Range.Start - 2; else { addPosition = item.Range.End; reqId = GetReqIdFromSeparatorTag(item.Tag); }
                var req = RalbedorCacheManager.GetRequirement(reqId);
                Object insertPosition = addPosition;
                Microsoft.Office.Interop.Word.Range insertRange = currentDocument.Range(ref insertPosition, ref insertPosition);

                string childrenString = "";
                if ((req.children != null) && (req.children.Count > 0))
                {
                    foreach (var child in req.children)
                    {
                        if (child != req.children.First())
                        {
                            childrenString += ", ";
                        }
                        var childReq = RalbedorCacheManager.GetRequirement(child);
                        childrenString += childReq.identifier;
                    }

                }
                string childrenText = !string.IsNullOrWhiteSpace(childrenString) ? "Children: " + childrenString : "\u200B";

                InsertFieldWithContentControls(currentDocument, insertRange, childrenText, req.updated, reqId, RequirementManager.children, separator: separator);
            }
        }
        /// <summary>
        /// Inserts a tags field for each control in CCs, quoting each tag as AddTagsSpecification
        /// does. The position and requirement id are chosen as in the other Add…CCs methods.
        /// </summary>
        private static void AddTagsCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl item in CCs)
            {
                int reqId = GetReqIdFromChildTag(item.Tag);
                Microsoft.Office.Interop.Word.Application application = Globals.ThisAddIn.Application;
                var currentDocument = application.ActiveDocument;
                int addPosition = item.Range.Start - 2;
                if (isFirst) addPosition = item.Range.Start - 2; else { addPosition = item.Range.End; reqId = GetReqIdFromSeparatorTag(item.Tag); }
                var req = RalbedorCacheManager.GetRequirement(reqId);
                Object insertPosition = addPosition;
                Microsoft.Office.Interop.Word.Range insertRange = currentDocument.Range(ref insertPosition, ref insertPosition);

                string tagsString = "";
                if ((req.tags != null) && (req.tags.Count > 0))
                {
                    foreach (var tag_str in req.tags)
                    {
                        if (tag_str != req.tags.First())
                        {
                            tagsString += ", ";
                        }
                        tagsString += "\"" + tag_str + "\"";
                    }
                    
                }
                // A null or empty tag list gives the zero-width placeholder. Any single tag
                // produces at least a pair of quotes, so it always gets the "Tags: " label.
                string tagsText = !string.IsNullOrWhiteSpace(tagsString) ? "Tags: " + tagsString : "\u200B";
                InsertFieldWithContentControls(currentDocument, insertRange, tagsText, req.updated, reqId, RequirementManager.tags, separator: separator);
            }
        }
    }
}
