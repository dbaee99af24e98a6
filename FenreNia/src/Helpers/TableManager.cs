/*
 * Inserts tables into the active Word document and later rebuilds them in place through Office
 * interop. Each table sits inside a repeating-section content control. The control's Tag records
 * the analysis id, the block id and, for function tables, the margin and worst-case flags and two
 * level numbers. Function tables come from a FunctionTable built by FunctionTableHelper, and
 * manual tables come from a block's rows and cells. Both are written as tab-separated text and
 * converted to a Word table, and each Word row gets an ID so that a refresh can match existing
 * rows to the data. The refresh entry points unlock the control, send function tables to
 * FunctionTableRefresh and manual ones to ManualTableRefresh, and rewrite the Tag. Cells can only
 * be edited while LockContents is false, so every path relocks the control after its edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace FenreNia.Helpers
{
    /// <summary>
    /// Holds no state: every member is static and works either on the active document and its
    /// selection or on the control and table passed in.
    /// </summary>
    public class TableManager
    {
        /// <summary>
        /// Picks a path from the block's content. A function with a value gives a function table. A
        /// null function with non-empty rows and columns gives a manual table. Anything else,
        /// including a function whose value is null, only shows the prompt.
        /// </summary>
        public static void InsertTableAtCurrentLocation(
            Ralbedor.DataAccess.Domain.Block tableblock, int analysisId)
        {
            if (tableblock.content_object.function != null && tableblock.content_object.function.value != null)
            {
                InsertFunctionTableAtCurrentLocation(tableblock, analysisId);
            }
            else if (tableblock.content_object.function == null && tableblock.content_object.rows != null && tableblock.content_object.rows.Count > 0 && tableblock.content_object.columns != null && tableblock.content_object.columns.Count > 0)
            {
                InsertManualTableAtCurrentLocation(tableblock, analysisId);
            }
            else
            {
                RalbedorHelper.ShowPromptMessage("There is no data in table to display.");
            }
        }
        /// <summary>
        /// Builds the FunctionTable and places it after the end of the current selection. Any
        /// exception is logged and not rethrown, so document edits made before the failure stay in
        /// place.
        /// </summary>
        private static void InsertFunctionTableAtCurrentLocation(
            Ralbedor.DataAccess.Domain.Block tableblock, int analysisId)
        {
            try
            {
                // Only the first parsed value is used. An empty result makes the index throw,
                // which the catch below logs.
                Ralbedor.DataAccess.Domain.Value fnvalue = RalbedorHelper.GetValues(tableblock.content_object.function.value)[0];
                // Both named variables must be present. The result of Find is dereferenced without
                // a check, and the two flags feed both the table build and the Tag.
                bool showMargins = tableblock.content_object.function.variables.Find(x => x.variable == "show_margins").boolean;
                bool hasWorstCase = tableblock.content_object.function.variables.Find(x => x.variable == "show_worst_case").boolean;

                FunctionTable fnTable = FunctionTableHelper.GetFunctionTable(fnvalue, showMargins, hasWorstCase);


                // Insertion is relative to the live selection, so it depends on where the user's
                // cursor is when this runs.
                Microsoft.Office.Interop.Word.Document currentDoc = Globals.ThisAddIn.Application.ActiveDocument;
                Microsoft.Office.Interop.Word.Selection currentSel = Globals.ThisAddIn.Application.Selection;
                Microsoft.Office.Interop.Word.Range rng = currentSel.Range;

                Microsoft.Office.Interop.Word.ContentControl blockContainer = null;
                // The collapsed range at the selection end grows with each inserted paragraph. The
                // control is then laid over the second paragraph of that range, so it sits on its
                // own paragraph after the selection instead of inside the current one.
                Microsoft.Office.Interop.Word.Range insertRange = currentDoc.Range(rng.End, rng.End);
                insertRange.InsertParagraphAfter();
                insertRange.InsertParagraphAfter();
                object blockRange = insertRange.Paragraphs[2].Range;
                insertRange.SetRange(insertRange.End, insertRange.End);
                blockContainer = currentDoc.ContentControls.Add(
                    Microsoft.Office.Interop.Word.WdContentControlType.wdContentControlRepeatingSection, ref blockRange);
                // The control's range is narrowed to an empty point one character past its start.
                // The text set below then lands inside the control rather than on its boundary.
                Microsoft.Office.Interop.Word.Range contentRange = blockContainer.Range;
                contentRange.Start += 1;
                contentRange.End = contentRange.Start;
                // MaxLevel is passed for both level slots. The first is the level shown and the
                // second the maximum, matching the order UpdateTableBlockContent uses, so a fresh
                // table shows every level.
                blockContainer.Tag = BlockManager.GetBlockTag(analysisId.ToString(), tableblock.id.ToString(), showMargins ? "true" : "false", hasWorstCase ? "true" : "false", fnTable.MaxLevel, fnTable.MaxLevel);

                // ConvertToTable takes ref object arguments, so the separator and the counts are
                // boxed into object locals first.
                object oseparator = Microsoft.Office.Interop.Word.WdTableFieldSeparator.wdSeparateByTabs;
                object orows = fnTable.TableRowCount;
                object ocolumns = fnTable.TableColumnCount;



                // using headers and rows directly in string to insert in word document
                contentRange.Text = fnTable.TableString;

                // Word splits the tab-separated text into cells and fills them row by row, using
                // TableRowCount and TableColumnCount from the FunctionTable.
                Microsoft.Office.Interop.Word.Table blockTable = contentRange.ConvertToTable(ref oseparator, ref orows, ref ocolumns, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                blockTable.Borders.InsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                blockTable.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                // Moves the caret forward by the distance to the control's end plus two
                // characters, so typing continues after the block. For example, with the control
                // ending at 150 and the selection at 40, it moves 112 characters.
                currentSel.Move(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, blockContainer.Range.End - currentSel.Range.End + 2);
                // Word rows are 1-based, so rows 1 to Headers.Count are the header rows made bold.
                for (var i = 1; i <= fnTable.Headers.Count; i++)
                {
                    blockTable.Rows[i].Range.Font.Bold = 1;
                }

                // Only the last table row is bolded for footers, even when there is more than one
                // footer.
                if (fnTable.Footers.Count > 0)
                {
                    blockTable.Rows[fnTable.TableRowCount].Range.Font.Bold = 1;
                }
                // Clears whatever is left between the table's end and the control's end, so the
                // control holds only the table.
                object startTableRange = blockTable.Range.End;
                object endTableRange = blockContainer.Range.End;
                currentDoc.Range(ref startTableRange, ref endTableRange).Text = string.Empty;

                // Data rows start right after the headers. With 2 headers, j runs from 3 to
                // Rows.Count+2 while k walks Rows from 0. The RowIdentifier stored here is what
                // FunctionTableRefresh later reads back from the row ID.
                int k = 0;
                int count = fnTable.Headers.Count + 1;
                for (int j = count; j < fnTable.Rows.Count + count; j++)
                {
                    blockTable.Rows[j].ID = fnTable.Rows[k].RowIdentifier;
                    k++;
                }
                blockTable.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);
                // Locking here is why every refresh path must set LockContents to false before
                // touching the cells.
                blockContainer.LockContents = true;
            }
            catch (Exception ex)
            {
              Ralbedor.Common.LoggingManager.Log.Error("Error inserting function table: ", ex);
            }

        }
        /// <summary>
        /// Builds one tab-separated string from every cell, in row order, and converts it to a
        /// table inside a new content control. Each Word row is tagged with row and column ids, and
        /// errors are logged.
        /// </summary>
        private static void InsertManualTableAtCurrentLocation(
            Ralbedor.DataAccess.Domain.Block tableblock, int analysisId)
        {
            try
            {
                var stringToInsert = new System.Text.StringBuilder();


                Ralbedor.DataAccess.Domain.ContentObject manualtablecontent = tableblock.content_object;

                foreach (var scrachrow in manualtablecontent.rows)
                {
                    foreach (var cellobj in scrachrow.cells)
                    {
                        // Paragraph tags and tabs are stripped from each cell because a tab is the
                        // cell separator. A tab left inside a value would shift every following
                        // cell. Null values become empty cells.
                        stringToInsert.Append((cellobj.value ?? string.Empty)
                                              .Replace("<p>", string.Empty)
                                              .Replace("</p>", string.Empty)
                                              .Replace("\t", string.Empty))
                                      .Append("\t");
                    }
                }

                // Drops the final separator so the cell count is not one too many. If no row has
                // any cells, the builder is empty, the start index becomes -1 and the call throws
                // into the catch.
                stringToInsert.Replace("\t", "", stringToInsert.Length - 1, 1);

                Microsoft.Office.Interop.Word.ContentControl blockControl = null;
                Microsoft.Office.Interop.Word.Document currentDoc = Globals.ThisAddIn.Application.ActiveDocument;
                Microsoft.Office.Interop.Word.Selection currentSel = Globals.ThisAddIn.Application.Selection;
                Microsoft.Office.Interop.Word.Range rng = currentSel.Range;


                // Places the control the same way as the function-table path: two new paragraphs
                // after the selection, with the control on the second one.
                Microsoft.Office.Interop.Word.Range range1 = currentDoc.Range(rng.End, rng.End);
                range1.InsertParagraphAfter();
                range1.InsertParagraphAfter();
                object range = range1.Paragraphs[2].Range;
                range1.SetRange(range1.End, range1.End);
                blockControl = currentDoc.ContentControls.Add(Microsoft.Office.Interop.Word.WdContentControlType.wdContentControlRepeatingSection, ref range);
                Microsoft.Office.Interop.Word.Range contentrange = blockControl.Range;
                contentrange.Start += 1;
                contentrange.End = contentrange.Start;
                //set content control tag
                blockControl.Tag = BlockManager.GetBlockTag(analysisId.ToString(), tableblock.id.ToString());

                object oseparator = Microsoft.Office.Interop.Word.WdTableFieldSeparator.wdSeparateByTabs;
                // The counts come from the rows and columns lists, not from the cells. Each row is
                // expected to hold one cell per column for the text to land in the right places.
                object orows = manualtablecontent.rows.Count;
                object ocolumns = manualtablecontent.columns.Count;

                contentrange.Text = stringToInsert.ToString();

                Microsoft.Office.Interop.Word.Table oTable = contentrange.ConvertToTable(
                    ref oseparator,
                    ref orows,
                    ref ocolumns,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing);

                oTable.Borders.InsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                oTable.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                oTable.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);


                // Puts the caret after the block, the same way as the function-table path.
                currentSel.Move(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, blockControl.Range.End - currentSel.Range.End + 2);


                // The number of header rows comes from the block itself, not from the cell data.
                for (int i = 1; i <= manualtablecontent.number_header_rows; i++)
                {
                    oTable.Rows[i].Range.Font.Bold = 1;
                }

                //set rowdata
                var rowdata = string.Empty;
                // Joins the column ids with '-'. For ids 7, 9 and 12 it builds "7-9-12", and the
                // separator is added only once rowdata is non-empty.
                foreach (var item in tableblock.content_object.columns)
                {
                    if (!string.IsNullOrWhiteSpace(rowdata))
                        rowdata += "-";
                    rowdata += item.id;
                }
                // Every Word row gets an ID of the form "rowId:columnIds", such as "31:7-9-12".
                // ManualTableRefresh reads the column list from row 1's ID and the row id from
                // each prefix.
                for (int i = 0; i < manualtablecontent.rows.Count; i++)
                {
                    var currow = tableblock.content_object.rows[i].id + ":" + rowdata;
                    oTable.Rows[i + 1].ID = currow;
                }

                // Removes the text between the table end and the control end, as in the
                // function-table path.
                object startTableRange = oTable.Range.End;
                object endTableRange = blockControl.Range.End;
                currentDoc.Range(ref startTableRange, ref endTableRange).Text = string.Empty;

                blockControl.LockContents = true;
            }
            catch (Exception ex)
            {
              Ralbedor.Common.LoggingManager.Log.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Rebuilds a function table in place. It reads the show flags from the Tag, removes or
        /// adds margin and worst-case columns, rewrites the headers, matches data rows to the rows
        /// allowed by tableLevel using their IDs, trims extra rows, then rewrites the data and
        /// footer text. hasmargins and hasworstcase come from the data, while the local show flags
        /// come from the Tag.
        /// </summary>
        public static void FunctionTableRefresh(Microsoft.Office.Interop.Word.ContentControl blockcontrol, FunctionTable fnTable, Microsoft.Office.Interop.Word.Table blocktable, Microsoft.Office.Interop.Word.Document currentdoc, bool hasmargins, bool hasworstcase, int tableLevel)
        {
            // Both flags stay false when the Tag matches neither prefix.
            bool showWorstCase = false;
            bool showMargins = false;
            // Two tag formats are read. The "ralbedor" form carries flag words in its fourth ':'
            // segment, and the "blockralbedor" form carries true/false values.
            if (blockcontrol.Tag.StartsWith("ralbedor"))
            {
                // The fourth ':' segment is searched for flag words as substrings. A Tag with
                // fewer than four segments makes this index throw.
                string block_tag = blockcontrol.Tag.Split(':')[3];
                if (block_tag.Contains("showmargins"))
                {
                    showMargins = true;
                }
                if (block_tag.Contains("showworstcases"))
                {
                    showWorstCase = true;
                }
            }

            // "blockralbedor" does not start with "ralbedor", so at most one of the two branches
            // runs for a given Tag.
            if (blockcontrol.Tag.StartsWith("blockralbedor"))
            {
                // Example "blockralbedor_244:x:true:false:1:4" gives parts =
                // ["244","x","true","false","1","4"]. Index 1 is the margin flag and index 2 the
                // worst-case flag.
                var parts = blockcontrol.Tag.Split('_')[1].Split(':'); // ralbedor_244_137_true_false_1_4
                // With fewer than three parts both flags keep their false defaults.
                if (parts.Length >= 3)
                {
                    showMargins = parts[1].Equals("true", StringComparison.OrdinalIgnoreCase);
                    showWorstCase = parts[2].Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }

            // filtracja
            if ((!hasworstcase && showWorstCase != false) || (!hasmargins && showMargins != false))
            {
                // Runs only when the Tag still shows a group that the data no longer has. Any
                // column with a cell containing "worst case" or "margin" is then deleted. The
                // match is a substring, so "margins +" also counts as "margin".
                foreach (Microsoft.Office.Interop.Word.Row r in blocktable.Rows)
                {
                    var rowIndex = r.Index; 
                    foreach (Microsoft.Office.Interop.Word.Column c in blocktable.Columns)
                    {
                        var cellText = blocktable.Cell(rowIndex, c.Index).Range.Text;

                        if (
                            (!hasworstcase && showWorstCase != false && cellText.Contains("worst case")) ||
                            (!hasmargins && showMargins != false && cellText.Contains("margin"))
                        )
                        {
                            blocktable.Columns[c.Index].Delete(); 
                        }
                    }
                }
            }

            // Hold the 1-based positions of margin and worst-case columns that are kept. colIndex
            // advances only when a column is not deleted, so the positions are those left after
            // the deletions in this loop.
            List<int> marginCols = new List<int>();
            List<int> worstCaseCols = new List<int>();

            foreach (Microsoft.Office.Interop.Word.Row r in blocktable.Rows)
            {
                var rowIndex = r.Index;
                var colIndex = 1;
                foreach (Microsoft.Office.Interop.Word.Column c in blocktable.Columns)
                {
                    var cellText = blocktable.Cell(rowIndex, c.Index).Range.Text;
                    if (showWorstCase && cellText.Contains("worst case") && !worstCaseCols.Contains(colIndex))
                    {
                        worstCaseCols.Add(colIndex);
                    }
                    if (showMargins && cellText.Contains("margin") && !marginCols.Contains(colIndex))
                    {
                        marginCols.Add(colIndex);
                    }
                    // && binds tighter than ||. A column is deleted when it mentions worst case
                    // while that flag is off, or mentions margin while that flag is off.
                    if (!showWorstCase && cellText.Contains("worst case") || !showMargins && cellText.Contains("margin"))
                    {
                        blocktable.Columns[c.Index].Delete();
                    }
                    else
                    {
                        colIndex++;
                    }
                }
            }

            // A running Word row index shared by the header, data and footer passes below. Each
            // pass continues where the previous one stopped.
            int currenttablerow = 0;

            // --------------------------- analiza pocz. ---------------------------
            List<int> marginHeaderRowsIndices = new List<int>();
            // These hold 0-based header column positions where any header row mentions the group.
            // orderedHeaderRowsIndices records the positions that got a new Word column during
            // this refresh.
            List<int> worstCaseHeaderRowsIndices = new List<int>();
            List<int> orderedHeaderRowsIndices = new List<int>();

            // Collects positions across all header rows, so a blank upper cell above a "margin"
            // cell is still treated as part of the margin group. For example, headers
            // ["Item","Value",""] and ["","nominal","margin"] give marginHeaderRowsIndices = [2].
            foreach (var header in fnTable.Headers)
            {
                for (int i = 0; i < header.ColumValues.Count; i++)
                {
                    var val = header.ColumValues[i];
                    if (!marginHeaderRowsIndices.Contains(i) && val.Contains("margin")) marginHeaderRowsIndices.Add(i);
                    if (!worstCaseHeaderRowsIndices.Contains(i) && val.Contains("worst case")) worstCaseHeaderRowsIndices.Add(i);
                }
            }

            foreach (var header in fnTable.Headers)
            {
                currenttablerow++;
                var currentcolindex = 0;

                for (int headerCol = 0; headerCol < header.ColumValues.Count; headerCol++)
                {
                    var columnValue = header.ColumValues[headerCol];
                    // A header cell is shown when it names an enabled group, or when it names
                    // neither group and its position is not in a disabled group. In the example
                    // above, the blank upper cell at position 2 is hidden when showMargins is
                    // false.
                    bool shouldShowColumn =
                        (columnValue.Contains("margin") && showMargins) ||
                        (columnValue.Contains("worst case") && showWorstCase) ||
                        (!columnValue.Contains("worst case") &&
                         !columnValue.Contains("margin") &&
                        (showMargins || !marginHeaderRowsIndices.Contains(headerCol)) &&
                        (showWorstCase || !worstCaseHeaderRowsIndices.Contains(headerCol))
                     );

                    if (shouldShowColumn)
                    {
                        currentcolindex++;
                        // insertedToLeft is the number of columns already inserted to the left of headerCol.
                        // It shifts the index back so it can be compared with marginCols and
                        // worstCaseCols, which were recorded before any inserts.
                        int insertedToLeft = orderedHeaderRowsIndices.Count(x => x < headerCol);
                        // When there are more visible header cells than Word columns, a column is
                        // appended at the end and its position is recorded so it is not added
                        // twice.
                        if (currentcolindex > blocktable.Columns.Count)
                        {
                            var lastColumn = blocktable.Columns;
                            object missing = Type.Missing;
                             
                            lastColumn.Add(ref missing);

                            blocktable.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);

                            orderedHeaderRowsIndices.Add(headerCol);
                        }
                        else if (currentcolindex <= blocktable.Columns.Count && !orderedHeaderRowsIndices.Contains(headerCol))
                        {
                            // The position belongs to an enabled group, the cell names it or is
                            // blank, and it is not one of the columns that survived earlier. A
                            // column is then inserted before the current one so the group's cells
                            // have somewhere to go.
                            if (
                                (showMargins && marginHeaderRowsIndices.Contains(headerCol) && ((columnValue.Contains("margin") || string.IsNullOrWhiteSpace(columnValue)) && !marginCols.Contains(currentcolindex - insertedToLeft))) ||
                                (showWorstCase && worstCaseHeaderRowsIndices.Contains(headerCol) && (columnValue.Contains("worst case") || string.IsNullOrWhiteSpace(columnValue)) && !worstCaseCols.Contains(currentcolindex - insertedToLeft))
                            )
                            {
                                object lastColumn = blocktable.Columns[currentcolindex];
                                var columns = blocktable.Columns;
                                columns.Add(ref lastColumn);
                                blocktable.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);
                                orderedHeaderRowsIndices.Add(headerCol);
                            }
                        }
                        // The header text is written at the visible column count, so hidden header
                        // cells do not leave gaps.
                        blocktable.Cell(currenttablerow, currentcolindex).Range.Text = columnValue;
                    }
                }
            }

            // Keeps only rows whose Level is at most tableLevel. The row reconciliation below
            // walks this filtered list, not all rows.
            List<FunctionTableRow> selectedRows = fnTable.Rows.Where(r => r.Level <= tableLevel).ToList();
            // Starts at the last header row. Each step examines the next Word row.
            int rowsBeforeUpdate = currenttablerow;

            for (int i = 0; i < selectedRows.Count; i++)
            {
                rowsBeforeUpdate++;
                // If the next Word row has no ID, such as a footer, or is the table's last row, a
                // row is inserted before it and tagged with the selected identifier. Existing rows
                // and footers are pushed down.
                if (blocktable.Rows[rowsBeforeUpdate].ID == null || rowsBeforeUpdate == blocktable.Rows.Count)
                {
                    object lastRow = blocktable.Rows[rowsBeforeUpdate];
                    var rows = blocktable.Rows;
                    rows.Add(ref lastRow);
                    blocktable.Rows[rowsBeforeUpdate].ID = selectedRows[i].RowIdentifier;
                }

                var curRowId = blocktable.Rows[rowsBeforeUpdate].ID;
                // Only the part of the ID before '_' is compared, as an integer. A null ID
                // converts to 0.
                var curDataRowId = Convert.ToInt32(curRowId?.Split('_')[0]);
                var selectedDataRowId = Convert.ToInt32(selectedRows[i].RowIdentifier.Split('_')[0]);

                // The Word row holds an id lower than the wanted one, so it belongs to a row that
                // is no longer selected. That row is deleted and both counters step back to retry
                // the same selected row. With Word ids 3, 5, 8 and selected 3, 8, the row with 5
                // is removed and 8 then matches.
                if (selectedRows[i].RowIdentifier != curRowId && selectedDataRowId > curDataRowId)
                {
                    blocktable.Rows[rowsBeforeUpdate].ID = blocktable.Rows[rowsBeforeUpdate + 1].ID;
                    try
                    {
                        blocktable.Rows[rowsBeforeUpdate].Delete();
                    }
                    catch { }

                    i--;
                    rowsBeforeUpdate--;
                }
                else if (selectedRows[i].RowIdentifier != curRowId && selectedDataRowId <= curDataRowId)
                {
                    // The wanted id is not above the one present, so it is missing from the table.
                    // A row is inserted at this position and given the selected identifier, and
                    // the existing row moves down one place.
                    object lastRow = blocktable.Rows[rowsBeforeUpdate];
                    var rows = blocktable.Rows;
                    rows.Add(ref lastRow);
                    blocktable.Rows[rowsBeforeUpdate + 1].ID = blocktable.Rows[rowsBeforeUpdate].ID;
                    blocktable.Rows[rowsBeforeUpdate].ID = selectedRows[i].RowIdentifier;
                }
            }

            // Trims from the bottom until the table has exactly headers plus selected rows plus
            // footers.
            while (blocktable.Rows.Count > fnTable.Headers.Count + selectedRows.Count + fnTable.Footers.Count)
            {
                var lastRowInd = blocktable.Rows.Count;
                blocktable.Rows[lastRowInd].Delete();
            }

            // Writes data cells, skipping positions in a disabled margin or worst-case group.
            // currentcolindex counts only visible cells, so values pack left to match the header
            // layout.
            foreach (var row in selectedRows)
            {
                currenttablerow++;
                var currentcolindex = 0;
                for (int rowColCount = 0; rowColCount < row.ColumValues.Count; rowColCount++)
                {
                    if ((marginHeaderRowsIndices.Contains(rowColCount) && showMargins != false) || (worstCaseHeaderRowsIndices.Contains(rowColCount) && showWorstCase != false) || (!worstCaseHeaderRowsIndices.Contains(rowColCount) && !marginHeaderRowsIndices.Contains(rowColCount)))
                    {
                        currentcolindex++;
                        blocktable.Cell(currenttablerow, currentcolindex).Range.Text = row.GetColValues(rowColCount);
                    }
                }
            }

            // Footers use the same visibility rule as the data rows. Here i is 1-based, so i-1
            // maps to the 0-based header positions.
            foreach (var footer in fnTable.Footers)
            {
                var currentcolindex = 0;
                
                currenttablerow++;
                for (int i = 1; i <= footer.ColumValues.Count; i++)
                {
                    if ((marginHeaderRowsIndices.Contains(i-1) && showMargins != false) || (worstCaseHeaderRowsIndices.Contains(i-1) && showWorstCase != false) || (!worstCaseHeaderRowsIndices.Contains(i - 1) && !marginHeaderRowsIndices.Contains(i - 1)))
                    {
                        currentcolindex++;
                        blocktable.Cell(currenttablerow, currentcolindex).Range.Text = "\u200B";
                        blocktable.Cell(currenttablerow, currentcolindex).Range.Text = footer.ColumValues[i-1];
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the single table inside the control from the block's current content, using
        /// the same branch test as insertion. Function tables take the level slots from the
        /// existing Tag, and the Tag is rebuilt afterwards.
        /// </summary>
        public static void RefreshTableContent(
            Microsoft.Office.Interop.Word.ContentControl blockcontrol,
            Ralbedor.DataAccess.Domain.Block tableblock,
            Microsoft.Office.Interop.Word.Document currentdoc,
            object blockstart,
            object blockend)
        {
            bool showWorstCase = false;
            bool showMargins = false;

            blockcontrol.LockContents = false;

            // Takes the first table in the control. The control is expected to hold exactly the
            // table created at insertion.
            Microsoft.Office.Interop.Word.Table blocktable = blockcontrol.Range.Tables[1];
            if (tableblock.content_object.function != null && tableblock.content_object.function.value != null)
            {
                // The Tag part after the first '_' is split on ':'. Index 1 and 2 hold the flags,
                // index 3 the shown level and index 4 the maximum level, all read below.
                var parts = blockcontrol.Tag.Split('_')[1].Split(':'); // ralbedor_244_137_true_false_1_4
                if (parts.Length >= 3)
                {
                    showMargins = parts[1].Equals("true", StringComparison.OrdinalIgnoreCase);
                    showWorstCase = parts[2].Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                // These two flags describe what the data allows, as opposed to the Tag flags
                // above, which record what was shown.
                bool showMarginsA = tableblock.content_object.function.variables.Find(x => x.variable == "show_margins").boolean;
                bool hasWorstCaseA = tableblock.content_object.function.variables.Find(x => x.variable == "show_worst_case").boolean;

                FunctionTable fnTable = FunctionTableHelper.GetFunctionTable(RalbedorHelper.GetValues(tableblock.content_object.function.value)[0], showMarginsA, hasWorstCaseA);

                // The analysis id is the second ':' segment, cut at any '_'.
                var analysisID = blockcontrol.Tag.Split(':')[1].Split('_')[0];
                FunctionTableRefresh(blockcontrol, fnTable, blocktable, currentdoc, showMarginsA, hasWorstCaseA, Convert.ToInt32(parts[3]));

                // Each new flag is the AND of the data flag and the old Tag flag, so a group stays
                // on only if both allow it. The two level values are copied from the old Tag
                // unchanged.
                blockcontrol.Tag = BlockManager.GetBlockTag(analysisID, tableblock.id.ToString(), showMarginsA & showMargins ? "true" : "false", hasWorstCaseA & showWorstCase ? "true" : "false", Convert.ToInt32(parts[3]), Convert.ToInt32(parts[4]));
            }
            else if (tableblock.content_object.function == null && tableblock.content_object.rows != null && tableblock.content_object.rows.Count > 0 && tableblock.content_object.columns != null && tableblock.content_object.columns.Count > 0)
            {
                ManualTableRefresh(blockcontrol, tableblock, blocktable, currentdoc);
            }
            else
            {
                return;
            }

            blockcontrol.LockContents = true;
        }

        /// <summary>
        /// Refreshes a function table straight from the raw value's headers, rows and footer,
        /// without a FunctionTable. Cell positions come from arithmetic on the header labels. For
        /// manual tables it only calls ManualTableRefresh; the counters stay at zero, so the
        /// function-specific passes below do not run.
        /// </summary>
        public static void RefreshTableContent1(
            Microsoft.Office.Interop.Word.ContentControl blockcontrol,
            Ralbedor.DataAccess.Domain.Block tableblock,
            Microsoft.Office.Interop.Word.Document currentdoc,
            object blockstart,
            object blockend)
        {
            int functionheaderlinelength = 1;
            int manualheaderlinelength = 1;
            int numberofmanualrows = 0;
            int numberofmanualcolumns = 0;

            bool showMargins = false;
            bool showWorstCase = false;

            List<List<object>> listheaders = new List<List<object>>();
            Ralbedor.DataAccess.Domain.Value fnvalue = new Ralbedor.DataAccess.Domain.Value();

            blockcontrol.LockContents = false;

            Microsoft.Office.Interop.Word.Table blocktable = blockcontrol.Range.Tables[1];
            fnvalue = RalbedorHelper.GetValues(tableblock.content_object.function.value)[0];
            if (tableblock.content_object.function != null && tableblock.content_object.function.value != null && fnvalue.headers != null)
            {
                // The headers field is a JSON array. If its first element is itself an array, each
                // element is a header row and functionheaderlinelength becomes their count.
                // Otherwise the whole array is one header row. An empty array makes the index
                // throw.
                List<object> headerlist = ((Newtonsoft.Json.Linq.JArray)fnvalue.headers).Cast<object>().ToList();
                if (headerlist[0] is Newtonsoft.Json.Linq.JArray)
                {
                    foreach (var item in headerlist)
                    {
                        List<object> secheader = ((System.Collections.IEnumerable)item).Cast<object>().ToList();
                        listheaders.Add(secheader);
                    }
                    functionheaderlinelength = listheaders.Count;
                }

                if (listheaders.Count == 0)
                {
                    listheaders.Add(headerlist);
                }

                // Expected row count is top-level rows plus header lines plus one footer line plus
                // all nested sub-rows. For example, 4 rows, two of them holding 2 and 3 sub-rows,
                // under 2 header lines give 4+2+1+5 = 12.
                numberofmanualrows = fnvalue.rows.Count + functionheaderlinelength + 1 +
                    fnvalue.rows.Where(x => x.rows != null).Sum(x => x.rows.Count);
                // The expected column count is the number of footer values.
                numberofmanualcolumns = fnvalue.footer.Count;
            }
            else if (tableblock.content_object.function == null && tableblock.content_object.rows != null && tableblock.content_object.rows.Count > 0 && tableblock.content_object.columns != null && tableblock.content_object.columns.Count > 0)
            {
                ManualTableRefresh(blockcontrol, tableblock, blocktable, currentdoc);
            }
            else
            {
                return;
            }


            // The show flags are read from the Tag before it is replaced, and the column deletion
            // and cell writes below use these old values.
            if (tableblock.content_object.function != null)
            {
                var parts = blockcontrol.Tag.Split('_')[1].Split(':'); // ralbedor_244_137_true_false_1_4
                if (parts.Length >= 3)
                {
                    showMargins = parts[1].Equals("true", StringComparison.OrdinalIgnoreCase);
                    showWorstCase = parts[2].Equals("true", StringComparison.OrdinalIgnoreCase);
                }

                bool hasMargin = tableblock.content_object.function.variables.Find(x => x.variable == "show_margins").boolean;
                bool hasWorstCase = tableblock.content_object.function.variables.Find(x => x.variable == "show_worst_case").boolean;
                var analysisID = blockcontrol.Tag.Split(':')[1].Split('_')[0];
                // The Tag is rewritten with the AND of the data and Tag flags, and with both level
                // slots set to 0.
                blockcontrol.Tag = BlockManager.GetBlockTag(analysisID, tableblock.id.ToString(), hasMargin & showMargins ? "true" : "false", hasWorstCase & showWorstCase ? "true" : "false", 0, 0);


                // Columns are deleted only when the table's shape differs from the expected
                // counts. They go when the data lacks a group that the old Tag still showed,
                // matched by substring on any cell.
                if (blocktable.Rows.Count != numberofmanualrows || blocktable.Columns.Count != numberofmanualcolumns)
                {
                    if (!hasWorstCase)
                    {
                        if (showWorstCase)
                        {
                            foreach (Microsoft.Office.Interop.Word.Row r in blocktable.Rows)
                            {
                                var rowIndex = r.Index;
                                foreach (Microsoft.Office.Interop.Word.Column c in blocktable.Columns)
                                {
                                    if (blocktable.Cell(rowIndex, c.Index).Range.Text.Contains("worst case"))
                                    {
                                        blocktable.Columns[c.Index].Delete();
                                    }
                                }
                            }
                        }
                    }

                    if (!hasMargin)
                    {
                        if (showMargins)
                        {
                            foreach (Microsoft.Office.Interop.Word.Row r in blocktable.Rows)
                            {
                                var rowIndex = r.Index;
                                foreach (Microsoft.Office.Interop.Word.Column c in blocktable.Columns)
                                {
                                    if (blocktable.Cell(rowIndex, c.Index).Range.Text.Contains("margin"))
                                    {
                                        blocktable.Columns[c.Index].Delete();
                                    }
                                }
                            }
                        }
                    }
                }


                for (int i = 1; i <= functionheaderlinelength; i++)
                {
                    var columncountupdate = 0;

                    for (int j = 1; j <= listheaders[i - 1].Count; j++)
                    {
                        // The condition reduces to hasMargin. Without margins in the data, each
                        // header cell goes straight to column j.
                        if (hasMargin || (hasMargin && hasWorstCase))
                        {
                            // For a header row without "margin +", the cells after the second are
                            // spread out. Column j + 6*(j-2) is used when both groups show and j +
                            // 4*(j-2) when only margins show. For j=3 that gives column 9 or 7, a
                            // step of 7 or 5 columns per later cell.
                            if (!string.Join(", ", listheaders[i - 1]).Contains("margin +"))
                            {
                                if (j > 2)
                                {
                                    if (showMargins && showWorstCase != false && hasWorstCase != false)
                                    {
                                        blocktable.Cell(i, j + 6 * (j - 2) - columncountupdate).Range.Text = listheaders[i - 1][j - 1].ToString();
                                    }
                                    else if (showMargins && !showWorstCase)
                                    {
                                        blocktable.Cell(i, j + 4 * (j - 2) - columncountupdate).Range.Text = listheaders[i - 1][j - 1].ToString();
                                    }
                                    else if (!showMargins && !showWorstCase)
                                    {
                                        blocktable.Cell(i, j - columncountupdate).Range.Text = listheaders[i - 1][j - 1].ToString();
                                    }
                                }
                                else
                                {
                                    blocktable.Cell(i, j - columncountupdate).Range.Text = listheaders[i - 1][j - 1].ToString();
                                }
                            }
                            else
                            {
                                // In rows with "margin +", each cell is tested for margins and for
                                // worst case separately. Each failed test adds one to
                                // columncountupdate, so a cell failing both shifts later cells two
                                // places left.
                                if (listheaders[i - 1][j - 1].ToString().Contains("margins +") && showMargins != false)
                                {
                                    blocktable.Cell(i, j - columncountupdate).Range.Text = listheaders[i - 1][j - 1].ToString();
                                }
                                else
                                {
                                    columncountupdate++;
                                }

                                if (listheaders[i - 1][j - 1].ToString().Contains("worst case") && showWorstCase != false)
                                {
                                    blocktable.Cell(i, j - columncountupdate).Range.Text = listheaders[i - 1][j - 1].ToString();
                                }
                                else
                                {
                                    columncountupdate++;
                                }
                            }
                        }
                        else
                        {
                            blocktable.Cell(i, j).Range.Text = listheaders[i - 1][j - 1].ToString();
                        }
                    }
                }

                // Writes the footer into the last expected row, only for columns whose last header
                // row reads "margins +" or "worst case +" with that flag on. Other columns
                // increase columnUpdate so the written values pack left.
                var columnUpdate = 0;
                for (int i = 1; i <= blocktable.Columns.Count; i++)
                {
                    if (listheaders[functionheaderlinelength - 1][i - 1].ToString().Contains("margins +") && showMargins != false
                        || listheaders[functionheaderlinelength - 1][i - 1].ToString().Contains("worst case +") && showWorstCase != false)
                    {
                        blocktable.Cell(numberofmanualrows, i - columnUpdate).Range.Text = fnvalue.footer[i - 1];
                    }
                    else
                    {
                        columnUpdate++;
                    }
                }
            }

            int tablecurrentrow = 0;
            // Walks the data rows between the headers and the footer. The source index i -
            // tablecurrentrow - functionheaderlinelength - 1 subtracts the sub-rows already
            // written. With 1 header line and a first row holding 2 sub-rows, i=2 maps to row 0,
            // and the next pass has i=5, which maps to row 1.
            for (int i = functionheaderlinelength + 1; i <= numberofmanualrows - manualheaderlinelength; i++)
            {
                int columnRemoveCounter = 0;
                if (fnvalue.rows[i - tablecurrentrow - functionheaderlinelength - 1].rows != null)
                {
                    int moreRows = fnvalue.rows[i - tablecurrentrow - functionheaderlinelength - 1].rows.Count;

                    for (int colcount = 1; colcount <= numberofmanualcolumns; colcount++)
                    {
                        if (listheaders[functionheaderlinelength - 1][colcount - 1].ToString().Contains("margins +") && showMargins != false
                            || listheaders[functionheaderlinelength - 1][colcount - 1].ToString().Contains("worst case +") && showWorstCase != false)
                        {
                            blocktable.Cell(i, colcount - columnRemoveCounter).Range.Text = fnvalue.rows[i - tablecurrentrow - functionheaderlinelength - 1].cols[colcount - 1];

                            for (int j = i + 1; j <= moreRows + i; j++)
                            {
                                // Sub-rows go in the Word rows right below their parent, with
                                // their text indented by four spaces.
                                blocktable.Cell(j, colcount - columnRemoveCounter).Range.Text = "    " + fnvalue.rows[i - tablecurrentrow - functionheaderlinelength - 1].rows[j - i - 1].cols[colcount - 1];
                            }
                        }
                        else
                        {
                            columnRemoveCounter++;
                        }
                    }

                    // Skips past the sub-rows just written and records them in tablecurrentrow, so
                    // the source index stays aligned with the Word row.
                    i += moreRows;
                    tablecurrentrow += moreRows;
                }
                else
                {
                    // Rows without sub-rows apply the margin and worst-case tests separately, like
                    // the header cells, and each failed test shifts later cells left.
                    for (int colcount = 1; colcount <= numberofmanualcolumns; colcount++)
                    {
                        if (listheaders[functionheaderlinelength - 1][colcount - 1].ToString().Contains("margins +") && showMargins != false)
                        {
                            blocktable.Cell(i, colcount - columnRemoveCounter).Range.Text = fnvalue.rows[i - tablecurrentrow - functionheaderlinelength - 1].cols[colcount - 1];
                        }
                        else
                        {
                            columnRemoveCounter++;
                        }

                        if (listheaders[functionheaderlinelength - 1][colcount - 1].ToString().Contains("worst case") && showWorstCase != false)
                        {
                            blocktable.Cell(i, colcount - columnRemoveCounter).Range.Text = fnvalue.rows[i - tablecurrentrow - functionheaderlinelength - 1].cols[colcount - 1];
                        }
                        else
                        {
                            columnRemoveCounter++;
                        }
                    }
                }
            }

            blocktable.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);
            blockcontrol.LockContents = true;
        }

        /// <summary>
        /// Brings a manual table in line with the block's rows and columns. The old column ids come
        /// from row 1's ID and the old row ids from each row's ID prefix. Columns and then rows are
        /// inserted or deleted where the id sequences differ, and then every cell and ID is
        /// rewritten. Nothing happens when row 1 has no ID.
        /// </summary>
        public static void ManualTableRefresh(
            Microsoft.Office.Interop.Word.ContentControl blockcontrol,
            Ralbedor.DataAccess.Domain.Block tableblock,
            Microsoft.Office.Interop.Word.Table blocktable,
            Microsoft.Office.Interop.Word.Document currentdoc
        )
        {
            var content = tableblock.content_object;
            var rowsCount = content.rows.Count;
            var columnsCount = content.columns.Count;

            var rows = content.rows;
            var columns = content.columns;

            if (blocktable.Rows.Count > 0 && blocktable.Rows[1].ID != null)
            {
                var headerWordId = Convert.ToInt32(blocktable.Rows[1].ID.Split(':')[0]);
                // From an ID like "31:7-9-12" this gives the old column id list ["7","9","12"].
                var rowData = blocktable.Rows[1].ID.Split(':')[1].Split('-').ToList();
                var currentDataIds = new List<string>();

                // Only rows whose ID contains ':' count as data rows. Their prefixes give the old
                // row id order.
                foreach (Microsoft.Office.Interop.Word.Row row in blocktable.Rows)
                {
                    if (!string.IsNullOrWhiteSpace(row.ID) && row.ID.Contains(":"))
                    {
                        currentDataIds.Add(row.ID.Split(':')[0]);
                    }
                }

                // colIndex is the 0-based position in the old id list. columnChange is the net
                // number of columns inserted minus deleted, used to tell when the walk has passed
                // the table's existing columns.
                var colIndex = 0;
                var columnChange = 0;


                foreach (var colobj in columns)
                {
                    // Once the walk is past the existing columns, a new column is appended at the
                    // end.
                    if (colIndex + columnChange > blocktable.Columns.Count - 1)
                    {
                        var missing = Type.Missing;
                        blocktable.Columns.Add(ref missing);
                        colIndex++;
                    }
                    else if (colIndex <= rowData.Count - 1)
                    {
                        // A new column id not in the old list gets a column inserted before Word
                        // column colIndex+1. The decrement cancels the increment below, so the
                        // same old id is compared against the next new column.
                        if (colobj.id != Convert.ToInt32(rowData[colIndex]))
                        {
                            if (!rowData.Any(x => x == colobj.id.ToString()))
                            {
                                object beforeAdd = blocktable.Columns[colIndex + 1];
                                blocktable.Columns.Add(ref beforeAdd);
                                columnChange++;
                                colIndex--;
                            }

                            // If the new id appears further along the old list, the Word columns
                            // in between are deleted one by one at the same index, since each
                            // delete shifts the rest left. With old 7-9-12 and new 7-12, the
                            // column for 9 is removed and the walk reaches 12.
                            if (rowData.Any(x => x == colobj.id.ToString()))
                            {
                                int removerow = colIndex;
                                while (rowData.Count > colIndex && rowData[colIndex] != colobj.id.ToString())
                                {
                                    blocktable.Columns[removerow + 1].Delete();
                                    columnChange--;
                                    colIndex++;
                                }


                            }
                        }
                        colIndex++;
                    }
                }

                // Removes surplus columns from the right until the count matches the block's
                // columns.
                while (blocktable.Columns.Count > columnsCount)
                {
                    var lastcolind = blocktable.Columns.Count;
                    blocktable.Columns[lastcolind].Delete();
                }


                var rowIndex = 0;
                var rowChange = 0;

                // Rows are reconciled the same way as columns, against the old row ids and
                // counting net inserts and deletes in rowChange.
                foreach (var rowobj in rows)
                {
                    if (rowIndex + rowChange > blocktable.Rows.Count - 1)
                    {
                        var missing = Type.Missing;
                        blocktable.Rows.Add(ref missing);
                        rowIndex++;
                    }
                    else if (rowIndex <= currentDataIds.Count - 1)
                    {
                        if (rowobj.id != Convert.ToInt32(currentDataIds[rowIndex]))
                        {
                            if (!currentDataIds.Any(x => x == rowobj.id.ToString()))
                            {
                                object beforeAdd = blocktable.Rows[rowIndex + 1];
                                blocktable.Rows.Add(ref beforeAdd);
                                rowChange++;
                                rowIndex--;
                            }

                            if (currentDataIds.Any(x => x == rowobj.id.ToString()))
                            {
                                int removerow = rowIndex;
                                while (currentDataIds.Count > rowIndex && currentDataIds[rowIndex] != rowobj.id.ToString())
                                {
                                    blocktable.Rows[removerow + 1].Delete();
                                    rowChange--;
                                    rowIndex++;
                                }


                            }
                        }
                        rowIndex++;
                    }
                }

                // Removes surplus rows from the bottom until the count matches the block's rows.
                while (blocktable.Rows.Count > rowsCount)
                {
                    var lastrowInd = blocktable.Rows.Count;
                    blocktable.Rows[lastrowInd].Delete();
                }

                var rowCounter = 0;
                // Rewrites every cell from the block. Null values are replaced with empty strings
                // on the block's own cell objects, and paragraph tags are stripped.
                foreach (var scratchrow in content.rows)
                {
                    var cellCounter = 0;
                    foreach (var cellValue in scratchrow.cells)
                    {
                        if (cellValue.value == null)
                            cellValue.value = "";
                        blocktable.Cell(rowCounter + 1, cellCounter + 1).Range.Text = cellValue.value.Replace("<p>", string.Empty).Replace("</p>", string.Empty);
                        cellCounter++;
                    }
                    rowCounter++;
                }

                // Row IDs are rebuilt in the same "rowId:columnIds" form as at insertion, so the
                // next refresh compares against the current layout.
                var rowdata = string.Empty;
                foreach (var item in tableblock.content_object.columns)
                {
                    if (!string.IsNullOrWhiteSpace(rowdata))
                        rowdata += "-";
                    rowdata += item.id;
                }

                for (int i = 0; i < rowsCount; i++)
                {
                    var currow = tableblock.content_object.rows[i].id + ":" + rowdata;
                    blocktable.Rows[i + 1].ID = currow;
                }
            }
        }

        /// <summary>
        /// Unlocks the control, updates a function table with the caller's display choices and
        /// tableLevel, then relocks.
        /// </summary>
        public static void UpdateTableBlock(
            Microsoft.Office.Interop.Word.Document currentDoc,
            Microsoft.Office.Interop.Word.ContentControl blockControl,
            Ralbedor.DataAccess.Domain.Block block,
            bool showMargins,
            bool includeWorstCase,
            int tableLevel
        )
        {
            blockControl.LockContents = false;
            UpdateTableBlockContent(currentDoc, blockControl, block, showMargins, includeWorstCase, tableLevel);
            blockControl.LockContents = true;
        }

        /// <summary>
        /// Does nothing unless the block is a table with a function value and the control has a
        /// Tag. It then takes a fresh copy of the block from the cached analysis and rebuilds the
        /// table.
        /// </summary>
        private static void UpdateTableBlockContent(
           Microsoft.Office.Interop.Word.Document currentDoc,
           Microsoft.Office.Interop.Word.ContentControl blockControl,
           Ralbedor.DataAccess.Domain.Block block,
           bool showMargins,
           bool includeWorstCase,
           int tableLevel
        )
        {
            if (block.block_type != (int)Ralbedor.DataAccess.Domain.BLOCK_TYPES.TABLE ||
                block.content_object == null || block.content_object.function == null ||
                block.content_object.function.value == null || blockControl.Tag == null)
            {
                return;
            }

            var parts = blockControl.Tag.Split(':');
            // The Tag must contain ':' so that the analysis id can be taken from its second
            // segment.
            if (parts.Length >= 2)
            {
                var analysisID = blockControl.Tag.Split(':')[1].Split('_')[0];
                var analysis = RalbedorCacheManager.GetProjectAnalysisDetails(analysisID);

                // Finds the cached row with a column holding this block id, then that column's
                // block. Each Find result is dereferenced, so the block must be in the cached
                // analysis.
                var newBlock = analysis.rows
                    .Find(x => x.columns.Any(y => y.block.id == block.id))
                    .columns.Find(t => t.block.id == block.id).block;

                bool hasMargin = newBlock.content_object.function.variables.Find(x => x.variable == "show_margins").boolean;
                bool hasWorstCase = newBlock.content_object.function.variables.Find(x => x.variable == "show_worst_case").boolean;

                FunctionTable fnTable = FunctionTableHelper.GetFunctionTable(
                    RalbedorHelper.GetValues(newBlock.content_object.function.value)[0],
                    hasMargin, hasWorstCase
                );
                // FunctionTableRefresh reads its show flags from the Tag. This interim Tag makes
                // it show a group only when the data allows it and the caller asked for it.
                string tag = BlockManager.GetBlockTag(analysis.id.ToString(), newBlock.id.ToString(), hasMargin & showMargins ? "true" : "false", hasWorstCase & includeWorstCase ? "true" : "false", 0, 0);
                blockControl.Tag = tag;
                Microsoft.Office.Interop.Word.Table blocktable = blockControl.Range.Tables[1];
                FunctionTableRefresh(blockControl, fnTable, blocktable, currentDoc, hasMargin, hasWorstCase, tableLevel);
                // The final Tag stores the caller's requested flags, the chosen level and the
                // table's MaxLevel. bool.ToString gives "True" or "False", and the flag parsing
                // compares case-insensitively.
                blockControl.Tag = BlockManager.GetBlockTag(analysis.id.ToString(), newBlock.id.ToString(), showMargins.ToString(), includeWorstCase.ToString(), tableLevel, fnTable.MaxLevel);
                blocktable.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);
                // After autofit, the first column's preferred width is set to automatic.
                blocktable.Columns[1].PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthAuto;
                blockControl.LockContents = true;
            }
        }
    }
}
