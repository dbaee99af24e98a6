/*
 * Keeps the Word content controls and tables that show a requirement in step with the
 * requirement's data. Each field and separator content control carries a four-part colon-separated
 * tag, and the helpers here build, parse and search those tags, while the Include methods read
 * flags from the wider parent tag. Removal methods blank fields with a zero-width space and
 * rewrite their tags; table methods find tables by the first segment of their Descr and delete
 * them or rewrite their cells. The update checks depend on RalbedorHelper's TimeStamp_clicked and
 * Refresh_clicked flags and otherwise compare the requirement's updated ticks with ticks stored in
 * a tag or a table Descr. Verification and specification tables keep one "ticks+id" Descr segment
 * per data row, and row N must stay paired with segment N.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralbedor.DataAccess.Domain;
using Word = Microsoft.Office.Interop.Word;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        /// <summary>
        /// Puts " - " into the identifier's separator and sets the identifier's format segment to
        /// "4", which is the value FormatDiffer expects for the identifier when the title is shown.
        /// The identifier control is always matched by reqId, but the separator is matched by reqId
        /// only when isSpecification is true.
        /// </summary>
        private static void CheckIdentifierTitle(List<Word.ContentControl> childCCs, string data, int reqId, bool isSpecification = false)
        {
            //Update identifier and separator
            Word.ContentControl separatorIdentifierControl = !isSpecification ? FindChildSepratorCC(childCCs, identifier) : FindChildSepratorCCForSpeciSection(childCCs, identifier, reqId);
            if (separatorIdentifierControl != null)
            {
                separatorIdentifierControl.Range.Text = " - ";
                // The separator tag's first segment records whether data holds real text, so data
                // "ABC" yields a tag starting "1:" and an empty string or a lone zero-width space
                // yields "0:".
                separatorIdentifierControl.Tag = GetSeperatorCCTag(data, identifier, reqId);
            }
            Word.ContentControl identifierControl = FindChildCCForSpeciSection(childCCs, identifier, reqId);
            if (identifierControl != null)
            {
                // A child tag splits into reqId, ticks, keyword and format, so index 3 is the
                // format and "7:100:identifier:2" becomes "7:100:identifier:4".
                var identifierTags = identifierControl.Tag.Split(':');
                identifierTags[3] = "4";
                identifierControl.Tag = string.Join(":", identifierTags);
            }
        }

        /// <summary>
        /// Both the field and its separator are looked up by keyword alone, not by requirement id,
        /// so the first match in childCCs is used. Nothing happens when the field has no control.
        /// </summary>
        private static void RemoveField(List<Word.ContentControl> childCCs, Requirements requirement, string keyWord, string tag, string separator, int format, bool clear = false)
        {
            Word.ContentControl cc = FindChildCC(childCCs, keyWord);
            if (cc != null)
            {
                Word.ContentControl sepCC = FindChildSepratorCC(childCCs, keyWord);
                RemoveTextFromCC(childCCs, cc, requirement, keyWord, tag, separator, format, sepCC, clear);
            }
        }

        /// <summary>
        /// Blanks one field, and its separator if one is passed, and rewrites their tags. The tag
        /// argument is a parent-style tag whose include flags are read.
        /// </summary>
        private static void RemoveTextFromCC(List<Word.ContentControl> childCCs, Word.ContentControl cc, Requirements requirement, string keyWord, string tag, string separator, int format, Word.ContentControl sepCC, bool clear = false)
        {
            if (cc.Range.InlineShapes.Count > 0)
            {
                // Inline shapes such as images are removed on their own before the text is
                // replaced.
                DeleteInlineShapes(cc.Range);
            }
            // The control gets a zero-width space instead of an empty string, and
            // ContentControlHasText and GetSeperatorCCTag both treat that character as no content.
            cc.Range.Text = "\u200B";
            // Format -1 goes into the tag, so a later FormatDiffer call reports a difference for
            // any selected format other than -1. The tick segment takes the requirement's updated
            // time.
            cc.Tag = GetChildCCTag(requirement.updated, keyWord, -1, requirement.id);
            if (sepCC != null)
            {
                sepCC.Range.Text = "\u200B";
                // Passing the zero-width space as the field text sets the separator tag's data
                // flag to 0.
                sepCC.Tag = GetSeperatorCCTag("\u200B", keyWord, requirement.id);
            }
            // When the title is removed but the parent tag still includes the identifier, and this
            // is not a clear, the identifier's separator and format are reset to the given values,
            // which undoes the " - " and format "4" set by CheckIdentifierTitle.
            if (keyWord == title && IncludeIdentifier(tag) && !clear)
            {
                Word.ContentControl sepCCTitle = FindChildSepratorCCForSpeciSection(childCCs, identifier, requirement.id);
                if (sepCCTitle != null)
                {
                    sepCCTitle.Range.Text = separator;
                }
                Word.ContentControl identifierCC = FindChildCC(childCCs, identifier);
                if (identifierCC != null)
                {
                    var identifierCCTags = identifierCC.Tag.Split(':');
                    identifierCCTags[3] = $"{format}";
                    identifierCC.Tag = string.Join(":", identifierCCTags);
                }
            }
        }

        /// <summary>
        /// Blanks every field that RemoveField can find. Only identifier and title receive the
        /// caller's clear flag; the others pass false, and that has no effect because
        /// RemoveTextFromCC reads clear only on the title branch.
        /// </summary>
        private static void RemoveFieldsForTable(List<Word.ContentControl> childCCs, Requirements requirement, string tag, string separator, int format, bool clear = false)
        {
            RemoveField(childCCs, requirement, identifier, tag, separator, format, clear);
            RemoveField(childCCs, requirement, title, tag, separator, format, clear);
            RemoveField(childCCs, requirement, textKW, tag, separator, format, false);
            RemoveField(childCCs, requirement, rationale, tag, separator, format, false);
            RemoveField(childCCs, requirement, parents, tag, separator, format, false);
            RemoveField(childCCs, requirement, children, tag, separator, format, false);
            RemoveField(childCCs, requirement, tags, tag, separator, format, false);
            RemoveField(childCCs, requirement, created, tag, separator, format, false);
            RemoveField(childCCs, requirement, last_updated, tag, separator, format, false);
            RemoveField(childCCs, requirement, image, tag, separator, format, false);
            RemoveField(childCCs, requirement, veriMethodsKw, tag, separator, format, false);
            RemoveField(childCCs, requirement, veriCompKw, tag, separator, format, false);
            RemoveField(childCCs, requirement, veriClosetKw, tag, separator, format, false);
            RemoveField(childCCs, requirement, veriStatusKw, tag, separator, format, false);
            RemoveField(childCCs, requirement, veriCommentsKw, tag, separator, format, false);
            RemoveField(childCCs, requirement, veriComplianceKw, tag, separator, format, false);
            RemoveField(childCCs, requirement, veriComplianceCmtKw, tag, separator, format, false);
        }

        /// <summary>
        /// A table's Descr begins with its name before the first colon. The result is null when
        /// Descr is null and an empty string when there is no table.
        /// </summary>
        private static string GetTableName(Word.Table t)
        {
            if (t != null)
            {
                string[] nameTimestamp = t.Descr?.Split(':');
                return nameTimestamp?[0];
            }
            return "";
        }

        /// <summary>
        /// Parses the second Descr segment as ticks, so "Table:12345" gives 12345. A failed parse
        /// leaves 0, and a null table also gives 0.
        /// </summary>
        private static long GetTicksFromTable(Word.Table t)
        {
            if (t != null)
            {
                string[] nameTimestamp = t.Descr?.Split(':');
                Int64.TryParse(nameTimestamp?[1], out long ticks);
                return ticks;
            }
            return 0;
        }

        /// <summary>
        /// Ids have the form "ticks+reqId", so "500+42" gives 500. A failed parse or a null id
        /// gives 0.
        /// </summary>
        private static long GetTickFromID(string id)
        {
            if (id != null)
            {
                string[] idTimestamp= id.Split('+');
                Int64.TryParse(idTimestamp[0], out long ticks);
                return ticks;
            }
            return 0;
        }

        /// <summary>
        /// Reads the part after '+', so "500+42" gives 42. The value is parsed as a long and then
        /// narrowed to int.
        /// </summary>
        private static int GetReqIdFromID(string id)
        {
            if (id != null)
            {
                string[] idTimestamp = id.Split('+');
                Int64.TryParse(idTimestamp[1], out long reqId);
                return (int)reqId;
            }
            return 0;
        }


        /// <summary>
        /// Deletes the template tables and the table-kind table inside a requirement control and
        /// keeps the verification table. When a table-kind table was removed, the span from its old
        /// start up to just before the verification table is read and written back as plain text.
        /// This happens only if the last-updated field ends more than one character before the
        /// verification table.
        /// </summary>
        private static void RemoveTableForList(Word.ContentControl requirementControl)
        {
            if (requirementControl.Range.Tables.Count > 0)
            {
                int tableStart = -1;
                Word.Table vTable = null;
                Word.Table tableTable = null;
                // The tables are copied with ToList because tables are deleted inside the loop.
                foreach (Word.Table t in requirementControl.Range.Tables.Cast<Word.Table>().ToList())
                {
                    if (GetTableName(t) == tableKW)
                    {
                        // The start is recorded before any deletion, so it still marks where the
                        // table used to be when the text rewrite runs.
                        tableStart = t.Range.Start;
                        tableTable = t;
                    }
                    if (GetTableName(t) == verification)
                    {
                        vTable = t;
                    }
                    if (GetTableName(t) == templateKW)
                    {
                        // Type.Missing fills the optional COM arguments of Range.Delete. The range
                        // contents are cleared first and then the table itself is deleted.
                        object f = Type.Missing;
                        object e = Type.Missing;
                        t.Range.Delete(ref f, ref e);
                        t.Delete();
                    }
                }
                // If several tables carry the table-kind name, only the last one found is deleted
                // here.
                if (tableTable != null)
                {
                    object f = Type.Missing;
                    object e = Type.Missing;
                    tableTable.Range.Delete(ref e, ref f);
                    tableTable.Delete();
                }
                // tableStart stays -1 unless a table-kind table was found, so this branch needs
                // both that table and a verification table.
                if (tableStart > -1 && vTable != null)
                {
                    Word.ContentControl lastUpdateControl = GetChildContentControls(requirementControl).Find(cc => GetFieldFromTag(cc.Tag) == last_updated);
                    // A gap of one character or less between the last-updated field and the
                    // verification table leaves the text untouched.
                    if (lastUpdateControl != null && vTable.Range.Start - lastUpdateControl.Range.End > 1)
                    {
                        Word.Document d = Globals.ThisAddIn.Application.ActiveDocument;
                        object start = tableStart;
                        object end = vTable.Range.Start - 1;
                        Word.Range r = d.Range(ref start, ref end);
                        string t = r.Text;
                        r.Text = t;
                    }
                }
                else if (tableTable != null && tableStart > -1)
                {
                    // Reached when a table-kind table existed without a verification table, and
                    // acts only if that table began past the end of the requirement control.
                    if (tableStart > requirementControl.Range.End)
                    {
                        Word.ContentControl lastUpdateControl = GetChildContentControls(requirementControl).Find(cc => GetFieldFromTag(cc.Tag) == last_updated);
                        if (lastUpdateControl != null && requirementControl.Range.End - lastUpdateControl.Range.End > 1)
                        {
                            Word.Document d = Globals.ThisAddIn.Application.ActiveDocument;
                            object start = tableStart;
                            object end = vTable.Range.Start - 1;
                            Word.Range r = d.Range(ref start, ref end);
                            string t = r.Text;
                            r.Text = t;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like RemoveTableForList but also deletes every table in the loop whose name is
        /// neither the verification name nor the table-kind name, and deletes the last verification
        /// table found at the end.
        /// </summary>
        private static void RemoveTableForTemplate(Word.ContentControl requirementControl)
        {
            if (requirementControl.Range.Tables.Count > 0)
            {
                int tableStart = -1;
                Word.Table vTable = null;
                Word.Table tableTable = null;
                foreach (Word.Table t in requirementControl.Range.Tables.Cast<Word.Table>().ToList())
                {
                    if (GetTableName(t) == tableKW)
                    {
                        tableStart = t.Range.Start;
                        tableTable = t;
                    }
                    if (GetTableName(t) == verification)
                    {
                        vTable = t;
                    }
                    // Template tables are also caught by the second condition, since they carry
                    // neither of the two kept names.
                    if (GetTableName(t) == templateKW || (GetTableName(t) != verification && GetTableName(t) != tableKW))
                    {
                        object f = Type.Missing;
                        object e = Type.Missing;
                        t.Range.Delete(ref f, ref e);
                        t.Delete();
                    }
                }
                // The table-kind table is deleted after the loop, once the verification table, if
                // any, has been found.
                if (tableTable != null)
                {
                    object f = Type.Missing;
                    object e = Type.Missing;
                    tableTable.Range.Delete(ref e, ref f);
                    tableTable.Delete();
                }
                if (tableStart > -1 && vTable != null)
                {
                    Word.ContentControl lastUpdateControl = GetChildContentControls(requirementControl).Find(cc => GetFieldFromTag(cc.Tag) == last_updated);
                    // Uses the same one-character gap check as the list version. The verification
                    // table is still in place at this point, so its start can be read.
                    if (lastUpdateControl != null && vTable.Range.Start - lastUpdateControl.Range.End > 1)
                    {
                        Word.Document d = Globals.ThisAddIn.Application.ActiveDocument;
                        object start = tableStart;
                        object end = vTable.Range.Start - 1;
                        Word.Range r = d.Range(ref start, ref end);
                        string t = r.Text;
                        r.Text = t;
                    }
                }
                else if (tableTable != null && tableStart > -1)
                {
                    if (tableStart > requirementControl.Range.End)
                    {
                        Word.ContentControl lastUpdateControl = GetChildContentControls(requirementControl).Find(cc => GetFieldFromTag(cc.Tag) == last_updated);
                        if (lastUpdateControl != null && requirementControl.Range.End - lastUpdateControl.Range.End > 1)
                        {
                            Word.Document d = Globals.ThisAddIn.Application.ActiveDocument;
                            object start = tableStart;
                            object end = vTable.Range.Start - 1;
                            Word.Range r = d.Range(ref start, ref end);
                            string t = r.Text;
                            r.Text = t;
                        }
                    }
                }
                // The verification table is deleted last, after its start has been used as the end
                // of the text rewrite above.
                if (vTable != null)
                {
                    object f = Type.Missing;
                    object e = Type.Missing;
                    vTable.Range.Delete(ref f, ref e);
                    vTable.Delete();
                }
            }
        }

        /// <summary>
        /// Each Include method reads one segment of the parent tag as a 0/1 flag: 5 specification,
        /// 6 section, 7 identifier, 8 title, 9 text, 10 rationale, 11 image, 12 parents, 13
        /// children, 14 tags, 15 created, 16 updated, 17 methods, 18 method abbreviations, 19
        /// components, 20 close-out, 21 status, 22 verification comment, 24 compliance and 25
        /// compliance comment.
        /// </summary>
        private static bool IncludeSpecification(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[5]);
        }

        private static bool IncludeSection(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[6]);
        }

        private static bool IncludeIdentifier(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[7]);
        }

        private static bool IncludeTitle(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[8]);
        }

        private static bool IncludeText(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[9]);
        }

        private static bool IncludeRationale(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[10]);
        }

        private static bool IncludeImage(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[11]);
        }

        private static bool IncludeParents(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[12]);
        }

        private static bool IncludeChildren(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[13]);
        }

        private static bool IncludeTags(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[14]);
        }

        private static bool IncludeCreated(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[15]);
        }

        private static bool IncludeUpdate(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[16]);
        }

        private static bool IncludeMethods(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[17]);
        }

        private static bool IncludeMethodsAbb(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[18]);
        }

        private static bool IncludeComponents(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[19]);
        }

        private static bool IncludeCloseOut(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[20]);
        }

        private static bool IncludeStatus(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[21]);
        }

        private static bool IncludeVeriComment(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[22]);
        }

        private static bool IncludeComplianceCmnt(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[25]);
        }

        private static bool IncludeCompliance(string tag)
        {
            string[] tags = tag.Split(':');
            return ConvertToBool(tags[24]);
        }

        /// <summary>
        /// Parses the value as a 16-bit integer, and any nonzero value is true, so "0" gives false
        /// and "1" gives true. A non-numeric string throws FormatException, and a null string
        /// converts to 0 and so gives false.
        /// </summary>
        private static bool ConvertToBool(string value)
        {
            return Convert.ToBoolean(Convert.ToInt16(value));
        }

        /// <summary>
        /// The keyword sits at index 2 in both child tags and separator tags, so this one reader
        /// serves both. A null tag gives null.
        /// </summary>
        private static string GetFieldFromTag(string tag)
        {
            if (tag != null)
            {
                string[] parts = tag.Split(':');
                return parts[2];
            }
            return null;
        }

        /// <summary>
        /// Copies the controls in the parent's range into a List so the Find helpers below can use
        /// List.Find.
        /// </summary>
        private static List<Word.ContentControl> GetChildContentControls(Word.ContentControl parent)
        {
            List<Word.ContentControl> childCCs = new List<Word.ContentControl>();
            foreach (Word.ContentControl cc in parent.Range.ContentControls)
            {
                childCCs.Add(cc);
            }
            return childCCs;
        }

        /// <summary>
        /// Returns false when the field has no control, and otherwise reports whether the control
        /// holds real text.
        /// </summary>
        private static bool AlreadyHasContent(List<Word.ContentControl> childCCs, string field)
        {
            Word.ContentControl cc = FindChildCC(childCCs, field);
            if (cc != null)
            {
                return ContentControlHasText(cc);
            }
            return false;
        }

        /// <summary>
        /// Null, an empty string and a lone zero-width space all count as no text.
        /// </summary>
        private static bool ContentControlHasText(Word.ContentControl cc)
        {
            string t = cc.Range.Text;
            if (!string.IsNullOrEmpty(t) && t.Length > 0 && t != "\u200B")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports whether a field's stored format segment differs from the one it should have. For
        /// the identifier with the title included, the expected format is "4"; otherwise it is
        /// selectedFormat, so a stored "2" with selectedFormat 3 gives true. A missing control
        /// gives false.
        /// </summary>
        private static bool FormatDiffer(List<Word.ContentControl> childCCs, string keyWord, int selectedFormat, string tag)
        {
            Word.ContentControl cc = FindChildCC(childCCs, keyWord);
            if (cc != null)
            {
                var tags = cc.Tag.Split(':');
                string currentFormat = tags[3];
                if (keyWord == identifier && IncludeTitle(tag))
                {
                    return currentFormat != "4";
                }
                else
                {
                    return currentFormat != $"{selectedFormat}";
                }
            }
            return false;
        }

        /// <summary>
        /// Acts only when the field has a separator control. Then the separator text is replaced,
        /// and the field's format segment is updated if the field control exists.
        /// </summary>
        private static void ChangeSeparator(List<Word.ContentControl> childCCs, string keyWord, string separator, int format)
        {
            Word.ContentControl cc = FindChildSepratorCC(childCCs, keyWord);
            if (cc != null)
            {
                cc.Range.Text = separator;
                Word.ContentControl kcc = FindChildCC(childCCs, keyWord);
                if (kcc != null)
                {
                    var tags = kcc.Tag.Split(':');
                    tags[3] = $"{format}";
                    kcc.Tag = string.Join(":", tags);
                }
            }
        }

        private static Word.ContentControl FindChildCC(List<Word.ContentControl> childCCs, string field)
        {
            // Keywords are compared case-insensitively, and only four-part non-separator tags
            // qualify. The first match in list order is returned, or null if none matches.
            return childCCs.Find(c => GetFieldFromTag(c.Tag).ToLower() == field.ToLower() && IsChildContentControl(c.Tag));
        }

        private static Word.ContentControl FindChildCCForSpeciSection(List<Word.ContentControl> childCCs, string field, int id)
        {
            // Also requires the requirement id in segment 0 of the child tag to equal id.
            return childCCs.Find(c => GetFieldFromTag(c.Tag).ToLower() == field.ToLower() && IsChildContentControl(c.Tag) && GetReqIdFromChildTag(c.Tag) == id);
        }

        private static Word.ContentControl FindChildSepratorCC(List<Word.ContentControl> childCCs, string field)
        {
            // Only four-part tags whose second segment is separatorKW qualify. The first match is
            // returned.
            return childCCs.Find(c => GetFieldFromTag(c.Tag).ToLower() == field.ToLower() && IsSeparatorCC(c.Tag));
        }

        private static Word.ContentControl FindChildSepratorCCForSpeciSection(List<Word.ContentControl> childCCs, string field, int id)
        {
            // A separator tag keeps the requirement id in segment 3, unlike a child tag, which
            // keeps it in segment 0.
            return childCCs.Find(c => GetFieldFromTag(c.Tag).ToLower() == field.ToLower() && IsSeparatorCC(c.Tag) && GetReqIdFromSeparatorTag(c.Tag) == id);
        }

        public static string GetChildCCTag(DateTime lastUpDated, string keyWord, int format, int reqId)
        {
            // Builds "reqId:ticks:keyWord:format", so reqId 7, ticks 100, "title" and format 2
            // give "7:100:title:2".
            return string.Format("{0}:{1}:{2}:{3}", reqId, lastUpDated.Ticks.ToString(), keyWord, format);
        }

        public static string GetSeperatorCCTag(string fieldText, string keyWord, int reqId)
        {
            bool hasData = (fieldText != "\u200B" && !string.IsNullOrEmpty(fieldText));
            // Builds "hasData:separatorKW:keyWord:reqId", where hasData is 1 for real text and 0
            // for null, an empty string or a lone zero-width space.
            return string.Format("{0}:{1}:{2}:{3}", Convert.ToInt32(hasData), separatorKW, keyWord, reqId);
        }

        public static int GetReqIdFromChildTag(string tag)
        {
            string[] parts = tag?.Split(':');
            if (parts != null)
            {
                // Convert.ToInt32 throws on a non-numeric first segment. A null tag returns 0.
                return Convert.ToInt32(parts[0]);
            }
            return 0;
        }

        public static int GetReqIdFromSeparatorTag(string tag)
        {
            string[] parts = tag?.Split(':');
            if (parts != null)
            {
                return Convert.ToInt32(parts[3]);
            }
            return 0;
        }

        public static bool IsSeparatorCC(string tag)
        {
            string[] parts = tag?.Split(':');
            // Child and separator tags both have four segments and differ only in segment 1, so
            // tags with any other segment count, such as the parent tag, match neither this nor
            // IsChildContentControl.
            return parts != null && parts.Length == 4 && parts[1] == separatorKW;
        }

        public static bool IsChildContentControl(string tag)
        {
            string[] parts = tag?.Split(':');
            return parts != null && parts.Length == 4 && parts[1] != separatorKW;
        }

        public static bool SeparatorParentFieldHasText(string tag)
        {
            string[] parts = tag?.Split(':');
            // True only for a separator tag whose data flag was written as 1 by GetSeperatorCCTag.
            return parts != null && parts.Length == 4 && parts[0] == "1" && parts[1] == separatorKW;
        }

        public static Word.ContentControl GetParentContentControl(Word.ContentControl cc)
        {
            return cc.ParentContentControl;
        }

        /// <summary>
        /// Returns the grandparent's tag when there is a grandparent, and otherwise the parent's
        /// tag. It returns an empty string when neither exists or the tag is null.
        /// </summary>
        public static string GetParentContentControlTag(Word.ContentControl cc)
        {
            Word.ContentControl parentContentControl = GetParentContentControl(cc);
            if (parentContentControl?.ParentContentControl != null)
            {
                return parentContentControl.ParentContentControl?.Tag ?? "";
            }
            string tag = parentContentControl?.Tag;
            return tag ?? "";
        }

        private static long GetLastUpdateFromTag(string tag)
        {
            string[] tags = tag?.Split(':');
            if (tags != null)
            {
                // Segment 1 of a child tag holds the ticks written by GetChildCCTag. A failed
                // parse gives 0.
                Int64.TryParse(tags[1], out long timeStampTicks);
                return timeStampTicks;
            }
            return 0;
        }

        /// <summary>
        /// Needs the keyword's column in the header row. With that column present,
        /// TimeStamp_clicked forces an update, and Refresh_clicked compares the requirement's
        /// updated ticks with the Descr ticks, so 150 against 100 gives true and equal values give
        /// false.
        /// </summary>
        private static bool UpdateAvailableTable(Requirements requirement, Word.Table tab, string keyword, string text)
        {
            int column = FindColumn(keyword, tab);
            if (column > 0 && (RalbedorHelper.TimeStamp_clicked))
            {
                return true;
            }
            else if (column > 0 && RalbedorHelper.Refresh_clicked)
            {
                Word.Cell cell = tab.Columns[column].Cells[2];
                long lastUpdate = GetTicksFromTable(tab);
                if (lastUpdate >= 0)
                {
                    return requirement.updated.Ticks > lastUpdate;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the column by its header text in row 1 and writes the value into row 2, the same
        /// row AddColumnToTable fills. A null value becomes an empty string through the
        /// interpolation.
        /// </summary>
        private static void UpdateTableField(Word.Table tab, int reqId, DateTime update, string keyword, string fieldValue)
        {
            int column = FindColumn(keyword, tab);
            var ticks = update.Ticks;
            Word.Cell cell = tab.Columns[column].Cells[2];
            cell.Range.Text = $"{fieldValue}" ?? "";
        }

        /// <summary>
        /// Returns false when the field has no control, because UpdateAvailableChild checks for
        /// null first.
        /// </summary>
        private static bool UpdateAvailableFields(List<Word.ContentControl> childCCs, Requirements requirement, string keyword)
        {
            Word.ContentControl cc = FindChildCC(childCCs, keyword);
            return UpdateAvailableChild(cc, requirement);
        }

        /// <summary>
        /// TimeStamp_clicked forces true. Under Refresh_clicked the result is true only when the
        /// requirement's updated ticks exceed the ticks in tag segment 1, so 150 against 100 gives
        /// true and equal values give false.
        /// </summary>
        private static bool UpdateAvailableChild(Word.ContentControl child, Requirements requirement)
        {
            if (child != null && (RalbedorHelper.TimeStamp_clicked))
            {
                return true;
            }
            else if (child != null && RalbedorHelper.Refresh_clicked)
            {
                long lastUpdate = GetLastUpdateFromTag(child.Tag);
                return requirement.updated.Ticks > lastUpdate;
            }
            return false;
        }
        /// <summary>
        /// The arguments are not read; the result depends only on the two click flags.
        /// </summary>
        private static bool UpdateAvailableVeriTable(Word.Table tab, Word.Document doc, DateTime update, string keyword)
        {
            if ((RalbedorHelper.TimeStamp_clicked) || RalbedorHelper.Refresh_clicked)
            {
                return true;
            }
            return false;
        }

        private static bool UpdateAvailableReqVeriTable()
        {
            if ((RalbedorHelper.TimeStamp_clicked) || RalbedorHelper.Refresh_clicked)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Example: Descr "verification:100:90+3:90+5" and methods 5 (updated 120) and 8. Row 2
        /// holds id 3, which is gone, so that row and its segment are removed. The next row becomes
        /// row 2 and pairs with "90+5"; since 120 &gt; 90, it is redrawn and its segment rewritten.
        /// After the loop, id 8 is appended.
        /// </summary>
        private static void UpdateVeriTable(Word.Table tab, Requirements requirement, string tag)
        {
            //Table descriptor string captures order of requirements as well as their last updated property
            //If a new requirement was added to the verification methods list, add it to the table
            //If velog time is older than the verificationMethod updated , change update the value of the cell
            List<int> vIds = requirement.verification_methods.Select(v => v.id).ToList();
            List<int> projectedVerificationMethods = new List<int>(); //Use this to capture ids to add to table

            // Rows are copied with ToList because rows are deleted during the loop. r.Index is
            // read live, so after a deletion the next row's index still matches its shifted Descr
            // segment.
            foreach (Word.Row r in tab.Rows.Cast<Word.Row>().ToList())
            {
                if (r.Index != 1) //The first row is the header row
                {
                    //Table rows need to correspond to the proper verification method keys. Id:updated-timestamp
                    string verificationKey = tab.Descr.Split(':').ToList()[r.Index];
                    long tableTicks = GetTickFromID(verificationKey);
                    int id = GetReqIdFromID(verificationKey);

                    //This verification method was deleted for this requirement
                    if (!vIds.Contains(id))
                    {
                        List<string> ts = tab.Descr.Split(':').ToList();
                        // The segment is removed together with its row so that row N and segment N
                        // stay paired for the rows that follow.
                        ts.RemoveAt(r.Index);
                        tab.Descr = string.Join(":", ts);
                        r.Delete();
                    }
                    else
                    {
                        projectedVerificationMethods.Add(id);
                        VerificationMethod method = requirement.verification_methods.Find(v => v.id == id);
                        if (method != null)
                        {
                            var isNewer = method.updated.Ticks > tableTicks;
                            if (isNewer)
                            {
                                UpdateReqVeriTable(tab, r, method, tag);
                                // The row's old "ticks+id" segment is replaced with a fresh
                                // assignment built from the method's new updated ticks.
                                tab.Descr = tab.Descr.Replace(verificationKey, GetIdAssignment(method.updated.Ticks.ToString(), id));

                            }

                        }
                    }
                }
            }
            //Add any remaining verification methods
            if (tab.Rows.Count -1 != requirement.verification_methods.FindAll(v => v != null).Count)
            {
                // Data rows (all rows minus the header) are compared with the non-null methods;
                // the ids never seen on a row are the ones still to be added.
                var missingVMIds = vIds.Where(r => !projectedVerificationMethods.Contains(r));
                if (missingVMIds != null)
                {
                    foreach (int id in missingVMIds)
                    {
                        VerificationMethod method = requirement.verification_methods.Find(v => v.id == id);
                        if (method != null)
                        {
                            // New rows go to the end, and their segments are appended to Descr,
                            // which keeps the row-to-segment order.
                            var newRow = tab.Rows.Add();
                            UpdateReqVeriTable(tab, newRow, method, tag);
                            tab.Descr += ":" + GetIdAssignment(method.updated.Ticks.ToString(), id);
                        }
                    }
                }
            }
        }

        private static void UpdateVeriTableColumn(Word.Document doc, Word.Table tab, VerificationUpdateInfo info, Requirements req, string keyWord)
        {
            //Table descriptor string captures order of requirements as well as their last updated property
            //in the columns
            int columnInserted = FindColumn(keyWord, tab);

            // The ticks segment is converted with ToInt64, so real DateTime ticks fit.
            long tTicks = Convert.ToInt64(tab.Descr.Split(':').ToList()[1]);
            long currentTicks = req.updated.Ticks;
            string[] ids = info.Ids.Split('\t');
            List<VerificationMethod> verificationMethods = req.verification_methods;
            var vIds = verificationMethods.Select(v => v.id).ToList();

            string[] vGroup = info.Values.Split('\t').Reverse().Skip(1).Reverse().ToArray();
            string[] vIdsGroup = ids;
            string[] vUpdatedGroup = info.Updates.Split('\t');

        }

        private static bool TableInclude(string keyWord, Word.Table tab)
        {
            // False for a null table or for a table whose header row lacks the keyword.
            return tab != null && FindColumn(keyWord, tab) > 0;
        }

        private static int FindColumn(string keyWord, Word.Table tab)
        {
            foreach (Word.Cell cell in tab.Rows[1].Cells)
            {
                // Word ends each cell's text with "\r\a", which is stripped before the
                // case-insensitive compare. The returned ColumnIndex is 1-based, so 0 means not
                // found.
                if (cell.Range.Text.Replace("\r\a", "").ToLower() == keyWord.ToLower())
                {
                    return cell.ColumnIndex;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the 1-based position of the keyword in the tab-separated head list built from
        /// the tag, with last_updated looked up as updated. With heads
        /// "identifier\ttitle\tupdated", last_updated gives 3, and an absent keyword gives 0.
        /// </summary>
        private static int FindColumnOrder(string keyWord, string tag, bool isVerificationTable, bool isSpecificationOrSection)
        {
            string[] t = tag.Split(':');
            string ccHeads = GetCCInsertionHeads(tag);
            var headsArray = ccHeads.Split('\t');
            string localKeyword = keyWord == last_updated ? updated : keyWord;
            return headsArray.ToList().FindIndex(key => key.ToLower() == localKeyword.ToLower()) + 1;
        }

        /// <summary>
        /// Picks where the new header column goes. A position past the last column appends a
        /// column; a methods column already at that position is reused; otherwise a column is
        /// inserted before the one at that position. The header is then bolded and the table
        /// reformatted.
        /// </summary>
        private static Word.Column AddColumn(Word.Table table, string tag, string header, string keyWord, bool isVerificationTable, bool isSpecificationOrSection)
        {
            int columnOrder = FindColumnOrder(keyWord, tag, isVerificationTable, isSpecificationOrSection);
            Word.Column oColumn = null;
            if (columnOrder > table.Columns.Count)
            {
                oColumn = table.Columns.Add();
            }
            else if (keyWord == methodsKW && table.Columns[columnOrder].Cells[1].Range.Text.Replace("\r", "").Replace("\a", "") == methodsKW)
            {
                oColumn = table.Columns[columnOrder];
            }
            else
            {
                oColumn = table.Columns.Add(table.Columns[columnOrder]);
            }

            oColumn.Cells[1].Range.Text = header;
            oColumn.Cells[1].Range.Font.Bold = 1;

            FormatTable(table, false);

            return oColumn;
        }
        /// <summary>
        /// Adds or reuses the column and writes the data into row 2; null data becomes an empty
        /// string.
        /// </summary>
        private static void AddColumnToTable(Word.Table table, Word.Document doc, DateTime update, string tag, string header, string data, string keyWord)
        {
            Word.Column oColumn = AddColumn(table, tag, header, keyWord, false, false);
            Word.Cell cell = oColumn.Cells[2];
            cell.Range.Text = data == null ? "" : $"{data}";
        }

        private static void AddColumnToSpecificationSectionTable(Word.Table table, Word.Document doc, RequirementUpdateInfo info, string tag, string header, string keyWord)
        {
            // Nothing is done for a null table.
            if (table != null)
            {
                Word.Column oColumn = AddColumn(table, tag, header, keyWord, false, true);

                // Values are tab-separated with a trailing tab, so the final empty element is
                // dropped. Segment N of the table's Descr names the requirement of row N (the
                // refresh appends new requirements' rows at the end), and that row takes the value
                // at the requirement's place in ids. Rows without an id segment are skipped.
                string[] values = info.data.Split('\t').Reverse().Skip(1).Reverse().ToArray();
                string[] viewupdated = info.updates.Split('\t');
                string[] ids = info.requirementIds.Split('\t');
                string[] segments = table.Descr.Split(':');

                // Stops at the column's last cell or the last Descr segment, whichever comes
                // first. Example: ids "3\t5", data "a\tb\t" and Descr "spec:100:90+5:90+3" give
                // "b" to row 2 and "a" to row 3.
                for (int i = 2; i <= oColumn.Cells.Count && i < segments.Length; i++)
                {
                    int k = segments[i].Contains('+') ? Array.IndexOf(ids, GetReqIdFromID(segments[i]).ToString()) : -1;
                    if (k >= 0 && k < values.Length)
                    {
                        Word.Cell cell = oColumn.Cells[i];
                        string data = RemoveCommaFromEnd(values[k]);
                        cell.Range.Text = $"{data}" ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// Fills the new column from row 2 downward in the order of the tab-separated values, with
        /// no id matching, so the data order must already match the row order. Data "x\ty\t" puts x
        /// in row 2 and y in row 3.
        /// </summary>
        private static void AddColumnToVeriTable(Word.Table table, Word.Document document, string tag, string header, RequirementUpdateInfo requirementUpdateInfo, string keyWord)
        {
            Word.Column oColumn = AddColumn(table, tag, header, keyWord, true, false);

            string[] values = requirementUpdateInfo.data.Split('\t').Reverse().Skip(1).Reverse().ToArray();
            string[] veriupdated = requirementUpdateInfo.updates.Split('\t');

            int i = 2;
            foreach (string value in values)
            {

                Word.Cell cell = oColumn.Cells[i];
                cell.Range.Text = $"{value}" ?? "";
                string update = veriupdated[i - 2];
                Word.Cell newCell = oColumn.Cells[i];

                i++;
            }
        }
    }
}
