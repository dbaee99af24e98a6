// Stand-in for the Office host: what a Word document holds besides text (Microsoft.Office.Interop.Word):
// content controls, fields, equations, inline pictures and charts, and tables, as the add-in calls
// them. Word is a host program and is not rebuilt here. Each item keeps its place in the document's
// text (see Document.Replace), so it moves with edits and is gone once its text is deleted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public enum WdContentControlType
    {
        wdContentControlRichText = 0,
        wdContentControlPicture = 2,
        wdContentControlBuildingBlockGallery = 5,
        wdContentControlRepeatingSection = 9
    }

    public enum WdContentControlAppearance
    {
        wdContentControlBoundingBox = 0,
        wdContentControlHidden = 2
    }

    public enum WdUnits
    {
        wdCharacter = 1,
        wdLine = 5
    }

    public enum WdColor
    {
        wdColorAutomatic = -16777216
    }

    public enum WdFieldType
    {
        wdFieldTitle = 15
    }

    public enum WdTableFieldSeparator
    {
        wdSeparateByTabs = 1
    }

    public enum WdLineStyle
    {
        wdLineStyleNone = 0,
        wdLineStyleSingle = 1
    }

    public enum WdAutoFitBehavior
    {
        wdAutoFitFixed = 0,
        wdAutoFitContent = 1
    }

    public enum WdPreferredWidthType
    {
        wdPreferredWidthAuto = 1,
        wdPreferredWidthPercent = 2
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

    /// <summary>A named place in a document; the add-in names the type and uses none of its members.</summary>
    public class Bookmark
    {
    }

    /// <summary>A content control: its contents lie between a start and an end mark of its own.</summary>
    public class ContentControl : IAnchored
    {
        private static int lastId = 1000;
        private readonly Document document;
        internal readonly Range Span;

        internal ContentControl(Document document, int start, int end)
        {
            this.document = document;
            Span = new Range(document, start, end) { Inclusive = true };
        }

        Range IAnchored.Span => Span;
        int IAnchored.Marks => 1;

        public string ID { get; } = (++lastId).ToString();
        public string Tag { get; set; }
        public bool LockContents { get; set; }
        public WdContentControlAppearance Appearance { get; set; }
        internal string PlaceholderText { get; private set; }

        /// <summary>The contents, without the control's marks.</summary>
        public Range Range => new Range(document, Span.Start, Span.End);

        public ContentControl ParentContentControl => document.ContentControlAround(Span.Start - 1, Span.End + 1);

        public void SetPlaceholderText(object BuildingBlock = null, Range Range = null, object Text = null) =>
            PlaceholderText = Range?.Text ?? Text?.ToString();

        /// <summary>Removes the control, and its contents too when asked.</summary>
        public void Delete(bool DeleteContents = false)
        {
            if (!document.Items.Contains(this)) return;
            int start = Span.Start, end = Span.End;
            if (DeleteContents)
            {
                document.Replace(start - 1, end + 1, string.Empty);
                return;
            }
            document.Items.Remove(this);
            document.Replace(end, end + 1, string.Empty);
            document.Replace(start - 1, start, string.Empty);
        }
    }

    /// <summary>The content controls of a document, or those lying within a range, in document order.</summary>
    public class ContentControls : IEnumerable
    {
        private readonly Document document;
        private readonly Range scope;

        internal ContentControls(Document document, Range scope)
        {
            this.document = document;
            this.scope = scope;
        }

        private List<ContentControl> Selected => scope == null
            ? document.Items.OfType<ContentControl>().OrderBy(c => c.Span.Start).ToList()
            : document.ItemsWithin<ContentControl>(scope.Start, scope.End).ToList();

        public int Count => Selected.Count;

        public IEnumerator GetEnumerator() => Selected.GetEnumerator();

        public ContentControl Add(WdContentControlType Type, ref object Range) => Add(Type, Range);

        /// <summary>
        /// Wraps a range (by default the range of the collection, or the selection) in a new control:
        /// a mark goes on each side, and the control's contents are the range's text.
        /// </summary>
        public ContentControl Add(WdContentControlType Type = WdContentControlType.wdContentControlRichText, object Range = null)
        {
            var selection = document.ActiveWindow.Selection;
            var at = Range as Range ?? scope ?? selection.Range;
            int start = at.Start, end = at.End;
            int selectionStart = selection.Start, selectionEnd = selection.End;
            document.Replace(end, end, Document.Mark.ToString());
            document.Replace(start, start, Document.Mark.ToString());
            var control = new ContentControl(document, start + 1, end + 1);
            document.Items.Add(control);
            if (start <= selectionStart && selectionEnd <= end)
            {
                // A selection in the wrapped text stays on it, now inside the control.
                selection.Start = selectionStart + 1;
                selection.End = selectionEnd + 1;
            }
            return control;
        }
    }

    /// <summary>A field: its code, and its result lying in the text between two marks.</summary>
    public class Field : IAnchored
    {
        private readonly Document document;
        internal readonly Range Span;
        private readonly Document codeStory;

        internal Field(Document document, int start, int end, string code)
        {
            this.document = document;
            Span = new Range(document, start, end) { Inclusive = true };
            codeStory = new Document(document.Application, false);
            codeStory.Content.Text = code;
        }

        Range IAnchored.Span => Span;
        int IAnchored.Marks => 1;

        public Range Code => new Range(codeStory, 0, codeStory.Chars.Length - 1);
        public Range Result => new Range(document, Span.Start, Span.End);
        public bool ShowCodes { get; set; }

        public void Delete()
        {
            if (document.Items.Contains(this)) document.Replace(Span.Start - 1, Span.End + 1, string.Empty);
        }
    }

    public class Fields : IEnumerable
    {
        private readonly Range scope;

        internal Fields(Range scope)
        {
            this.scope = scope;
        }

        private List<Field> Selected => scope.Document.ItemsWithin<Field>(scope.Start, scope.End).ToList();

        public int Count => Selected.Count;

        public Field this[int Index] => Selected[Index - 1];

        public IEnumerator GetEnumerator() => Selected.GetEnumerator();

        /// <summary>
        /// Puts a field in place of the range. Its code is the field type's keyword and the text;
        /// its result shows the text's first argument, as a TITLE field shows the title it is given:
        /// the text in quotes, or else its first word.
        /// </summary>
        public Field Add(Range Range, ref object Type, ref object Text)
        {
            var document = Range.Document;
            string text = Text == null || Text is System.Reflection.Missing ? string.Empty : Text.ToString();
            string keyword = Type is WdFieldType type ? type.ToString().Substring(7).ToUpperInvariant() + " " : string.Empty;
            string result = text.StartsWith("\"") ? text.Substring(1).Split('"')[0] : text.Split(' ')[0];
            int start = Range.Start;
            document.Replace(start, Range.End, Document.Mark + result + Document.Mark);
            var field = new Field(document, start + 1, start + 1 + result.Length, keyword + text);
            document.Items.Add(field);
            return field;
        }
    }

    /// <summary>An equation over a stretch of text.</summary>
    public class OMath : IAnchored
    {
        private readonly Document document;
        internal readonly Range Span;

        internal OMath(Range range)
        {
            document = range.Document;
            Span = new Range(document, range.Start, range.End);
        }

        Range IAnchored.Span => Span;
        int IAnchored.Marks => 0;

        public Range Range => new Range(document, Span.Start, Span.End);
        internal bool BuiltUp { get; private set; }

        public void BuildUp() => BuiltUp = true;

        /// <summary>Turns the equation back into plain text.</summary>
        public void Remove() => document.Items.Remove(this);
    }

    public class OMaths : IEnumerable
    {
        private readonly Range scope;

        internal OMaths(Range scope)
        {
            this.scope = scope;
        }

        private List<OMath> Selected => scope.Document.ItemsWithin<OMath>(scope.Start, scope.End).ToList();

        public int Count => Selected.Count;

        public OMath this[int Index] => Selected[Index - 1];

        public IEnumerator GetEnumerator() => Selected.GetEnumerator();

        /// <summary>Makes the range an equation and gives the range back.</summary>
        public Range Add(Range Range)
        {
            Range.Document.Items.Add(new OMath(Range));
            return Range;
        }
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

    /// <summary>A chart in the document, made by pasting one copied from Excel.</summary>
    public class Chart
    {
        private readonly Dictionary<(int, int), Axis> axes = new Dictionary<(int, int), Axis>();

        internal Chart(Excel.Chart copied)
        {
            ChartType = (Core.XlChartType)(int)copied.ChartType;
            HasLegend = copied.HasLegend;
            ChartTitle.Text = copied.ChartTitle.Text;
            DataLabelsType = (XlDataLabelsType)(int)copied.DataLabelsType;
            foreach (var pair in copied.axes)
            {
                var axis = (Axis)Axes(pair.Key.Item1, pair.Key.Item2);
                axis.HasTitle = pair.Value.HasTitle;
                axis.AxisTitle.Text = pair.Value.AxisTitle.Text;
            }
        }

        public Core.XlChartType ChartType { get; set; }
        public bool HasLegend { get; set; }
        public ChartTitle ChartTitle { get; } = new ChartTitle();
        internal XlDataLabelsType DataLabelsType { get; private set; }

        public void ApplyDataLabels(XlDataLabelsType Type, object LegendKey = null,
            object AutoText = null, object HasLeaderLines = null, object ShowSeriesName = null, object ShowCategoryName = null,
            object ShowValue = null, object ShowPercentage = null, object ShowBubbleSize = null, object Separator = null)
        {
            DataLabelsType = Type;
        }

        /// <summary>One axis of the chart, the same object each time it is asked for.</summary>
        public object Axes(object Type, object AxisGroup)
        {
            var key = (Convert.ToInt32(Type), Convert.ToInt32(AxisGroup));
            if (!axes.TryGetValue(key, out var axis)) axes[key] = axis = new Axis();
            return axis;
        }
    }

    /// <summary>A picture or chart standing in the text as one mark.</summary>
    public class InlineShape : IAnchored
    {
        private readonly Document document;
        internal readonly Range Span;

        internal InlineShape(Document document, int position, string fileName, Chart chart)
        {
            this.document = document;
            Span = new Range(document, position, position + 1);
            FileName = fileName;
            Chart = chart;
        }

        Range IAnchored.Span => Span;
        int IAnchored.Marks => 0;

        internal string FileName { get; }
        public Chart Chart { get; }

        public void Delete()
        {
            if (document.Items.Contains(this)) document.Replace(Span.Start, Span.End, string.Empty);
        }
    }

    public class InlineShapes : IEnumerable
    {
        private readonly Range scope;

        internal InlineShapes(Range scope)
        {
            this.scope = scope;
        }

        private List<InlineShape> Selected => scope.Document.ItemsWithin<InlineShape>(scope.Start, scope.End).ToList();

        public int Count => Selected.Count;

        public InlineShape this[int Index] => Selected[Index - 1];

        /// <summary>Walks the live collection by position, as Word does, so deleting the current shape skips the next.</summary>
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return Selected[i];
        }

        /// <summary>Puts the picture in a file in place of the range given, or of the collection's range.</summary>
        public InlineShape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Range = null) =>
            Insert(Range as Range ?? scope, null, FileName);

        internal static InlineShape Insert(Range at, Chart chart, string fileName = null)
        {
            var document = at.Document;
            int start = at.Start;
            document.Replace(start, at.End, Document.Mark.ToString());
            var shape = new InlineShape(document, start, fileName, chart);
            document.Items.Add(shape);
            return shape;
        }
    }

    /// <summary>A footnote: its reference mark stands in the text as one mark, its text is kept apart.</summary>
    public class Footnote : IAnchored
    {
        private readonly Document document;
        internal readonly Range Span;
        private readonly Document noteStory;

        internal Footnote(Document document, int position, string text)
        {
            this.document = document;
            Span = new Range(document, position, position + 1);
            noteStory = new Document(document.Application, false);
            noteStory.Content.Text = text;
        }

        Range IAnchored.Span => Span;
        int IAnchored.Marks => 0;

        /// <summary>The footnote's text.</summary>
        internal string Text => noteStory.Content.Text;
    }

    public class Footnotes
    {
        internal Footnotes()
        {
        }

        /// <summary>Puts a footnote's reference mark in place of the range, with the text given.</summary>
        public Footnote Add(Range Range, ref object Reference, ref object Text)
        {
            var document = Range.Document;
            int start = Range.Start;
            document.Replace(start, Range.End, Document.Mark.ToString());
            var note = new Footnote(document, start, Text == null || Text is System.Reflection.Missing ? string.Empty : Text.ToString());
            document.Items.Add(note);
            return note;
        }
    }
}
