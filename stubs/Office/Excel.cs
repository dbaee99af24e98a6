// Stand-in for the Office host: the part of Excel's object model (Microsoft.Office.Interop.Excel) that
// the add-in uses to draw a chart from a worksheet and copy it into Word. Excel is a host program and
// is not rebuilt here: cells keep their values, a chart keeps its settings and the data it was made
// from, and Shape.Copy puts the chart where Word's Range.Paste picks it up.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Chart types; names and values match the Office enumeration of the same name.</summary>
    public enum XlChartType
    {
        xlLine = 4,
        xlPie = 5,
        xlColumnClustered = 51
    }

    public enum XlDataLabelsType
    {
        xlDataLabelsShowNone = -4142,
        xlDataLabelsShowLabel = 4
    }

    public enum XlAxisType
    {
        xlValue = 2
    }

    public enum XlAxisGroup
    {
        xlPrimary = 1
    }

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }

        public void Quit() => Workbooks.Items.Clear();
    }

    public class Workbooks
    {
        private readonly Application application;
        internal readonly List<Workbook> Items = new List<Workbook>();

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        public Workbook Add(object Template = null)
        {
            var workbook = new Workbook(application);
            Items.Add(workbook);
            return workbook;
        }
    }

    public class Workbook
    {
        internal Workbook(Application application)
        {
            Application = application;
            Sheets = new Sheets();
            Sheets.Items.Add(new Worksheet());
        }

        public Application Application { get; }
        public Sheets Sheets { get; }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null) =>
            Application.Workbooks.Items.Remove(this);
    }

    public class Sheets
    {
        internal readonly List<Worksheet> Items = new List<Worksheet>();

        public object this[object Index] => Items[Convert.ToInt32(Index) - 1];
    }

    public class Worksheet
    {
        internal readonly Dictionary<(int Row, int Column), object> Values = new Dictionary<(int, int), object>();

        public Worksheet()
        {
            Cells = new Range(this, 1, 1);
            Shapes = new Shapes(this);
        }

        public Range Cells { get; }
        public Shapes Shapes { get; }
    }

    /// <summary>A cell, or from Worksheet.Cells the whole sheet indexed by row and column.</summary>
    public class Range
    {
        private readonly Worksheet sheet;
        private readonly int row;
        private readonly int column;

        internal Range(Worksheet sheet, int row, int column)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
        }

        /// <summary>Reads give the cell; assigning a value stores it in the cell, as the interop layer does.</summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get => new Range(sheet, row + System.Convert.ToInt32(RowIndex) - 1, column + System.Convert.ToInt32(ColumnIndex) - 1);
            set => ((Range)this[RowIndex, ColumnIndex]).Value2 = value is Range cell ? cell.Value2 : value;
        }

        internal object Value2
        {
            get => sheet.Values.TryGetValue((row, column), out var value) ? value : null;
            set => sheet.Values[(row, column)] = value;
        }
    }

    public class Shapes
    {
        private readonly Worksheet sheet;
        private readonly List<Shape> items = new List<Shape>();

        internal Shapes(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public Shape AddChart(XlChartType XlChartType, object Left = null, object Top = null, object Width = null, object Height = null)
        {
            var shape = new Shape(new Chart(sheet) { ChartType = XlChartType });
            items.Add(shape);
            return shape;
        }
    }

    public class Shape
    {
        internal Shape(Chart chart)
        {
            Chart = chart;
        }

        public Chart Chart { get; }

        public void Copy() => Clipboard.Content = Chart;
    }

    public class ChartTitle
    {
        public string Text { get; set; }
    }

    public class AxisTitle
    {
        public string Text { get; set; }
    }

    public class Axis
    {
        public bool HasTitle { get; set; }
        public AxisTitle AxisTitle { get; } = new AxisTitle();
    }

    public class Chart
    {
        internal readonly Dictionary<(XlAxisType, XlAxisGroup), Axis> axes = new Dictionary<(XlAxisType, XlAxisGroup), Axis>();

        internal Chart(Worksheet sheet)
        {
            Sheet = sheet;
        }

        /// <summary>The sheet whose cells the chart draws.</summary>
        internal Worksheet Sheet { get; }
        public XlChartType ChartType { get; set; }
        public bool HasLegend { get; set; }
        public bool HasTitle { get; set; }
        public ChartTitle ChartTitle { get; } = new ChartTitle();
        internal XlDataLabelsType DataLabelsType { get; private set; } = XlDataLabelsType.xlDataLabelsShowNone;

        public void ApplyDataLabels(XlDataLabelsType Type, object LegendKey = null,
            object AutoText = null, object HasLeaderLines = null, object ShowSeriesName = null, object ShowCategoryName = null,
            object ShowValue = null, object ShowPercentage = null, object ShowBubbleSize = null, object Separator = null)
        {
            DataLabelsType = Type;
        }

        /// <summary>One axis of the chart, the same object each time it is asked for.</summary>
        public object Axes(object Type, object AxisGroup)
        {
            var key = ((XlAxisType)Convert.ToInt32(Type), (XlAxisGroup)Convert.ToInt32(AxisGroup));
            if (!axes.TryGetValue(key, out var axis)) axes[key] = axis = new Axis();
            return axis;
        }
    }
}

namespace Microsoft.Office
{
    /// <summary>What was last copied in one of the host programs, for the other to paste.</summary>
    internal static class Clipboard
    {
        internal static object Content;
    }
}
