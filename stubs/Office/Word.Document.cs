// Stand-in for the Office host: a Word document and its ranges (Microsoft.Office.Interop.Word) as the
// add-in calls them. Word is a host program and is not rebuilt here, and nothing is laid out: a
// document is its characters, and ranges are positions in them that follow every edit the way Word's
// do. A content control, field or table sits in the text like Word's: a content control between two
// marks of its own, a table as cells ending in "\r\a" with "\r\a" after each row. The marks count as
// positions but are left out of Range.Text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public delegate void DocumentEvents2_ContentControlOnEnterEventHandler(ContentControl ContentControl);
    public delegate void DocumentEvents2_ContentControlOnExitEventHandler(ContentControl ContentControl, ref bool Cancel);

    /// <summary>Something kept in a document's text: a content control, field, equation, picture or table.</summary>
    internal interface IAnchored
    {
        Range Span { get; }

        /// <summary>How many marks of its own stand on each side of Span.</summary>
        int Marks { get; }
    }

    public interface _Document
    {
        void SaveAs2(ref object FileName);
        void SaveAs2(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks);
        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
        void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null);
    }

    public class Document : _Document
    {
        internal const char Mark = '\uE000';
        internal readonly StringBuilder Chars = new StringBuilder("\r");
        internal readonly List<IAnchored> Items = new List<IAnchored>();
        private readonly List<WeakReference<Range>> ranges = new List<WeakReference<Range>>();
        private static int documentCount;

        /// <summary>A new blank document in a Word of its own.</summary>
        public Document() : this(new Application())
        {
        }

        /// <summary>A document of a Word; one not listed holds text of the document's own, such as a field's code.</summary>
        internal Document(Application application, bool listed = true)
        {
            Application = application;
            Name = "Document" + (++documentCount);
            ActiveWindow = new Window(this);
            if (!listed) return;
            application.Documents.Items.Add(this);
            application.Activate(this);
        }

        public Application Application { get; }
        public Window ActiveWindow { get; }
        internal string Name { get; private set; }

        /// <summary>The file the document was opened from or last saved to.</summary>
        internal string FullName
        {
            get => fullName ?? Name;
            set
            {
                fullName = value;
                Name = System.IO.Path.GetFileName(value);
            }
        }
        private string fullName;

        public int CompatibilityMode { get; set; } = 15;
        public Range Content => new Range(this, 0, Chars.Length);
        public ContentControls ContentControls => new ContentControls(this, null);
        public Tables Tables => new Tables(Content);
        public Fields Fields => new Fields(Content);
        public OMaths OMaths => new OMaths(Content);

        /// <summary>
        /// Read through dynamic as in the interop assembly, where the property is typed object. The add-in takes it as
        /// its own DocumentProperties interface, which nothing here can implement, so it is null.
        /// </summary>
        public dynamic CustomDocumentProperties { get; }
        public CustomXMLParts CustomXMLParts { get; } = new CustomXMLParts();

        public event DocumentEvents2_ContentControlOnEnterEventHandler ContentControlOnEnter;
        public event DocumentEvents2_ContentControlOnExitEventHandler ContentControlOnExit;

        /// <summary>What Word does when the insertion point moves into a content control.</summary>
        public void RaiseContentControlOnEnter(ContentControl ContentControl) => ContentControlOnEnter?.Invoke(ContentControl);

        /// <summary>What Word does when the insertion point leaves a content control; true when a handler cancelled.</summary>
        public bool RaiseContentControlOnExit(ContentControl ContentControl)
        {
            bool cancel = false;
            ContentControlOnExit?.Invoke(ContentControl, ref cancel);
            return cancel;
        }

        public Range Range(ref object Start, ref object End) => Range(Start, End);

        /// <summary>The range between two positions; a missing start is 0 and a missing end the end of the document.</summary>
        public Range Range(object Start = null, object End = null)
        {
            int start = Start == null || Start is System.Reflection.Missing ? 0 : Convert.ToInt32(Start);
            int end = End == null || End is System.Reflection.Missing ? Chars.Length : Convert.ToInt32(End);
            return new Range(this, start, end);
        }

        public void Activate() => Application.Activate(this);

        /// <summary>Saves to the file the document came from; raises DocumentBeforeSave first.</summary>
        public void Save()
        {
            if (Application.RaiseDocumentBeforeSave(this, fullName == null)) return;
            File.WriteAllText(FullName, ToFileText());
        }

        public void SaveAs2(ref object FileName) => SaveAs2(FileName);

        public void SaveAs2(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks) => SaveAs2(FileName);

        /// <summary>Writes the document's text to the file, which the document then stands for.</summary>
        public void SaveAs2(object FileName = null)
        {
            if (Application.RaiseDocumentBeforeSave(this, true)) return;
            FullName = System.IO.Path.GetFullPath(FileName as string ?? FullName);
            File.WriteAllText(FullName, ToFileText());
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => Close();

        /// <summary>Raises DocumentBeforeClose and, unless a handler cancels, closes the document.</summary>
        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            if (Application.RaiseDocumentBeforeClose(this)) return;
            Application.Closed(this);
        }

        internal string ToFileText() => Chars.ToString().Replace(Mark.ToString(), string.Empty);

        /// <summary>A file's text as document characters: line ends become paragraph marks, one closing the text.</summary>
        internal static string FromFileText(string text)
        {
            text = text.Replace("\r\n", "\r").Replace('\n', '\r');
            return text.EndsWith("\r") ? text.Substring(0, text.Length - 1) : text;
        }

        internal void Track(Range range) => ranges.Add(new WeakReference<Range>(range));

        /// <summary>
        /// Puts text in place of the characters between two positions, the one edit every other one
        /// goes through; the paragraph mark that closes the document stays. What lay wholly in the
        /// replaced characters, marks included, is gone. Ranges move with the text after them. Text
        /// inserted where a range begins or ends stays out of it, and a collapsed range ends up after
        /// it, as the insertion point does; only the contents of a content control or field, held
        /// between its marks, take in text inserted at either end.
        /// </summary>
        internal void Replace(int start, int end, string text)
        {
            end = Math.Min(end, Chars.Length - 1);
            start = Math.Min(start, end);
            text = text ?? string.Empty;
            if (start < end)
            {
                Items.RemoveAll(i => start <= i.Span.Start - i.Marks && i.Span.End + i.Marks <= end);
            }
            Chars.Remove(start, end - start).Insert(start, text);
            int delta = text.Length - (end - start);
            int Map(int p, bool isEnd, bool inclusive, bool collapsed) =>
                p < start ? p
                : p > end ? p + delta
                : start == end ? (inclusive ? (isEnd ? p + delta : p) : (isEnd && !collapsed ? p : p + delta))
                : p == start ? p
                : p == end ? p + delta
                : isEnd ? start + text.Length : start;
            ranges.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var weak in ranges)
            {
                if (weak.TryGetTarget(out var range))
                {
                    bool collapsed = range.Start == range.End;
                    range.Move(Map(range.Start, false, range.Inclusive, collapsed), Map(range.End, true, range.Inclusive, collapsed));
                }
            }
        }

        /// <summary>The items of a kind lying between two positions, marks included, in document order.</summary>
        internal IEnumerable<T> ItemsWithin<T>(int start, int end) where T : IAnchored =>
            Items.OfType<T>().Where(i => start <= i.Span.Start - i.Marks && i.Span.End + i.Marks <= end).OrderBy(i => i.Span.Start);

        /// <summary>The innermost content control whose contents hold the positions.</summary>
        internal ContentControl ContentControlAround(int start, int end) =>
            Items.OfType<ContentControl>().Where(c => c.Span.Start <= start && end <= c.Span.End)
                .OrderByDescending(c => c.Span.Start).ThenBy(c => c.Span.End).FirstOrDefault();
    }

    public class Font
    {
        public int Bold { get; set; }
        public Shading Shading { get; } = new Shading();

        public void Reset()
        {
            Bold = 0;
            Shading.BackgroundPatternColor = WdColor.wdColorAutomatic;
        }
    }

    public class Shading
    {
        public WdColor BackgroundPatternColor { get; set; } = WdColor.wdColorAutomatic;
    }

    /// <summary>A stretch of a document between two positions; it follows the text as the document is edited.</summary>
    public class Range
    {
        private int start;
        private int end;

        internal Range(Document document, int start, int end)
        {
            Document = document;
            SetRange(start, end);
            document.Track(this);
        }

        /// <summary>Set on a cell's range: its last two characters are the cell's end mark, which setting Text keeps.</summary>
        internal bool EndsWithCellMark;

        /// <summary>Set on what lies between two marks: text inserted at either end goes in.</summary>
        internal bool Inclusive;

        internal Document Document { get; }

        public int Start
        {
            get => start;
            set
            {
                start = Clamp(value);
                if (end < start) end = start;
            }
        }

        public int End
        {
            get => end;
            set
            {
                end = Clamp(value);
                if (start > end) start = end;
            }
        }

        /// <summary>The characters of the range without the marks of content controls and fields; null when collapsed.</summary>
        public string Text
        {
            get => start == end ? null : Document.Chars.ToString(start, end - start).Replace(Document.Mark.ToString(), string.Empty);
            set
            {
                if (EndsWithCellMark && value != null)
                {
                    // A cell keeps its one end mark: one given with the text is dropped.
                    value = (value.EndsWith(Table.EndMark) ? value.Substring(0, value.Length - 2) : value).Replace(Table.EndMark, "\r");
                }
                int first = start;
                Document.Replace(start, EndsWithCellMark ? Math.Max(start, end - 2) : end, value);
                SetRange(first, first + (value ?? string.Empty).Length + (EndsWithCellMark ? 2 : 0));
            }
        }

        public int Bold { get => Font.Bold; set => Font.Bold = value; }
        public Font Font { get; } = new Font();
        public Shading Shading { get; } = new Shading();

        public ContentControls ContentControls => new ContentControls(Document, this);
        public Tables Tables => new Tables(this);
        public Fields Fields => new Fields(this);
        public OMaths OMaths => new OMaths(this);
        public InlineShapes InlineShapes => new InlineShapes(this);
        public Footnotes Footnotes => new Footnotes();
        public Paragraphs Paragraphs => new Paragraphs(this);
        public ContentControl ParentContentControl => Document.ContentControlAround(start, end);

        private int Clamp(int position) => Math.Max(0, Math.Min(Document.Chars.Length, position));

        internal void Move(int newStart, int newEnd)
        {
            start = newStart;
            end = newEnd;
        }

        public void SetRange(int Start, int End)
        {
            start = Clamp(Start);
            end = Math.Max(start, Clamp(End));
        }

        /// <summary>Adds a paragraph mark at the end and takes it into the range.</summary>
        public void InsertParagraphAfter()
        {
            int first = start, last = end;
            Document.Replace(last, last, "\r");
            SetRange(first, last + 1);
        }

        public int Delete(ref object Unit, ref object Count) => Delete(Unit, Count);

        /// <summary>Deletes the range's characters, or the one after a collapsed range.</summary>
        public int Delete(object Unit = null, object Count = null)
        {
            if (start == end)
            {
                if (end >= Document.Chars.Length - 1) return 0;
                Document.Replace(start, start + 1, string.Empty);
                return 1;
            }
            int removed = end - start;
            Document.Replace(start, end, string.Empty);
            return removed;
        }

        public void InsertFile(string FileName, ref object Range, ref object ConfirmConversions, ref object Link, ref object Attachment) =>
            InsertFile(FileName, Range, ConfirmConversions, Link, Attachment);

        /// <summary>Puts the text of a file (as Document.SaveAs2 writes it) in place of the range.</summary>
        public void InsertFile(string FileName, object Range = null, object ConfirmConversions = null, object Link = null, object Attachment = null) =>
            Document.Replace(start, end, Document.FromFileText(File.ReadAllText(FileName)));

        /// <summary>Puts the chart last copied in Excel in place of the range, as an inline chart.</summary>
        public void Paste()
        {
            if (Clipboard.Content is Excel.Chart chart)
            {
                InlineShapes.Insert(this, new Chart(chart));
            }
        }

        public Table ConvertToTable(ref object Separator, ref object NumRows, ref object NumColumns, ref object InitialColumnWidth,
            ref object Format, ref object ApplyBorders, ref object ApplyShading, ref object ApplyFont, ref object ApplyColor,
            ref object ApplyHeadingRows, ref object ApplyLastRow, ref object ApplyFirstColumn, ref object ApplyLastColumn,
            ref object AutoFit, ref object AutoFitBehavior, ref object DefaultTableBehavior) => ConvertToTable(ref Separator, ref NumRows, ref NumColumns);

        /// <summary>
        /// Turns the range's text into a table. With a column count the cells, split at the separator
        /// (tabs unless told otherwise), fill the rows one after the other; without, each paragraph is
        /// a row. A row count larger than the text needs adds empty rows.
        /// </summary>
        public Table ConvertToTable(ref object Separator, ref object NumRows, ref object NumColumns, object InitialColumnWidth = null,
            object Format = null, object ApplyBorders = null, object ApplyShading = null, object ApplyFont = null, object ApplyColor = null,
            object ApplyHeadingRows = null, object ApplyLastRow = null, object ApplyFirstColumn = null, object ApplyLastColumn = null,
            object AutoFit = null, object AutoFitBehavior = null, object DefaultTableBehavior = null)
        {
            string text = Text ?? string.Empty;
            if (text.EndsWith("\r")) text = text.Substring(0, text.Length - 1);
            char separator = Table.SeparatorChar(Separator);
            int columns = NumColumns is int givenColumns ? givenColumns : 0;
            var rows = new List<string[]>();
            if (columns > 0)
            {
                var cells = text.Split(separator);
                for (int i = 0; i < cells.Length; i += columns)
                {
                    rows.Add(cells.Skip(i).Take(columns).ToArray());
                }
            }
            else
            {
                rows.AddRange(text.Split('\r').Select(line => line.Split(separator)));
                columns = rows.Max(r => r.Length);
            }
            int rowCount = Math.Max(rows.Count, NumRows is int n ? n : 0);
            var table = new Table(Document, start, rowCount, columns);
            var layout = new StringBuilder();
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    layout.Append(r < rows.Count && c < rows[r].Length ? rows[r][c].Replace(Table.EndMark, "\r") : string.Empty).Append(Table.EndMark);
                }
                layout.Append(Table.EndMark);
            }
            Document.Replace(start, end, layout.ToString());
            table.Span.SetRange(start, start + layout.Length);
            Document.Items.Add(table);
            return table;
        }
    }

    public class Paragraph
    {
        internal Paragraph(Range range)
        {
            Range = range;
        }

        public Range Range { get; }
    }

    /// <summary>The paragraphs a range touches, each from its first character through its paragraph mark.</summary>
    public class Paragraphs
    {
        private readonly List<Paragraph> items = new List<Paragraph>();

        internal Paragraphs(Range range)
        {
            string text = range.Document.Chars.ToString();
            int position = range.Start == 0 ? 0 : ParagraphEnd(text, text.LastIndexOf('\r', range.Start - 1));
            do
            {
                int next = ParagraphEnd(text, text.IndexOf('\r', position));
                if (next <= position) next = text.Length;
                items.Add(new Paragraph(new Range(range.Document, position, next)));
                position = next;
            }
            while (position < range.End && position < text.Length);
        }

        /// <summary>The position after a paragraph mark, or after a cell's end mark "\r\a".</summary>
        private static int ParagraphEnd(string text, int markIndex) =>
            markIndex < 0 ? 0 : markIndex + (markIndex + 1 < text.Length && text[markIndex + 1] == '\a' ? 2 : 1);

        public Paragraph First => items[0];
        public Paragraph this[int Index] => items[Index - 1];
    }
}
