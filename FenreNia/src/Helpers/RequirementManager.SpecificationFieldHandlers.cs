/*
 * Adds and removes requirement fields (identifier, title, created and updated stamps, verification
 * values and the rest) in a specification content control of the active Word document, in either
 * its list or its table layout. Each public Specification...Checked wrapper gives
 * SpecificationChecked a keyword, a column header, a value bundle and an Add...CCs callback. For
 * lists, AddCCInSpecification works out where the field goes from the tag's header order, and the
 * callback inserts one labelled field per requirement; for tables, a column is added instead. The
 * UnChecked wrappers go through SpecificationUnChecked, which deletes the field's child and
 * separator controls or its table column. FindVeriFields translates between header-derived names,
 * keyword constants and labels, and the methods and Abb toggles share one methods field.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        #region update spec methods 

        /// <summary>
        /// Inserts a Created field for each anchor control in CCs. With isFirst, the anchors are
        /// the following field's child controls: the id comes from their child tag, and the field
        /// goes two characters before each one starts, so a control starting at 120 gets the field
        /// at 118. Otherwise the anchors are the preceding field's separator controls: the id is
        /// read with GetReqIdFromSeparatorTag, and the field goes at their end. This handler is the
        /// only one here that passes true as the last argument to InsertFieldWithContentControls.
        /// </summary>
        private static void AddCreatedCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                int id = GetReqIdFromChildTag(contentControl.Tag);
                // The new range is built on the active document, so that document must be the one
                // holding the specification control when this runs.
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;
                int index = contentControl.Range.Start - 2;
                if (isFirst)
                {
                    index = contentControl.Range.Start - 2;
                }
                else
                {
                    // Positions are read from the live Range on each pass, after earlier
                    // insertions have moved the text, so each index reflects the document as it
                    // stands now.
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }
                // req.created is read below without a check, so the cache must give back a
                // requirement for every id taken from the tags.
                var req = RalbedorCacheManager.GetRequirement(id);
                // A range whose start equals its end is only an insertion point, so no existing
                // text lies inside it.
                var newRange = currentDocument.Range(index, index);
                // dd/MM/yyyy pads day and month to two digits: the third day of the fourth month
                // shows as 03/04 followed by the four-digit year.
                string data = $"Created: {req.created.ToString("dd/MM/yyyy")}";
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, created, separator, true);
            }
        }

        /// <summary>
        /// Uses the same anchor, id and placement rules as AddCreatedCCs. It writes a Last updated
        /// field from req.updated in the same day/month/year form, under the updated keyword, with
        /// false as the last argument.
        /// </summary>
        private static void AddUpdatedCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                int id = GetReqIdFromChildTag(contentControl.Tag);
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;
                int index = contentControl.Range.Start - 2;
                if (isFirst)
                {
                    index = contentControl.Range.Start - 2;
                }
                else
                {
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }
                var req = RalbedorCacheManager.GetRequirement(id);
                var newRange = currentDocument.Range(index, index);
                string data = $"Last updated: {req.updated.ToString("dd/MM/yyyy")}";
                // The field is registered under the updated keyword, which is also the keyword
                // FindVeriFields gives for the header form 'last_updated'.
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, updated, separator, false);
            }
        }

        /// <summary>
        /// Inserts the verification methods field for each anchor, with the same placement and id
        /// rules as AddCreatedCCs. The value comes from GetMethodsValue with the specification tag
        /// and a comma separator. If that call yields null, the ?. leaves an empty value, and
        /// RemoveSeparatorAtEnd then strips the space after the colon.
        /// </summary>
        private static void AddVeriMethodsCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                int id = GetReqIdFromChildTag(contentControl.Tag);
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;
                int index = contentControl.Range.Start - 2;
                if (isFirst)
                {
                    index = contentControl.Range.Start - 2;
                }
                else
                {
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }
                var req = RalbedorCacheManager.GetRequirement(id);
                var newRange = currentDocument.Range(index, index);
                var methods = GetMethodsValue(req, tag, ", ")?.data;
                string data = $"{methodsKW}: {methods}";
                // Example: 'Label: A, B, ' loses its trailing space and comma and becomes 'Label:
                // A, B'.
                data = RemoveSeparatorAtEnd(data, ", ");
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, veriMethodsKw, separator, false);
            }
        }

        /// <summary>
        /// Same flow for the verification components value, labelled with cmptKW and inserted under
        /// the veriCompKw keyword.
        /// </summary>
        private static void AddVeriComponentCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                int id = GetReqIdFromChildTag(contentControl.Tag);
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;
                int index = contentControl.Range.Start - 2;
                if (isFirst)
                {
                    index = contentControl.Range.Start - 2;
                }
                else
                {
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }
                var req = RalbedorCacheManager.GetRequirement(id);
                var newRange = currentDocument.Range(index, index);
                // A null result from GetComponentsValue becomes an empty value, leaving only the
                // label and colon after trimming.
                var components = GetComponentsValue(req, tag, ", ")?.data;
                string data = $"{cmptKW}: {components}";
                

                data = RemoveSeparatorAtEnd(data, ", ");
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, veriCompKw, separator, false);
            }
        }

        /// <summary>
        /// Same flow for closeout references, labelled with closeoutKW and inserted under
        /// veriClosetKw.
        /// </summary>
        private static void AddVeriCloseoutCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                int id = GetReqIdFromChildTag(contentControl.Tag);
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;
                int index = contentControl.Range.Start - 2;
                if (isFirst)
                {
                    index = contentControl.Range.Start - 2;
                }
                else
                {
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }
                var req = RalbedorCacheManager.GetRequirement(id);
                var newRange = currentDocument.Range(index, index);
                var closeouts = GetCloseoutValue(req, tag, ", ")?.data;
                string data = $"{closeoutKW}: {closeouts}";
                data = RemoveSeparatorAtEnd(data, ", ");
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, veriClosetKw, separator, false);
            }
        }

        /// <summary>
        /// Same flow for the verification status, labelled with statusKW and inserted under
        /// veriStatusKw.
        /// </summary>
        private static void AddVeriStatusCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                int id = GetReqIdFromChildTag(contentControl.Tag);
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;
                int index = contentControl.Range.Start - 2;
                if (isFirst)
                {
                    index = contentControl.Range.Start - 2;
                }
                else
                {
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }
                var req = RalbedorCacheManager.GetRequirement(id);
                var newRange = currentDocument.Range(index, index);
                // Status is built with the same comma separator as the list-valued fields, so
                // several values come out as 'a, b' after trimming.
                var statusValue = GetStatusValue(req, tag, ", ")?.data;
                string data = $"{statusKW}: {statusValue}";
                data = RemoveSeparatorAtEnd(data, ", ");
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, veriStatusKw, separator, false);
            }
        }

        /// <summary>
        /// Same flow for verification comments, labelled with veri_commentKW and inserted under
        /// veriCommentsKw.
        /// </summary>
        private static void AddVeriCmtCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                int id = GetReqIdFromChildTag(contentControl.Tag);
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;
                int index = contentControl.Range.Start - 2;
                if (isFirst)
                {
                    index = contentControl.Range.Start - 2;
                }
                else
                {
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }
                var req = RalbedorCacheManager.GetRequirement(id);
                var newRange = currentDocument.Range(index, index);
                var Cmts = GetVeriCommentValue(req, tag, ", ")?.data;
                string data = $"{veri_commentKW}: {Cmts}";
                data = RemoveSeparatorAtEnd(data, ", ");
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, veriCommentsKw, separator, false);
            }
        }

        /// <summary>
        /// Same flow for the compliance value, labelled with complianceKW and inserted under
        /// veriComplianceKw.
        /// </summary>
        private static void AddVeriCompCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                
                int id = GetReqIdFromChildTag(contentControl.Tag);
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;
                int index = contentControl.Range.Start-2;
                if (isFirst)
                {
                    index = contentControl.Range.Start-2; 
                }
                else
                {
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }
                var req = RalbedorCacheManager.GetRequirement(id);
                var newRange = currentDocument.Range(index, index);
                var Comp = GetComplianceValue(req, tag, ", ")?.data;
                string data = $"{complianceKW}: {Comp}";
                data = RemoveSeparatorAtEnd(data, ", ");
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, veriComplianceKw, separator, false);
            }
        }

        /// <summary>
        /// Same flow for the compliance comment, labelled with compliance_commentKW and inserted
        /// under veriComplianceCmtKw.
        /// </summary>
        private static void AddVeriCompCmtCCs(List<ContentControl> childCCs, List<ContentControl> CCs, string separator, string tag, bool isFirst)
        {
            foreach (ContentControl contentControl in CCs)
            {
                int id = GetReqIdFromChildTag(contentControl.Tag);
                var currentDocument = Globals.ThisAddIn.Application.ActiveDocument;

                int index = contentControl.Range.Start - 2;
                if (isFirst)
                {
                    index = contentControl.Range.Start - 2;
                }
                else
                {
                    index = contentControl.Range.End;
                    id = GetReqIdFromSeparatorTag(contentControl.Tag);
                }

                var req = RalbedorCacheManager.GetRequirement(id);
                var newRange = currentDocument.Range(index, index);
                var CompCmt = GetComplianceCmntValue(req, tag, ", ")?.data;
                string data = $"{compliance_commentKW}: {CompCmt}"; 
                data = RemoveSeparatorAtEnd(data, ", ");
                InsertFieldWithContentControls(currentDocument, newRange, data, req.updated, id, veriComplianceCmtKw, separator, false);
            }
        }

        /// <summary>
        /// Strips trailing whitespace and trailing commas, in turns, until the text ends in neither
        /// the full separator nor a space. Trace for 'Label: a, b, ': it ends with ', ', TrimEnd
        /// gives 'Label: a, b,', the final comma is cut to give 'Label: a, b', and the loop stops.
        /// data must not be null, since EndsWith is called on it first.
        /// </summary>
        private static string RemoveSeparatorAtEnd(string data, string commaSeprator)
        {
            // A text ending in a bare comma with no space after it, such as 'a,', never enters the
            // loop and keeps its comma.
            while (data.EndsWith(commaSeprator) || data.EndsWith(" "))
            {
                // TrimEnd with no arguments drops every trailing whitespace character, not only
                // the separator's space.
                data = data.TrimEnd();
                if (data.EndsWith(commaSeprator.Trim()))
                {
                    // Cuts only a separator at the very end of the text. A trailing space after
                    // real content is trimmed and the content is kept.
                    data = data.Remove(data.LastIndexOf(commaSeprator.Trim()));
                }

            }

            return data;
        }

        /// <summary>
        /// Adds one list field to the specification, or refreshes it if it is already there. When
        /// no child controls carry keyword, the clicked header is found in the tag's header list. A
        /// later position anchors the new field after the previous field's separator controls, and
        /// position 0 anchors it before the next field's child controls. A header that is not found
        /// (index -1), or that is the only header, inserts nothing.
        /// </summary>
        private static void AddCCInSpecification(CallBack callback, List<ContentControl> childCCs, string tag, int format, string separator, string head, string keyword)
        {
            var AllSameChildCC = GetAllSameChildCC(childCCs, keyword);
            if (AllSameChildCC.Count == 0)
            {
                // Splitting on tabs and dropping empty entries turns 'A\t\tB\t' into the two
                // headers A and B, so empty slots do not shift positions.
                List<string> specHeaders = GetCCInsertionHeads(tag).Split('\t').ToList();
                specHeaders.RemoveAll(h => h == "");
                // The match is exact and case-sensitive, so head must be spelled exactly as the
                // header text is.
                int clickedFieldIndex = specHeaders.FindIndex(h => h.Equals(head));
                if (clickedFieldIndex > 0)
                {
                    // The header becomes a keyword by lower-casing it and replacing spaces, and
                    // FindVeriFields then maps it. For example, 'Last Updated' becomes
                    // 'last_updated' and then the updated keyword.
                    string beforeField = GetFieldFromHeader(specHeaders.ElementAt(clickedFieldIndex - 1));
                    beforeField = FindVeriFields(beforeField);
                    // The previous field's separator controls are the anchors, because the
                    // callback inserts at their end when isFirst is false.
                    List<ContentControl> previousFieldCCs = GetAllSameSepCC(childCCs, beforeField);
                    callback(childCCs, previousFieldCCs, separator, tag, false);
                }
                // Position 0 has no previous field, so the following field's child controls are
                // used, and the callback inserts just before each of them.
                if (clickedFieldIndex == 0 && specHeaders.Count > 1)
                {
                    string afterField = specHeaders.ElementAt(clickedFieldIndex + 1);
                    afterField = GetFieldFromHeader(afterField);
                    afterField = FindVeriFields(afterField);
                    List<ContentControl> nextFieldCCs = GetAllSameChildCC(childCCs, afterField);
                    callback(childCCs, nextFieldCCs, separator, tag, true);
                }
            }
            else
            {
                // Only the methods field is recomputed when it already exists. Both the methods
                // and the Abb toggles reach this branch through SpecificationMethodsChecked once
                // methods controls are present; other existing fields are left unchanged.
                if (keyword == veriMethodsKw)
                {
                    foreach (var contentControl in AllSameChildCC)
                    {

                        var req = RalbedorCacheManager.GetRequirement(GetReqIdFromChildTag(contentControl.Tag));
                        var methodsText = methodsKW + ": " + GetMethodsValue(req, tag, ", ")?.data;
                        methodsText = RemoveSeparatorAtEnd(methodsText, ", ");
                        // Setting Range.Text replaces the control's content, while the control and
                        // its tag stay in place.
                        contentControl.Range.Text = methodsText;
                    }
                }
            }
        }
        /// <summary>
        /// Null stays null through the ?. operator; otherwise 'Closeout Reference' gives
        /// 'closeout_reference'. Only spaces are replaced, so any other punctuation is kept.
        /// </summary>
        private static string GetFieldFromHeader(string header)
        {
            return header?.ToLower().Replace(' ', '_');
        }
        #endregion

        #region Universal Methods

        /// <summary>
        /// Entry point shared by every field checkbox. A table tag gets format 2 and a tab
        /// separator; any other tag gets format 1 and a vertical tab, which is Word's manual line
        /// break. List tags go to AddCCInSpecification with the callback, and table tags get a
        /// column built from info. Any exception is logged at error level and swallowed, so fields
        /// inserted before a failure stay in the document.
        /// </summary>
        public static void SpecificationChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds, CallBack callbackList, RequirementUpdateInfo info, string columnName, string keyword)
        {
            try
            {
                var tag = contentControl.Tag;

                bool isList = IsList(tag);
                bool isTable = IsTable(tag);
                int format;
                string separator;
                if (isTable)
                {
                    format = 2;
                    separator = '\t'.ToString();
                }
                else
                {
                    format = 1;
                    separator = '\x0B'.ToString();
                }
                var childCCs = GetChildContentControls(contentControl);
                // IsList is tested first, so a tag for which both checks hold takes only the list
                // path.
                if (isList)
                {
                    AddCCInSpecification(callbackList, childCCs, tag, format, separator, columnName, keyword);
                }
                else if (isTable)
                {
                    Table table = null;
                    // The scan does not stop at a match, so the last table named tableKW wins. If
                    // none matches, table stays null and is passed on as it is.
                    foreach (Table t in contentControl.Range.Tables)
                    {
                        if (GetTableName(t) == tableKW)
                        {
                            table = t;
                        }
                    }
                    // The table path uses the keyword as FindVeriFields maps it, while the list
                    // path above uses it unmapped.
                    keyword = FindVeriFields(keyword);
                    AddColumnToSpecificationSectionTable(table, currentDocument, info, tag, columnName, keyword);
                }
            }
            catch (Exception e)
            {
                LoggingManager.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Removes a field from the specification. In a list, every child control and separator
        /// control carrying keyword is deleted together with its contents. In a table, the column
        /// for the mapped keyword is deleted, but only when a table named tableKW is found. Unlike
        /// SpecificationChecked, this method catches no exceptions, so any failure reaches the
        /// caller.
        /// </summary>
        public static void SpecificationUnChecked(ContentControl contentControl, string keyword)
        {
            var tag = contentControl.Tag;

            bool isList = IsList(tag);
            bool isTable = IsTable(tag);
            var childCCs = GetChildContentControls(contentControl);
            if (isList)
            {
                var AllSameChildCC = GetAllSameChildCC(childCCs, keyword);
                var allSameSepCC = GetAllSameSepCC(childCCs, keyword);

                // Both lists are collected before any deletion; child controls go first, then
                // separators.
                foreach (var cc in AllSameChildCC)
                {
                    cc.Delete(true);
                }

                foreach (var cc in allSameSepCC)
                {
                    cc.Delete(true);
                }
                // Removing the title also resets identifier separators that contain a hyphen.
                // Their text becomes a single line break, and their tag is rebuilt from a
                // zero-width space, the identifier keyword and the same requirement id.
                if (keyword == title)
                {
                    if (IncludeIdentifier(tag))
                    {
                        foreach (var cc in GetAllSameSepCC(childCCs, identifier))
                        {
                            // Separators without a hyphen are left as they are.
                            if (cc != null && (cc.Range.Text.Contains('-')))
                            {
                                cc.Range.Text = '\x0B'.ToString();
                                // The id is read from the old tag before the tag is replaced, so
                                // the rebuilt tag keeps the same requirement.
                                int id = GetReqIdFromSeparatorTag(cc.Tag);
                                cc.Tag = GetSeperatorCCTag('\u200B'.ToString(), identifier, id);
                            }
                        }
                    }
                }

            }
            else if (isTable)
            {
                Table table = null;
                foreach (Table t in contentControl.Range.Tables)
                {
                    if (GetTableName(t) == tableKW)
                    {
                        table = t;
                    }
                }
                // When no table named tableKW is found, nothing is removed and no error is raised.
                if (table != null)
                {
                    keyword = FindVeriFields(keyword);
                    DeleteTableColumn(table, keyword);
                }
            }
        }

        /// <summary>
        /// Maps a field name in two directions. Strings spelled like the veri...Kw names map to the
        /// display label constants. The lower-case header forms built by GetFieldFromHeader, such
        /// as 'methods' or 'closeout_reference', map to the veri...Kw keyword constants, and
        /// 'last_updated' maps to updated. Any other input, null included, comes back unchanged
        /// through default.
        /// </summary>
        private static string FindVeriFields(string keyword)
        {
            switch (keyword)
            {
                case "veriMethodsKw":
                    return methodsKW;
                case "veriCompKw":
                    return cmptKW;
                case "veriClosetKw":
                    return closeoutKW;
                case "veriStatusKw":
                    return statusKW;
                case "veriCommentsKw":
                    return veri_commentKW;
                case "veriComplianceKw":
                    return complianceKW;
                case "veriComplianceCmtKw":
                    return compliance_commentKW;
                case "last_updated":
                    return updated;
                case "methods":
                    return veriMethodsKw;
                case "components":
                    return veriCompKw;
                case "status":
                    return veriStatusKw;
                case "comment":
                    return veriCommentsKw;
                case "compliance":
                    return veriComplianceKw;
                case "closeout_reference":
                    return veriClosetKw;
                case "compliance_comment":
                    return veriComplianceCmtKw;
                default:
                    return keyword;
            }
        }
        #endregion

        #region specification
        /// <summary>
        /// Each wrapper below pairs one field with its insertion callback, the value bundle
        /// computed from reqIds, the column header text and the keyword constant. The UnChecked
        /// forms pass only the keyword, and their reqIds default to null.
        /// </summary>
        public static void SpecificationIdentifierChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddIdentifierCCs, GetIdentifierValue(reqIds), "Identifier", identifier);
        }
        public static void SpecificationIdentifierUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, identifier);
        }
        public static void SpecificationTitleChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddTitleCCs, GetTitleValue(reqIds), "Title", title);
        }
        public static void SpecificationTitleUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, title);
        }
        public static void SpecificationTextChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddTextCCs, GetTextValue(reqIds), "Text", textKW);
        }
        public static void SpecificationTextUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, textKW);
        }
        public static void SpecificationRationaleChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddRationaleCCs, GetRationaleValue(reqIds), "Rationale", rationale);
        }
        public static void SpecificationRationaleUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, rationale);
        }
        /// <summary>
        /// The checked side of Section is here; its removal is SpecificationSectionUnChecked
        /// further down.
        /// </summary>
        public static void SpecificationSectioneChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // The plural value helpers receive a tab as separator, the same character
            // SpecificationChecked picks for the table layout.
            SpecificationChecked(contentControl, currentDocument, reqIds, AddSectionCCs, GetSectionValueS(reqIds, '\t'.ToString()), "Section", section);
        }
        public static void SpecificationParentsChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddParentsCCs, GetParentsValueS(reqIds, '\t'.ToString()), "Parents", parents);
        }
        public static void SpecificationParentsUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, parents);
        }
        public static void SpecificationChildrenChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddChildrenCCs, GetChildrenValueS(reqIds, '\t'.ToString()), "Children", children);
        }
        public static void SpecificationChildrenUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, children);
        }
        public static void SpecificationTagsChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddTagsCCs, GetTagsValueS(reqIds, '\t'.ToString()), "Tags", tags);
        }
        public static void SpecificationTagsUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, tags);
        }
        public static void SpecificationCreatedChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddCreatedCCs, GetCreatedValueS(reqIds, '\t'.ToString()), "Created", RequirementManager.created);
        }
        public static void SpecificationCreatedUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, created);
        }
        public static void SpecificationUpdateChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // The column header passed is 'Updated', while the list text written by AddUpdatedCCs
            // starts with 'Last updated'.
            SpecificationChecked(contentControl, currentDocument, reqIds, AddUpdatedCCs, GetLastUpdatedValueS(reqIds, '\t'.ToString()), "Updated", updated);
        }
        public static void SpecificationUpdateUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, updated);
        }
        /// <summary>
        /// Adds requirement images. A list tag goes to InsertImage with reqIds, and a table tag
        /// gets an image column filled from the project's cached files. The two checks are separate
        /// ifs, so a tag that satisfies both runs both parts. This method has no try/catch of its
        /// own.
        /// </summary>
        public static void SpecificationImageChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            var tag = contentControl.Tag;

            bool isList = IsList(tag);
            bool isTable = IsTable(tag);
            if (isList)
            {
                InsertImage(contentControl, reqIds);
            }
            if (isTable)
            {
                // Row 1 is the header. Data row n takes the requirement that segment n of the
                // table's Descr names, as the refresh matches them; rows without one are skipped.
                Table table = null;
                foreach (Table t in contentControl.Range.Tables)
                {
                    if (GetTableName(t) == tableKW)
                    {
                        table = t;
                    }
                }
                // The project id and file list are fetched before the table check, so they are
                // read even when no table is found.
                var projId = GetProjectId(tag);
                var imagesList = RalbedorCacheManager.GetFilesData(projId);

                if (table != null)
                {
                    // The cells of the returned column are walked below, one per table row.
                    var column = AddColumn(table, tag, image, image, false, true);
                    // Segments 0 and 1 are never read, since row 1 is the header and row n reads
                    // segment n. With four segments, rows 2 and 3 are filled, and row 4 onward is
                    // skipped.
                    string[] segments = table.Descr.Split(':');

                    foreach (Cell currentCell in column.Cells)
                    {
                        int id;
                        var row = currentCell.RowIndex;
                        if (row != 1 && row < segments.Length && segments[row].Contains('+'))
                        {
                            id = GetReqIdFromID(segments[row]);
                            var range = currentCell.Range;
                            // Every file whose object_id equals the requirement id is inserted
                            // into that cell.
                            var imageCell = imagesList.Where(a => a.object_id == id).ToList();
                            // All matching files go into the same cell range, one after another.
                            foreach (var img in imageCell)
                            {
                                ImageManager.InsertImages(img, range, appDataRequirementsFolder);
                            }
                        }

                    }

                }
            }

        }
        /// <summary>
        /// Removes images. With isRequirement true, the list controls stay: inline shapes are
        /// deleted from child controls that hold any, and each separator's text becomes a single
        /// zero-width space. With isRequirement false, both kinds of control are deleted with their
        /// contents. In a table, the image column is deleted only when FindColumn returns a
        /// positive index. Failures are logged at debug level and swallowed.
        /// </summary>
        public static void SpecificationImageUnChecked(ContentControl contentControl, bool isRequirement)
        {
            try
            {
                var tag = contentControl.Tag;

                bool isList = IsList(tag);
                bool isTable = IsTable(tag);
                if (isList)
                {
                    var childCCs = GetChildContentControls(contentControl);
                    var AllSameChildCC = GetAllSameChildCC(childCCs, image);
                    var allSameSepCC = GetAllSameSepCC(childCCs, image);
                    foreach (var cc in AllSameChildCC)
                    {
                        if (isRequirement)
                        {
                            if (cc.Range.InlineShapes.Count > 0)
                            {
                                DeleteInlineShapes(cc.Range);
                            }
                        }
                        else
                        {
                            cc.Delete(true);
                        }

                    }

                    foreach (var cc in allSameSepCC)
                    {
                        if (isRequirement)
                        {
                            // Separators are kept, and their text is replaced by one zero-width
                            // space.
                            cc.Range.Text = '\u200B'.ToString();
                        }
                        else
                        {
                            cc.Delete(true);
                        }

                    }
                }
                if (isTable)
                {
                    Table table = null;
                    foreach (Table t in contentControl.Range.Tables)
                    {
                        if (GetTableName(t) == tableKW)
                        {
                            table = t;
                        }
                    }
                    int column = FindColumn(image, table);
                    // A result of 0 or below leaves the table untouched.
                    if (column > 0)
                    {
                        DeleteTableColumn(table, image);
                    }
                }

            }
            catch (Exception e)
            {
                LoggingManager.Log.Debug(e.Message, e);
            }
        }
        /// <summary>
        /// Removing the whole specification field goes through the same list or table removal as
        /// any other keyword.
        /// </summary>
        public static void SpecificationSpecificationUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, specification);
        }
        /// <summary>
        /// Section removal passes the section keyword to SpecificationUnChecked like the other
        /// fields.
        /// </summary>
        public static void SpecificationSectionUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds = null)
        {
            SpecificationUnChecked(contentControl, section);
        }
        /// <summary>
        /// Deletes a column from the table named verification rather than tableKW, and passes
        /// keyword unmapped to DeleteVeriTableColumn. If several tables match, the last one is
        /// used; with none, nothing happens.
        /// </summary>
        public static void SpecificationVerificationUnChecked1(ContentControl contentControl, string keyword)
        {
            Table table = null;
            foreach (Table t in contentControl.Range.Tables)
            {
                if (GetTableName(t) == verification)
                {
                    table = t;
                }
            }
            if (table != null)
            {
                DeleteVeriTableColumn(table, keyword);
            }
        }

        /// <summary>
        /// Adds or refreshes the verification methods field, with column header methodsKW, keyword
        /// veriMethodsKw and values from GetMethodsValueS using the tag. If methods controls
        /// already exist in a list, AddCCInSpecification rewrites their text instead of inserting,
        /// which is how the Abb toggles below update the field.
        /// </summary>
        public static void SpecificationMethodsChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            var tag = contentControl.Tag;
            TableContainsVerificationItems(tag);
            SpecificationChecked(contentControl, currentDocument, reqIds, AddVeriMethodsCCs, GetMethodsValueS(reqIds, tag, '\t'.ToString()), methodsKW, veriMethodsKw);
        }

        /// <summary>
        /// Unchecking methods removes the field only when IncludeMethodsAbb is false for the tag.
        /// While it is true, the field is rebuilt through SpecificationMethodsChecked, so methods
        /// and Abb share one field.
        /// </summary>
        public static void SpecificationMethodsUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            var tag = contentControl.Tag;
            var includeMethodsAbb = IncludeMethodsAbb(tag);
            if (includeMethodsAbb)
            {
                SpecificationMethodsChecked(contentControl, currentDocument, reqIds);
            }
            else
            {
                SpecificationUnChecked(contentControl, veriMethodsKw);
            }
        }

        /// <summary>
        /// Turning Abb on reuses the methods path, which refreshes existing methods text or inserts
        /// the field if it is absent.
        /// </summary>
        public static void SpecificationAbbChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationMethodsChecked(contentControl, currentDocument, reqIds);
        }

        /// <summary>
        /// Turning Abb off keeps the methods field, recomputed, while IncludeMethods holds for the
        /// tag, and removes it otherwise.
        /// </summary>
        public static void SpecificationAbbUnChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            var tag = contentControl.Tag;
            var includeMethods = IncludeMethods(tag);
            if (includeMethods)
            {
                SpecificationMethodsChecked(contentControl, currentDocument, reqIds);
            }
            else
            {
                SpecificationUnChecked(contentControl, veriMethodsKw);
            }

        }

        #endregion
    }
}
