/*
 * Inserts data blocks into a Word document and refreshes them later. Each block is a rich-text
 * content control whose Tag is a colon-separated string built by GetNewValiTag; it records an id,
 * a display option, the checks to show, rounding, budget levels, the separator, a format code and
 * the user identifier. The two static preference fields are shared by every call:
 * UpdateValiPreferences sets them, and a control's own tag can override them during a refresh. New
 * blocks come from AddValiAtCurrentLocation, InsertBudgetTable and the two chart inserts. The
 * refresh path runs RefreshAllValiComponent, then RefreshSingleValiComponent, then
 * RefreshValiContent, which parses the tag, and then UpdateValiContent, which rebuilds the content
 * for that option. Charts are drawn in a new Excel instance, copied to the clipboard and pasted
 * into the control.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using FenreNia.UserControls;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using Application = Microsoft.Office.Interop.Word.Application;
using DataTable = System.Data.DataTable;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using Selection = Microsoft.Office.Interop.Word.Selection;
using XlChartType = Microsoft.Office.Interop.Excel.XlChartType;
using XlDataLabelsType = Microsoft.Office.Interop.Excel.XlDataLabelsType;
using XlAxisType = Microsoft.Office.Interop.Excel.XlAxisType;
using XlAxisGroup = Microsoft.Office.Interop.Excel.XlAxisGroup;

namespace FenreNia.Helpers
{
    //Helper class to insert vali, refresh on sync and update vali from the server.
    public class ValiManager
    {
        /// <summary>
        /// Shared by all methods and written only by UpdateValiPreferences. It stays empty until
        /// that method runs. GetNewValiTag stores it in tag part 7 whenever no explicit separator
        /// is passed.
        /// </summary>
        private static string separatorCharacter = "";
        /// <summary>
        /// Holds "Plain", "Quotes" or "Bracket" as far as the wrapping methods are concerned. Any
        /// other value is written as format code "0" and is left unwrapped by WrapFirstField, so it
        /// behaves like "Plain".
        /// </summary>
        private static string fieldFormat = "";
        /// <summary>
        /// Used by the Quotes format: WrapFirstField puts it on both sides of a field, while
        /// WrapValiValue and WrapValiUnit each add one half when a value and a unit share a pair.
        /// </summary>
        private const char quotes = '\"';

        #region Public Functions

        /// <summary>
        /// Normalises the preferences into the two static fields. A null or empty separator becomes
        /// "=", the code "cl" becomes ":", and anything else is kept as given. A null or empty
        /// format becomes "Plain". For example, separator "cl" with format null gives ":" and
        /// "Plain". The argument itself must not be null, because its members are read directly.
        /// </summary>
        public static void UpdateValiPreferences(ValiPreferences valiPreferences)
        {
            if (string.IsNullOrEmpty(valiPreferences.separator))
            {
                separatorCharacter = "=";
            }
            else
            {
                //cl for colon character
                if (valiPreferences.separator == "cl")
                {
                    separatorCharacter = ":";
                }
                else
                {
                    separatorCharacter = valiPreferences.separator;
                }
            }

            if (string.IsNullOrEmpty(valiPreferences.format))
            {
                fieldFormat = "Plain";
            }
            else
            {
                fieldFormat = valiPreferences.format;
            }
        }

        /// <summary>
        /// Returns the live static values. The separator comes back as ":" rather than "cl", and
        /// passing it to UpdateValiPreferences again keeps ":", because only the literal "cl" is
        /// translated.
        /// </summary>
        public static ValiPreferences getValiPreferences()
        {
            ValiPreferences valiPreferences = new ValiPreferences();
            valiPreferences.format = fieldFormat;
            valiPreferences.separator = separatorCharacter;
            return valiPreferences;
        }

        /// <summary>
        /// Wraps the current selection in a new rich-text content control, fills it with a field,
        /// sets the field's hover tip and locks the control. If both a vali and a textvali are
        /// passed, both project ids are recorded, but the vali decides the tag and the text. If
        /// both are null, nothing is inserted and only the flag is toggled.
        /// </summary>
        public static void AddValiAtCurrentLocation(Vali vali, TextVali textvali, Document currentDoc)
        {
            // This flag stays true for the whole insert and is cleared at the end even after a
            // logged exception, and before the early return for empty text.
            RalbedorHelper.Adding_Data_To_Doc = true;
            // This check runs before the try block, so the empty-text message appears even when no
            // document is open.
            if (textvali != null)
            {
                //if description is null or whitespace , do not allow the user to insert
                if (string.IsNullOrWhiteSpace(textvali.text))
                {
                    MessageBox.Show("There is no text to display");
                    RalbedorHelper.Adding_Data_To_Doc = false;
                    return;
                }
            }

            try
            {
                if (vali != null || textvali != null)
                {
                    if (currentDoc != null)
                    {
                        Microsoft.Office.Interop.Word.Range range = null;
                        object range2, insertText, fieldType;
                        if (vali != null)
                        {
                            // A vali without a project value throws here. The catch below logs it,
                            // and nothing is inserted.
                            RalbedorHelper.AddProjectIdInDocProp(vali.project.Value);
                        }

                        if (textvali != null)
                        {
                            RalbedorHelper.AddProjectIdInDocProp(textvali.project);
                        }

                        // The control is anchored at the live selection, not at a position passed
                        // in by the caller.
                        range = currentDoc.Application.Selection.Range;
                        range.Start = range.Start;
                        range.End = range.End;

                        // range2 is the boxed form that ContentControls.Add needs as a ref object.
                        // Because a COM Range is a reference type, the box holds the same Range
                        // object, so the Start and End moves made below also change where the
                        // control is added.
                        range2 = range;

                        //if range is a content control then the selection cannot be changed and vali cannot be inserted
                        //in that case the selection cursor is moved after the end of the content control

                        if (range.ParentContentControl != null)
                        {
                            // Text cannot be placed inside a locked control or one that holds
                            // inline shapes such as a chart or formula image. Only in those cases
                            // is the cursor moved out; an ordinary unlocked control is written
                            // into as it is.
                            if (range.ParentContentControl.LockContents || range.ParentContentControl.Range.InlineShapes.Count > 0)
                            {
                                var curSelection = currentDoc.Application.Selection;
                                // The move distance is the gap from the selection's end to the
                                // control's end plus two characters, which carries the cursor past
                                // the control's closing boundary. For example, with the control
                                // ending at 50 and the selection ending at 40, the cursor moves 12
                                // characters.
                                int numberOfCharacters = range.ParentContentControl.Range.End - curSelection.End + 2;
                                curSelection.Move(WdUnits.wdCharacter, numberOfCharacters);
                                range.Start = curSelection.End;
                                range.End = range.Start;
                            }
                        }

                        // wdFieldTitle only serves to create the field. Its code text is replaced
                        // with an AUTOTEXTLIST code right after it is added.
                        fieldType = WdFieldType.wdFieldTitle;
                        insertText = null;
                        ContentControl vpControl = currentDoc.ContentControls.Add(WdContentControlType.wdContentControlRichText, ref range2);
                        if (vali != null)
                        {
                            //assign unique tag for every vali, Tag contains vali id and checks to display(valiCheck).
                            vpControl.Tag = GetNewValiTag(vali.id.ToString(), "valivalue", "value-unit", "2");

                            //Insert Field Codes
                            insertText = GetValiText(vali, "valivalue", "valueunit", 2, "", separatorCharacter, fieldFormat) + " " + WrapValiUnit(vali.unit, "valueunit", string.Empty, fieldFormat);
                        }
                        else if (textvali != null)
                        {
                            //assign unique tag for every vali, Tag contains vali id and checks to display(valiCheck).
                            vpControl.Tag = GetNewValiTag(textvali.id.ToString(), "textvali", "description", null);

                            // A null format makes WrapFirstField use the static fieldFormat, so
                            // the current preference wraps the text.
                            insertText = WrapFirstField(textvali.text, null);
                        }

                        // Insert Field Code with Vali's properties
                        Microsoft.Office.Interop.Word.Field field = currentDoc.Fields.Add(vpControl.Range, ref fieldType, ref insertText);
                        // In an AUTOTEXTLIST field the text after the \t switch is shown as a tip
                        // when the mouse hovers over the field. GetValiTitle supplies that text
                        // here, and UpdateValiContent rewrites it on every refresh.
                        field.Code.Text = $"AUTOTEXTLIST    \\s sg  \\t \"{GetValiTitle(vali, textvali)}\"";
                        field.ShowCodes = false;

                        // The markers "**" and "^" mean the text contains an exponent. In that
                        // case the control is rebuilt through UpdateVali with the same checks and
                        // rounding, and the unit is then typeset as an OMath equation instead of
                        // plain field text.
                        if (vali != null && (insertText.ToString().Contains("**") || insertText.ToString().Contains("^")))
                        {
                            UpdateVali(currentDoc, vpControl, vali, textvali, "valivalue", "valueunit", 2, 0);
                        }
                        else
                        {
                            // The text is split on spaces, and every word after the first is
                            // written at the current selection, each with a space in front. For
                            // example, "3.14 m" splits into ["3.14", "m"]; finalText starts as
                            // null, so it becomes " m", and " m" is what gets written. Quotes
                            // format skips this step because it overwrites the field result below.
                            string[] _valiInsertText = insertText.ToString().Split(' ');
                            if (_valiInsertText != null && _valiInsertText.Length > 1 && fieldFormat != "Quotes")
                            {
                                string finalText = null;
                                for (int i = 1; i < _valiInsertText.Length; i++)
                                {
                                    finalText = finalText + " " + _valiInsertText[i];
                                }

                                Globals.ThisAddIn.Application.Selection.Text = finalText;
                            }
                        }

                        if (fieldFormat == "Quotes")
                        {
                            // In Quotes format the first field's displayed result is set to the
                            // full quoted text, spaces included, so the opening and closing quotes
                            // stay in one field.
                            vpControl.Range.Fields[1].Result.Text = insertText.ToString();
                        }

                        // Locking stops the user from editing the block. The cursor is then moved
                        // by the gap between the control's end and the selection's end plus two
                        // characters, which leaves it just after the control.
                        vpControl.LockContents = true;

                        //Set the cursor back
                        currentDoc.Application.Selection.Move(WdUnits.wdCharacter, vpControl.Range.End - Globals.ThisAddIn.Application.Selection.Range.End + 2);
                    }
                }
            }
            catch (Exception exception)
            {
                // The failure is logged and not rethrown, so callers cannot see that the insert
                // failed.
                LoggingManager.Log.Fatal(exception.Message, exception);
            }
            // The flag is cleared here on both the success path and the logged-failure path.
            RalbedorHelper.Adding_Data_To_Doc = false;

        }

        /// <summary>
        /// Replaces a control's content with a Word table built from the cached budget. The control
        /// is emptied and paragraphs are added around it. A tab-separated string is then written
        /// and converted into a table, which is formatted, given row IDs and passed to TableManager
        /// for the final refresh. showmargins and showworstcases only shape the checks part of the
        /// tag: both true gives "showmargins-showworstcases", only the second gives
        /// "showworstcases", and neither gives "".
        /// </summary>
        public static void InsertBudgetTable(ContentControl valiControl, Vali vali, bool showmargins, bool showworstcases)
        {
            // The table is built before the control is unlocked, so a failure while fetching or
            // building it leaves the existing control unchanged.
            var finaltable = FunctionTableHelper.GetFunctionTable(RalbedorCacheManager.GetBudget(vali.id), true, true);

            //insert table
            valiControl.LockContents = false;

            Globals.ThisAddIn.Application.Selection.Move(WdUnits.wdCharacter, 1);//<--deselect it
            RalbedorHelper.ClearContentControl(valiControl, false);

            Document vstoDocument = Globals.ThisAddIn.Application.ActiveDocument;

            // originalRange keeps the selection as it was before the one-line move below. It is
            // used later as the point where the heading paragraphs are inserted.
            Selection sel = Globals.ThisAddIn.Application.Selection;
            Microsoft.Office.Interop.Word.Range originalRange = sel.Range;
            sel.Move(WdUnits.wdLine, -1);//<--this deselects the inserted component
            Microsoft.Office.Interop.Word.Range range = null;

            try
            {
                // This range covers the text from the moved selection up to the control's start.
                // Any failure while reading it or inserting the break is swallowed, so the table
                // is still built.
                range = vstoDocument.Range(sel.Range.Start, valiControl.Range.Start);

                //if the range has text, check if the last paragraph is not empty. In that case insert a paragraph in the end
                if (range != null && !string.IsNullOrWhiteSpace(range.Text))
                {
                    // A paragraph break is written one character before the control so the table
                    // does not sit on the same line as existing text.
                    vstoDocument.Range(valiControl.Range.Start - 1, valiControl.Range.Start - 1).Text = "\n";
                }
            }
            catch
            {

            }

            // insert new line after table vali inserted to enable user to enter text
            vstoDocument.Range(valiControl.Range.End + 1, valiControl.Range.End + 1).Text = "\n";

            //assign unique tag for every vali, Tag contains vali id and checks to display(valiTableCheck).
            valiControl.Tag = GetNewValiTag(vali.id.ToString(), "valibudget", (showmargins ? "showmargins-" : "") + (showworstcases ? "showworstcases" : ""), "2", finaltable.MaxLevel, finaltable.MaxLevel);

            // Collapse the range.
            Microsoft.Office.Interop.Word.Range headingTableRange = vstoDocument.Range(originalRange.End, originalRange.End);

            //insert one paragraph before the table so the user can enter some text
            try
            {
                // Two paragraph marks are added at the original cursor position to give room for
                // text between the surrounding content and the table. A failure is logged and the
                // table insert carries on.
                headingTableRange.InsertParagraphAfter();
                headingTableRange.InsertParagraphAfter();
                Paragraph tableHeadingParagraph = headingTableRange.Paragraphs[2];
                Microsoft.Office.Interop.Word.Range t2 = tableHeadingParagraph.Range;
                headingTableRange.SetRange(headingTableRange.End, headingTableRange.End);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }

            // This gives a one-character range starting just inside the control. For example, if
            // the control starts at 100, Start becomes 101 and End becomes 102. The table string
            // replaces this character.
            Microsoft.Office.Interop.Word.Range tableRange = valiControl.Range;
            tableRange.Start = tableRange.Start + 1;
            tableRange.End = tableRange.Start + 1;

            // ConvertToTable takes every argument as a ref object, so the tab separator and the
            // row and column counts from the built table are boxed here. The counts must match the
            // shape of TableString, or the conversion splits the cells differently.
            object Separator = Microsoft.Office.Interop.Word.WdTableFieldSeparator.wdSeparateByTabs, Missing = Type.Missing, NumRows = finaltable.TableRowCount, NumColumns = finaltable.TableColumnCount;

            // When the character inside the control reads "l", the whole control text is first
            // replaced with a single zero-width space (U+200B). Only then is the table string
            // written.
            if (tableRange.Text == "l")
            {
                valiControl.Range.Text = "\u200B";
            }

            // Tabs in TableString separate the columns and its line breaks separate the rows;
            // ConvertToTable turns them into cells.
            tableRange.Text = finaltable.TableString;
            Microsoft.Office.Interop.Word.Table table1 = tableRange.ConvertToTable(ref Separator, ref NumRows,
                                                                                   ref NumColumns, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing, ref Missing);
            // The table gets single inside and outside borders and is first fitted to its content.
            // The block below then evens out the column widths and stretches the table to the full
            // page width.
            table1.Borders.InsideLineStyle = WdLineStyle.wdLineStyleSingle;
            table1.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleSingle;
            table1.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitContent);

            if (table1 != null)
            {
                if (table1.Columns.Count > 1)
                {
                    // Widths are evened out only when there is more than one column.
                    table1.Columns.DistributeWidth();
                }
                table1.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                table1.PreferredWidth = 100f;
                table1.LeftPadding = 0;
            }

            //Mark the headers and footers bold
            for (int i = 1; i <= finaltable.Headers.Count; i++)
            {
                // Word table rows are numbered from 1, so the header rows are rows 1 through
                // Headers.Count. For example, two headers make rows 1 and 2 bold.
                table1.Rows[i].Range.Font.Bold = 1;
            }

            // When the table has any footer, only the last row (row TableRowCount) is made bold,
            // however many footers there are.
            if (finaltable.Footers.Count > 0)
            {
                table1.Rows[finaltable.TableRowCount].Range.Font.Bold = 1;
            }

            //Remove the remaining text in the vali except work place holder text
            vstoDocument.Range(table1.Range.End, valiControl.Range.End).Text = string.Empty;

            //Remove the vali placeholder text
            vstoDocument.Range(valiControl.Range.Start, table1.Range.Start - 1).Delete();

            //Set the row IDs to the rows to enable highlighting and updating
            int index = 0;
            // Data rows start right after the headers. For example, with 2 headers and 5 rows,
            // Word rows 3 to 7 receive the identifiers of rows 0 to 4 of the built table.
            int startOfRowIndexes = finaltable.Headers.Count + 1;
            for (int i = startOfRowIndexes; i < finaltable.Rows.Count + startOfRowIndexes; i++)
            {
                table1.Rows[i].ID = finaltable.Rows[index].RowIdentifier;
                index++;
            }

            // The budget data always holds both column groups; the refresh drops those the tag
            // leaves out.
            TableManager.FunctionTableRefresh(valiControl, finaltable, table1, vstoDocument, true, true, finaltable.MaxLevel);

            //Set the cursor back
            sel.Move(WdUnits.wdCharacter, valiControl.Range.End - sel.Range.End + 2);
            // The cursor is moved to two characters past the control's end. The backspace then
            // removes the character just before that point.
            sel.TypeBackspace();

            //Lock the content control back
            valiControl.LockContents = true;

        }
        
        /// <summary>
        /// Replaces a control's content with a pie chart of the cached breakdown series. The new
        /// tag keeps the checks and roundoff (parts 3 and 4) from the control's current tag, so the
        /// control must already carry a tag with at least five colon-separated parts. These steps
        /// run outside the try block, so a shorter tag throws to the caller.
        /// </summary>
        public static void InsertBreakDownChart(ContentControl valiControl, Vali vali)
        {
            // The data is read from the cache before the control is touched. A null result skips
            // the chart, but the control is still cleared below.
            var breakdownChartData = RalbedorCacheManager.GetBreakDownChart(vali.id);

            valiControl.LockContents = false;
            
            string[] tempSplitted = valiControl.Tag.Split(':');
            valiControl.Tag = GetNewValiTag(vali.id.ToString(), "valibreakdown", tempSplitted[3], tempSplitted[4]);
            
            Globals.ThisAddIn.Application.Selection.Move(WdUnits.wdCharacter, 1);//<--deselect it
            RalbedorHelper.ClearContentControl(valiControl, false);

            Document vstoDocument = Globals.ThisAddIn.Application.ActiveDocument;

            try
            {
                if (breakdownChartData != null && vstoDocument != null)
                {
                    //pick a selection and weird hack for insert paragraph or character
                    Microsoft.Office.Interop.Word.Range range = vstoDocument.Application.Selection.Range;
                    range.Start = range.Start;
                    range.End = range.End;
                    // Some series may have zero values, some may not
                    var hasvalues = breakdownChartData.series.Any(x => Convert.ToDouble(x.value) != 0);
                    if (!hasvalues)
                    {
                        RalbedorHelper.ShowPromptMessage("There is no data in chart to display");
                        return;
                    }
                    // Each call starts its own Excel instance and quits it at the end.
                    Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
                    Workbook workbook = excel.Workbooks.Add();
                    Worksheet worksheet = (Worksheet)workbook.Sheets[1];
                    //Create name and cost tables and initialize counter
                    int rowscount = breakdownChartData.series.Count+1;
                    int breakDownMemberCount = 0;
                    // Row 1 holds the column headers, and series item i-2 goes into sheet row i.
                    // For example, three series items fill rows 2 to 4, since rowscount is 4.
                    worksheet.Cells[1, 1] = "name";
                    worksheet.Cells[1, 2] = "value";
                    //Loop through the table and assign the values to the name and cost rows in the table
                    for (int i = 2; i <= rowscount; i++)
                    {
                        worksheet.Cells[i, 1] = breakdownChartData.series[breakDownMemberCount].name;
                        worksheet.Cells[i, 2] = breakdownChartData.series[breakDownMemberCount].value;
                        breakDownMemberCount++;
                    }
                    // The pie chart is added to the sheet that holds the name and value rows,
                    // without an explicit source range.
                    Microsoft.Office.Interop.Excel.Shape excelShape = worksheet.Shapes.AddChart(XlChartType.xlPie, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    Microsoft.Office.Interop.Excel.Chart pieChart = excelShape.Chart;
                    pieChart.HasLegend = true;
                    pieChart.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowLabel, true, true, true, false, true, true, Missing.Value, Missing.Value, Missing.Value);
                    // The chart travels through the system clipboard, so whatever the clipboard
                    // held before is replaced.
                    excelShape.Copy();
                    valiControl.Range.Paste();
                    //Close Excel workbook and release resources
                    workbook.Close(false);
                    excel.Quit();
                    Marshal.ReleaseComObject(workbook);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Works like InsertBreakDownChart but draws a line chart of the cached history. The
        /// chart's value axis is titled with the unit and the chart is titled with the vali name.
        /// The control's existing tag must also have at least five parts, because parts 3 and 4 are
        /// reused outside the try block.
        /// </summary>
        public static void InsertHistoryChart(ContentControl valiControl, Vali vali)
        {
            var history = RalbedorCacheManager.GetValiHistory(vali.id);

            valiControl.LockContents = false;

            //change Tag in chart vali
            string[] tempSplitted = valiControl.Tag.Split(':');
            valiControl.Tag = GetNewValiTag(vali.id.ToString(), "valihistory", tempSplitted[3], tempSplitted[4]);

            Globals.ThisAddIn.Application.Selection.Move(WdUnits.wdCharacter, 1);//<--deselect it
            RalbedorHelper.ClearContentControl(valiControl, false);

            Document vstoDocument = Globals.ThisAddIn.Application.ActiveDocument;

            try
            {
                if (history != null && vstoDocument != null)
                {
                    //pick a selection and weird hack for insert paragraph or character
                    Microsoft.Office.Interop.Word.Range range = vstoDocument.Application.Selection.Range;
                    range.Start = range.Start;
                    range.End = range.End;
                    // Some series may have zero values, some may not
                    var hasvalues = history.history_values.Any(x => x != 0);
                    if (!hasvalues)
                    {
                        RalbedorHelper.ShowPromptMessage("There is no data in chart to display");
                        return;
                    }
                    Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
                    Workbook workbook = excel.Workbooks.Add();
                    Worksheet worksheet = (Worksheet)workbook.Sheets[1];
                    //Create name and cost tables and initialize counter    
                    int rowscount = history.history_values.Count+1;
                    int historyCount = 0;
                    worksheet.Cells[1, 1] = "history dates";
                    worksheet.Cells[1, 2] = "history values";
                    //Loop through the table and assign the values to the dates and values rows in the table
                    for (int i = 2; i <= rowscount; i++)
                    {
                        worksheet.Cells[i, 1] = history.history_dates[historyCount];
                        worksheet.Cells[i, 2] = history.history_values[historyCount];
                        historyCount++;
                    }
                    Microsoft.Office.Interop.Excel.Shape excelShape = worksheet.Shapes.AddChart(XlChartType.xlLine, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    Microsoft.Office.Interop.Excel.Chart historyChart = excelShape.Chart;
                    // The primary value axis is the chart's Y axis. It gets the unit as its title,
                    // or an empty title when the unit is blank.
                    Microsoft.Office.Interop.Excel.Axis TheYaxis = (Microsoft.Office.Interop.Excel.Axis)historyChart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);

                    if (TheYaxis != null)
                    {
                        TheYaxis.HasTitle = true;
                        TheYaxis.AxisTitle.Text = string.IsNullOrWhiteSpace(history.unit) ? string.Empty : history.unit;
                    }

                    historyChart.HasTitle = true;
                    // The chart title shows the vali name, which the refresh path does not set
                    // again.
                    historyChart.ChartTitle.Text = $"History values of {vali.name}";
                    historyChart.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowLabel, true, true, true, false, true, true, Missing.Value, Missing.Value, Missing.Value);
                    excelShape.Copy();
                    valiControl.Range.Paste();
                    //Close Excel workbook and release resources
                    workbook.Close(false);
                    excel.Quit();
                    Marshal.ReleaseComObject(workbook);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Unlocks the control and rebuilds it through UpdateValiContent. templateApllyToAll is
        /// passed as false, so the separator and format stored in the control's tag are kept. The
        /// control is locked again even when the rebuild throws; such errors are logged at Error
        /// level rather than Fatal.
        /// </summary>
        public static void UpdateVali(Document currentDoc, ContentControl valiControl, Vali vali, TextVali textvali, string valiValueType, string valichecks, int decimalRoundOFF, int budgetTableLevel)
        {
            try
            {
                valiControl.LockContents = false;
                UpdateValiContent(currentDoc, valiControl, vali, textvali, valiValueType, valichecks, decimalRoundOFF, budgetTableLevel, false);
            }
            catch (Exception exception)
            {

                LoggingManager.Log.Error(exception.Message, exception);
            }
            valiControl.LockContents = true;

        }

        /// <summary>
        /// Refreshes every content control in the document's main content.
        /// RefreshSingleValiComponent catches its own exceptions, so one failing control does not
        /// stop the loop.
        /// </summary>
        public static void RefreshAllValiComponent(Document currentDoc, bool templateApplyToAll = false)
        {
            //looping through content controls in document, update vali components if Tag belongs to a vali
            foreach (ContentControl contentControl in currentDoc.Content.ContentControls)
            {
                RefreshSingleValiComponent(currentDoc, contentControl, templateApplyToAll);
            }

        }

        public static void RefreshSingleValiComponent(Document currentDoc, ContentControl contentConrol, bool templateApplyToAll = false)
        {
            try
            {
                // Only controls whose tag starts with the "ralbedor" prefix and ends with this
                // user's identifier are refreshed, so blocks written under another identifier are
                // left untouched.
                if (!string.IsNullOrWhiteSpace(contentConrol.Tag) && contentConrol.Tag.StartsWith("ralbedor") && contentConrol.Tag.EndsWith(ThisAddIn.UserIdentifier))
                {
                    // The lock is lifted only for the refresh. RefreshValiContent catches its own
                    // exceptions, so the relock on the next line is reached.
                    contentConrol.LockContents = false;
                    RefreshValiContent(currentDoc, contentConrol, templateApplyToAll);
                    contentConrol.LockContents = true;
                }
            }
            catch (Exception exception)
            {
                LoggingManager.Log.Fatal(exception.Message, exception);
            }

        }

        /// <summary>
        /// Rebuilds an existing pie chart in place: it expects the control to already hold an
        /// inline shape at index 1, deletes it, and pastes a new chart drawn from fresh data. When
        /// every value is zero, the method returns and the old chart stays. There is no try block
        /// here, so failures reach the caller's catch in UpdateValiContent.
        /// </summary>
        public static void RefreshBreakDownChart(ContentControl chartControl, Vali vali)
        {
            Microsoft.Office.Interop.Word.Chart chart = chartControl.Range.InlineShapes[1].Chart;
            var breakdownChartData = RalbedorCacheManager.GetBreakDownChart(vali.id);
            var series = breakdownChartData.series;
            var hasvalues = series.Any(x => Convert.ToDouble(x.value) != 0);
            if (!hasvalues)
            {
                return;
            }
            // Custom code to set data
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
            Workbook workbook = excel.Workbooks.Add();
            Worksheet worksheet = (Worksheet)workbook.Sheets[1];
            //Create name and cost tables and initialize counter
            int rowscount = series.Count+1;
            int breakDownMemberCount = 0;
            worksheet.Cells[1, 1] = "name";
            worksheet.Cells[1, 2] = "value";
            //Loop through the table and assign the values to the name and cost rows in the table
            for (int i = 2; i <= rowscount; i++)
            {
                // Sheet row i takes series item i-2, the same layout InsertBreakDownChart uses.
                worksheet.Cells[i, 1] = series[breakDownMemberCount].name;
                worksheet.Cells[i, 2] = series[breakDownMemberCount].value;
                breakDownMemberCount++;
            }
            Microsoft.Office.Interop.Excel.Shape excelShape = worksheet.Shapes.AddChart(XlChartType.xlPie, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            excelShape.Chart.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowLabel, true, true, true, false, true, true, Missing.Value, Missing.Value, Missing.Value);

            // The old shape is deleted only after the new chart exists in Excel, so a failure
            // during setup leaves the old chart in the document.
            chartControl.Range.InlineShapes[1].Delete();
            excelShape.Copy();
            chartControl.Range.Paste();
            //Close Excel workbook and release resources
            workbook.Close(false);
            excel.Quit();
            Marshal.ReleaseComObject(workbook);

        }

        /// <summary>
        /// Rebuilds an existing line chart the same way RefreshBreakDownChart rebuilds a pie. The
        /// control must hold an inline shape at index 1, and all-zero history leaves the old chart
        /// in place. On the rebuilt chart only data labels are applied; no axis or chart title is
        /// set.
        /// </summary>
        public static void RefreshHistoryChart(ContentControl chartControl, Vali vali)
        {
            Microsoft.Office.Interop.Word.Chart chart = chartControl.Range.InlineShapes[1].Chart;
            var history = RalbedorCacheManager.GetValiHistory(vali.id);
            var hasvalues = history.history_values.Any(x => x != 0);
            if (!hasvalues)
            {
                return;
            }
            // Custom code to set data
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
            Workbook workbook = excel.Workbooks.Add();
            Worksheet worksheet = (Worksheet)workbook.Sheets[1];
            //Create name and cost tables and initialize counter    
            int rowscount = history.history_values.Count+1;
            int historyCount = 0;
            worksheet.Cells[1, 1] = "history dates";
            worksheet.Cells[1, 2] = "history values";
            //Loop through the table and assign the values to the dates and values rows in the table
            for (int i = 2; i <= rowscount; i++)
            {
                // The dates and values share one index, so history_dates must be at least as long
                // as history_values.
                worksheet.Cells[i, 1] = history.history_dates[historyCount];
                worksheet.Cells[i, 2] = history.history_values[historyCount];
                historyCount++;
            }
            Microsoft.Office.Interop.Excel.Shape excelShape = worksheet.Shapes.AddChart(XlChartType.xlLine, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            Microsoft.Office.Interop.Excel.Chart historyChart = excelShape.Chart;
            historyChart.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowLabel, true, true, true, false, true, true, Missing.Value, Missing.Value, Missing.Value);

            chartControl.Range.InlineShapes[1].Delete();
            excelShape.Copy();
            chartControl.Range.Paste();
            //Close Excel workbook and release resources
            workbook.Close(false);
            excel.Quit();
            Marshal.ReleaseComObject(workbook);
        }

        public static string GetNewValiTag(string valiId, string valiOption, string valichecks, string roundoff)
        {
            // The shorter overload sets the budget level and max level to 0 and takes the
            // separator and format from the static preferences.
            return GetNewValiTag(valiId, valiOption, valichecks, roundoff, 0, 0);
        }

        /// <summary>
        /// A null valiOption is stored as "valivalue". A null roundoff becomes an empty part,
        /// because string.Concat treats null as empty. For example, a textvali tag reads
        /// "ralbedor:7:textvali:description::0:0:=:0:&lt;user&gt;". Because the user identifier is
        /// last, RefreshSingleValiComponent can select controls with EndsWith.
        /// </summary>
        public static string GetNewValiTag(string valiId, string valiOption, string valichecks, string roundoff, int budgetLevel, int maxLevel, string separator = null, string format = null)
        {
            // Tag layout, colon-separated: [0] "ralbedor", [1] vali id, [2] option, [3] checks,
            // [4] roundoff, [5] budget level, [6] max level, [7] separator, [8] format code, [9]
            // user identifier. A ":" separator is stored as "cl" so it cannot split the tag into
            // extra parts. Example: "ralbedor:42:valivalue:value-unit:2:0:0:=:0:<user>".
            return string.Concat("ralbedor", ":", valiId, ":", (valiOption != null ? valiOption : "valivalue"), ":", valichecks, ":", roundoff, ":", budgetLevel, ":", maxLevel, ":", (separator != null ? (separator == ":" ? "cl" : separator) : (separatorCharacter == ":" ? "cl" : separatorCharacter)), ":", GetFormatCode(format), ":", ThisAddIn.UserIdentifier);
        }

        /// <summary>
        /// Empties and rebuilds a control's content for its option. For "valivalue" and "textvali"
        /// the sections are appended at the control's end in a fixed order: names, formula, value,
        /// unit, margins, reference, then description. "valibudget" refreshes the existing table,
        /// and the chart options redraw their chart. Afterwards every field's hover tip is
        /// rewritten. For example, checks "uniquename-value-unit", separator "=", Plain format,
        /// name "Speed", value 3.14 and unit "m/s" produce "Speed=3.14 m/s".
        /// </summary>
        public static void UpdateValiContent(Document currentDoc, ContentControl valiControl, Vali vali, TextVali textvali, string valiOption, string valichecks, int decimalRoundOFF, int budgetTableLevel, bool templateApllyToAll)
        {
            valiControl.LockContents = false;
            try
            {
                if (vali != null || textvali != null)
                {
                    // The static preferences are only the default. A control's tag wins unless
                    // templateApllyToAll is set, which pushes the current preferences onto every
                    // control. A tag with fewer than nine parts throws here, before anything is
                    // cleared, and the catch below logs it.
                    string currentSeparator = separatorCharacter;
                    string currentFormat = fieldFormat;

                    if (valiControl.Tag != null && !templateApllyToAll)
                    {
                        currentSeparator = GetSeparatorFromValiTag(valiControl.Tag);
                        currentFormat = GetFormatFromValiTag(valiControl.Tag);
                    }

                    if (vali != null)
                    {
                        // The max level is reset to 0 here. The budget branch writes the tag again
                        // below with the real max level.
                        valiControl.Tag = GetNewValiTag(vali.id.ToString(), valiOption, valichecks, decimalRoundOFF.ToString(), budgetTableLevel, 0, currentSeparator, currentFormat);
                    }
                    else if (textvali != null)
                    {
                        valiControl.Tag = GetNewValiTag(textvali.id.ToString(), "textvali", valichecks, null, budgetTableLevel, 0, currentSeparator, currentFormat);
                    }

                    object fieldType = WdFieldType.wdFieldTitle;

                    // The checks are matched with Contains, so a single checks string such as
                    // "value-unit" or "valueunit" turns on several sections at once.
                    if (valiOption == "valivalue" || valiOption == "textvali")
                    {

                        //workaround for context change within the content control
                        //first just select the whole content control and after that deselect it
                        //so the actual context is inside the content control
                        Globals.ThisAddIn.Application.Selection.Move(WdUnits.wdCharacter, 1);
                        RalbedorHelper.ClearContentControl(valiControl, false);

                        // textExists records whether any section has already written text. Later
                        // sections use it to decide whether to put a separator or a space in front
                        // of their own text.
                        bool textExists = false;
                        string valinames = string.Empty;

                        //top section
                        if (valichecks.Contains("uniquename") || valichecks.Contains("shortname"))
                        {
                            if (valichecks.Contains("uniquename"))
                            {
                                if (valiOption.Equals("valivalue"))
                                {
                                    valinames += CheckFieldString(valinames, vali.name, currentSeparator, currentFormat);
                                }
                                if (valiOption.Equals("textvali"))
                                {
                                    valinames += CheckFieldString(valinames, textvali.name, currentSeparator, currentFormat);
                                }
                            }
                            if (valichecks.Contains("shortname"))
                            {
                                if (valiOption.Equals("valivalue"))
                                {
                                    valinames += CheckFieldString(valinames, vali.shortname, currentSeparator, currentFormat);
                                }
                                if (valiOption.Equals("textvali"))
                                {
                                    valinames += CheckFieldString(valinames, textvali.shortname, currentSeparator, currentFormat);
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(valinames))
                            {
                                textExists = true;
                                object insertValue = valinames;
                                Microsoft.Office.Interop.Word.Field valueField = currentDoc.Fields.Add(valiControl.Range, ref fieldType, ref insertValue);
                                // In Quotes format the field result is set explicitly so the
                                // quoted text is shown.
                                if (currentFormat == "Quotes")
                                {
                                    valueField.Result.Text = insertValue.ToString();
                                }
                            }
                        }

                        //Formula
                        if (valichecks.Contains("formula"))
                        {
                            // Moving the selection start to the control's start makes the text
                            // fallback in the catch below land inside the control when nothing has
                            // been written yet.
                            Globals.ThisAddIn.Application.Selection.Start = valiControl.Range.Start;

                            Selection wordSelection = Globals.ThisAddIn.Application.Selection;
                            string apistring = vali.latex_formula_with_valinames;
                            // The LaTeX formula has its braces corrected before it is sent to the
                            // rendering service.
                            apistring = RalbedorHelper.CorrectLatexBraces(apistring);
                            string filepath = null;

                            try
                            {
                                // The formula image is rendered on a separate STA thread because
                                // WPF controls need one. Join makes this method wait for the file
                                // before it uses it, and a failure there is thrown again here, so
                                // the catch below writes the formula as text.
                                string result = Ralbedor.Services.RalbedorServicesManager.GetMathjaxPng(null, apistring);

                                RalbedorTaskPane taskPane = null;
                                Exception renderError = null;
                                Thread thread = new Thread(
                                        ()
                                        =>
                                    {
                                        try
                                        {
                                            taskPane = new RalbedorTaskPane();
                                            Image resultimage = (Image)taskPane.GetFormulaImage(result, false);
                                            if (resultimage != null)
                                            {
                                                string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                                                // The image is saved as a fixed file name in the
                                                // user's application data folder and deleted after
                                                // it has been inserted.
                                                filepath = Path.Combine(path, "valiformula.png");
                                                resultimage.Save(filepath);
                                                Thread.CurrentThread.GetApartmentState();
                                            }
                                        }
                                        catch (Exception error)
                                        {
                                            renderError = error;
                                        }
                                    });

                                thread.SetApartmentState(ApartmentState.STA);
                                thread.Start();
                                thread.Join();
                                if (renderError != null)
                                {
                                    throw renderError;
                                }

                                //Add the insert text next to start of the name code
                                if (textExists)
                                {
                                    // When text already exists, the separator is written at the
                                    // control's end and the range is moved one character past its
                                    // start. The picture is then added after the separator; this
                                    // step assumes a one-character separator.
                                    object startPosition = valiControl.Range.End;
                                    object endPosition = valiControl.Range.End;
                                    Microsoft.Office.Interop.Word.Range range = currentDoc.Range(ref startPosition, ref endPosition);
                                    range.Text = currentSeparator;
                                    range.Start = range.Start + 1;
                                    if (filepath != null)
                                    {
                                        range.InlineShapes.AddPicture(filepath);
                                    }
                                }
                                else
                                {
                                    if (filepath != null)
                                    {
                                        valiControl.Range.InlineShapes.AddPicture(filepath);
                                    }
                                }

                                // textExists is set only when an image was actually produced. A
                                // render that returns no image leaves it unchanged and adds
                                // nothing.
                                if (filepath != null)
                                {
                                    File.Delete(filepath);
                                    textExists = true;
                                }
                            }
                            catch (Exception exception)
                            {
                                //if service down, insert formula as text
                                LoggingManager.Log.Fatal(exception.Message, exception);
                                if (textExists)
                                {
                                    // This is the text fallback: the raw LaTeX is appended after
                                    // the separator, or written at the selection when nothing
                                    // exists yet. Either way the section counts as written.
                                    currentDoc.Range(valiControl.Range.End, valiControl.Range.End).Text = currentSeparator + vali.latex_formula_with_valinames;
                                }
                                else
                                {
                                    wordSelection.Text = vali.latex_formula_with_valinames;
                                }
                                textExists = true;
                            }
                        }

                        // value
                        if (valichecks.Contains("value"))
                        {
                            if (textExists)
                            {
                                // The separator goes between any earlier section and the value,
                                // for example "Speed=3.14".
                                currentDoc.Range(valiControl.Range.End, valiControl.Range.End).Text = currentSeparator;
                            }
                            // Passing valinames tells GetValiText to leave the value unwrapped
                            // when a names field already carries the wrapping. Without names, the
                            // value is wrapped in full, or gets only its opening half when a unit
                            // follows.
                            object insertValue = GetValiText(vali, valiOption, valichecks, decimalRoundOFF, valinames, currentSeparator, currentFormat);
                            object startPosition = valiControl.Range.End;
                            object endPosition = valiControl.Range.End;
                            Microsoft.Office.Interop.Word.Range range = currentDoc.Range(ref startPosition, ref endPosition);
                            Microsoft.Office.Interop.Word.Field metricValueField = currentDoc.Fields.Add(range, ref fieldType, ref insertValue);
                            if (currentFormat == "Quotes")
                            {
                                metricValueField.Result.Text = insertValue.ToString();
                            }
                            textExists = true;
                        }

                        // unit
                        if (valichecks.Contains("unit"))
                        {
                            // WrapValiUnit adds the closing quote or bracket only when the value
                            // check is present and no names were written, so the value and the
                            // unit share a single pair.
                            object insertValue = WrapValiUnit(vali.unit, valichecks, valinames, currentFormat);

                            if (!string.IsNullOrWhiteSpace(insertValue.ToString()))
                            {
                                //set a space character if there is text
                                if (valichecks.Contains("value") || textExists)
                                {
                                    currentDoc.Range(valiControl.Range.End, valiControl.Range.End).Text = " ";
                                }
                                object startPosition = valiControl.Range.End;
                                object endPosition = valiControl.Range.End;
                                Microsoft.Office.Interop.Word.Range range = currentDoc.Range(ref startPosition, ref endPosition);

                                if (insertValue.ToString().Contains("**") || insertValue.ToString().Contains("^"))
                                {
                                    // "**" is changed to "^" so the unit can be typeset as an
                                    // equation.
                                    string unitText = insertValue.ToString().Replace("**", "^");
                                    //if the formula exists add the field code without inserting it to the document
                                    Microsoft.Office.Interop.Word.Field unitField = null;
                                    // When nothing has been written yet, a temporary field holding
                                    // the unit is added and then deleted once the equation is
                                    // built. When text exists, no field is added.
                                    if (!textExists)
                                    {
                                        unitField = currentDoc.Fields.Add(range, ref fieldType, ref insertValue);
                                        if (currentFormat == "Quotes")
                                        {
                                            unitField.Result.Text = insertValue.ToString();
                                        }
                                    }
                                    // The placeholder "=." gives the range some content so it can
                                    // be converted into an OMath zone. Its text is then replaced
                                    // with the unit string.
                                    range.Text = "=" + ".";
                                    currentDoc.OMaths.Add(range); //The range is selected to set the Omath

                                    //only last child control can get the result
                                    Microsoft.Office.Interop.Word.OMath unitMath = valiControl.Range.OMaths[1];
                                    unitText = RalbedorHelper.GetOmathString(unitText);
                                    unitMath.Range.Text = unitText;

                                    Microsoft.Office.Interop.Word.OMath unitMathToBuild = valiControl.Range.OMaths[1];
                                    // BuildUp turns the linear equation text into Word's built-up
                                    // (professional) math layout, for example showing "^2" as a
                                    // superscript.
                                    unitMathToBuild.BuildUp();
                                    if (!textExists)
                                    {
                                        unitField.Delete();
                                    }
                                }
                                else
                                {
                                    Microsoft.Office.Interop.Word.Field unitField = currentDoc.Fields.Add(range, ref fieldType, ref insertValue);
                                    if (currentFormat == "Quotes")
                                    {
                                        unitField.Result.Text = insertValue.ToString();
                                    }
                                }

                                textExists = true;
                            }
                        }

                        // uncertaincy
                        if (valichecks.Contains("margins"))
                        {
                            //set a space character if there is text
                            if (valichecks.Contains("value") || textExists)
                            {
                                currentDoc.Range(valiControl.Range.End, valiControl.Range.End).Text = " ";
                            }

                            // The margins are written as " (plus%/-minus%)" with no plus sign in
                            // front of the first number. For example, margins 5 and 3 give "
                            // (5%/-3%)". When a space was already added above, two spaces come
                            // before the bracket.
                            currentDoc.Range(valiControl.Range.End, valiControl.Range.End).Text = " (" + vali.margin_plus + "%/-" + vali.margin_minus + "%)";

                            textExists = true;
                        }

                        // reference
                        if (valichecks.Contains("reference"))
                        {
                            object startPosition = valiControl.Range.End;
                            object endPosition = valiControl.Range.End;
                            Microsoft.Office.Interop.Word.Range range = currentDoc.Range(ref startPosition, ref endPosition);
                            // A null reference produces a footnote with empty text.
                            object source = vali.reference ?? string.Empty;
                            Object FootnotesOption = Type.Missing;

                            if (textExists)
                            {
                                range.Footnotes.Add(range, ref FootnotesOption, ref source);
                            }
                            else
                            {
                                // When nothing exists yet, the placeholder text is cleared and the
                                // footnote is anchored on the whole control range rather than at
                                // its end.
                                valiControl.SetPlaceholderText(null, null, string.Empty);
                                valiControl.Range.Footnotes.Add(valiControl.Range, ref FootnotesOption, ref source);
                            }
                            textExists = true;
                        }

                        //description
                        if (valichecks.Contains("description"))
                        {
                            if (textExists)
                            {
                                // A textvali puts only the first character of the separator before
                                // its text, while a vali uses a figure space (U+2007). A
                                // multi-character separator is therefore cut to its first
                                // character here.
                                currentDoc.Range(valiControl.Range.End, valiControl.Range.End).Text = ((textvali != null) ? currentSeparator[0] : '\u2007').ToString();
                                if (valiOption.Equals("valivalue"))
                                {
                                    currentDoc.Range(valiControl.Range.End, valiControl.Range.End).Text = vali.description ?? string.Empty;
                                }
                                if (valiOption.Equals("textvali"))
                                {
                                    currentDoc.Range(valiControl.Range.End, valiControl.Range.End).Text = textvali.text ?? string.Empty;
                                }
                            }
                            else
                            {
                                if (valiOption.Equals("valivalue"))
                                {
                                    // When the description is the only content, it replaces the
                                    // whole control text and is wrapped as the first field.
                                    valiControl.Range.Text = (WrapFirstField(vali.description, currentFormat));
                                }
                                if (valiOption.Equals("textvali"))
                                {
                                    valiControl.Range.Text = (WrapFirstField(textvali.text, currentFormat));
                                }
                            }
                            textExists = true;
                        }

                        //end of the top section
                    }
                    //Table type vali
                    if (valiOption == "valibudget")
                    {
                        // These ticks, together with the later ones, only feed a debug log of how
                        // long the table refresh took.
                        long ticks1 = DateTime.Now.Ticks;

                        //get new table
                        FunctionTable budgetTable = FunctionTableHelper.GetFunctionTable(RalbedorCacheManager.GetBudget(vali.id), true, true);

                        //add necessary rows to original table
                        if (valiControl.Range.Tables.Count > 0)
                        {
                            Microsoft.Office.Interop.Word.Table table = valiControl.Range.Tables[1];

                            // This overload passes no separator or format, so the budget tag takes
                            // the current static preferences instead of the values kept from the
                            // old tag. It also records the table's real max level.
                            valiControl.Tag = GetNewValiTag(vali.id.ToString(), "valibudget", valichecks, "2", budgetTableLevel, budgetTable.MaxLevel);

                            TableManager.FunctionTableRefresh(valiControl, budgetTable, table, currentDoc, true, true, budgetTableLevel);

                            table.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitContent);
                        }
                        else
                        {
                            LoggingManager.Log.Debug("VAli manager table count is 0 " + vali?.name);
                        }

                        try
                        {
                            long ticks2 = DateTime.Now.Ticks;
                            var time_span = new TimeSpan(ticks2 - ticks1);
                            // The elapsed ticks are turned into seconds for the debug log. Any
                            // failure while logging is ignored.
                            LoggingManager.Log.Debug("total ticks for updating to " + budgetTableLevel + " is " + time_span.TotalSeconds);
                        }
                        catch
                        {

                        }
                    }
                    if (valiOption == "valibreakdown")
                    {
                        RefreshBreakDownChart(valiControl, vali);
                    }
                    if (valiOption == "valihistory")
                    {
                        RefreshHistoryChart(valiControl, vali);
                    }

                    //refresh mouseover text
                    string valiTitle = null;
                    // Only the text options get a tip. For budget and chart options valiTitle
                    // stays null, and the interpolated field code then carries an empty tip.
                    if (valiOption.Equals("valivalue"))
                    {
                        valiTitle = GetValiTitle(vali, null);
                    }
                    else if (valiOption.Equals("textvali"))
                    {
                        valiTitle = GetValiTitle(null, textvali);
                    }

                    // Every field inside the control gets the same AUTOTEXTLIST code, so the hover
                    // tip reflects the freshly loaded data.
                    foreach (Microsoft.Office.Interop.Word.Field field in valiControl.Range.Fields)
                    {
                        field.Code.Text = $"AUTOTEXTLIST    \\s sg  \\t \"{valiTitle}\"";
                    }


                }
            }
            catch (Exception exception)
            {
                LoggingManager.Log.Fatal(exception.Message, exception);
            }
            // The control is locked here even when the rebuild throws, and callers such as
            // UpdateVali lock it again afterwards.
            valiControl.LockContents = true;
        }

        /*
         * Format Methods
         */

        public static string GetSeparatorFromValiTag(string tag)
        {
            // Tag part 7 holds the separator, with "cl" standing for ":". For example,
            // "ralbedor:42:valivalue:value:2:0:0:cl:1:u" gives ":". A tag with fewer than eight
            // parts throws.
            string separator = tag.Split(':')[7];

            if (separator == "cl") return ":";

            return separator;
        }

        private static string GetFormatFromValiTag(string tag)
        {
            // This reverses GetFormatCode: "1" means Quotes, "2" means Bracket, and any other
            // code, including "0", means Plain.
            string format = tag.Split(':')[8];

            if (format == "1") return "Quotes";
            if (format == "2") return "Bracket";

            return "Plain";
        }

        private static string GetFormatCode(string format)
        {
            // A null format falls back to the static preference. Only Quotes and Bracket have
            // their own codes; everything else is stored as "0" and read back as Plain.
            string _fieldFormat = fieldFormat;
            if (format != null) _fieldFormat = format;

            if (_fieldFormat == "Quotes") return "1";
            if (_fieldFormat == "Bracket") return "2";

            return "0";
        }

        private static string CheckFieldString(string valinames, string field, string separator, string format)
        {
            // Only the first field in a list is wrapped; every later one is just appended after
            // the separator. For example, with separator "=", names "" and then "Speed" give
            // "Speed", and a following "v" gives "=v".
            if (!string.IsNullOrWhiteSpace(valinames))
            {
                return separator + field;
            }
            return WrapFirstField(field, format);
        }

        private static string WrapFirstField(string field, string format)
        {
            // A null format means the static preference is used. For the field "abc", Quotes gives
            // "\"abc\"", Bracket gives "[abc]", and any other format returns the field as it is.
            string _fieldFormat = fieldFormat;
            if (format != null) _fieldFormat = format;

            if (_fieldFormat == "Quotes")
            {
                return quotes + field + quotes;
            }
            else if (_fieldFormat == "Bracket")
            {
                return "[" + field + "]";
            }

            return field;
        }

        /*
         * Private methods
         */

        //refresh identifier component or design component content
        private static void RefreshValiContent(Document currentDoc, ContentControl contentConrol, bool templateApllyToAll)
        {
            try
            {
                // The tag is read by position. Part 1 is the id used for the cache lookup, part 2
                // is the option, part 3 the checks, part 4 the rounding and part 5 the budget
                // level. For example, "ralbedor:42:valivalue:value-unit:2:0:0:=:0:u" refreshes
                // vali 42 with 2 decimals at level 0. Tags that pass the three-part check but have
                // fewer than six parts throw, and the catch below logs it.
                string[] valiContentSplitted = contentConrol.Tag.Split(':');
                if (valiContentSplitted.Length >= 3)//check for vali tag
                {
                    if (valiContentSplitted[2] == "textvali")
                    {
                        TextVali textvali = RalbedorCacheManager.GetTextVali(valiContentSplitted[1]);
                        if (textvali != null)
                        {
                            //do not allow to change value for wrong project row
                            if (RalbedorHelper.RefreshProject && textvali.project != RalbedorHelper.CurrentProject.ProjectID)
                            {
                                return;
                            }

                            // A textvali is refreshed with rounding 0, because its tag's roundoff
                            // part is empty and is never parsed.
                            UpdateValiContent(currentDoc, contentConrol, null, textvali, valiContentSplitted[2], valiContentSplitted[3], 0, Convert.ToInt32(valiContentSplitted[5]), templateApllyToAll);
                        }
                    }
                    else
                    {
                        // An id that is not in the cache returns null, and the control is then
                        // left unchanged.
                        Vali vali = RalbedorCacheManager.GetVali(valiContentSplitted[1]);
                        if (vali != null)
                        {
                            //do not allow to change value for wrong project row
                            if (RalbedorHelper.RefreshProject && vali.project != RalbedorHelper.CurrentProject.ProjectID)
                            {
                                return;
                            }

                            UpdateValiContent(currentDoc, contentConrol, vali, null, valiContentSplitted[2], valiContentSplitted[3], Convert.ToInt32(valiContentSplitted[4]), Convert.ToInt32(valiContentSplitted[5]), templateApllyToAll);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LoggingManager.Log.Fatal(exception.Message, exception);
            }
        }

        //get selected values for vali from vali property based on ValiOption and valiChecks
        private static string GetValiText(Vali vali, string valiOption, string valichecks, int decimalPlaces, string valiNames, string separator, string format)
        {
            // Only the "valivalue" option produces a result; any other option returns null. Of the
            // two strings, the method returns only valiValue, the rounded and wrapped value.
            string valiText = null;
            string valiValue = null;

            if (valiOption == "valivalue")
            {
                // Decimal places above 20 are capped at 20 before rounding, so a larger requested
                // precision gives at most 20 decimals.
                if (decimalPlaces > 20)
                    decimalPlaces = 20;

                decimal value = new decimal();
                var exponent = "";

                //Save exponent for future displaying + fix problem on string format of e (exponenttia) sign
                CultureInfo en_US = new CultureInfo("en-US");

                // A value with an "e" after its first character is split into a mantissa and an
                // exponent. Only the mantissa is parsed and rounded; the exponent text is appended
                // afterwards. A leading "e" at position 0 does not count.
                if (vali.value.IndexOf("e", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    var numbers = vali.value.ToLower().Split('e');

                    // The mantissa is parsed with en-US rules and NumberStyles.Any, so "." is the
                    // decimal mark and thousands separators and signs are accepted. Text that
                    // cannot be parsed throws to the caller.
                    value = decimal.Parse(numbers[0], NumberStyles.Any, en_US);
                    exponent = numbers[1];
                }
                else
                {
                    en_US.NumberFormat.NumberDecimalSeparator = ".";
                    value = decimal.Parse(vali.value, NumberStyles.Any, en_US);
                }

                // Math.Round on a decimal does not add trailing zeros, so "1.5" rounded to 2
                // places stays "1.5". ToString then formats it with the current culture.
                valiValue = WrapValiValue(Math.Round(value, decimalPlaces).ToString(), valichecks, valiNames, format);

                // The exponent is attached after any wrapping. For example, "1.5e3" with no unit
                // check in Quotes format gives "\"1.5\"E3", and in Plain format gives "1.5E3".
                if (!string.IsNullOrWhiteSpace(exponent))
                {
                    valiValue += "E" + exponent;
                }

                if (valichecks.Contains("uniquename"))
                {
                    valiText += (vali.name);
                }
                if (valichecks.Equals("shortname"))
                {
                    valiText += CheckFieldString(valiText, vali.shortname, separator, format);
                }
                if (valichecks.Contains("formula"))
                {
                    valiText += CheckFieldString(valiText, vali.latex_formula_with_valinames, separator, format);
                }
                if (valichecks.Contains("value"))
                {
                    valiText += CheckFieldString(valiText, vali.value, separator, format);
                }
                if ((!string.IsNullOrWhiteSpace(valiText)) && valichecks.Contains("unit"))
                {
                    if (valichecks.Contains("value"))
                    {
                        valiText = valiText + " " + vali.unit;
                    }
                    else
                    {
                        valiText = valiText + vali.unit;
                    }
                }
                if (valichecks.Contains("reference"))
                {
                    valiText += CheckFieldString(valiText, vali.reference, separator, format);
                }
                if (valichecks.Contains("description"))
                {
                    valiText += CheckFieldString(valiText, vali.description, separator, format);
                }

            }
            return valiValue;
        }

        public static string WrapValiValue(string value, string valiCheck, string valiNames, string format)
        {
            string _fieldFormat = fieldFormat;
            if (format != null) _fieldFormat = format;

            // When a names field already holds the opening wrap, the value is returned as it is.
            // Otherwise, if a unit follows, only the opening half is added: "\"3.14" in Quotes or
            // "[3.14" in Bracket. In Plain format the value comes back unchanged. Without a unit
            // check, the value is fully wrapped as the first field.
            if (!string.IsNullOrWhiteSpace(valiNames))
            {
                return value;
            }

            if (valiCheck.Contains("unit"))
            {
                if (_fieldFormat == "Quotes")
                {
                    return quotes + value;
                }
                else if (_fieldFormat == "Bracket")
                {
                    return "[" + value;
                }
            }
            else
            {
                return WrapFirstField(value, format);
            }

            return value;
        }

        public static string WrapValiUnit(string value, string valiCheck, string valiNames, string format)
        {
            string _fieldFormat = fieldFormat;
            if (format != null) _fieldFormat = format;

            // This mirrors WrapValiValue. When a value comes first, only the closing half is
            // added: "m\"" in Quotes or "m]" in Bracket. When there is no value check, the unit is
            // wrapped on its own as the first field. When names exist, it is returned unwrapped.
            if (!string.IsNullOrWhiteSpace(valiNames))
            {
                return value;
            }

            if (valiCheck.Contains("value"))
            {
                if (_fieldFormat == "Quotes")
                {
                    return value + quotes;
                }
                else if (_fieldFormat == "Bracket")
                {
                    return value + "]";
                }
            }
            else
            {
                return WrapFirstField(value, format);
            }

            return value;
        }

        //Get Vali title/Tip to show when hover cursor on Vali
        private static string GetValiTitle(Vali selectedVali, TextVali selectedTextVali)
        {
            // A vali with no project is looked up under id -1. The name of the returned project is
            // read directly, so a lookup that returns null throws. The text is used as the
            // AUTOTEXTLIST hover tip, and null is returned when both arguments are null.
            if (selectedVali != null)
            {
                return "ID: " + selectedVali.id + " , Project: " + RalbedorCacheManager.GetProject(selectedVali.project ?? -1).name + " , Name: " + selectedVali.name + ", Formula: " + selectedVali.formula + ", Value: " + selectedVali.value;
            }
            else if (selectedTextVali != null)
            {
                return "ID: " + selectedTextVali.id + " , Project: " + RalbedorCacheManager.GetProject(selectedTextVali.project).name + " , Name: " + selectedTextVali.name + ", Text: " + selectedTextVali.text;
            }
            return null;
        }

        #endregion
    }
}
