/*
 * Renders an analysis block's series data as a Word chart. It writes name/value rows into a hidden
 * Excel workbook, builds a chart there, and pastes it into a Word content control. UpdateChart
 * then sets the pasted chart's final type, legend, labels and axis title from a "checks" string.
 * That string is also stored in the control's tag. RefreshChart and ChangeChartType later read the
 * tag back, so the dash-joined check words and the tag field positions must stay in step across
 * all of these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;

namespace FenreNia.Helpers
{
    public class ChartManager
    {
        /// <summary>
        /// Maps the block's numeric chart_type to an Office chart type and inserts it. GAUGE and
        /// TREE both become pie, POLE and CARDS become radar, and a chart_type matching none of the
        /// branches inserts nothing and shows no message.
        /// </summary>
        public static void InsertChartAtCurrentLocation(Block chartblock, int analysisID)
        {
            int chartType = chartblock.content_object.chart_type;
            if (chartType == Convert.ToInt32(CHART_TYPES.PIE))
            {
                InsertChart(chartblock, analysisID, Microsoft.Office.Core.XlChartType.xlPie);
            }
            else if (chartType == Convert.ToInt32(CHART_TYPES.BAR))
            {
                InsertChart(chartblock, analysisID, Microsoft.Office.Core.XlChartType.xlColumnClustered);
            }
            else if (chartType == Convert.ToInt32(CHART_TYPES.LINE))
            {
                InsertChart(chartblock, analysisID, Microsoft.Office.Core.XlChartType.xlLine);
            }
            else if (chartType == Convert.ToInt32(CHART_TYPES.AREA))
            {
                InsertChart(chartblock, analysisID, Microsoft.Office.Core.XlChartType.xlArea);
            }
            else if (chartType == Convert.ToInt32(CHART_TYPES.POLE))
            {
                InsertChart(chartblock, analysisID, Microsoft.Office.Core.XlChartType.xlRadar);
            }
            else if (chartType == Convert.ToInt32(CHART_TYPES.GAUGE))
            {
                InsertChart(chartblock, analysisID, Microsoft.Office.Core.XlChartType.xlPie);
            }
            else if (chartType == Convert.ToInt32(CHART_TYPES.TREE))
            {
                InsertChart(chartblock, analysisID, Microsoft.Office.Core.XlChartType.xlPie);
            }
            else if (chartType == Convert.ToInt32(CHART_TYPES.CARDS))
            {
                InsertChart(chartblock, analysisID, Microsoft.Office.Core.XlChartType.xlRadar);
            }
        }

        /// <summary>
        /// The chart goes into a new building-block gallery content control at the current
        /// selection, and the cursor is then moved past it. An unexpected error is logged rather
        /// than rethrown.
        /// </summary>
        public static void InsertChart(Block chartblock, int analysisID, Office.XlChartType chartType)
        {
            Word.Document currentDoc = Globals.ThisAddIn.Application.ActiveDocument;
            Word.Selection selection = currentDoc.Application.Selection;
            Word.Range range = selection.Range;
            range.Start = range.Start;
            range.End = range.End;
            // rangeValue holds the same Range object, boxed for the by-ref COM parameter of
            // ContentControls.Add.
            object rangeValue = range;
            // Checked before the content control is created, so an empty first series leaves the
            // document untouched.
            if (chartblock.content_object.series[0].function.value == null)
            {
                RalbedorHelper.ShowPromptMessage("There is no data in chart to display");
                return;
            }
            Word.ContentControl chartControl = currentDoc.ContentControls.Add(Word.WdContentControlType.wdContentControlBuildingBlockGallery, ref rangeValue);
            try
            {
                if (chartblock != null && currentDoc != null)
                {
                    List<Series2> ChartData = new List<Series2>();
                    // The points of every returned value are flattened into one list, skipping
                    // values whose series is null or empty. Only the first series' function value
                    // is read.
                    List<Value> axisValues = RalbedorHelper.GetValues(chartblock.content_object.series[0].function.value);
                    foreach (var item in axisValues)
                    {
                        if (item.series != null && item.series.Count > 0)
                        {
                            foreach (var series in item.series)
                            {
                                ChartData.Add(series);
                            }
                        }
                    }
                    // True when the list is empty or every value converts to zero. The control
                    // just added is then deleted so no empty box remains. A value that cannot be
                    // converted throws here; the catch logs it and the control stays.
                    if (!ChartData.Any(x => Convert.ToDouble(x.value, System.Globalization.CultureInfo.InvariantCulture) != 0))
                    {
                        RalbedorHelper.ShowPromptMessage("There is no data in chart to display");
                        chartControl.Delete();
                        return;
                    }
                    Excel.Application excelApplication = new Excel.Application();
                    Excel.Workbook wb = excelApplication.Workbooks.Add(Type.Missing);
                    Excel.Worksheet ws = (Excel.Worksheet)wb.Sheets[1];
                    // Row 1 holds the headers and data fills rows 2 to Count+1, with j indexing
                    // ChartData from 0. For example, 3 points land in rows 2, 3 and 4.
                    int stop = ChartData.Count + 1;
                    int j = 0;
                    ws.Cells[1, 1] = "name";
                    ws.Cells[1, 2] = "value";
                    for (int i = 2; i <= stop; i++)
                    {
                        ws.Cells[i, 1] = ChartData[j].name;
                        ws.Cells[i, 2] = ChartData[j].value;
                        j++;
                    }
                    // The chart starts with the block's type. UpdateChart refines pie and
                    // clustered column types after the paste.
                    Excel.Shape xlshape = ws.Shapes.AddChart((Excel.XlChartType)chartType);
                    Excel.Chart tmpchart = xlshape.Chart;
                    // The legend flag is applied both to the Excel chart and, through the "legend"
                    // check word, to the pasted Word chart.
                    bool hasLegend = chartblock.content_object.show_legend;
                    tmpchart.HasLegend = hasLegend;
                    ApplyLabelsAndTitle(tmpchart, chartblock);
                    string chartchecks = null;
                    if (chartType == Office.XlChartType.xlPie)
                    {
                        // Each flag adds a word or an empty string, joined by dashes even when a
                        // part is empty. For example, doughnut on, explode off, labels on and
                        // legend on gives "doughnut--labels-legend". UpdateChart tests words with
                        // Contains, so the empty parts are harmless.
                        chartchecks = chartblock.content_object.doughnut ? "doughnut" : string.Empty;
                        string slicked = chartblock.content_object.explode_slices ? "slice" : string.Empty;
                        string full_labels = chartblock.content_object.show_labels ? "labels" : string.Empty;
                        chartchecks += String.IsNullOrWhiteSpace(chartchecks) ? slicked : "-" + slicked;
                        chartchecks += String.IsNullOrWhiteSpace(chartchecks) ? full_labels : "-" + full_labels;
                    }

                    if (chartType == Office.XlChartType.xlColumnClustered)
                    {
                        // The orientation's string form is read by UpdateChart, where "1" means
                        // vertical columns and "2" means horizontal bars.
                        chartchecks = chartblock.content_object.bar_chart_orientation.ToString();
                    }
                    string legend = hasLegend ? "legend" : string.Empty;
                    chartchecks += string.IsNullOrWhiteSpace(chartchecks) ? legend : "-" + legend;
                    // The tag is set before pasting because UpdateChart splits it to recover the
                    // analysis and block ids.
                    chartControl.Tag = BlockManager.GetBlockTag(analysisID.ToString(), chartblock.id.ToString(), chartType.ToString(), chartchecks);
                    // The chart is moved through the clipboard. UpdateChart then edits the pasted
                    // copy as the control's first inline shape.
                    xlshape.Copy();
                    chartControl.Range.Paste();
                    UpdateChart(currentDoc, chartControl, chartblock, chartType.ToString(), chartchecks);
                    Word.Selection selection1 = currentDoc.Application.Selection;
                    object unit = Word.WdUnits.wdCharacter;
                    // Moves the cursor forward from the original selection's end to one character
                    // past the control, so the next insertion does not land inside the chart
                    // control.
                    object count = chartControl.Range.End - selection.Range.End + 1;
                    selection1.Move(ref unit, ref count);
                    // The workbook is closed without saving, and the Excel instance started above
                    // is quit.
                    wb.Close(false, Type.Missing, Type.Missing);
                    excelApplication.Quit();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wb);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// The data labels and the block's name as title, given to a new chart by InsertChart and
        /// RefreshChart before it is pasted.
        /// </summary>
        private static void ApplyLabelsAndTitle(Excel.Chart chart, Block chartblock)
        {
            chart.ApplyDataLabels(Excel.XlDataLabelsType.xlDataLabelsShowLabel, true, true, true, false, true, true, Type.Missing, Type.Missing, Type.Missing);
            chart.HasTitle = true;
            chart.ChartTitle.Text = chartblock.name == null ? string.Empty : chartblock.name;
        }

        /// <summary>
        /// Applies the check words to the chart already pasted in the control, then rewrites the
        /// tag. The tag's second ':' field must hold the analysis id and block id joined by '_'.
        /// Errors are logged and the chart is left as far as it got.
        /// </summary>
        public static void UpdateChart(Word.Document currentDoc, Word.ContentControl chartControl, Block block, string chartType, string chartchecks)
        {
            try
            {
                string[] blockTag = chartControl.Tag.Split(':');
                var analysisId = blockTag[1].Split('_')[0];
                var blockId = blockTag[1].Split('_')[1];
                Word.Chart tempChart = chartControl.Range.InlineShapes[1].Chart;
                // Legend visibility depends only on whether the word "legend" is present.
                if (chartchecks.Contains("legend"))
                {
                    tempChart.HasLegend = true;
                }
                else
                {
                    tempChart.HasLegend = false;
                }
                // chartType is compared by enum name, so callers must pass the name form
                // ("xlPie"), as both InsertChart and the tag do.
                if (chartType == Excel.XlChartType.xlPie.ToString())
                {
                    // doughnut and slice together give an exploded doughnut, doughnut alone a
                    // doughnut, slice alone an exploded pie, and neither a plain pie.
                    if (chartchecks.Contains("doughnut"))
                    {
                        if (chartchecks.Contains("slice"))
                        {
                            tempChart.ChartType = Office.XlChartType.xlDoughnutExploded;
                        }
                        else
                        {
                            tempChart.ChartType = Office.XlChartType.xlDoughnut;
                        }
                    }
                    else
                    {
                        if (chartchecks.Contains("slice"))
                        {
                            tempChart.ChartType = Office.XlChartType.xlPieExploded;
                        }
                        else
                        {
                            tempChart.ChartType = Office.XlChartType.xlPie;
                        }
                    }
                    if (chartchecks.Contains("labels"))
                    {
                        tempChart.ApplyDataLabels(Word.XlDataLabelsType.xlDataLabelsShowLabel, true, true, true, false, true, true, Type.Missing, Type.Missing, Type.Missing);
                    }
                    else
                    {
                        tempChart.ApplyDataLabels(Word.XlDataLabelsType.xlDataLabelsShowNone, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                } else if (chartType == Excel.XlChartType.xlColumnClustered.ToString())
                {
                    // "1" is checked before "2", so a string holding both gives columns. A string
                    // holding neither also gives columns and is stored as "1".
                    if (chartchecks.Contains("1"))
                    {
                        tempChart.ChartType = Office.XlChartType.xlColumnClustered;
                    }
                    else if (chartchecks.Contains("2"))
                    {
                        tempChart.ChartType = Office.XlChartType.xlBarClustered;
                    }
                    else
                    {
                        tempChart.ChartType = Office.XlChartType.xlColumnClustered;
                        chartchecks = "1";
                    }

                    // The value axis title is the first value's title, or an empty string if null,
                    // followed directly by its unit with no separator. For example, title "Sales"
                    // and unit "%" gives "Sales%".
                    if (tempChart.Axes(Word.XlAxisType.xlValue, Word.XlAxisGroup.xlPrimary) is Word.Axis axe)
                    {
                        axe.HasTitle = true;
                        List<Value> axisValues = RalbedorHelper.GetValues(block.content_object.series[0].function.value);
                        axe.AxisTitle.Text = (axisValues[0].title == null ? string.Empty : axisValues[0].title) + axisValues[0].unit;
                    }
                    
                }
                
                // The tag is rebuilt from the ids parsed above and the possibly replaced
                // chartchecks.
                chartControl.Tag = BlockManager.GetBlockTag(analysisId, blockId, chartType, chartchecks);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Changes an already pasted chart in place, without Excel. The type, legend and tag are
        /// changed before the try, so a failure setting the title is logged but leaves those
        /// changes in place.
        /// </summary>
        public static void ChangeChartType(string analysisId, string blockId, Word.ContentControl chartControl, Office.XlChartType chartType, string chartchecks, Block chartBlock)
        {
            Word.Chart currentChart = chartControl.Range.InlineShapes[1].Chart;

            currentChart.ChartType = chartType;
            currentChart.HasLegend = chartchecks.Contains("legend") ? true : false;
            chartControl.Tag = BlockManager.GetBlockTag(analysisId, blockId, chartType.ToString(), chartchecks);
            try
            {
                if (chartBlock.name != null)
                {
                    currentChart.ChartTitle.Text = chartBlock.name;
                }

            }
            catch(Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Rebuilds the chart from the block's current data, using the chart type and check words
        /// stored in the tag.
        /// </summary>
        public static void RefreshChart(Block chartBlock, Word.ContentControl chartControl, AnalysisDetail analysis, int blockId)
        {
            try
            {
                string[] blockTag = chartControl.Tag.Split(':');
                // Reading the chart makes a control with no first inline shape fail here, into the
                // catch, before Excel is started.
                _ = chartControl.Range.InlineShapes[1].Chart;

                // Flattens the first series exactly as InsertChart does. There is no all-zero
                // check here, so a refresh with empty data still produces a chart.
                List<Value> axisValues = RalbedorHelper.GetValues(chartBlock.content_object.series[0].function.value);
                List<Series2> ChartData = new List<Series2>();
                foreach (var item in axisValues)
                {
                    if (item.series != null && item.series.Count > 0)
                    {
                        foreach (var series in item.series)
                        {
                            ChartData.Add(series);
                        }
                    }
                }
                Excel.Application excelApplication = new Excel.Application();
                Excel.Workbook wb = excelApplication.Workbooks.Add(Type.Missing);
                Excel.Worksheet ws = (Excel.Worksheet)wb.Sheets[1];
                int stop = ChartData.Count + 1;
                int j = 0;
                ws.Cells[1, 1] = "name";
                ws.Cells[1, 2] = "value";
                for (int i = 2; i <= stop; i++)
                {
                    ws.Cells[i, 1] = ChartData[j].name;
                    ws.Cells[i, 2] = ChartData[j].value;
                    j++;
                }
                // The stored chart type name at tag position 6 is parsed back into the Office enum
                // and cast to Excel's enum for AddChart.
                Excel.Shape xlshape = ws.Shapes.AddChart((Excel.XlChartType)(Office.XlChartType)Enum.Parse(typeof(Office.XlChartType), blockTag[6]));
                ApplyLabelsAndTitle(xlshape.Chart, chartBlock);

                // The old chart is deleted before pasting so that the new chart becomes
                // InlineShapes[1], which UpdateChart edits.
                chartControl.Range.InlineShapes[1].Delete();
                xlshape.Copy();
                chartControl.Range.Paste();
                // Passes tag position 7 as the check words, so the legend, labels and orientation
                // chosen at insert time are reapplied.
                UpdateChart(Globals.ThisAddIn.Application.ActiveDocument, chartControl, chartBlock, blockTag[6], blockTag[7]);
                wb.Close(false, Type.Missing, Type.Missing);
                excelApplication.Quit();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(wb);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }
    }
}
