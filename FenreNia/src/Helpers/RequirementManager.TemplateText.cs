/*
 * Keeps the verification fields, tables and templates of requirement specifications and sections
 * in a Word document in step with cached requirement data. Each content control's tag is a
 * ':'-separated token list, and fixed positions act as switches: 4 inline layout, 6 to 8 section,
 * identifier and title, 11 tab after the leading values, 17 to 26 verification columns, 28 skip
 * leading and trailing values, 29 template id. The Checked and UnChecked handlers pass a per-field
 * add function, value text and keywords to shared SpecificationChecked and SpecificationUnChecked
 * routines. Verification tables are built as tab-separated text, converted to Word tables, and
 * tagged through Descr with each requirement's id and tick stamp. A template change clears the
 * fields, removes the tables and inserts text in which ModifyText has filled the {{name}}
 * placeholders, with RalbedorHelper.Template_changed held true while it runs.
 */
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralbedor.DataAccess.Domain;
using Color = System.Drawing.Color;
using Word = Microsoft.Office.Interop.Word;
using Ralbedor.Common;
using System.Diagnostics;
using System.Windows.Forms;
using FenreNia.Helpers;
using FenreNia.ViewModel;
using Row = Microsoft.Office.Interop.Word.Row;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        /// <summary>
        /// Each Checked handler passes SpecificationChecked the function that adds this field's
        /// child controls, the field's value text for the selected requirements (built from the
        /// control's tag), the column keyword and the verification keyword; the matching UnChecked
        /// handler needs only the verification keyword to find what to remove.
        /// </summary>
        public static void SpecificationComponentChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // Component values come from GetComponentsValueS, which is computed before
            // SpecificationChecked is called, so it is built even if SpecificationChecked adds
            // nothing.
            SpecificationChecked(contentControl, currentDocument, reqIds, AddVeriComponentCCs, GetComponentsValueS(reqIds, contentControl.Tag), cmptKW, veriCompKw);
        }

        public static void SpecificationComponentUnChecked(ContentControl contentControl, Document currentDocument)
        {
            // The keyword veriCompKw ties this removal to the controls that
            // SpecificationComponentChecked added with the same keyword.
            SpecificationUnChecked(contentControl, veriCompKw);
        }

        public static void SpecificationCloseoutChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // Closeout references go through the same route as components, with the closeout value
            // getter and keywords.
            SpecificationChecked(contentControl, currentDocument, reqIds, AddVeriCloseoutCCs, GetCloseoutValueS(reqIds, contentControl.Tag), closeoutKW, veriClosetKw);
        }

        public static void SpecificationCloseoutUnChecked(ContentControl contentControl, Document currentDocument)
        {
            SpecificationUnChecked(contentControl, veriClosetKw);
        }

        public static void SpecificationStatusChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // Status uses statusKW as its column keyword, the same field that updateVeriColumns
            // writes into table rows.
            SpecificationChecked(contentControl, currentDocument, reqIds, AddVeriStatusCCs, GetStatusValueS(reqIds, contentControl.Tag), statusKW, veriStatusKw);
        }

        public static void SpecificationStatusUnChecked(ContentControl contentControl, Document currentDocument)
        {
            SpecificationUnChecked(contentControl, veriStatusKw);
        }

        public static void SpecificationCommentsChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // Verification comments use veri_commentKW, so they are kept apart from the
            // requirement's own comment, which fills the rationale column.
            SpecificationChecked(contentControl, currentDocument, reqIds, AddVeriCmtCCs, GetVeriCommentValueS(reqIds, contentControl.Tag), veri_commentKW, veriCommentsKw);
        }

        public static void SpecificationCommentsUnChecked(ContentControl contentControl, Document currentDocument)
        {
            SpecificationUnChecked(contentControl, veriCommentsKw);
        }
        public static void SpecificationComplianceChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // Compliance statements follow the same route; compliance comments are a separate
            // field with their own keywords below.
            SpecificationChecked(contentControl, currentDocument, reqIds, AddVeriCompCCs, GetComplianceValueS(reqIds, contentControl.Tag), complianceKW, veriComplianceKw);
        }

        public static void SpecificationComplianceUnChecked(ContentControl contentControl, Document currentDocument)
        {
            SpecificationUnChecked(contentControl, veriComplianceKw);
        }
        public static void SpecificationComplianceCmtChecked(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            SpecificationChecked(contentControl, currentDocument, reqIds, AddVeriCompCmtCCs, GetComplianceCmntValueS(reqIds, contentControl.Tag), compliance_commentKW, veriComplianceCmtKw);
        }

        public static void SpecificationComplianceCmtUnChecked(ContentControl contentControl, Document currentDocument)
        {
            SpecificationUnChecked(contentControl, veriComplianceCmtKw);
        }

        /// <summary>
        /// isRequirement is passed on unchanged, so the same removal serves requirement controls
        /// and others.
        /// </summary>
        internal static void Requirement_Image_UnChecked(ContentControl currentContentControl, bool isRequirement)
        {
            SpecificationImageUnChecked(currentContentControl, isRequirement);
        }

        public static bool IsDocumentCompatible()
        {
            // When the version string does not parse, TryParse leaves 0 in version, so the result
            // is false unless CompatibilityMode is also 0.
            float version;
            float.TryParse(Globals.ThisAddIn.Application.Version, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out version);
            // Word writes its version with a dot in every culture. For example, "16.0" becomes
            // 16 and is compared with the active document's CompatibilityMode.
            return version == Globals.ThisAddIn.Application.ActiveDocument.CompatibilityMode;
        }

        /// <summary>
        /// A single requirement id is wrapped in a one-item list, because InsertRequirementImage
        /// works on a list of ids; its result is returned as is.
        /// </summary>
        internal static bool Requirement_Image_Checked(ContentControl currentContentControl, int id)
        {
            return InsertRequirementImage(currentContentControl, new List<int> { id });
        }

        /// <summary>
        /// Deletes a field's control together with its contents (Delete(true)), then the separator
        /// control that FindChildSepratorCC finds for the same keyword among the child controls,
        /// when there is one.
        /// </summary>
        private static void DeleteField(List<ContentControl> childCCs, ContentControl cc, string keyword, int reqId)
        {
            cc.Delete(true);
            var separatorCC = FindChildSepratorCC(childCCs, keyword);
            if (separatorCC != null)
                separatorCC.Delete(true);
        }

        private static void DeleteInlineShapes(Range r)
        {
            // A copy is walked, as deleting a shape from the live collection skips the one after it.
            foreach (InlineShape image in r.InlineShapes.Cast<InlineShape>().ToList())
                image.Delete();
        }

        /// <summary>
        /// True when the tag switches on at least one verification column.
        /// GetHeadersForVerificationTable is called with a null requirement and overrideRequirement
        /// set, so it reads only the tag flags; for example, only flag 21 set gives "Status\t",
        /// which splits into one name.
        /// </summary>
        private static bool TableContainsVerificationItems(string tag)
        {
            var tagtokens = tag.Split(':');
            var separator = '\t'.ToString();
            // RemoveEmptyEntries drops the empty piece after the trailing tab that every header
            // name carries, so a tag with no flags set gives a count of 0.
            return GetHeadersForVerificationTable(null, tagtokens, true).Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries).Length > 0;
        }

        /// <summary>
        /// Refreshes the plain requirement columns of one table row. A column is written only when
        /// the table has a header for that keyword, and FindColumn gives its number, so tables with
        /// fewer or reordered columns are handled without change.
        /// </summary>
        private static void update(Table tab, Requirements requirement, Row r)
        {

            if (TableInclude(identifier, tab))
            {
                var colNo = FindColumn(identifier, tab);
                tab.Cell(r.Index, colNo).Range.Text = requirement.identifier;
            }
            if (TableInclude(title, tab))
            {
                var colNo = FindColumn(title, tab);
                tab.Cell(r.Index, colNo).Range.Text = requirement.title;
            }
            if (TableInclude(textKW, tab))
            {
                var colNo = FindColumn(textKW, tab);
                tab.Cell(r.Index, colNo).Range.Text = requirement.text;
            }
            if (TableInclude(rationale, tab))
            {
                var colNo = FindColumn(rationale, tab);
                // The rationale column is filled from the requirement's comment field.
                tab.Cell(r.Index, colNo).Range.Text = requirement.comment;
            }
            if (TableInclude(parents, tab))
            {
                var colNo = FindColumn(parents, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetParentsValue(requirement, true);
            }
            if (TableInclude(children, tab))
            {
                var colNo = FindColumn(children, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetChildrenValue(requirement, true);
            }
            if (TableInclude(tags, tab))
            {
                var colNo = FindColumn(tags, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetTagsValue(requirement, true);
            }
            if (TableInclude(created, tab))
            {
                var colNo = FindColumn(created, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetCreatedValue(requirement, true);
            }
            // The last-updated column is found by the literal header text "Updated", not by a
            // keyword field.
            if (TableInclude("Updated", tab))
            {
                var colNo = FindColumn("Updated", tab);
                tab.Cell(r.Index, colNo).Range.Text = GetLastUpdatedValue(requirement, true);
            }
        }

        /// <summary>
        /// Refreshes the verification columns of one row in the same way as update. The tag is
        /// passed on to every value getter, and each getter's .data text is written; method names
        /// are joined by "\n", so each name takes its own line in the cell.
        /// </summary>
        private static void updateVeriColumns(Table tab, Requirements requirement, Row r, string tag)
        {
            if (TableInclude(methodsKW, tab))
            {
                var colNo = FindColumn(methodsKW, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetMethodsValue(requirement, tag, "\n").data;
            }
            if (TableInclude(cmptKW, tab))
            {
                var colNo = FindColumn(cmptKW, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetComponentsValueWithSquareBrackets(requirement, tag).data;
            }
            if (TableInclude(statusKW, tab))
            {
                var colNo = FindColumn(statusKW, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetStatusValueWithSquareBrackets(requirement, tag).data;
            }
            if (TableInclude(closeoutKW, tab))
            {
                var colNo = FindColumn(closeoutKW, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetCloseoutValueWithSquareBrackets(requirement, tag).data;
            }
            if (TableInclude(veri_commentKW, tab))
            {
                var colNo = FindColumn(veri_commentKW, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetVeriCommentValueWithSquareBrackets(requirement, tag).data;
            }
            if (TableInclude(complianceKW, tab))
            {
                var colNo = FindColumn(complianceKW, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetComplianceValueWithSquareBrackets(requirement, tag).data;
            }
            if (TableInclude(compliance_commentKW, tab))
            {
                var colNo = FindColumn(compliance_commentKW, tab);
                tab.Cell(r.Index, colNo).Range.Text = GetComplianceCmtValueWithSquareBrackets(requirement, tag).data;
            }
        }
        
        /// <summary>
        /// Empties every field of a specification or section that still holds text, leaving a
        /// zero-width space (U+200B) so the control keeps a character. Child controls get tag token
        /// 3 set to "-1", other controls token 0 set to "0".
        /// </summary>
        private static void RemoveAllSpecificationSectionField(List<ContentControl> childCCs)
        {
            foreach (var childCC in childCCs)
            {
                // Controls that are already empty or hold only the zero-width space keep their
                // text and tag.
                if (childCC.Range.Text != "" && childCC.Range.Text != "\u200B")
                {
                    childCC.Range.Text = "\u200B";
                    if (IsChildContentControl(childCC.Tag))
                    {
                        var tagtokens = childCC.Tag.Split(':');
                        tagtokens[3] = "-1";
                        childCC.Tag = string.Join(":", tagtokens);
                    }
                    else
                    {
                        var tagtokens = childCC.Tag.Split(':');
                        tagtokens[0] = "0";
                        childCC.Tag = string.Join(":", tagtokens);
                    }
                }
                // Images are checked apart from the text test, so they are removed even from a
                // control whose text was already cleared.
                if (childCC.Range.InlineShapes.Count > 0)
                {
                    DeleteInlineShapes(childCC.Range);
                }
            }
        }

        /// <summary>
        /// Gathers requirement ids for a section: its own requirements first, then those of its
        /// child groups through GetGroupRequirementIds. Duplicates are kept, and a section with
        /// neither gives an empty list.
        /// </summary>
        public static List<int> GetRequirementIdsSection(GroupDetail section)
        {
            List<int> reqIds = new List<int>();
            if (section.Requirements != null && section.Requirements.Count > 0)
            {
                reqIds.AddRange(((section.Requirements).Select(r => r.ID)));
            }
            if (section.ChildGroups != null && section.ChildGroups.Count > 0)
            {
                GetGroupRequirementIds(section.ChildGroups, reqIds);
            }
            return reqIds;
        }

        /// <summary>
        /// Any exception is logged as fatal and not rethrown, so a caller cannot tell a failed
        /// update from a successful one.
        /// </summary>
        internal static void UpdateSection(ContentControl contentControl, GroupDetail section, Document currentDocument)
        {
            try
            {
                var reqIds = GetRequirementIdsSection(section);
                UpdateSectionOrSpecification(contentControl, currentDocument, reqIds);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);

            }
        }

        /// <summary>
        /// Builds a verification table right after range when any of tag flags 17 to 26 is set.
        /// Requirements are read in ascending id order, and headers come from the first one that
        /// has verification methods. Returns null when no flag is set, when no requirement gives
        /// headers or values, or when building the table fails.
        /// </summary>
        private static Table InsertSpecificationVerificationTable(Range range, List<int> reqIds, Document currentDocument, string[] tagtokens)
        {
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[17])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[18])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[19])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[21])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[20])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[22])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[23])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[24])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[25])) ||
                Convert.ToBoolean(Convert.ToInt32(tagtokens[26])))
            {
                var headers = "";
                var allValues = "";
                var reqs = new List<Requirements>();
                // The sort changes the caller's list, and it fixes the row order that
                // StoreReqIdVerificationSpecification relies on: row 2 is reqs[0].
                reqIds.Sort();
                foreach (var id in reqIds)
                {
                    var requirement = RalbedorCacheManager.GetRequirement(id);
                    reqs.Add(requirement);
                    // Requirements without verification methods get empty headers, so the search
                    // goes on until a requirement has methods.
                    if (headers == "")
                    {
                        headers = GetHeadersForVerificationTable(requirement, tagtokens);
                    }
                    // Each requirement's values are followed by a tab, so cells continue in one
                    // tab-separated run; the last tab is removed below so no empty cell is left at
                    // the end.
                    allValues += GetValuesForVerificationTable2(requirement, tagtokens, ", \t") + "\t";
                }
                if (string.IsNullOrEmpty(headers) || string.IsNullOrEmpty(allValues))
                {
                    return null;
                }
                if (allValues.EndsWith("\t"))
                {
                    allValues = allValues.Remove(allValues.LastIndexOf('\t'));
                }
                object tableField = WdTableFieldSeparator.wdSeparateByTabs;
                // The table text is placed one character past the end of range, so the range's own
                // content stays out of the table.
                var from = range.End + 1;
                var trng = currentDocument.Range(from, from);
                object NumberOfRows = 1;
                // Every header name ends with a tab, so counting tabs gives the number of columns:
                // "Methods\tStatus\t" gives 2.
                object NumberOfColumns = headers.Count(t => t == '\t');
                try
                {
                    trng.Text = headers + allValues;
                    var table = trng.ConvertToTable(ref tableField, ref NumberOfRows, ref NumberOfColumns);
                    table.Range.Font.Reset();
                    table.Borders.InsideLineStyle = WdLineStyle.wdLineStyleSingle;
                    table.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleSingle;
                    table.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitContent);
                    // Row 1 holds the headers, so it alone is made bold.
                    table.Rows[1].Range.Font.Bold = 1;
                    table.Descr = StoreReqIdVerificationSpecification(table, reqs);
                    FormatTable(table, false);
                    return table;
                }
                catch (Exception ex)
                {
                    // On failure the table text is also logged at debug level, so the headers and
                    // values that Word could not convert can be checked.
                    LoggingManager.Log.Error(ex.Message, ex);

                    LoggingManager.Log.Debug("Table values " + headers + allValues);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the Descr string for a verification table: "verification:0:" followed by one id
        /// assignment per data row, joined with ':'. Row index 2 maps to reqs[0], so reqs must be
        /// in the same order as the rows.
        /// </summary>
        private static string StoreReqIdVerificationSpecification(Word.Table t, List<Requirements> reqs)
        {
            // Each requirement's first verification method's updated time, or no time for a
            // requirement without methods. It is indexed by the same row offset as `reqs`.
            var verification_modified = reqs.Select(w => w.verification_methods?.FirstOrDefault()?.updated ?? default(DateTime)).ToArray() ;
            var assignments = new List<string>();
            foreach (var row in t.Rows)
            {
                // Row 1 is the header row and has no requirement.
                if (((Row)row).Index != 1)
                {
                    assignments.Add(GetIdAssignment(verification_modified[((Row)row).Index - 2].Ticks.ToString(), reqs[((Row)row).Index - 2].id));
                }


            }

            // Example: two data rows give "verification:0:" plus GetIdAssignment for each of them,
            // the two joined by ':'.
            return "verification" + ':' + 0 + ':' + string.Join(":", assignments);
        }

        /// <summary>
        /// Replaces the layout of a specification or section with the template its tag names at
        /// position 29: the fields are cleared, every table inside is removed and the template is
        /// inserted after the last child control. A design template with a table gives one table
        /// per requirement, each with Descr "template:ticks+id"; plain text gives one paragraph per
        /// requirement; an uploaded template gives one table with a row per requirement.
        /// </summary>
        public static void SpecificationTemplateChange(ContentControl contentControl, Document currentDocument, List<int> reqIds)
        {
            // Token 29 of the tag holds the template id; the full tag is also passed on to the
            // uploaded-template path.
            string tag = contentControl.Tag;
            int templateId = Convert.ToInt32(tag.Split(':')[29]);
            TemplatePreferences template = RalbedorCacheManager.GetCachedTemplatePreferences()?.FirstOrDefault(t => t.TemplateID == templateId);
            List<ContentControl> childCCs = GetChildContentControls(contentControl);
            // Nothing is changed when the template is not cached, has no text, or the control has
            // no child controls to anchor the insertion.
            if (template == null || string.IsNullOrEmpty(template.TemplateText) || childCCs.Count == 0)
            {
                return;
            }
            // The flag stays true for the whole change, and the finally block clears it even when
            // an exception ends the change early.
            RalbedorHelper.Template_changed = true;
            try
            {
                RemoveAllSpecificationSectionField(childCCs);
                // The tables are copied to a list first, so deleting one does not change the
                // collection being walked.
                foreach (Word.Table table in contentControl.Range.Tables.OfType<Word.Table>().ToList())
                {
                    table.Range.Delete();
                    table.Delete();
                }
                Word.Range anchor = childCCs.Last().Range;
                // Text after the last child control up to the end of the outer control is removed,
                // so the new template content replaces the old body.
                if (anchor.End + 1 < contentControl.Range.End)
                {
                    currentDocument.Range(anchor.End + 1, contentControl.Range.End).Text = "";
                }
                // Ids with no cached requirement, or with an id of 0 or less, are dropped before
                // any text is built.
                List<Requirements> requirements = reqIds.Select(id => RalbedorCacheManager.GetRequirement(id)).Where(r => r != null && r.id > 0).ToList();
                if (template.isUploaded)
                {
                    InsertUploadedTemplateSpecification(template, requirements, anchor, currentDocument, tag);
                }
                else if (!template.TemplateText.Contains("-- | --"))
                {
                    HandleTemplateTextInsertion(anchor, currentDocument, string.Join("\r", requirements.Select(r => ModifyText(r, template.TemplateText))));
                }
                else
                {
                    // Each table goes right after the anchor, so the last requirement comes first.
                    for (int i = requirements.Count - 1; i >= 0; i--)
                    {
                        Word.Table table = HandleTemplateTextInsertion(anchor, currentDocument, ModifyText(requirements[i], template.TemplateText));
                        if (table != null)
                        {
                            // The Descr stamp pairs the requirement's updated ticks with its id,
                            // prefixed by the template keyword, so the table can later be matched
                            // to its requirement.
                            table.Descr = templateKW + ":" + GetIdAssignment(requirements[i].updated.Ticks.ToString(), requirements[i].id);
                        }
                    }
                }
            }
            finally
            {
                RalbedorHelper.Template_changed = false;
            }
        }

        /// <summary>
        /// Returns the filled template text for one requirement, or an empty string when no
        /// template applies.
        /// </summary>
        private static string GenerateRequirementTemplateText(Requirements requirement, string[] tagtokens)
        {
            string templateText = string.Empty;
            // Token 29 is the template id, and 0 or less means no template text, as does an id no
            // cached template has.
            var templateId = Convert.ToInt32(tagtokens[29]);
            if(templateId > 0)
            {
                var template = RalbedorCacheManager.GetCachedTemplatePreferences().FirstOrDefault(t => t.TemplateID == templateId);
                if(template != null && !string.IsNullOrEmpty(template.TemplateText))
                {
                    // The same placeholder filling as in SpecificationTemplateChange, done here
                    // for a single requirement.
                    templateText = ModifyText(requirement, template.TemplateText);
                }
            }

            return templateText;
        }

        /// <summary>
        /// Fills the {{name}} placeholders of templateText with one requirement's values. These
        /// locals share names with class fields such as statusKW and textKW and hide them here, so
        /// the placeholder names are always these literal strings. Lookups of specification,
        /// section, parents, children and tags happen only when their placeholder appears in the
        /// template.
        /// </summary>
        private static string ModifyText(Requirements requirement, string templateText)
        {
            string verification_methodsKW = "verification_methods";
            string verification_methods_abbreviationsKW = "verification_methods_abbreviations";
            string componentKW = "component";
            string closeout_referencesKW = "closeout_references";
            string statusKW = "status";
            string verification_commentsKW = "verification_comments";
            string complianceKW = "compliance";
            string compliance_commentKW = "compliance_comment";
            string identifierKW = "identifier";
            string titleKW = "title";
            string textKW = "text";
            string rationaleKW = "rationale";
            string sectionKW = "section";
            string parentsKW = "parents";
            string childrenKW = "children";
            string tagsKW = "tags";
            string createdKW = "created";
            string last_updatedKW = "last_updated";
            string specificationKW = "specification";

            // Identifier, title, text and rationale are always replaced; rationale takes the
            // requirement's comment.
            var modifiedText = templateText.Replace(GetReplacementString(identifierKW), requirement.identifier);
            modifiedText = modifiedText.Replace(GetReplacementString(titleKW), requirement.title);
            modifiedText = modifiedText.Replace(GetReplacementString(textKW), requirement.text);
            modifiedText = modifiedText.Replace(GetReplacementString(rationaleKW), requirement.comment);
            if (templateText.Contains(GetReplacementString(specificationKW)))
            {
                var spec = RalbedorCacheManager.GetSpecification(requirement.specification);
                modifiedText = modifiedText.Replace(GetReplacementString(specificationKW), spec.Name);
            }
            if (templateText.Contains(GetReplacementString(sectionKW)))
            {
                var sectionName = "";
                // A requirement with no group gets an empty section name.
                if (requirement.group.HasValue)
                {
                    sectionName = RalbedorCacheManager.GetRequirementGroup(requirement.group.Value).name;
                }
                modifiedText = modifiedText.Replace(GetReplacementString(sectionKW), sectionName);
            }
            if (templateText.Contains(GetReplacementString(parentsKW)))
            {
                var parentsValue = string.Empty;
                // Parent ids are looked up in the cache and their identifiers joined with ", ";
                // parents 5 and 7 whose identifiers are A-1 and A-2 give "A-1, A-2".
                foreach (var parent in requirement.parents)
                {
                    // The comma goes before every parent that is not equal to the first, so none
                    // comes before the first.
                    if (parent != requirement.parents.First())
                    {
                        parentsValue = parentsValue + ", ";
                    }
                    var req = RalbedorCacheManager.GetRequirement(parent);
                    parentsValue = parentsValue + req.identifier;
                }
                modifiedText = modifiedText.Replace(GetReplacementString(parentsKW), parentsValue);
            }
            if (templateText.Contains(GetReplacementString(childrenKW)))
            {
                var childrenValue = string.Empty;
                // Children are joined the same way as parents, by identifier with ", ".
                foreach (var child in requirement.children)
                {
                    if (child != requirement.children.First())
                    {
                        childrenValue = childrenValue + ", ";
                    }
                    var req = RalbedorCacheManager.GetRequirement(child);
                    childrenValue = childrenValue + req.identifier;
                }
                modifiedText = modifiedText.Replace(GetReplacementString(childrenKW), childrenValue);
            }
            if (templateText.Contains(GetReplacementString(tagsKW)))
            {
                var tagValue = string.Empty;
                // Each tag is wrapped in double quotes; tags x and y give "\"x\", \"y\"" as the
                // filled text.
                foreach (var tag in requirement.tags)
                {
                    if (tag != requirement.tags.First())
                    {
                        tagValue = tagValue + ", ";
                    }
                    tagValue = tagValue + "\"" + tag + "\"";
                }
                modifiedText = modifiedText.Replace(GetReplacementString(tagsKW), tagValue);
            }
            // In a custom date format '/' is the current culture's date separator, so these dates
            // follow the user's locale while keeping day, month, year order.
            modifiedText = modifiedText.Replace(GetReplacementString(createdKW), requirement.created.ToString("dd/MM/yyyy"));
            modifiedText = modifiedText.Replace(GetReplacementString(last_updatedKW), requirement.updated.ToString("dd/MM/yyyy"));
            // Without verification methods this block is skipped, and the verification
            // placeholders stay in the text as written.
            if (requirement.verification_methods != null && requirement.verification_methods.Count > 0)
            {
                // The component list is read once per call and searched for every component entry.
                var components = RalbedorCacheManager.GetComponent();
                var methodsText = string.Empty;
                var methodsAbbreviations = string.Empty;
                var modifiedComponentList = string.Empty;
                var modifiedclose_out_refList = string.Empty;
                var modifiedStatusList = string.Empty;
                var modifiedCommentList = string.Empty;
                var modifiedComplianceStmtList = string.Empty;
                var modifiedComplianceCmtList = string.Empty;
                foreach (var verification in requirement.verification_methods)
                {
                    // Method names are gathered only when the template uses them, and methods with
                    // no method object add nothing.
                    if (templateText.Contains(GetReplacementString(verification_methodsKW)) && verification.method != null)
                    {
                        // The first method is recognised by id, so no comma comes before it.
                        if (verification.id != requirement.verification_methods.First().id)
                        {
                            methodsText = methodsText + ", ";
                        }
                        methodsText = methodsText + verification.method.name;
                    }
                    if (templateText.Contains(GetReplacementString(verification_methods_abbreviationsKW)) && verification.method != null)
                    {
                        if (verification.id != requirement.verification_methods.First().id)
                        {
                            methodsAbbreviations = methodsAbbreviations + ", ";
                        }
                        methodsAbbreviations = methodsAbbreviations + verification.method.abbr;
                    }

                    // Each component entry of each method adds to the component, closeout, status,
                    // comment, compliance and compliance comment lists.
                    foreach (var field in verification.component_vms)
                    {
                        #region components
                        if (templateText.Contains(GetReplacementString(componentKW)) && components != null && components.Count > 0)
                        {
                            // Components not found in the cache add neither a name nor a
                            // separator.
                            var comp = components.Find(c => c.ID == field.component);
                            if (comp != null)
                            {
                                // A comma is added before the entry when it is not the method's
                                // first or when the list already holds text, so values from
                                // several methods run on: components C1, C2 under one method and
                                // C3 under the next give "C1, C2, C3".
                                if (field != verification.component_vms.First() || modifiedComponentList.Length > 0)
                                {
                                    modifiedComponentList = modifiedComponentList + ", "; ;
                                }
                                modifiedComponentList = modifiedComponentList + comp.UniqueName;
                            }
                        }
                        #endregion
                        #region closeout
                        // Unlike components, closeout references are added for every entry even
                        // when empty, so an empty reference still adds its separator.
                        if (templateText.Contains(GetReplacementString(closeout_referencesKW)))
                        {
                            if (field != verification.component_vms.First() || modifiedclose_out_refList.Length > 0)
                            {
                                modifiedclose_out_refList = modifiedclose_out_refList + ", "; ;
                            }
                            modifiedclose_out_refList = modifiedclose_out_refList + field.closeout_reference;
                        }
                        #endregion
                        #region status
                        if (templateText.Contains(GetReplacementString(statusKW)))
                        {
                            if (field != verification.component_vms.First() || modifiedStatusList.Length > 0)
                            {
                                modifiedStatusList = modifiedStatusList + ", "; ;
                            }
                            modifiedStatusList = modifiedStatusList + field.status;
                        }
                        #endregion
                        #region comments
                        if (templateText.Contains(GetReplacementString(verification_commentsKW)))
                        {
                            if (field != verification.component_vms.First() || modifiedCommentList.Length > 0)
                            {
                                modifiedCommentList = modifiedCommentList + ", "; ;
                            }
                            modifiedCommentList = modifiedCommentList + field.comment;
                        }
                        #endregion
                        #region compliance
                        if (templateText.Contains(GetReplacementString(complianceKW)))
                        {
                            if (field != verification.component_vms.First() || modifiedComplianceStmtList.Length > 0)
                            {
                                modifiedComplianceStmtList = modifiedComplianceStmtList + ", "; ;
                            }
                            modifiedComplianceStmtList = modifiedComplianceStmtList + field.compliance_statement;
                        }
                        #endregion
                        #region compliance comments
                        if (templateText.Contains(GetReplacementString(compliance_commentKW)))
                        {
                            if (field != verification.component_vms.First() || modifiedComplianceCmtList.Length > 0)
                            {
                                modifiedComplianceCmtList = modifiedComplianceCmtList + ", ";
                            }
                            modifiedComplianceCmtList = modifiedComplianceCmtList + field.compliance_comment;
                        }
                        #endregion
                    }
                }

                // These replacements run after the per-method loop, so the lists hold the values
                // of every method, the methods joined by ", ".
                modifiedText = modifiedText.Replace(GetReplacementString(verification_methodsKW), methodsText);
                modifiedText = modifiedText.Replace(GetReplacementString(verification_methods_abbreviationsKW), methodsAbbreviations);
                modifiedText = modifiedText.Replace(GetReplacementString(componentKW), modifiedComponentList);
                modifiedText = modifiedText.Replace(GetReplacementString(closeout_referencesKW), modifiedclose_out_refList);
                modifiedText = modifiedText.Replace(GetReplacementString(statusKW), modifiedStatusList);
                modifiedText = modifiedText.Replace(GetReplacementString(verification_commentsKW), modifiedCommentList);
                modifiedText = modifiedText.Replace(GetReplacementString(complianceKW), modifiedComplianceStmtList);
                modifiedText = modifiedText.Replace(GetReplacementString(compliance_commentKW), modifiedComplianceCmtList);
            }
            return modifiedText;
        }

        /// <summary>
        /// Builds the text for a list of requirements from the tag switches. Per requirement it
        /// writes section (flag 6), identifier (flag 7) and title (flag 8), then the leading and
        /// trailing value text, unless flag 28 is set; with inline layout (flag 4) each of these
        /// fields ends in the separator. Returns an empty string for a null or empty list.
        /// </summary>
        private static string GenerateRequirementValues(List<int> requirementIds, string[] tagtokens, string separator)
        {
            string values = string.Empty;
            if (requirementIds == null || requirementIds.Count <= 0)
            {
                return values;
            }
            bool isObjectInline = Convert.ToBoolean(Convert.ToInt16(tagtokens[4]));
            foreach (var requirementId in requirementIds)
            {
                var requirement = RalbedorCacheManager.GetRequirement(requirementId);
                string beforeImage = string.Empty;
                string afterImage = string.Empty;
                // The leading and trailing texts are built first but are added to values only
                // after the section, identifier and title.
                if (!Convert.ToBoolean(Convert.ToInt16(tagtokens[28])))
                {
                    beforeImage = RequirementValuesBeforeImage(separator, requirement, tagtokens);
                    if (Convert.ToBoolean(Convert.ToInt16(tagtokens[11])))
                    {
                        beforeImage = beforeImage + "\t";
                    }
                    afterImage = RequirementValuesAfterImage(separator, requirement, tagtokens);
                    // The trailing part also gets the verification values in table form, joined
                    // with tabs.
                    afterImage = afterImage + GetListToTableVerificationValues(requirement, tagtokens, "\t");

                }

                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[6])))
                {
                    // A requirement with no group fails this test and goes to the inline branch,
                    // which writes a blank cell so the columns stay aligned.
                    if (requirement.group > 0)
                    {
                        var sec = RalbedorCacheManager.GetRequirementGroup(requirement.group.Value);
                        if (!isObjectInline)
                            values = values + "Section : ";
                        values = values + sec.name + separator;
                    }
                    else if (isObjectInline)
                    {
                        values = values + " " + separator;
                    }
                }
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[7])))
                {
                    values = values + requirement.identifier;
                    // In the non-inline layout the identifier's separator is left out when the
                    // title follows, since the title begins with " - ": identifier R-1 and title
                    // Pump give "R-1 - Pump" and the separator.
                    if (isObjectInline)
                        values = values + separator;
                    else if (!Convert.ToBoolean(Convert.ToInt32(tagtokens[8])))
                        values = values + separator;
                }
                if (Convert.ToBoolean(Convert.ToInt32(tagtokens[8])))
                {
                    // Inline layout always writes a title cell, empty titles included, so each row
                    // has the same number of fields.
                    if (isObjectInline)
                    {
                        if (!string.IsNullOrEmpty(requirement.title))
                            values = values + requirement.title;
                        values = values + " " + separator;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(requirement.title))
                            values = values + $" - {requirement.title}{separator}";
                        else
                            values = values + " " + separator;
                    }
                }
                if (!string.IsNullOrEmpty(beforeImage))
                {
                    values = values + beforeImage;
                }
                if (!string.IsNullOrEmpty(afterImage))
                {
                    values = values + afterImage;
                }
            }

            return values;
        }

        /// <summary>
        /// Adds the ids depth-first: for each group the nested groups' ids come before the group's
        /// own, appended to reqIds in place.
        /// </summary>
        private static void GetGroupRequirementIds(List<GroupDetail> groups, List<int> reqIds)
        {
            foreach (var cg in groups)
            {
                if (cg.ChildGroups != null && cg.ChildGroups.Count > 0)
                {
                    GetGroupRequirementIds(cg.ChildGroups, reqIds);
                }

                if (cg.Requirements != null && cg.Requirements.Count > 0)
                {
                    reqIds.AddRange((cg.Requirements).Select(r => r.ID));
                }
            }
        }

        /// <summary>
        /// Builds the tab-ended header names of the verification table from the tag flags. With
        /// overrideRequirement set the requirement is not read and may be null; otherwise a
        /// requirement without verification methods gives "".
        /// </summary>
        private static string GetHeadersForVerificationTable(Requirements requirement, string[] tagtokens, bool overrideRequirement = false)
        {
            if (!overrideRequirement)
            {
                if (requirement.verification_methods == null || requirement.verification_methods.Count <= 0)
                    return "";
            }

            string methodsHeaders = string.Empty;
            string separator = '\t'.ToString();
            // Flags 17 and 18 both give a single "Methods" column; the header is set, not
            // appended, so both together still give one column.
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[17])))
                methodsHeaders = $"Methods{separator}";
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[18])))
                methodsHeaders = $"Methods{separator}";
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[19])))
                methodsHeaders = methodsHeaders + "Components" + separator;
            // Status (flag 21) comes before Closeout Reference (flag 20), so the column order
            // differs from the flag order.
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[21])))
                methodsHeaders = methodsHeaders + "Status" + separator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[20])))
                methodsHeaders = methodsHeaders + "Closeout Reference" + separator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[22])))
                methodsHeaders = methodsHeaders + "Comment" + separator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[24])))
                methodsHeaders = methodsHeaders + "Compliance" + separator;
            if (Convert.ToBoolean(Convert.ToInt32(tagtokens[25])))
                methodsHeaders = methodsHeaders + "Compliance Comment" + separator;
            return methodsHeaders;
        }
        
        /// <summary>
        /// Example: "status" becomes "{{status}}", the form ModifyText looks for in the template
        /// text.
        /// </summary>
        private static string GetReplacementString(string fieldName)
        {
            return "{{" + fieldName + "}}";
        }

    }
}
