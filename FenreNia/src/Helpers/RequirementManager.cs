/*
 * Inserts requirement, specification and section blocks into the active Word document as nested
 * rich-text content controls, and later re-renders them from the cache. Insertion writes each
 * field as a hidden control followed by a hidden separator control, and each field and separator
 * gets a tag built from its keyword, requirement id and updated time. The whole block is wrapped
 * in an outer control whose colon-separated tag records the layout and which fields to show, and
 * ends with the user identifier. Refresh reads that outer tag back by position and rewrites
 * fields, tables or templates. The static firstRequirementOnward flag carries state from one field
 * insertion to the next, so insertions must not interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;
using Ralbedor.DataAccess;
using System.Windows.Forms;
using Newtonsoft.Json;
using FenreNia.ViewModel;
using Ralbedor.Common;
using FenreNia.UserControls;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        /// <summary>
        /// Field keywords passed to GetChildCCTag and GetSeperatorCCTag and compared with
        /// GetFieldFromTag. Refresh finds each field and separator control by these values, so
        /// renaming one strands the controls of blocks already in a document.
        /// </summary>
        static string identifier = "identifier";
        static string textKW = "text";
        static string specification = "specification";
        static string section = "section";
        static string title = "title";
        static string image = "image";
        static string rationale = "rationale";
        static string parents = "parents";
        static string children = "children";
        static string tags = "tags";
        static string created = "created";
        static string last_updated = "last_updated";
        static string updated = "updated";
        static string separatorKW = "separator";
        static string veriMethodsKw = "veriMethodsKw";
        static string veriCompKw = "veriCompKw";
        static string veriClosetKw = "veriClosetKw";
        static string veriStatusKw = "veriStatusKw";
        static string veriCommentsKw = "veriCommentsKw";
        static string veriComplianceKw = "veriComplianceKw";
        static string veriComplianceCmtKw = "veriComplianceCmtKw";

        /// <summary>
        /// Column header texts for the verification columns of the requirement table. The list
        /// layout also passes them to UpdateRequirementCC alongside the matching field keyword.
        /// </summary>
        static string methodsKW = "Methods";
        static string cmptKW = "Components";
        static string statusKW = "Status";
        static string closeoutKW = "Closeout reference";
        static string veri_commentKW = "Comment";
        static string complianceKW = "Compliance";
        static string compliance_commentKW = "Compliance Comment";

        /// <summary>
        /// Folder name handed to ImageManager.InsertImages when the image cell of a requirement
        /// table is filled.
        /// </summary>
        private static string appDataRequirementsFolder { get; } = "Requirements";
        /// <summary>
        /// Names compared against GetTableName. The template and table names are also written into
        /// table.Descr as the name, a colon and the requirement's updated ticks, which the
        /// timestamp checks read back.
        /// </summary>
        private static string verification { get; } = "verification";
        private static string templateKW { get; } = "template";
        private static string tableKW { get; } = "table";

        /// <summary>
        /// Set once the first requirement of a specification has been inserted. It makes every
        /// later field, including the first field of the next requirement, skip one position past
        /// the previous separator. It is reset at the start of a single insertion, after the
        /// requirements of a specification are inserted, and when a specification insertion fails.
        /// </summary>
        private static bool firstRequirementOnward { get; set; } = false;

        /// <summary>
        /// Builds the outer tag of a requirement block. The parts are the prefix and the id, then
        /// each flag as 0 or 1, then the template id and the user identifier, all joined by colons.
        /// The written order differs from the parameter order: specification and section come
        /// before identifier. Positions 2, 3, 4, 27, 28 and 29 are read back as inline, list,
        /// table, apply-to-all, template and template id, so any change here must be matched by
        /// those readers.
        /// </summary>
        public static string GetRequirementTag(int reqId, bool isInline, bool isList, bool isTable, bool showIdentifier, bool showTitle,
          bool showText, bool showRationale, bool showImage, bool showSpecification, bool showSection, bool showParents,
          bool showChildren, bool showTags, bool showCreated, bool showUpdated, bool showVerificationMethods,
          bool showVerificationMethodsAbbreviations, bool showComponent, bool showCloseoutReferences, bool showStatus, bool showVerificationComments,
          bool showNumberOfChildrenVerified, bool showCompliance, bool showComplianceComments, bool showVerificationTags, bool showChangesToAll, bool isTemplate, int templateId)
        {
            // Example: id 7 with list, identifier and text shown, as
            // InsertRequirementAtCurrenLocation requests, gives
            // "requirementralbedor:7:0:1:0:0:0:1:0:1:0:..." with every later flag 0, then template
            // id 0 and the user identifier at position 30.
            return $"requirementralbedor:" + reqId
                + $":{Convert.ToInt32(isInline)}"
                + $":{Convert.ToInt32(isList)}"
                + $":{Convert.ToInt32(isTable)}"
                + $":{Convert.ToInt32(showSpecification)}"
                + $":{Convert.ToInt32(showSection)}"
                + $":{Convert.ToInt32(showIdentifier)}"
                + $":{Convert.ToInt32(showTitle)}"
                + $":{Convert.ToInt32(showText)}"
                + $":{Convert.ToInt32(showRationale)}"
                + $":{Convert.ToInt32(showImage)}"
                + $":{Convert.ToInt32(showParents)}"
                + $":{Convert.ToInt32(showChildren)}"
                + $":{Convert.ToInt32(showTags)}"
                + $":{Convert.ToInt32(showCreated)}"
                + $":{Convert.ToInt32(showUpdated)}"
                + $":{Convert.ToInt32(showVerificationMethods)}"
                + $":{Convert.ToInt32(showVerificationMethodsAbbreviations)}"
                + $":{Convert.ToInt32(showComponent)}"
                + $":{Convert.ToInt32(showCloseoutReferences)}"
                + $":{Convert.ToInt32(showStatus)}"
                + $":{Convert.ToInt32(showVerificationComments)}"
                + $":{Convert.ToInt32(showNumberOfChildrenVerified)}"
                + $":{Convert.ToInt32(showCompliance)}"
                + $":{Convert.ToInt32(showComplianceComments)}"
                + $":{Convert.ToInt32(showVerificationTags)}"
                + $":{Convert.ToInt32(showChangesToAll)}"
                + $":{Convert.ToInt32(isTemplate)}"
                + $":{templateId}"
                + ":" + ThisAddIn.UserIdentifier;
        }

        /// <summary>
        /// Builds the outer tag of a specification block with the same positions as a requirement
        /// tag, so IsList, IsTable, IsTemplate and the include readers work on it unchanged.
        /// Position 2 (inline) and position 27 (apply-to-all) are always written as 0.
        /// </summary>
        public static string GetSpecificationTag(int specId, bool isList, bool isTable, bool showIdentifier, bool showTitle,
             bool showText, bool showRationale, bool showImage, bool showSpecification, bool showSection, bool showParents,
             bool showChildren, bool showTags, bool showCreated, bool showUpdated, bool showVerificationMethods,
             bool showVerificationMethodsAbbreviations, bool showComponent, bool showCloseoutReferences, bool showStatus, bool showVerificationComments,
             bool showNumberOfChildrenVerified, bool showCompliance, bool showComplianceComments, bool showVerificationTags, bool isTemplate, int templateId)
        {
            return $"specificationralbedor:" + specId
                + $":{Convert.ToInt32(false)}"
                + $":{Convert.ToInt32(isList)}"
                + $":{Convert.ToInt32(isTable)}"
                + $":{Convert.ToInt32(showSpecification)}"
                + $":{Convert.ToInt32(showSection)}"
                + $":{Convert.ToInt32(showIdentifier)}"
                + $":{Convert.ToInt32(showTitle)}"
                + $":{Convert.ToInt32(showText)}"
                + $":{Convert.ToInt32(showRationale)}"
                + $":{Convert.ToInt32(showImage)}"
                + $":{Convert.ToInt32(showParents)}"
                + $":{Convert.ToInt32(showChildren)}"
                + $":{Convert.ToInt32(showTags)}"
                + $":{Convert.ToInt32(showCreated)}"
                + $":{Convert.ToInt32(showUpdated)}"
                + $":{Convert.ToInt32(showVerificationMethods)}"
                + $":{Convert.ToInt32(showVerificationMethodsAbbreviations)}"
                + $":{Convert.ToInt32(showComponent)}"
                + $":{Convert.ToInt32(showCloseoutReferences)}"
                + $":{Convert.ToInt32(showStatus)}"
                + $":{Convert.ToInt32(showVerificationComments)}"
                + $":{Convert.ToInt32(showNumberOfChildrenVerified)}"
                + $":{Convert.ToInt32(showCompliance)}"
                + $":{Convert.ToInt32(showComplianceComments)}"
                + $":{Convert.ToInt32(showVerificationTags)}"
                + $":{Convert.ToInt32(false)}"
                + $":{Convert.ToInt32(isTemplate)}"
                + $":{templateId}"
                + ":" + ThisAddIn.UserIdentifier;
        }

        /// <summary>
        /// Same layout as the specification tag, with one extra part. The first id is read back by
        /// RefreshSingleRequirementContent as the section id at position 1, and specificationID is
        /// read at position 30, which pushes the user identifier to position 31.
        /// </summary>
        public static string GetSectionTag(int specId, bool isList, bool isTable, bool showIdentifier, bool showTitle,
          bool showText, bool showRationale, bool showImage, bool showSpecification, bool showSection, bool showParents,
          bool showChildren, bool showTags, bool showCreated, bool showUpdated, bool showVerificationMethods,
          bool showVerificationMethodsAbbreviations, bool showComponent, bool showCloseoutReferences, bool showStatus, bool showVerificationComments,
          bool showNumberOfChildrenVerified, bool showCompliance, bool showComplianceComments, bool showVerificationTags, bool isTemplate, int templateId, int specificationID)
        {
            return $"sectionralbedor:" + specId
                + $":{Convert.ToInt32(false)}"
                + $":{Convert.ToInt32(isList)}"
                + $":{Convert.ToInt32(isTable)}"
                + $":{Convert.ToInt32(showSpecification)}"
                + $":{Convert.ToInt32(showSection)}"
                + $":{Convert.ToInt32(showIdentifier)}"
                + $":{Convert.ToInt32(showTitle)}"
                + $":{Convert.ToInt32(showText)}"
                + $":{Convert.ToInt32(showRationale)}"
                + $":{Convert.ToInt32(showImage)}"
                + $":{Convert.ToInt32(showParents)}"
                + $":{Convert.ToInt32(showChildren)}"
                + $":{Convert.ToInt32(showTags)}"
                + $":{Convert.ToInt32(showCreated)}"
                + $":{Convert.ToInt32(showUpdated)}"
                + $":{Convert.ToInt32(showVerificationMethods)}"
                + $":{Convert.ToInt32(showVerificationMethodsAbbreviations)}"
                + $":{Convert.ToInt32(showComponent)}"
                + $":{Convert.ToInt32(showCloseoutReferences)}"
                + $":{Convert.ToInt32(showStatus)}"
                + $":{Convert.ToInt32(showVerificationComments)}"
                + $":{Convert.ToInt32(showNumberOfChildrenVerified)}"
                + $":{Convert.ToInt32(showCompliance)}"
                + $":{Convert.ToInt32(showComplianceComments)}"
                + $":{Convert.ToInt32(showVerificationTags)}"
                + $":{Convert.ToInt32(false)}"
                + $":{Convert.ToInt32(isTemplate)}"
                + $":{templateId}"
                + $":{specificationID}"
                + ":" + ThisAddIn.UserIdentifier;
        }

        /// <summary>
        /// Returns true, after prompting the user, when the paragraph holding the selection has
        /// visible text, so callers can refuse to insert. Returns false for a blank line. Real CR,
        /// tab and LF characters, their backslash-letter spellings and spaces are all stripped
        /// before the test.
        /// </summary>
        public static bool CheckRangeHasText()
        {
            string currentParagraphText = Globals.ThisAddIn.Application.ActiveDocument.Application.Selection.Range.Paragraphs[1].Range.Text.Replace("\r", "").Replace("\t", "").Replace("\n", "").Replace("\r\n", "").Replace(@"\r", "").Replace(@"\t", "").Replace(@"\n", "").Replace(@"\r\n", "").Replace(" ", "");
            if (currentParagraphText != "")
            {
                if (currentParagraphText.Length == 1)
                {
                    // A lone invisible placeholder character, the same one AddFields writes, still
                    // counts as a blank line.
                    if (currentParagraphText.Contains("\r") || currentParagraphText.Contains("\t") || currentParagraphText.Contains("\n") || currentParagraphText.Contains("\r\n") || currentParagraphText.Contains("​"))
                    {
                        return false;
                    }
                }
                RalbedorHelper.ShowPromptMessage("Can only insert on a blank line");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends the identifier and text fields of one requirement after lastRange, for use
        /// inside a specification block. It returns the text field's separator range, so the next
        /// requirement continues from it. isSingleRequirementClicked is false here, so
        /// InsertFieldWithContentControls skips one position before the text field, and before the
        /// identifier only once firstRequirementOnward is set.
        /// </summary>
        public static Word.Range InsertRequirementForSpecOrSectionAtCurrenLocation(int requirementId, Word.Range lastRange)
        {
            // A requirement missing from the cache leads to a NullReferenceException on the next
            // access. InsertSpecificationAtCurrenLocation logs that exception and rethrows it.
            var requirement = RalbedorCacheManager.GetRequirement(requirementId);

            var activeDoc = Globals.ThisAddIn.Application.ActiveDocument;
            Word.Range range = lastRange;
            range = InsertFieldWithContentControls(activeDoc, range, requirement.identifier, requirement.updated, requirement.id, RequirementManager.identifier, "\r", false);
            range = InsertFieldWithContentControls(activeDoc, range, requirement.text, requirement.updated, requirement.id, RequirementManager.textKW, "\r", false);
            return range;
        }

        /// <summary>
        /// Inserts a full requirement block at the selection and returns the outer control's range,
        /// or null when anything throws; the exception is logged. Adding_Data_To_Doc stays true for
        /// the whole insertion and is cleared on both paths.
        /// </summary>
        public static Word.Range InsertRequirementAtCurrenLocation(int requirementId)
        {
            try
            {
                RalbedorHelper.Adding_Data_To_Doc = true;
                // Clears the flag in case an earlier specification insertion left it set;
                // otherwise the first field would be shifted one position.
                firstRequirementOnward = false;
                var requirement = RalbedorCacheManager.GetRequirement(requirementId);
                var activeDoc = Globals.ThisAddIn.Application.ActiveDocument;
                Word.Selection selection = activeDoc.Application.Selection;
                Word.Range r = selection.Range;
                // The selection start is kept because AddFields moves the working range to the
                // last field.
                int start = selection.Range.Start;
                Word.Range range = r;
                range = AddFields(activeDoc, range, requirement);
                object b = start;
                // One past the last field's range, so the outer control also takes in that field's
                // closing mark. In single mode the last field has no separator after it.
                object d = range.End + 1;
                range = activeDoc.Range(ref b, ref d);

                var ccs = activeDoc.ContentControls;
                object u = range;
                var contentControl = ccs.Add(Word.WdContentControlType.wdContentControlRichText, ref u);

                // List layout showing identifier and text only, not a template and template id 0.
                // Refresh fills the remaining placeholder fields as the tag later asks.
                contentControl.Tag = GetRequirementTag(requirement.id, false, true, false, true, false, true, false, false, false, false,
                      false, false, false, false, false, false, false, false, false, false, false,
                      false, false, false, false, false, false, 0);
                RalbedorHelper.Adding_Data_To_Doc = false;
                return contentControl.Range;
            }
            catch (Exception e)
            {
                LoggingManager.Log.Error(e.Message, e);
            }
            RalbedorHelper.Adding_Data_To_Doc = false;
            return null;
        }

        /// <summary>
        /// Writes all 19 field controls of one requirement in a fixed order. Only identifier and
        /// text carry data; every other field gets the placeholder and is filled on refresh. The
        /// order matters: the compliance comment must come last, because the template branch of
        /// UpdateRequirementContent anchors after childCCs.Last(), and single mode writes no
        /// separator after that field.
        /// </summary>
        private static Word.Range AddFields(Word.Document activeDoc, Word.Range r, Requirements selectedRequirement, bool isSingleRequirementClicked = true)
        {
            string placeHolder = "​";
            // The specification field opens the block. In single mode it is the only field without
            // the one-position skip, so it starts exactly at the selection.
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.specification, placeHolder, isSingleRequirementClicked, 1);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.section, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, selectedRequirement.identifier, selectedRequirement.updated, selectedRequirement.id, RequirementManager.identifier, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.title, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, selectedRequirement.text, selectedRequirement.updated, selectedRequirement.id, RequirementManager.textKW, "\r", isSingleRequirementClicked);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.rationale, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.image, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.parents, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.children, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.tags, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.created, "\r");
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.last_updated, "\r", isSingleRequirementClicked);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.veriMethodsKw, "\r", isSingleRequirementClicked);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.veriCompKw, "\r", isSingleRequirementClicked);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.veriClosetKw, "\r", isSingleRequirementClicked);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.veriStatusKw, "\r", isSingleRequirementClicked);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.veriCommentsKw, "\r", isSingleRequirementClicked);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.veriComplianceKw, "\r", isSingleRequirementClicked);
            r = InsertFieldWithContentControls(activeDoc, r, placeHolder, selectedRequirement.updated, selectedRequirement.id, RequirementManager.veriComplianceCmtKw, "\r", isSingleRequirementClicked);
            return r;
        }

        /// <summary>
        /// Collapses startRange to its end, optionally moves one position further and inserts the
        /// trimmed text there. It wraps that text in a hidden field control, then puts a
        /// placeholder one past the field's end and wraps it in a hidden separator control. It
        /// returns the separator range, which becomes startRange for the next call. The separator
        /// parameter is not read; the separator text comes from format.
        /// </summary>
        private static Word.Range InsertFieldWithContentControls(Word.Document doc, Word.Range startRange, string text, DateTime updated, int reqID, string keyword, string separator, bool isSingleRequirementClicked = true, int format = 1)
        {
            // Assigning Start from End collapses the range, so the new field begins where the
            // previous separator ended.
            int start = startRange.Start = startRange.End;
            start = startRange.Start = startRange.End;

            // Decides whether to step past the previous control's closing mark. In single mode
            // every field except specification steps. For a specification block, a text field
            // always steps, and an identifier steps only when firstRequirementOnward is set. So
            // the first identifier lands right after the bold name line, and later identifiers
            // land past the previous text separator.
            if ((keyword != RequirementManager.identifier && !isSingleRequirementClicked) || (keyword != RequirementManager.specification && isSingleRequirementClicked) || firstRequirementOnward)
            {
                start++;
            }

            object v = start;
            object o = start;
            Word.Range range = doc.Range(ref v, ref o);

            // Setting Text on the collapsed range extends the range over the new text, so End
            // marks where the field control must stop.
            range.Text = text.Trim() ?? "";
            int fieldEnd = range.End;
            object fieldRangeStart = start;
            object fieldRangeEnd = fieldEnd;
            Word.Range fieldRange = doc.Range(ref fieldRangeStart, ref fieldRangeEnd);

            var ccs1 = doc.ContentControls;
            object u1 = fieldRange;
            Word.ContentControl contentControl = ccs1.Add(Word.WdContentControlType.wdContentControlRichText, ref u1);

            contentControl.Tag = GetChildCCTag(updated, keyword, format, reqID);
            contentControl.Appearance = Word.WdContentControlAppearance.wdContentControlHidden;

            // A control created inside another control whose tag lacks "ralbedor" is logged;
            // nesting inside this add-in's own blocks is expected. Insertion continues either way.
            if (contentControl.ParentContentControl != null && contentControl.ParentContentControl.Tag != null)
            {
                if (!contentControl.ParentContentControl.Tag.Contains("ralbedor"))
                {
                    LoggingManager.Log.Error($"Nested cc found at {keyword}");
                }
            }

            // In single mode the compliance comment is the last field. No separator follows it,
            // and the caller wraps the block one past this range.
            if ((keyword == RequirementManager.veriComplianceCmtKw) && isSingleRequirementClicked)
            {
                return contentControl.Range;
            }

            // One past the field range puts the separator after the field control's closing mark
            // rather than inside it.
            int separatorEnd = contentControl.Range.End + 1;
            object offset2 = separatorEnd;
            object offset1 = separatorEnd;
            Word.Range separatorRange = doc.Range(ref offset2, ref offset1);

            start = separatorEnd;
            // The placeholder gives the separator control a character to enclose; after the insert
            // its End marks the control's extent.
            separatorRange.Text = "​";
            separatorEnd = separatorRange.End;
            object o2 = start;
            object o1 = separatorEnd;
            Word.Range range1 = doc.Range(ref o2, ref o1);

            var ccs = doc.ContentControls;
            object u = range1;
            Word.ContentControl separatorControl = ccs.Add(Word.WdContentControlType.wdContentControlRichText, ref u);
            separatorControl.Tag = GetSeperatorCCTag(text, keyword, reqID);

            if (contentControl.ParentContentControl != null && contentControl.ParentContentControl.Tag != null)
            {
                if (!contentControl.ParentContentControl.Tag.Contains("ralbedor"))
                {
                    LoggingManager.Log.Error($"Nested cc found at {keyword}");
                }
            }

            // When the tag-based check says the field has text, the separator becomes the
            // placeholder plus a line break ("\v") for format 1, or " | " otherwise. In single
            // mode the text field gets only the placeholder. Example: in a specification block
            // with format 1, an identifier "R-1" gets a separator holding the placeholder and
            // "\v".
            if (SeparatorParentFieldHasText(separatorControl.Tag))
            {
                separatorControl.Range.Text = "​";

                if (GetFieldFromTag(separatorControl.Tag) != RequirementManager.textKW || !isSingleRequirementClicked)
                {
                    if (format == 1)
                    {
                        separatorControl.Range.Text += "\v";
                    }
                    else
                    {
                        separatorControl.Range.Text += " | ";
                    }
                }
            }
            separatorControl.Appearance = Word.WdContentControlAppearance.wdContentControlHidden;
            return separatorControl.Range;
        }

        /// <summary>
        /// Replaces the selection with the specification name in bold on its own paragraph, then
        /// collects the direct requirements followed by those added through GetRequirementGroup for
        /// each group. It writes identifier and text for each requirement in turn, chaining the
        /// returned ranges, and wraps everything from the name onward in one outer specification
        /// control. Failures are logged and rethrown.
        /// </summary>
        public static void InsertSpecificationAtCurrenLocation(SpecificationDetail selectedSpec)
        {
            try
            {
                var activeDoc = Globals.ThisAddIn.Application.ActiveDocument;
                Word.Selection selection = activeDoc.Application.Selection;
                Word.Range range = selection.Range;
                // After the assignment the range covers the name and its paragraph mark. Its end
                // is where the first requirement starts; its start is kept for the outer control.
                range.Text = selectedSpec.Name + "\r";
                range.Font.Bold = 1;
                int start = range.Start;

                List<RequirementDetail> requirements = new List<RequirementDetail>();
                // A null or empty Requirements list adds nothing; only the groups' requirements
                // are inserted then.
                if (selectedSpec.Requirements != null && selectedSpec.Requirements.Count > 0)
                {
                    selectedSpec?.Requirements.ForEach(requirement =>
                    {
                        requirements.Add(requirement);
                    });
                }
                var groups = selectedSpec.RequirementGroups;
                if (groups != null && groups.Count > 0)
                {
                    groups.ForEach(group =>
                    {
                        GetRequirementGroup(group, requirements);
                    });
                }

                // Elapsed time for the insert loop, logged at debug level. A failure while logging
                // is ignored so it cannot stop the insertion.
                var insertStartTicks = DateTime.Now.Ticks;
                foreach (var requirement in requirements)
                {
                    range = InsertRequirementForSpecOrSectionAtCurrenLocation(requirement.ID, range);
                    // Set after the first requirement, so every later identifier skips past the
                    // previous separator.
                    firstRequirementOnward = true;
                }
                // Reset so the next insertion starts without the skip.
                firstRequirementOnward = false;

                try
                {
                    var insertEndTicks = DateTime.Now.Ticks;
                    var diff = new TimeSpan(insertEndTicks - insertStartTicks);
                    LoggingManager.Log.Debug($"Time -> insert {requirements.Count} -> is {diff.TotalSeconds} sec");
                }
                catch
                {
                }

                // Picks the end of the outer control by probing. It first tries End+3; if building
                // that range throws, it tries End+2, then End+1. Example: with range.End at 100
                // the tries are 103, 102 and 101. The last try is not guarded, so its failure
                // reaches the outer catch.
                int currentSpecificationLength = range.End + 1;

                try
                {
                    currentSpecificationLength += 2;
                    object b = start;
                    object d = currentSpecificationLength;
                    var probeRange = activeDoc.Range(ref b, ref d);

                    LoggingManager.Log.Debug("END VALUE FOR SPECIFICATION $" + selectedSpec.Name + " +2");
                }
                catch (Exception exp)
                {
                    try
                    {
                        currentSpecificationLength -= 1;
                        object b = start;
                        object d = currentSpecificationLength;
                        var probeRange = activeDoc.Range(ref b, ref d);
                        LoggingManager.Log.Debug("END VALUE FOR SPECIFICATION $" + selectedSpec.Name + " +1");
                    }
                    catch
                    {
                        currentSpecificationLength -= 1;
                        object b = start;
                        object d = currentSpecificationLength;
                        var probeRange = activeDoc.Range(ref b, ref d);
                    }
                }

                var ccs = activeDoc.ContentControls;
                object specStart = start;
                object specEnd = currentSpecificationLength;
                object u = activeDoc.Range(ref specStart, ref specEnd);
                var specificationCC = ccs.Add(Word.WdContentControlType.wdContentControlRichText, ref u);
                // List layout showing identifier and text, not a template, template id 0. This
                // matches the fields just written.
                specificationCC.Tag = GetSpecificationTag(selectedSpec.ID, true, false, true, false, true, false, false, false, false, false, false, false, false, false, false, false,
                    false, false, false, false, false, false, false, false, false, 0);

                var selection1 = activeDoc.Application.Selection;
                object len = Word.WdUnits.wdCharacter;
                // Moves the cursor right by the control's end minus the selection end plus 2
                // characters, so typing continues after the block instead of inside it.
                object count = specificationCC.Range.End - selection.Range.End + 2;
                selection1.Move(ref len, ref count);
            }
            catch (Exception e)
            {
                // Clears the flag so a failed run does not shift the first field of the next
                // insertion.
                firstRequirementOnward = false;
                LoggingManager.Log.Error(e.Message, e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the project of the item named by a block tag, reading the id at position 1. A
        /// tag with four or fewer parts, or an item the cache does not know, gives 0. A non-numeric
        /// id makes Convert.ToInt32 throw. Example: "sectionralbedor:12:..." looks up group 12,
        /// takes its specification, then returns that specification's ProjectId.
        /// </summary>
        private static int GetProjectId(string tag)
        {
            int projectId = 0;

            string[] data = tag.Split(':');
            if (data.Count() > 3)
            {
                int id = Convert.ToInt32(data[1]);
                if (tag.StartsWith("specificationralbedor"))
                {
                    projectId = RalbedorCacheManager.GetSpecification(id)?.ProjectId ?? 0;
                }
                if (tag.StartsWith("sectionralbedor"))
                {
                    int specID = RalbedorCacheManager.GetRequirementGroup(id)?.specification ?? 0;
                    projectId = RalbedorCacheManager.GetSpecification(specID)?.ProjectId ?? 0;
                }
                if (tag.StartsWith("requirementralbedor"))
                {
                    projectId = RalbedorCacheManager.GetRequirement(id)?.project ?? 0;
                }
            }
            return projectId;
        }

        /// <summary>
        /// Refreshes one outer control according to its prefix. Only tags that end with this user's
        /// identifier are handled. When RefreshProject is set, items from a project other than the
        /// current one are skipped. The prefixes are distinct, so at most one branch runs.
        /// </summary>
        public static void RefreshSingleRequirementContent(Word.Document doc, Word.ContentControl contentConrol, bool forceUpdate = false)
        {
            // Controls holding only the placeholder, or fewer than two characters, are left alone.
            if ((contentConrol.Range.Text == "​") || contentConrol.Range.Text.Length < 2)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(contentConrol.Tag) && contentConrol.Tag.StartsWith("specificationralbedor") && contentConrol.Tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                var spec = RalbedorCacheManager.GetSpecification(Convert.ToInt32(contentConrol.Tag.Split(':')[1]));
                if (spec != null && spec.ID > 0)
                {
                    if (RalbedorHelper.RefreshProject && spec.ProjectId != RalbedorHelper.CurrentProject.ProjectID)
                    {
                        return;
                    }
                    UpdateSpecification(contentConrol, spec, doc);
                }
            }

            if (!string.IsNullOrWhiteSpace(contentConrol.Tag) && contentConrol.Tag.StartsWith("requirementralbedor") && contentConrol.Tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                // The id is passed as the raw string from the tag.
                var req = RalbedorCacheManager.GetRequirement(contentConrol.Tag.Split(':')[1]);
                if (req != null && req.id > 0)
                {
                    if (RalbedorHelper.RefreshProject && req.project != RalbedorHelper.CurrentProject.ProjectID)
                    {
                        return;
                    }
                    UpdateRequirement(contentConrol, req, doc, forceUpdate);
                }
            }

            if (!string.IsNullOrWhiteSpace(contentConrol.Tag) && contentConrol.Tag.StartsWith("sectionralbedor") && contentConrol.Tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                // Section tags carry the section id at position 1 and the specification id at
                // position 30. Both must be positive before any lookup is made.
                var components = contentConrol.Tag.Split(':');
                var sec = Convert.ToInt32(components[1]);
                var spec = Convert.ToInt32(components[30]);
                if (sec > 0 && spec > 0)
                {
                    var specification = RalbedorCacheManager.GetSpecification(spec);
                    var group = getSpecificationFromGroup(spec, sec);
                    if (group != null && group.ID > 0)
                    {
                        if (RalbedorHelper.RefreshProject && specification.ProjectId != RalbedorHelper.CurrentProject.ProjectID)
                        {
                            return;
                        }
                        UpdateSection(contentConrol, group, doc);
                    }
                }
            }
        }

        /// <summary>
        /// Re-renders one requirement control as its tag says: fields in a list or inline, one
        /// table, or a template. Fields and tables are rewritten only when missing, stale (see
        /// UpdateAvailableFields) or forced. With apply-to-all (position 27) set, every other
        /// requirement control of this user takes the same settings with its own id and is
        /// re-rendered as well. Errors are logged and swallowed, as in UpdateSpecification, so a
        /// refresh goes on with the other controls.
        /// </summary>
        public static void UpdateRequirement(Word.ContentControl cc, Requirements req, Word.Document doc, bool force = false)
        {
            try
            {
                UpdateRequirementContent(cc, req, doc, force);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Rewrites one requirement block in three stages. First the layout branch runs (template,
        /// table, or list/inline fields). Then the specification and section fields are handled for
        /// every layout, then the separators are normalised across the shown fields. Last, with
        /// apply-to-all set, the same settings spread to this user's other requirement controls.
        /// The child controls are read once, at the start, and reused by every stage.
        /// </summary>
        private static void UpdateRequirementContent(Word.ContentControl cc, Requirements req, Word.Document doc, bool force)
        {
            string tag = cc.Tag;
            string[] tagParts = tag.Split(':');
            List<Word.ContentControl> childCCs = GetChildContentControls(cc);
            // The verification columns and their values appear only for a requirement with at
            // least one verification method.
            bool hasMethods = req.verification_methods != null && req.verification_methods.Count > 0;
            // Fields shown as lines: all of them in a list (or inline), the specification and
            // section above a table or template. List wins over inline when both are set, as in
            // InsertImage.
            bool isList = IsList(tag) || IsTable(tag) || IsTemplate(tag) || !IsInline(tag);
            // The separator and format must agree, because FormatDiffer compares the format stored
            // in each field tag. Example: an inline tag with position 2 at 1 and positions 3, 4
            // and 28 at 0 gives " | " and format 0.
            string separator = isList ? "\v" : " | ";
            int format = isList ? 1 : 0;
            // Handles one field in one of three ways. A shown field that is forced, empty or stale
            // is rewritten, and its value is built only then. A hidden field that still has
            // content is removed. A shown field that is current but stored with the other format
            // keeps its text and only has its separator changed.
            Action<bool, string, Func<string>> field = (include, keyWord, value) =>
            {
                if (include && (force || !AlreadyHasContent(childCCs, keyWord) || UpdateAvailableFields(childCCs, req, keyWord)))
                {
                    string data = value();
                    // An empty value is written as the placeholder, so the field control keeps one
                    // character.
                    InsertField(childCCs, string.IsNullOrEmpty(data) ? "\u200B" : data, req, keyWord, separator, tag, format);
                }
                else if (!include && AlreadyHasContent(childCCs, keyWord))
                {
                    RemoveField(childCCs, req, keyWord, tag, separator, format);
                }
                else if (include && FormatDiffer(childCCs, keyWord, format, tag))
                {
                    ChangeSeparator(childCCs, keyWord, separator, format);
                }
            };
            // A plain-text template lies after the last field, where the list and table layouts
            // have nothing but their tables, so it goes when the layout is no longer a template.
            if (!IsTemplate(tag) && childCCs.Count > 0 && cc.Range.Tables.Count == 0 && childCCs.Last().Range.End + 1 < cc.Range.End)
            {
                doc.Range(childCCs.Last().Range.End + 1, cc.Range.End).Text = "";
            }
            if (IsTemplate(tag))
            {
                // If several tables are named as the template, the last one found is kept.
                Word.Table templateTable = null;
                foreach (Word.Table t in cc.Range.Tables)
                {
                    if (GetTableName(t) == templateKW)
                    {
                        templateTable = t;
                    }
                }
                // TimeStamp_clicked marks everything stale. Refresh_clicked marks it stale only
                // when the requirement changed after the ticks saved in the table's Descr.
                bool stale = RalbedorHelper.TimeStamp_clicked || (RalbedorHelper.Refresh_clicked && req.updated.Ticks > GetTicksFromTable(templateTable));
                // Template id from position 29. If the cached preferences have no such template,
                // nothing is rewritten.
                int templateId = Convert.ToInt32(tagParts[29]);
                var template = RalbedorCacheManager.GetCachedTemplatePreferences()?.FirstOrDefault(t => t.TemplateID == templateId);
                // At least one child control is needed, because the last one is the anchor for the
                // template.
                if (template != null && childCCs.Count > 0 && (force || stale || templateTable == null))
                {
                    // Calls RemoveFieldsForTable, then RemoveTableForTemplate on the block, before
                    // the new template is written.
                    RemoveFieldsForTable(childCCs, req, tag, "\t", 2, true);
                    RemoveTableForTemplate(cc);
                    // The template goes after the last field, the verification compliance comment,
                    // in place of the plain-text template written there before.
                    Word.Range anchor = childCCs.Last().Range;
                    if (anchor.End + 1 < cc.Range.End)
                    {
                        doc.Range(anchor.End + 1, cc.Range.End).Text = "";
                    }
                    // Uploaded templates go through InsertUploadedTemplateSpecification with a
                    // one-item list. Text templates are generated from the tag parts, and only a
                    // table returned from that path is stamped here with the template name and
                    // updated ticks for the next staleness check.
                    if (template.isUploaded)
                    {
                        InsertUploadedTemplateSpecification(template, new List<Requirements> { req }, anchor, doc, tag);
                    }
                    else
                    {
                        Word.Table table = HandleTemplateTextInsertion(anchor, doc, GenerateRequirementTemplateText(req, tagParts));
                        if (table != null)
                        {
                            table.Descr = string.Format("{0}:{1}", templateKW, req.updated.Ticks);
                        }
                    }
                }
            }
            else if (IsTable(tag))
            {
                string cellSeparator = '\t'.ToString();
                Word.Table table = null;
                Word.Table verificationTable = null;
                // The tables are copied to a list first, because deleting a leftover template
                // table while walking the live collection would shift it. A table layout keeps
                // only the requirement table and any verification table.
                foreach (Word.Table t in cc.Range.Tables.OfType<Word.Table>().ToList())
                {
                    if (GetTableName(t) == tableKW)
                    {
                        table = t;
                    }
                    else if (GetTableName(t) == verification)
                    {
                        verificationTable = t;
                    }
                    else if (GetTableName(t) == templateKW)
                    {
                        t.Range.Delete();
                        t.Delete();
                    }
                }
                // The image cell of a requirement table is left empty by InsertTable.
                Action<Word.Table> fillImage = t =>
                {
                    // FindColumn gives 0 when there is no image column, and a null table is
                    // treated the same way. Row 2 is the data row under the header row. The cell
                    // is cleared, then every cached file of the block's project whose object_id
                    // equals the requirement id is inserted.
                    int column = t == null ? 0 : FindColumn(image, t);
                    if (column > 0)
                    {
                        Word.Cell cell = t.Cell(2, column);
                        cell.Range.Text = "";
                        foreach (ImageData img in RalbedorCacheManager.GetFilesData(GetProjectId(tag)).Where(i => i.object_id == req.id))
                        {
                            ImageManager.InsertImages(img, cell.Range, appDataRequirementsFolder);
                        }
                    }
                };
                // No requirement table yet: the fields are cleared, the table is built and its
                // image cell filled.
                if (table == null)
                {
                    RemoveFieldsForTable(childCCs, req, tag, cellSeparator, 2, true);
                    table = InsertTable(childCCs, doc, req, tag, cellSeparator);
                    fillImage(table);
                }
                else
                {
                    // Column headers as written by GetTableHeads and GetHeadersForVerificationTable.
                    // Verification columns exist only for a requirement with verification methods.
                    var columns = new List<Tuple<bool, string>>
                    {
                        Tuple.Create(IncludeIdentifier(tag), "Identifier"), Tuple.Create(IncludeTitle(tag), "Title"),
                        Tuple.Create(IncludeText(tag), "Text"), Tuple.Create(IncludeRationale(tag), "Rationale"),
                        Tuple.Create(IncludeImage(tag), "Image"), Tuple.Create(IncludeParents(tag), "Parents"),
                        Tuple.Create(IncludeChildren(tag), "Children"), Tuple.Create(IncludeTags(tag), "Tags"),
                        Tuple.Create(IncludeCreated(tag), "Created"), Tuple.Create(IncludeUpdate(tag), "Updated"),
                        Tuple.Create(hasMethods && (IncludeMethods(tag) || IncludeMethodsAbb(tag)), methodsKW),
                        Tuple.Create(hasMethods && IncludeComponents(tag), cmptKW), Tuple.Create(hasMethods && IncludeStatus(tag), statusKW),
                        Tuple.Create(hasMethods && IncludeCloseOut(tag), closeoutKW), Tuple.Create(hasMethods && IncludeVeriComment(tag), veri_commentKW),
                        Tuple.Create(hasMethods && IncludeCompliance(tag), complianceKW), Tuple.Create(hasMethods && IncludeComplianceCmnt(tag), compliance_commentKW),
                    };
                    // A newly added column has no data yet, so adding one forces the data row to
                    // be rewritten below.
                    bool added = false;
                    foreach (var column in columns.Where(c => c.Item1 && !TableInclude(c.Item2, table)))
                    {
                        AddColumnToTable(table, doc, req.updated, tag, column.Item2, "", column.Item2);
                        added = true;
                    }
                    // Columns are removed after the new ones are in, so the last-column prompt of
                    // DeleteTableColumn only shows when no field is left at all.
                    foreach (var column in columns.Where(c => !c.Item1 && TableInclude(c.Item2, table)))
                    {
                        DeleteTableColumn(table, column.Item2);
                    }
                    // Same rule as for the template, compared against this table's Descr.
                    bool stale = RalbedorHelper.TimeStamp_clicked || (RalbedorHelper.Refresh_clicked && req.updated.Ticks > GetTicksFromTable(table));
                    // Row 2 is rewritten when a column was added, when forced, or when stale.
                    // Because && binds tighter than ||, the images are refilled when a column was
                    // added, or when the image column exists and ImageUpdateAvailable reports a
                    // change in the number of inline shapes. The Descr is then stamped with the
                    // table name and the new ticks.
                    if (added || force || stale)
                    {
                        Word.Row row = table.Rows[2];
                        update(table, req, row);
                        if (hasMethods)
                        {
                            updateVeriColumns(table, req, row, tag);
                        }
                        if (added || TableInclude(image, table) && ImageUpdateAvailable(req.id, tag, table.Cell(2, FindColumn(image, table)).Range.InlineShapes.Count))
                        {
                            fillImage(table);
                        }
                        table.Descr = string.Format("{0}:{1}", tableKW, req.updated.Ticks);
                    }
                }
                // Tables of older documents keep the verification data in a table of their own.
                if (verificationTable != null)
                {
                    verificationsTableHandler(verificationTable, doc, req, cellSeparator, tag);
                }
            }
            else
            {
                // List and inline layouts drop any table, then handle each plain field. The
                // rationale is prefixed with "Rationale: " only when the comment is not empty.
                RemoveTableForList(cc);
                field(IncludeIdentifier(tag), identifier, () => req.identifier);
                field(IncludeTitle(tag), title, () => req.title);
                field(IncludeText(tag), textKW, () => req.text);
                field(IncludeRationale(tag), rationale, () => string.IsNullOrEmpty(req.comment) ? "" : "Rationale: " + req.comment);
                field(IncludeParents(tag), parents, () => GetParentsValue(req, false));
                field(IncludeChildren(tag), children, () => GetChildrenValue(req, false));
                field(IncludeTags(tag), tags, () => GetTagsValue(req, false));
                field(IncludeCreated(tag), created, () => GetCreatedValue(req, false));
                field(IncludeUpdate(tag), last_updated, () => GetLastUpdatedValue(req, false));
                // The verification fields are handled whenever the methods list is not null, even
                // when it is empty. Methods count as shown when either the full names or the
                // abbreviations are asked for.
                if (req.verification_methods != null)
                {
                    UpdateRequirementCC(t => IncludeMethods(t) || IncludeMethodsAbb(t), GetMethodsValue, childCCs, req, true, separator, tag, format, veriMethodsKw, methodsKW);
                    UpdateRequirementCC(IncludeComponents, GetComponentsValue, childCCs, req, true, separator, tag, format, veriCompKw, cmptKW);
                    UpdateRequirementCC(IncludeCloseOut, GetCloseoutValue, childCCs, req, true, separator, tag, format, veriClosetKw, closeoutKW);
                    UpdateRequirementCC(IncludeStatus, GetStatusValue, childCCs, req, true, separator, tag, format, veriStatusKw, statusKW);
                    UpdateRequirementCC(IncludeVeriComment, GetVeriCommentValue, childCCs, req, true, separator, tag, format, veriCommentsKw, veri_commentKW);
                    UpdateRequirementCC(IncludeCompliance, GetComplianceValue, childCCs, req, true, separator, tag, format, veriComplianceKw, complianceKW);
                    UpdateRequirementCC(IncludeComplianceCmnt, GetComplianceCmntValue, childCCs, req, true, separator, tag, format, veriComplianceCmtKw, compliance_commentKW);
                }
                // A shown image with no picture yet, or with a changed picture count, is cleared
                // and handed to Requirement_Image_Checked. A hidden image field that still has
                // pictures or text is cleared.
                Word.ContentControl imageCC = FindChildCC(childCCs, image);
                if (imageCC != null && IncludeImage(tag))
                {
                    int shapes = imageCC.Range.InlineShapes.Count;
                    if (shapes == 0 || ImageUpdateAvailable(req.id, tag, shapes))
                    {
                        RemoveField(childCCs, req, image, tag, separator, format);
                        Requirement_Image_Checked(cc, req.id);
                    }
                }
                else if (imageCC != null && (imageCC.Range.InlineShapes.Count > 0 || ContentControlHasText(imageCC)))
                {
                    RemoveField(childCCs, req, image, tag, separator, format);
                }
                // Identifier and title go to CheckIdentifierTitle together only when both are
                // shown and the title is not empty.
                if (IncludeIdentifier(tag) && IncludeTitle(tag) && !string.IsNullOrEmpty(req.title))
                {
                    CheckIdentifierTitle(childCCs, req.identifier, req.id);
                }
            }
            // The specification and section fields run for every layout. A specification the cache
            // does not know gives a null name, which the field step writes as the placeholder.
            field(IncludeSpecification(tag), specification, () => RalbedorCacheManager.GetSpecification(req.specification)?.Name);
            field(IncludeSection(tag), section, () => GetSectionValue(req, false));
            // Every shown field but the last ends in the separator, an empty one in none; an
            // identifier followed by its title keeps the " - " that joins them.
            var fieldCCs = childCCs.Where(c => IsChildContentControl(c.Tag)).ToList();
            // A field counts as shown when it has text or at least one inline shape; a hidden
            // field gets index -1 below.
            var shown = fieldCCs.Where(c => ContentControlHasText(c) || c.Range.InlineShapes.Count > 0).ToList();
            foreach (Word.ContentControl fieldCC in fieldCCs)
            {
                string keyWord = GetFieldFromTag(fieldCC.Tag);
                int i = shown.IndexOf(fieldCC);
                if (keyWord == identifier && i >= 0 && i + 1 < shown.Count && GetFieldFromTag(shown[i + 1].Tag) == title)
                {
                    continue;
                }
                Word.ContentControl separatorCC = FindChildSepratorCC(childCCs, keyWord);
                // Example: with identifier, title and text shown, the identifier is skipped, the
                // title's separator becomes the placeholder plus the separator, and the text,
                // being last, gets the placeholder alone. Any field not shown also gets the
                // placeholder alone.
                string separatorText = i >= 0 && i < shown.Count - 1 ? "\u200B" + separator : "\u200B";
                // Only separators that differ are written, which avoids needless document edits.
                if (separatorCC != null && separatorCC.Range.Text != separatorText)
                {
                    separatorCC.Range.Text = separatorText;
                }
            }

            // Position 27 is apply-to-all.
            if (ConvertToBool(tagParts[27]))
            {
                // Tags are all written first, so the controls re-rendered below find nothing
                // left to hand on.
                var others = new List<Word.ContentControl>();
                foreach (Word.ContentControl other in doc.Content.ContentControls.OfType<Word.ContentControl>().ToList())
                {
                    if (string.IsNullOrWhiteSpace(other.Tag) || !other.Tag.StartsWith("requirementralbedor") || !other.Tag.EndsWith(ThisAddIn.UserIdentifier))
                    {
                        continue;
                    }
                    // Copies this tag and swaps in only the other control's id, so every setting,
                    // position 27 included, carries over. Controls whose tag already matches, this
                    // control among them, are not collected again.
                    string[] parts = (string[])tagParts.Clone();
                    parts[1] = other.Tag.Split(':')[1];
                    string otherTag = string.Join(":", parts);
                    if (other.Tag != otherTag)
                    {
                        other.Tag = otherTag;
                        others.Add(other);
                    }
                }
                foreach (Word.ContentControl other in others)
                {
                    // Each collected control is re-rendered with the same force value through
                    // UpdateRequirement, so one failure is logged and the others still run.
                    var otherReq = RalbedorCacheManager.GetRequirement(other.Tag.Split(':')[1]);
                    if (otherReq != null && otherReq.id > 0)
                    {
                        UpdateRequirement(other, otherReq, doc, force);
                    }
                }
            }
        }

        /// <summary>
        /// Re-renders every requirement, specification and section control of this user that
        /// shows the given template, after that template's text was changed.
        /// </summary>
        public static void RefreshAllRequirementContent(Word.Document doc, int templateId)
        {
            foreach (Word.ContentControl control in doc.Content.ContentControls.OfType<Word.ContentControl>().ToList())
            {
                try
                {
                    string tag = control.Tag;
                    bool isOwnControl = !string.IsNullOrWhiteSpace(tag) && tag.EndsWith(ThisAddIn.UserIdentifier)
                        && (tag.StartsWith("requirementralbedor") || tag.StartsWith("specificationralbedor") || tag.StartsWith("sectionralbedor"));
                    // Only this add-in's controls for this user that show the template with this
                    // id, read from position 29, are rebuilt. Each control has its own try, so one
                    // failure does not stop the rest.
                    if (!isOwnControl || !IsTemplate(tag) || Convert.ToInt32(tag.Split(':')[29]) != templateId)
                    {
                        continue;
                    }
                    string[] parts = tag.Split(':');
                    int id = Convert.ToInt32(parts[1]);
                    if (tag.StartsWith("requirementralbedor"))
                    {
                        var req = RalbedorCacheManager.GetRequirement(id);
                        if (req != null && req.id > 0)
                        {
                            // Forced, because the template text changed even though the
                            // requirement itself did not.
                            UpdateRequirement(control, req, doc, true);
                        }
                    }
                    else if (tag.StartsWith("specificationralbedor"))
                    {
                        var spec = RalbedorCacheManager.GetSpecification(id);
                        if (spec != null)
                        {
                            SpecificationTemplateChange(control, doc, GetRequirementIdsSpecification(spec));
                        }
                    }
                    else if (tag.StartsWith("sectionralbedor"))
                    {
                        // A section control is found from its specification id at position 30 and
                        // its section id at position 1. A null group throws here and is logged.
                        var group = getSpecificationFromGroup(Convert.ToInt32(parts[30]), id);
                        if (group.ID > 0)
                        {
                            SpecificationTemplateChange(control, doc, GetRequirementIdsSection(group));
                        }
                    }
                }
                catch (Exception e)
                {
                    LoggingManager.Log.Fatal(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Renders every requirement, specification and section control of this user with the
        /// values valid at the chosen time. The value builders read the cache, so the historical
        /// requirements stand in for the cached ones until the end, and TimeStamp_clicked makes
        /// every field count as stale. A specification or section shows the requirements that
        /// belonged to it then; a requirement that did not exist then is left as it is.
        /// </summary>
        public static void RefreshAllRequirementContentForTimeStampedValue(Word.Document doc, List<Requirements> reqs, List<Specifications> specs)
        {
            // A null list counts as empty; the restore step in finally then has nothing to put
            // back.
            reqs = reqs ?? new List<Requirements>();
            var replaced = new Dictionary<string, Requirements>();
            // Set before any swap, and cleared in finally, so an error cannot leave every later
            // refresh treating all fields as stale.
            RalbedorHelper.TimeStamp_clicked = true;
            try
            {
                // Only the first record per id is swapped in; later duplicates are ignored. The
                // original cache entry, which may be null when the id was not cached, is kept for
                // the restore.
                foreach (Requirements record in reqs.Where(r => r != null))
                {
                    string key = record.id.ToString();
                    if (!replaced.ContainsKey(key))
                    {
                        replaced[key] = Ralbedor.Services.RalbedorCacheStore.Get<Requirements>(key);
                        if (replaced[key] != null)
                        {
                            Ralbedor.Services.RalbedorCacheStore.Remove<Requirements>(key);
                        }
                        Ralbedor.Services.RalbedorCacheStore.Add(record, key);
                    }
                }
                // The current tree gives the order; requirements that have left it since follow.
                Func<List<int>, IEnumerable<int>, List<int>> asOfThen = (current, thenIds) =>
                {
                    // Only ids that have a historical record count. Example: current [5, 3, 9] and
                    // then-ids [9, 7, 5, 7], with records for 5, 7 and 9, give [5, 9, 7].
                    var ids = thenIds.Where(i => replaced.ContainsKey(i.ToString())).Distinct().ToList();
                    return current.Where(ids.Contains).Concat(ids.Where(i => !current.Contains(i))).ToList();
                };
                foreach (Word.ContentControl control in doc.Content.ContentControls.OfType<Word.ContentControl>().ToList())
                {
                    try
                    {
                        string tag = control.Tag;
                        if (string.IsNullOrWhiteSpace(tag) || !tag.EndsWith(ThisAddIn.UserIdentifier))
                        {
                            continue;
                        }
                        string[] parts = tag.Split(':');
                        // A requirement control is re-rendered only when a historical record
                        // exists for its id; otherwise it keeps its current content.
                        if (tag.StartsWith("requirementralbedor") && replaced.ContainsKey(parts[1]))
                        {
                            UpdateRequirement(control, RalbedorCacheManager.GetRequirement(parts[1]), doc, true);
                        }
                        else if (tag.StartsWith("specificationralbedor"))
                        {
                            int specId = Convert.ToInt32(parts[1]);
                            var spec = RalbedorCacheManager.GetSpecification(specId);
                            // The ids that belonged then are the historical requirements pointing
                            // at this specification, plus the requirement list of its historical
                            // specification record when one was passed.
                            var thenIds = reqs.Where(r => r != null && r.specification == specId).Select(r => r.id)
                                .Concat(specs?.FirstOrDefault(s => s != null && s.id == specId)?.requirements ?? new List<int>());
                            UpdateSectionOrSpecification(control, doc, asOfThen(spec != null ? GetRequirementIdsSpecification(spec) : new List<int>(), thenIds));
                        }
                        else if (tag.StartsWith("sectionralbedor"))
                        {
                            var group = getSpecificationFromGroup(Convert.ToInt32(parts[30]), Convert.ToInt32(parts[1]));
                            var groupIds = new List<int>();
                            Action<GroupDetail> collect = null;
                            // Walks the section and all groups nested under it, so requirements of
                            // sub-sections count as part of this section.
                            collect = g =>
                            {
                                groupIds.Add(g.ID);
                                g.ChildGroups?.ForEach(collect);
                            };
                            collect(group);
                            var thenIds = reqs.Where(r => r != null && r.group.HasValue && groupIds.Contains(r.group.Value)).Select(r => r.id);
                            UpdateSectionOrSpecification(control, doc, asOfThen(GetRequirementIdsSection(group), thenIds));
                        }
                    }
                    catch (Exception e)
                    {
                        LoggingManager.Log.Fatal(e.Message, e);
                    }
                }
            }
            finally
            {
                // Each swapped key is removed, and the original is put back only when one existed;
                // ids that were not cached before leave no entry behind.
                foreach (var entry in replaced)
                {
                    Ralbedor.Services.RalbedorCacheStore.Remove<Requirements>(entry.Key);
                    if (entry.Value != null)
                    {
                        Ralbedor.Services.RalbedorCacheStore.Add(entry.Value, entry.Key);
                    }
                }
                RalbedorHelper.TimeStamp_clicked = false;
            }
        }

        /// <summary>
        /// Position 2 of the outer tag. These readers assume a full tag; a shorter one makes the
        /// index throw.
        /// </summary>
        private static bool IsInline(string tag)
        {
            var components = tag.Split(':');
            return ConvertToBool(components[2]);
        }

        /// <summary>
        /// Position 3 of the outer tag.
        /// </summary>
        private static bool IsList(string tag)
        {
            var components = tag.Split(':');
            return ConvertToBool(components[3]);
        }

        /// <summary>
        /// Position 4 of the outer tag.
        /// </summary>
        private static bool IsTable(string tag)
        {
            var components = tag.Split(':');
            return ConvertToBool(components[4]);
        }

        /// <summary>
        /// Position 28 of the outer tag.
        /// </summary>
        private static bool IsTemplate(string tag)
        {
            var components = tag.Split(':');
            return ConvertToBool(components[28]);
        }

        /// <summary>
        /// Does nothing when the block has no field control with this keyword. isSpecification
        /// false makes the separator lookup use the keyword only.
        /// </summary>
        private static void InsertField(List<Word.ContentControl> childCCs, string data, Requirements requirement, string keyWord, string separator, string tag, int format)
        {
            var contentControl = FindChildCC(childCCs, keyWord);
            if (contentControl != null)
            {
                AddTextToCC(childCCs, contentControl, data, requirement, keyWord, separator, tag, format, false);
            }
        }

        /// <summary>
        /// Writes the value into a field control, bolding it when it is the specification field. It
        /// re-tags the field with the requirement's current updated time and the given format, so
        /// later staleness and format checks see the new state. The matching separator is then
        /// reset to the placeholder plus separator and re-tagged from the new data.
        /// </summary>
        private static void AddTextToCC(List<Word.ContentControl> childCCs, Word.ContentControl cc, string data, Requirements requirement, string keyWord, string separator, string tag, int format = 1, bool isSpecification = true)
        {
            cc.Range.Text = data;
            if (keyWord == RequirementManager.specification)
            {
                cc.Range.Font.Bold = 1;
            }

            cc.Tag = GetChildCCTag(requirement.updated, keyWord, format, requirement.id);

            // The default, isSpecification true, looks the separator up by keyword and requirement
            // id, because one specification block holds the fields of several requirements. false
            // looks it up by keyword only.
            var separatorCC = isSpecification ? FindChildSepratorCCForSpeciSection(childCCs, keyWord, requirement.id) : FindChildSepratorCC(childCCs, keyWord);
            if (separatorCC != null)
            {
                // The separator text is first replaced with the placeholder and then appended, so
                // any old separator text is dropped rather than kept.
                separatorCC.Range.Text = "​";
                separatorCC.Range.Text += separator;
                separatorCC.Tag = GetSeperatorCCTag(data, keyWord, requirement.id);
            }
        }
    }
}
