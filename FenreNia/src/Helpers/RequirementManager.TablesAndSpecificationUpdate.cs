/*
 * Builds, reconciles and refreshes the Word tables, field lists and template layouts that show
 * cached requirements inside content controls. Cell text is put together as tab-separated strings
 * from RalbedorCacheManager data and turned into tables with ConvertToTable. Each table's Descr
 * keeps "ticks+id" segments for its requirement rows. UpdateSpecification gathers a
 * specification's requirement ids and passes them to UpdateSectionOrSpecification, which takes the
 * template, table or list path according to the control's tag. The stored ticks are compared with
 * the cache under the RalbedorHelper Refresh_clicked and TimeStamp_clicked flags, and that
 * comparison decides which rows or fields are rewritten, appended or dropped.
 */
using Ralbedor.DataAccess.Domain;
using Ralbedor.Common;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.IO;
using Word = Microsoft.Office.Interop.Word;
using FenreNia.ViewModel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Interop.Word;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Office.Core;
using FenreNia.Helpers;

namespace FenreNia.Helpers
{
    public partial class RequirementManager
    {
        /// <summary>
        /// Removes carriage returns, line feeds, tabs, vertical tabs, backspaces and form feeds but
        /// keeps spaces, so "A\r\n\tB C" becomes "AB C".
        /// </summary>
        private static string GetText(string text)
        {
            return text.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace("\v", "").Replace("\b", "").Replace("\f", "");
        }

        /// <summary>
        /// Builds a one-requirement table as tab-separated text and converts it in place, right
        /// after the child control whose tag field equals veriComplianceCmtKw. Returns null when
        /// there is no such control or when any step throws. The failure and the text built so far
        /// are then logged.
        /// </summary>
        private static Table InsertTable(List<ContentControl> childCCs, Microsoft.Office.Interop.Word.Document currentDocument, Requirements requirement, string tag, string separator)
        {
            string data = string.Empty;
            try
            {
                // Tag tokens are colon-separated and are read by position. A tag with fewer than
                // twelve tokens fails at tagtokens[11] and ends in the catch block.
                string[] tagtokens = tag.Split(':');
                var cc = childCCs.Find(c => IsChildContentControl(c.Tag) && GetFieldFromTag(c.Tag) == veriComplianceCmtKw);
                if (cc != null)
                {
                    object fieldSeparator = Microsoft.Office.Interop.Word.WdTableFieldSeparator.wdSeparateByTabs;

                    // The column count is the number of tabs in the header, so each header name
                    // must be followed by a tab; a header "Identifier\tTitle\t" gives two columns.
                    string header = GetTableHeads(tagtokens, false) + GetHeadersForVerificationTable(requirement, tagtokens);
                    object columns = header.Count(t => t == '\t');
                    data = header;
                    if (IncludeIdentifier(tag))
                    {
                        data += requirement.identifier + separator;
                    }
                    if (IncludeTitle(tag))
                    {
                        if (!string.IsNullOrEmpty(requirement.title))
                        {
                            data += requirement.title + separator;
                        }
                        else
                        {
                            // An empty title still takes a cell, filled with a space, so later
                            // values do not shift into the title column.
                            data += " " + separator;
                        }
                    }
                    data += RequirementValuesBeforeImage(separator, requirement, tagtokens);
                    // Token 11 is parsed as an integer, and any non-zero value adds one empty cell
                    // between the values before and after the image. A non-numeric token throws,
                    // and the method returns null.
                    if (Convert.ToBoolean(Convert.ToInt32(tagtokens[11])))
                    {
                        data += "\t";
                    }
                    data += RequirementValuesAfterImage(separator, requirement, tagtokens);

                    data += GetValuesForVerificationTable(requirement, tagtokens, "\t");
                    // A trailing separator would make one more, empty cell than the header allows,
                    // so it is cut off here.
                    if (data.EndsWith(separator))
                    {
                        data = data.Remove(data.LastIndexOf(separator));
                    }
                    // Integer division of all cells by the column count; for example eight cells
                    // over four columns give two rows, header included, and any remainder is
                    // dropped.
                    object rows = data.Split('\t').Length / (int)columns;
                    // One past the control's end places the new table outside the control rather
                    // than inside it.
                    int insertTableStart = cc.Range.End + 1;
                    var rng = currentDocument.Range(insertTableStart, insertTableStart);

                    rng.Text = data;

                    Microsoft.Office.Interop.Word.Table tab = rng.ConvertToTable(ref fieldSeparator, ref rows, ref columns);
                    // Manual character formatting is removed before borders, content autofit and
                    // the bold header are applied; FormatTable then spreads the widths.
                    tab.Range.Font.Reset();
                    tab.Borders.InsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    tab.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    tab.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);
                    tab.Rows[1].Range.Font.Bold = 1;

                    // The Descr records the requirement's last update as "table:" plus its ticks,
                    // for later staleness checks.
                    tab.Descr = string.Format("table:{0}", requirement.updated.Ticks);
                    FormatTable(tab);

                    return tab;
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
                LoggingManager.Log.Debug($"Table values {data}");
            }
            return null;
        }

        /// <summary>
        /// Deletes the column whose header matches keyWord, but refuses when it is the only column
        /// and shows a prompt instead, leaving the table unchanged. FindColumn's result is used
        /// directly as Word's 1-based column index.
        /// </summary>
        private static void DeleteTableColumn(Microsoft.Office.Interop.Word.Table tab, string keyWord)
        {
            if(tab.Columns.Count == 1)
            {
                RalbedorHelper.ShowPromptMessage("Atleast one field to be selected");
                return;
            }    
            int i = FindColumn(keyWord, tab);
            tab.Columns[i].Delete();
            if (tab != null && tab.Columns.Count > 0)
            {
                FormatTable(tab);
            }
        }

        /// <summary>
        /// Unlike DeleteTableColumn, this also deletes the last remaining column. In that case it
        /// returns true so callers stop working on the table, and FormatTable is skipped.
        /// </summary>
        private static bool DeleteVeriTableColumn(Microsoft.Office.Interop.Word.Table tab, string keyWord)
        {
            bool emptyTable = false;
            int columnNum = FindColumn(keyWord, tab);
            // The count is read before the deletion, since only then does it tell whether this was
            // the only column.
            if (tab.Columns.Count == 1)
            {
                emptyTable = true;
            }
            tab.Columns[columnNum].Delete();
            if (!emptyTable)
            {
                FormatTable(tab);
            }
            return emptyTable;
        }

        /// <summary>
        /// Keeps a requirement's verification table in line with its tag. When no update is
        /// available, each optional column in turn is added if the tag includes it and the table
        /// lacks it, or deleted if the tag excludes it and the table has it. Once a deletion
        /// empties the table, emptyTable stays true and every later step, formatting included, is
        /// skipped.
        /// </summary>
        private static void verificationsTableHandler(Microsoft.Office.Interop.Word.Table tabVerifications, Microsoft.Office.Interop.Word.Document document, Requirements requirement, string separator, string tag)
        {
            // Nothing is done for a requirement without verification methods, whatever the tag
            // says.
            if (requirement.verification_methods == null || requirement.verification_methods.Count <= 0)
            {
                return;
            }
            bool emptyTable = false;
            // This result decides between reconciling columns with the tag and refreshing the
            // whole table further down.
            bool update = UpdateAvailableReqVeriTable();
            if (!update)
            {
                // The methods column serves both the full and the abbreviated methods option, so
                // it is only deleted when the tag asks for neither.
                if ((IncludeMethods(tag)) && (!TableInclude(methodsKW, tabVerifications)))
                {
                    AddColumnToVeriTable(tabVerifications, document, tag, methodsKW, GetMethodsValue(requirement, tag, "\t"), methodsKW);
                }
                else if (!IncludeMethods(tag) && !IncludeMethodsAbb(tag) && TableInclude(methodsKW, tabVerifications))
                {
                    emptyTable = DeleteVeriTableColumn(tabVerifications, methodsKW);
                }
                if(!emptyTable && IncludeMethodsAbb(tag) && !TableInclude(methodsKW, tabVerifications))
                {
                    AddColumnToVeriTable(tabVerifications, document, tag, methodsKW, GetMethodsValue(requirement, tag, "\t"), methodsKW);
                }
                else if (!emptyTable && IncludeMethodsAbb(tag) && TableInclude(methodsKW, tabVerifications) || (!emptyTable && !IncludeMethodsAbb(tag) && IncludeMethods(tag) && TableInclude(methodsKW, tabVerifications)))
                {
                    int methodOrder = FindColumnOrder(methodsKW, tag, true, false);
                    // FindColumnOrder gives the column position; zero or less means no position
                    // was found, and the cells are left as they are.
                    if (methodOrder > 0)
                    {
                        var methodValue = GetMethodsValue(requirement, tag, "\t").data.Split('\t');
                        // Row 1 holds the headers, so the first method goes to row 2.
                        var i = 2;
                        foreach (var method in methodValue)
                        {
                            // Empty entries are skipped but still advance the row, so values stay
                            // on their own rows: "A\t\tC" writes rows 2 and 4 and leaves row 3 as
                            // it was.
                            if (method != "")
                                tabVerifications.Columns[methodOrder].Cells[i].Range.Text = method ?? "";
                            i++;
                        }
                    }
                }
                else if (!emptyTable && !IncludeMethodsAbb(tag) && IncludeMethods(tag) && TableInclude(methodsKW, tabVerifications))
                {
                    emptyTable = DeleteVeriTableColumn(tabVerifications, methodsKW);
                }
                // The remaining optional columns follow one pattern: add when the tag includes the
                // field and the table lacks it, delete when the tag excludes it and the table has
                // it.
                if (!emptyTable && IncludeComponents(tag) && !TableInclude(cmptKW, tabVerifications))
                {
                    AddColumnToVeriTable(tabVerifications, document, tag, cmptKW, GetComponentsValue(requirement, tag, "\t"), cmptKW);
                }
                else if (!emptyTable && !IncludeComponents(tag) && TableInclude(cmptKW, tabVerifications))
                {
                    emptyTable = DeleteVeriTableColumn(tabVerifications, cmptKW);
                }

                if (!emptyTable && IncludeCloseOut(tag) && !TableInclude(closeoutKW, tabVerifications))
                {
                    AddColumnToVeriTable(tabVerifications, document, tag, closeoutKW, GetCloseoutValue(requirement, tag, "\t"), closeoutKW);
                }
                else if (!emptyTable && !IncludeCloseOut(tag) && TableInclude(closeoutKW, tabVerifications))
                {
                    emptyTable = DeleteVeriTableColumn(tabVerifications, closeoutKW);
                }

                if (!emptyTable && IncludeStatus(tag) && !TableInclude(statusKW, tabVerifications))
                {
                    AddColumnToVeriTable(tabVerifications, document, tag, statusKW, GetStatusValue(requirement, tag, "\t"), statusKW);
                }
                else if (!emptyTable && !IncludeStatus(tag) && TableInclude(statusKW, tabVerifications))
                {
                    emptyTable = DeleteVeriTableColumn(tabVerifications, statusKW);
                }

                if (!emptyTable && IncludeVeriComment(tag) && !TableInclude(veri_commentKW, tabVerifications))
                {
                    AddColumnToVeriTable(tabVerifications, document, tag, veri_commentKW, GetVeriCommentValue(requirement, tag, "\t"), veri_commentKW);
                }
                else if (!emptyTable && !IncludeVeriComment(tag) && TableInclude(veri_commentKW, tabVerifications))
                {
                    emptyTable = DeleteVeriTableColumn(tabVerifications, veri_commentKW);
                }
                if (!emptyTable && IncludeCompliance(tag) && !TableInclude(complianceKW, tabVerifications))
                {
                    AddColumnToVeriTable(tabVerifications, document, tag, complianceKW, GetComplianceValue(requirement, tag, "\t"), complianceKW);
                }
                else if (!emptyTable && !IncludeCompliance(tag) && TableInclude(complianceKW, tabVerifications))
                {
                    emptyTable = DeleteVeriTableColumn(tabVerifications, complianceKW);
                }

                if (!emptyTable && IncludeComplianceCmnt(tag) && !TableInclude(compliance_commentKW, tabVerifications))
                {
                    AddColumnToVeriTable(tabVerifications, document, tag, compliance_commentKW, GetComplianceCmntValue(requirement, tag, "\t"), compliance_commentKW);
                }
                else if (!emptyTable && !IncludeComplianceCmnt(tag) && TableInclude(compliance_commentKW, tabVerifications))
                {
                    emptyTable = DeleteVeriTableColumn(tabVerifications, compliance_commentKW);
                }
            }
            // With an update available, UpdateVeriTable refreshes the whole table instead of
            // running the column checks above.
            if (!emptyTable && update && requirement.verification_methods != null && requirement.verification_methods.Count > 0)
            {
                UpdateVeriTable(tabVerifications, requirement, tag);
            }
            if (!emptyTable)
            {
                FormatTable(tabVerifications);
            }
        }

        /// <summary>
        /// This method is for formatting the table after making the necessary changes
        /// </summary>
        /// <param name="tab"></param>
        private static void FormatTable(Microsoft.Office.Interop.Word.Table tab, bool isTemplate = false)
        {
            // A null table is ignored. Widths are spread evenly only when there are several
            // columns, then the preferred width is set to 100 percent with no left padding.
            if (tab != null)
            {
                if (tab.Columns.Count > 1)
                {
                    tab.Columns.DistributeWidth();
                }
                tab.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
                tab.PreferredWidth = 100;
                tab.LeftPadding = 0;
                // Template tables keep the header formatting the template brings; every other
                // table gets a bold first row.
                if (!isTemplate)
                {
                    tab.Rows[1].Range.Font.Bold = 1;
                }
            }
        }

        /// <summary>
        /// Update the requirements in context in active document
        /// </summary>
        private static void UpdateRequirementCC(IncludeFunction include, GetValues getValues, List<ContentControl> childCCs, Requirements requirement, bool needToCheckTicks, string separator, string tag, int insertFormat, string keyword, string field)
        {
            // Only one of three actions runs, in this order. The field is inserted or refreshed
            // when the tag includes it and it is missing or stale. It is removed when the tag
            // excludes it but it is present. Otherwise only its separator is changed, when the
            // present format differs from insertFormat.
            if (include(tag))
            {
                // Staleness is checked only when needToCheckTicks is set; without it an existing
                // field is never rewritten here.
                if (!AlreadyHasContent(childCCs, keyword) || (needToCheckTicks && UpdateAvailableFields(childCCs, requirement, keyword)))
                {
                    var data = field + ": " + getValues(requirement, tag, ",").data;
                    data = RemoveCommaFromEnd(data);
                    InsertField(childCCs, data, requirement, keyword, separator, tag, insertFormat);
                    return;
                }
            }
            if (!include(tag) && AlreadyHasContent(childCCs, keyword))
            {
                RemoveField(childCCs, requirement, keyword, tag, separator, insertFormat);
                return;
            }
            // Reached when the field is included, already present and not rewritten above, so only
            // its separator may need changing.
            if (include(tag) && FormatDiffer(childCCs, keyword, insertFormat, tag))
            {
                ChangeSeparator(childCCs, keyword, separator, insertFormat);
            }
        }

        /// <summary>
        /// Reports whether a requirement's images need fetching again. Cached files of the tag's
        /// project count only with an image MIME type, an http download URL and an object id equal
        /// to id.
        /// </summary>
        private static bool ImageUpdateAvailable(int id, string tag, int? shapesCount)
        {
            List<ImageData> images = RalbedorCacheManager.GetFilesData(GetProjectId(tag))
                .Where(l => l.mimetype != null && l.mimetype.Contains("image") && l.download_url != null && l.download_url.StartsWith("http")
                    && l.object_id.HasValue && l.object_id.Value == id)
                .ToList();
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // A known shape count that differs from the number of cached images means images were
            // added or removed; a null count skips this check.
            if (shapesCount.HasValue && shapesCount.Value != images.Count)
            {
                return true;
            }
            if (images.Count > 0)
            {
                // The local copies live under the application-data folder, in
                // appDataRequirementsFolder and a subfolder named after the project of the first
                // image.
                folder = Path.Combine(folder, appDataRequirementsFolder, images.FirstOrDefault().project.ToString());
                foreach (ImageData imageData in images)
                {
                    // Each copy is named by image id and update ticks, e.g. id 42 with ticks 1000
                    // gives "42-1000.png". A newer image has new ticks, so a missing file means
                    // the image changed or was never downloaded.
                    if (!File.Exists(Path.Combine(folder, string.Format("{0}-{1}.png", imageData.id, imageData.updated.Ticks))))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Fills an uploaded Word template table with one row per requirement inside a hidden
        /// helper Word instance, using a reusable temporary document. That document is then
        /// inserted after insertRange. Nothing happens when the template file does not exist. Only
        /// a template with exactly one table is filled; otherwise the count is logged and the
        /// unfilled template content is still inserted.
        /// </summary>
        private static void InsertUploadedTemplateSpecification(TemplatePreferences template, List<Requirements> requirements, Microsoft.Office.Interop.Word.Range insertRange, Microsoft.Office.Interop.Word.Document document, string tag)
        {
            object missing = System.Reflection.Missing.Value;
            // One past the end of insertRange, so the template lands after that range.
            object insertPosition = insertRange.End + 1;
            Microsoft.Office.Interop.Word.Range range = document.Range(ref insertPosition, ref insertPosition);
            // Word processes that the template inserts started and that still have an empty main window
            // title are ended before a new instance is started.
            Process[] wordProcesses = Process.GetProcessesByName("WINWORD");
            if (wordProcesses != null && wordProcesses.Length != 0)
            {
                // Only processes whose ids TestProcedureManager recorded as started, and which
                // show no window title, are killed; other Word processes are left alone.
                var hiddenProcesses = wordProcesses.Where(p => p.MainWindowTitle == "" && TestProcedureManager.startedWordIds.Contains(p.Id)).ToList();
                if (hiddenProcesses != null)
                {
                    foreach (Process process in hiddenProcesses)
                    {
                        process.Kill();
                    }
                }
            }
            string templatePath = template.TemplateText;
            if (File.Exists(templatePath))
            {
                Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
                TestProcedureManager.RecordStartedWord(wordProcesses);
                try
                {
                    // The temporary document lives in a "temp" folder under the application data.
                    // It is created once as a blank Word document and reused, with its content
                    // cleared on every call.
                    string tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "temp");
                    string tempFile = Path.Combine(tempFolder, "dgffd.doc");
                    if (!Directory.Exists(tempFolder))
                    {
                        Directory.CreateDirectory(tempFolder);
                    }
                    if (!File.Exists(tempFile))
                    {
                        Microsoft.Office.Interop.Word._Document newDocument = new Microsoft.Office.Interop.Word.Document();
                        object fileName = tempFile;
                        newDocument.SaveAs2(ref fileName);
                        newDocument.Close();
                    }
                    Microsoft.Office.Interop.Word.Document tempDoc = wordApp.Documents.Open(tempFile, ReadOnly: false, Visible: false);
                    try
                    {
                        tempDoc.Range().Delete();
                        // The template file's content replaces the cleared content and is saved
                        // before the table is edited.
                        tempDoc.Range().InsertFile(templatePath, ref missing, ref missing, ref missing, ref missing);
                        tempDoc.Save();
                        Microsoft.Office.Interop.Word.Tables tables = tempDoc.Tables;
                        if (tables.Count == 1)
                        {
                            Microsoft.Office.Interop.Word.Table templateTable = null;
                            // With exactly one table, the loop just picks it up.
                            foreach (Microsoft.Office.Interop.Word.Table table in tables)
                            {
                                templateTable = table;
                            }
                            // Adds one row fewer than there are requirements, because the
                            // template's own row 2 serves the first requirement; three
                            // requirements on a two-row template add two rows, giving rows 2 to 4.
                            for (int i = 1; i < requirements.Count; i++)
                            {
                                if (templateTable != null)
                                {
                                    templateTable.Rows.Add();
                                }
                            }
                            try
                            {
                                // Row 2's raw placeholder text is stored in Descr with the ticks
                                // and ids, so a later update can tell which requirements the table
                                // shows.
                                string rowText = templateTable.Rows[2].Range.Text;
                                if (requirements.Count > 1)
                                {
                                    // Sorting by id fixes both the Descr order and the order in
                                    // which rows are filled below. Requirements 9 and 5 give a
                                    // Descr like "template:1000+5:1200+9:" followed by the row
                                    // text.
                                    requirements = requirements.OrderBy(o => o.id).ToList();
                                    string assignments = string.Join(":", requirements.Select(r => GetIdAssignment(r.updated.Ticks.ToString(), r.id)));
                                    templateTable.Descr = "template:" + assignments + ":" + rowText;
                                }
                                else
                                {
                                    // A single requirement stores only its ticks, as
                                    // "template:1000:" plus the row text.
                                    // UpdateSectionOrSpecification reads such a segment without
                                    // "+" as the single-row ticks.
                                    templateTable.Descr = string.Format("template:{0}:{1}", requirements.FirstOrDefault().updated.Ticks, rowText);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed Descr is logged as fatal and filling continues.
                                LoggingManager.Log.Fatal("Table desc failed" + ex.Message);
                            }
                            tempDoc.Save();
                            Microsoft.Office.Interop.Word.Row templateRow = templateTable.Rows[2];
                            int column = 1;
                            // Added rows are empty, so each cell of row 2 is copied into the same
                            // column of rows 3 onward before the placeholders are replaced.
                            if (requirements.Count > 1)
                            {
                                foreach (Microsoft.Office.Interop.Word.Cell templateCell in templateRow.Cells)
                                {
                                    for (int rowIndex = 3; rowIndex <= templateTable.Rows.Count; rowIndex++)
                                    {
                                        templateTable.Rows[rowIndex].Cells[column].Range.Text = templateCell.Range.Text;
                                    }
                                    column++;
                                }
                            }
                            // Row 1 is the header, and row n is filled from requirements[n - 2],
                            // so row 2 takes the first requirement in sorted order.
                            int rowNumber = 0;
                            foreach (Microsoft.Office.Interop.Word.Row row in templateTable.Rows)
                            {
                                rowNumber++;
                                if (rowNumber != 1)
                                {
                                    foreach (Microsoft.Office.Interop.Word.Cell cell in row.Cells)
                                    {
                                        ReplaceTemplateTags(cell, requirements[rowNumber - 2], tempDoc, tag);
                                    }
                                }
                            }
                            tempDoc.Save();
                        }
                        else
                        {
                            LoggingManager.Log.Fatal("Table insertion failed: count " + tables.Count.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingManager.Log.Fatal(ex.Message, ex);
                    }
                    ((Microsoft.Office.Interop.Word._Document)tempDoc).Close();
                    document.Activate();
                    range.InsertFile(tempFile, ref missing, ref missing, ref missing, ref missing);
                }
                catch (Exception ex)
                {
                    LoggingManager.Log.Fatal(ex.Message, ex);
                }
                ((Microsoft.Office.Interop.Word._Application)wordApp).Quit();
                GC.Collect();
            }
        }

        /// <summary>
        /// Replaces the placeholders of one template cell with a requirement's values. Cells
        /// without both "{{" and "}}" are left untouched.
        /// </summary>
        private static void ReplaceTemplateTags(Microsoft.Office.Interop.Word.Cell cell, Requirements requirement, Microsoft.Office.Interop.Word.Document tempDoc, string tag)
        {
            Microsoft.Office.Interop.Word.Range cellRange = cell.Range;
            if (cellRange != null && !string.IsNullOrEmpty(cellRange.Text) && cellRange.Text.Contains("{{") && cellRange.Text.Contains("}}"))
            {
                string text = ModifyText(requirement, cellRange.Text);
                // When the image placeholder remains after ModifyText, the text is split around it
                // and written back part by part, with the requirement's images placed between the
                // parts.
                if (text.Contains(GetReplacementString(image)))
                {
                    string[] parts = text.Split(new string[] { GetReplacementString(image) }, StringSplitOptions.None);
                    cellRange.Text = "";
                    // Images here are matched by object id alone, with no MIME-type or URL filter
                    // as in ImageUpdateAvailable.
                    List<ImageData> images = RalbedorCacheManager.GetFilesData(GetProjectId(tag))
                        .Where(l => l.object_id.HasValue && l.object_id.Value == requirement.id)
                        .ToList();
                    int partNumber = 1;
                    foreach (string part in parts)
                    {
                        // Each part is written at the end of the cell, and the range is then
                        // narrowed to its last character, where the images follow; text A, an
                        // image placeholder, then text B writes A, then all images, then B.
                        Microsoft.Office.Interop.Word.Range partRange = tempDoc.Range(cellRange.End - 1, cellRange.End);
                        partRange.Text = part;
                        partRange = tempDoc.Range(partRange.End - 1, partRange.End);
                        // Images go after every part except the last, so each placeholder gets all
                        // of the requirement's images.
                        if (partNumber < parts.Length)
                        {
                            foreach (ImageData imageData in images)
                            {
                                ImageManager.InsertImages(imageData, partRange, appDataRequirementsFolder);
                            }
                        }
                        partNumber++;
                    }
                    return;
                }
                cellRange.Text = text;
            }
        }

        /// <summary>
        /// Child controls whose tag carries the given field; every requirement's copy of that field
        /// is returned.
        /// </summary>
        private static List<ContentControl> GetAllSameChildCC(List<ContentControl> childCCs, string keyWord)
        {
            return childCCs.FindAll(cc => GetFieldFromTag(cc.Tag) == keyWord && IsChildContentControl(cc.Tag));
        }

        /// <summary>
        /// The same match, made for separator controls.
        /// </summary>
        private static List<ContentControl> GetAllSameSepCC(List<ContentControl> childCCs, string keyWord)
        {
            return childCCs.FindAll(cc => GetFieldFromTag(cc.Tag) == keyWord && IsSeparatorCC(cc.Tag));
        }

        #region Complete Update Func

        /// <summary>
        /// Return the Requirement Ids int eh specification
        /// </summary>
        /// <param name="specification"></param>
        /// <returns></returns>
        public static List<int> GetRequirementIdsSpecification(SpecificationDetail specification)
        {
            // Direct requirement ids come first, then GetGroupRequirementIds appends those of the
            // groups. Duplicates are kept, and the list is empty when the specification has
            // neither.
            List<int> reqIds = new List<int>();
            if (specification.Requirements != null && specification.Requirements.Count > 0)
            {
                reqIds.AddRange(specification.Requirements.Select(r => r.ID));
            }
            if (specification.RequirementGroups != null && specification.RequirementGroups.Count > 0)
                GetGroupRequirementIds(specification.RequirementGroups, reqIds);

            return reqIds;
        }

        /// <summary>
        /// Update the specification content control with the requirements of the specification
        /// </summary>
        /// <param name="specificationControl"></param>
        /// <param name="specification"></param>
        /// <param name="currentDocument"></param>
        public static void UpdateSpecification(ContentControl specificationControl, SpecificationDetail specification, Microsoft.Office.Interop.Word.Document currentDocument)
        {
            // Any failure is logged as fatal and not passed on, so the document stays as far as
            // the update got.
            try
            {
                var reqIds = GetRequirementIdsSpecification(specification);
                UpdateSectionOrSpecification(specificationControl, currentDocument, reqIds);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Brings a specification or section control in line with its current requirements, in
        /// the layout its tag names. A list drops the fields of requirements no longer listed and
        /// is built again when requirements were added; a table deletes, rewrites and appends rows
        /// as its Descr segments say; a template is inserted again. Content that is already there
        /// is rewritten only when stale (Refresh with newer data, or TimeStamp).
        /// </summary>
        private static void UpdateSectionOrSpecification(ContentControl control, Microsoft.Office.Interop.Word.Document currentDocument, List<int> reqIds)
        {
            string tag = control.Tag;
            List<ContentControl> childCCs = GetChildContentControls(control);
            // Ids the cache cannot resolve to a requirement with a positive id are dropped before
            // any comparison.
            reqIds = reqIds.Where(id => RalbedorCacheManager.GetRequirement(id)?.id > 0).ToList();
            // With TimeStamp clicked everything counts as stale. With Refresh clicked, only
            // requirements whose cached ticks exceed the stored ones count, e.g. stored 1000
            // against cached 1200. With neither flag set, nothing is stale.
            Func<int, long, bool> isStale = (id, ticks) => RalbedorHelper.TimeStamp_clicked || (RalbedorHelper.Refresh_clicked && RalbedorCacheManager.GetRequirement(id).updated.Ticks > ticks);
            if (IsTemplate(tag))
            {
                // Template tables hold "ticks+id" segments, or only the ticks for a single
                // uploaded row.
                var known = new Dictionary<int, long>();
                // -1 marks that no single-row ticks were found.
                long singleTicks = -1;
                foreach (Word.Table table in control.Range.Tables)
                {
                    if (GetTableName(table) == templateKW)
                    {
                        // Skip(1) drops the "template" name; the trailing row-text segment is
                        // passed over unless it parses as a number.
                        foreach (string segment in table.Descr.Split(':').Skip(1))
                        {
                            if (segment.Contains('+'))
                            {
                                known[GetReqIdFromID(segment)] = GetTickFromID(segment);
                            }
                            else if (singleTicks < 0 && long.TryParse(segment, out long ticks))
                            {
                                singleTicks = ticks;
                            }
                        }
                    }
                }
                // With id segments, the table changed when the id sets differ, ignoring order and
                // duplicates, or when any id is stale; stored {5, 9} and wanted [9, 5, 5] match,
                // so only staleness counts. Without id segments, missing ticks or any stale id
                // count as a change.
                bool changed = known.Count > 0
                    ? !known.Keys.OrderBy(k => k).SequenceEqual(reqIds.Distinct().OrderBy(k => k)) || known.Any(k => isStale(k.Key, k.Value))
                    : singleTicks < 0 || reqIds.Any(id => isStale(id, singleTicks));
                if (changed)
                {
                    SpecificationTemplateChange(control, currentDocument, reqIds);
                }
            }
            else if (IsTable(tag))
            {
                Word.Table table = null;
                Word.Table verificationTable = null;
                // When several tables carry the same name, the last one found is used.
                foreach (Word.Table t in control.Range.Tables)
                {
                    if (GetTableName(t) == tableKW)
                    {
                        table = t;
                    }
                    if (GetTableName(t) == verification)
                    {
                        verificationTable = t;
                    }
                }
                // Without a requirements table, the whole table is built anew.
                if (table == null)
                {
                    SpecificationTableChecked(control, currentDocument, reqIds);
                }
                else
                {
                    // update() leaves the section and image cells, so they are written here.
                    Action<Requirements, Word.Row, bool> fillRow = (req, row, isNew) =>
                    {
                        update(table, req, row);
                        if (req.verification_methods != null && req.verification_methods.Count > 0)
                        {
                            updateVeriColumns(table, req, row, tag);
                        }
                        if (TableInclude(section, table))
                        {
                            table.Cell(row.Index, FindColumn(section, table)).Range.Text = GetSectionValue(req, true);
                        }
                        if (isNew && TableInclude(image, table))
                        {
                            Word.Range cellRange = table.Cell(row.Index, FindColumn(image, table)).Range;
                            foreach (ImageData imageData in RalbedorCacheManager.GetFilesData(GetProjectId(tag)).Where(i => i.object_id == req.id))
                            {
                                ImageManager.InsertImages(imageData, cellRange, appDataRequirementsFolder);
                            }
                        }
                    };
                    var rowIds = new List<int>();
                    // Bottom-up, so a deleted row leaves the segments of the rows above in place.
                    for (int index = table.Rows.Count; index >= 2; index--)
                    {
                        Word.Row row = table.Rows[index];
                        // Descr is split again for every row because the deletions and rewrites
                        // below change it. Segment n belongs to row n, and rows without a
                        // "ticks+id" segment are left alone.
                        List<string> segments = table.Descr.Split(':').ToList();
                        if (index >= segments.Count || !segments[index].Contains('+'))
                        {
                            continue;
                        }
                        int id = GetReqIdFromID(segments[index]);
                        // A requirement no longer in the specification loses both its segment and
                        // its row.
                        if (!reqIds.Contains(id))
                        {
                            segments.RemoveAt(index);
                            table.Descr = string.Join(":", segments);
                            row.Delete();
                            continue;
                        }
                        // Collected so the loop below appends only the requirements that have no
                        // row yet.
                        rowIds.Add(id);
                        // A kept row is refilled only when stale, and its segment then takes the
                        // new ticks.
                        if (isStale(id, GetTickFromID(segments[index])))
                        {
                            Requirements req = RalbedorCacheManager.GetRequirement(id);
                            fillRow(req, row, false);
                            segments[index] = GetIdAssignment(req.updated.Ticks.ToString(), id);
                            table.Descr = string.Join(":", segments);
                        }
                    }
                    // Requirements without a row are appended, with their segment at the end.
                    foreach (int id in reqIds.Where(r => !rowIds.Contains(r)).Distinct())
                    {
                        // Distinct gives a requirement listed twice only one row: wanted [3, 7, 7]
                        // with an existing row for 3 appends one row for 7.
                        Requirements req = RalbedorCacheManager.GetRequirement(id);
                        fillRow(req, table.Rows.Add(), true);
                        table.Descr += ":" + GetIdAssignment(req.updated.Ticks.ToString(), id);
                    }
                }
                // Documents from older builds keep the verification data in a table of its own.
                if (verificationTable != null)
                {
                    VerificationsTableHandlerSpecification(verificationTable, currentDocument, reqIds, "\t", tag);
                }
            }
            else if (IsList(tag))
            {
                // Duplicates are removed so each requirement appears once in the list.
                List<int> wanted = reqIds.Distinct().ToList();
                // The ids present are read from the tags of the requirement child controls.
                List<int> present = childCCs.Where(c => IsChildContentControl(c.Tag)).Select(c => GetReqIdFromChildTag(c.Tag)).Distinct().ToList();
                bool added = wanted.Any(id => !present.Contains(id));
                bool removed = present.Any(id => !wanted.Contains(id));
                if (added)
                {
                    // Only a list built afresh gives the new requirements every field the tag
                    // shows, so all requirements are inserted again after the heading line.
                    int start = control.Range.Paragraphs[1].Range.End;
                    childCCs.ForEach(c => c.Delete(true));
                    if (start < control.Range.End)
                    {
                        currentDocument.Range(start, control.Range.End).Text = "";
                    }
                    Word.Range range = currentDocument.Range(start, start);
                    // firstRequirementOnward is false only for the first insertion and true for
                    // the rest; finally resets it so a failure does not leave it set.
                    firstRequirementOnward = false;
                    try
                    {
                        foreach (int id in wanted)
                        {
                            // Each insertion returns the range where the next requirement goes,
                            // which keeps the wanted order.
                            range = InsertRequirementForSpecOrSectionAtCurrenLocation(id, range);
                            firstRequirementOnward = true;
                        }
                    }
                    finally
                    {
                        firstRequirementOnward = false;
                    }
                }
                else if (removed)
                {
                    // With only removals, the child and separator controls of the unwanted
                    // requirements are deleted and the rest stay.
                    childCCs.Where(c => (IsChildContentControl(c.Tag) && !wanted.Contains(GetReqIdFromChildTag(c.Tag)))
                        || (IsSeparatorCC(c.Tag) && !wanted.Contains(GetReqIdFromSeparatorTag(c.Tag)))).ToList().ForEach(c => c.Delete(true));
                }
                // SpecificationListChecked runs when the list is not empty and something was added
                // or removed, or any child's own update ticks are stale. With an empty wanted
                // list, the deletions above are all that happens.
                if (wanted.Count > 0 && (added || removed || childCCs.Any(c => IsChildContentControl(c.Tag) && isStale(GetReqIdFromChildTag(c.Tag), GetLastUpdateFromTag(c.Tag)))))
                {
                    SpecificationListChecked(control, currentDocument, wanted);
                }
            }
        }
        #endregion



        /// <summary>
        /// Returns the verification headers of the first requirement that gives a non-empty header
        /// string; once headers is set, later ids are not looked up. An empty id list gives an
        /// empty string.
        /// </summary>
        private static string CheckSpecificationSectionVerificationHeader(List<int> reqIds, string[] tagtokens)
        {
            string headers = "";
            foreach (int id in reqIds)
            {
                if (headers == "")
                    headers = GetHeadersForVerificationTable(RalbedorCacheManager.GetRequirement(id), tagtokens);
            }
            return headers;
        }

        /// <summary>
        /// Builds a "ticks+id" segment, e.g. ticks "1000" and id 42 give "1000+42", the form that
        /// GetReqIdFromID and GetTickFromID read back from a table's Descr.
        /// </summary>
        private static string GetIdAssignment<T>(string ticks, T reqId)
        {
            return ticks + "+" + reqId;
        }


        #region Get Tables Data

        /// <summary>
        /// This method would mark up the values within the table. It would return the values split by tab spaces.
        /// </summary>
        /// <param name="reqIds">list of requirement ids</param>
        /// <returns>Identifiers seperated by tabs</returns>
        private static RequirementUpdateInfo GetIdentifierValue(List<int> reqIds)
        {
            // Three parallel tab-terminated strings: the values, the update ticks and the ids. A
            // requirement missing from the cache is skipped in all three, so positions stay
            // aligned; ids 4 and 8 give requirementIds "4\t8\t".
            string data = "";
            string updates = "";
            string ids = "";
            foreach (int reqId in reqIds)
            {
                var requirement = RalbedorCacheManager.GetRequirement(reqId);
                if (requirement != null)
                {
                    updates += requirement.updated.Ticks.ToString() + "\t";
                    data += requirement.identifier + "\t";
                    ids += String.Format("{0}{1}", reqId, '\t');
                }
            }
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = ids };
        }

        /// <summary>
        /// This method would mark up the values within the table. It would return the values split by tab spaces.
        /// </summary>
        /// <param name="reqIds">list of requirement ids</param>
        /// <returns>Titles seperated by tabs</returns>
        private static RequirementUpdateInfo GetTitleValue(List<int> reqIds)
        {
            // Same shape as GetIdentifierValue, holding titles.
            string data = "";
            string updates = "";
            string ids = "";
            foreach (int reqId in reqIds)
            {
                var requirement = RalbedorCacheManager.GetRequirement(reqId);
                if (requirement != null)
                {
                    updates += requirement.updated.Ticks.ToString() + "\t";
                    data += requirement.title + "\t";
                    ids += String.Format("{0}{1}", reqId, '\t');
                }
            }
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = ids };
        }

        /// <summary>
        /// This method would mark up the rationale values within the table. It would return the values split by tab spaces.
        /// </summary>
        /// <param name="reqIds">list of requirement ids</param>
        /// <returns>Rationales seperated by tabs</returns>
        private static RequirementUpdateInfo GetRationaleValue(List<int> reqIds)
        {
            // Same shape, with the rationale read from the requirement's comment field.
            string data = "";
            string updates = "";
            string ids = "";
            foreach (int reqId in reqIds)
            {
                var requirement = RalbedorCacheManager.GetRequirement(reqId);
                if (requirement != null)
                {
                    updates += requirement.updated.Ticks.ToString() + "\t";
                    data += requirement.comment + "\t";
                    ids += String.Format("{0}{1}", reqId, '\t');
                }
            }
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = ids };
        }

        /// <summary>
        /// This method would mark up the values within the table. It would return the values split by tab spaces.
        /// </summary>
        /// <param name="reqIds">list of requirement ids</param>
        /// <returns>Texts seperated by tabs</returns>
        private static RequirementUpdateInfo GetTextValue(List<int> reqIds)
        {
            // Same shape, holding the requirement text.
            string data = "";
            string updates = "";
            string ids = "";
            foreach (int reqId in reqIds)
            {
                var requirement = RalbedorCacheManager.GetRequirement(reqId);
                if (requirement != null)
                {
                    updates += requirement.updated.Ticks.ToString() + "\t";
                    data += requirement.text + "\t";
                    ids += String.Format("{0}{1}", reqId, '\t');
                }
            }
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = ids };
        }

        /// <summary>
        /// This method would get all the parents of the requirement
        /// </summary>
        /// <param name="reqIds">list of requirement ids</param>
        /// <returns>Identifiers of the parents and separators among the parents</returns>
        private static RequirementUpdateInfo GetParentsValueS(List<int> reqIds, string separator)
        {
            // Same shape; each requirement's parents come from GetParentsValue with true, one
            // tab-terminated entry per cached requirement.
            string data = "";
            string updates = "";
            string ids = "";
            foreach (int reqId in reqIds)
            {
                var requirement = RalbedorCacheManager.GetRequirement(reqId);
                if (requirement != null)
                {
                    updates += requirement.updated.Ticks.ToString() + "\t";
                    data += GetParentsValue(requirement, true) + "\t";
                    ids += String.Format("{0}{1}", reqId, '\t');
                }
            }
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = ids };
        }

        /// <summary>
        /// This method would get all the children of the requirement
        /// </summary>
        /// <param name="reqIds">list of requirement ids</param>
        /// <returns>Identifiers of the children and separators among the children</returns>
        private static RequirementUpdateInfo GetChildrenValueS(List<int> reqIds, string separator)
        {
            // Same shape for children, taken from GetChildrenValue with true.
            string data = "";
            string updates = "";
            string ids = "";
            foreach (int reqId in reqIds)
            {
                var requirement = RalbedorCacheManager.GetRequirement(reqId);
                if (requirement != null)
                {
                    updates += requirement.updated.Ticks.ToString() + "\t";
                    data += GetChildrenValue(requirement, true) + "\t";
                    ids += String.Format("{0}{1}", reqId, '\t');
                }
            }
            return new RequirementUpdateInfo() { data = data, updates = updates, requirementIds = ids };
        }

        #endregion

    }

}
