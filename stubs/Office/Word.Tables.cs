// Stand-in for the Office host: Word's tables (Microsoft.Office.Interop.Word) as the add-in calls them.
// Word is a host program and is not rebuilt here. A table lies in the document's text as Word's do:
// each cell's text ends in the end mark "\r\a", and one more "\r\a" closes each row. Rows and columns
// are added and deleted in that text, so ranges around and after the table follow.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public class Table : IAnchored
    {
        internal const string EndMark = "\r\a";
        internal readonly Document Document;
        internal readonly Range Span;
        internal readonly List<Row> RowList;
        internal readonly List<Column> ColumnList;

        internal Table(Document document, int start, int rows, int columns)
        {
            Document = document;
            Span = new Range(document, start, start);
            RowList = Enumerable.Range(0, rows).Select(_ => new Row(this)).ToList();
            ColumnList = Enumerable.Range(0, columns).Select(_ => new Column(this)).ToList();
        }

        Range IAnchored.Span => Span;
        int IAnchored.Marks => 0;

        public Range Range => new Range(Document, Span.Start, Span.End);
        public Rows Rows => new Rows(this);
        public Columns Columns => new Columns(this);
        public Borders Borders { get; } = new Borders();
        public string Descr { get; set; }
        public WdPreferredWidthType PreferredWidthType { get; set; } = WdPreferredWidthType.wdPreferredWidthAuto;
        public float PreferredWidth { get; set; }
        public float LeftPadding { get; set; }
        internal WdAutoFitBehavior AutoFit { get; private set; } = WdAutoFitBehavior.wdAutoFitFixed;

        public Cell Cell(int Row, int Column) => new Cell(RowList[Row - 1], ColumnList[Column - 1]);

        public void AutoFitBehavior(WdAutoFitBehavior Behavior) => AutoFit = Behavior;

        public void Delete()
        {
            if (Document.Items.Contains(this)) Document.Replace(Span.Start, Span.End, string.Empty);
        }

        /// <summary>Where each piece of the table starts (a cell, or the close of a row), and where the table ends.</summary>
        internal List<int> Bounds()
        {
            var bounds = new List<int> { Span.Start };
            string text = Document.Chars.ToString(Span.Start, Span.End - Span.Start);
            for (int i = text.IndexOf(EndMark, StringComparison.Ordinal); i >= 0; i = text.IndexOf(EndMark, i + 2, StringComparison.Ordinal))
            {
                bounds.Add(Span.Start + i + 2);
            }
            return bounds;
        }

        /// <summary>The character a separator argument stands for: a string's first one, or a WdTableFieldSeparator's; a tab by default.</summary>
        internal static char SeparatorChar(object separator) => separator is string s && s.Length > 0 ? s[0]
            : separator is WdTableFieldSeparator || separator is int ? "\r\t,,"[Math.Max(0, Math.Min(3, Convert.ToInt32(separator)))]
            : '\t';

        /// <summary>The number of the piece for a cell, counting from 0; the column after the last is the row's close.</summary>
        internal int Piece(int row, int column) => row * (ColumnList.Count + 1) + column;
    }

    /// <summary>The tables of a document, or those a range reaches into, in document order.</summary>
    public class Tables : IEnumerable
    {
        private readonly Range scope;

        internal Tables(Range scope)
        {
            this.scope = scope;
        }

        private List<Table> Selected => scope.Document.Items.OfType<Table>()
            .Where(t => t.Span.Start < Math.Max(scope.End, scope.Start + 1) && scope.Start < t.Span.End)
            .OrderBy(t => t.Span.Start).ToList();

        public int Count => Selected.Count;

        public Table this[int Index] => Selected[Index - 1];

        public IEnumerator GetEnumerator() => Selected.GetEnumerator();
    }

    public class Borders
    {
        public WdLineStyle InsideLineStyle { get; set; }
        public WdLineStyle OutsideLineStyle { get; set; }
    }

    public class Row
    {
        private Table table;

        internal Row(Table table)
        {
            this.table = table;
        }

        public int Index => table.RowList.IndexOf(this) + 1;
        public string ID { get; set; }
        public Cells Cells => new Cells(table.ColumnList.Select(c => new Cell(this, c)));

        public Range Range
        {
            get
            {
                var bounds = table.Bounds();
                int row = Index - 1;
                return new Range(table.Document, bounds[table.Piece(row, 0)], bounds[table.Piece(row + 1, 0)]);
            }
        }

        public void Delete()
        {
            var range = Range;
            table.RowList.Remove(this);
            table.Document.Replace(range.Start, range.End, string.Empty);
        }

        /// <summary>
        /// Turns the row into a paragraph of its cells' text joined by the separator. The rows after it,
        /// if any, become a table of their own.
        /// </summary>
        public Range ConvertToText(object Separator = null, object NestedTables = null)
        {
            var document = table.Document;
            var bounds = table.Bounds();
            int row = Index - 1;
            int start = bounds[table.Piece(row, 0)], end = bounds[table.Piece(row + 1, 0)];
            var cells = Enumerable.Range(table.Piece(row, 0), table.ColumnList.Count)
                .Select(k => document.Chars.ToString(bounds[k], bounds[k + 1] - 2 - bounds[k]));
            string text = string.Join(Table.SeparatorChar(Separator).ToString(), cells) + "\r";
            var later = table.RowList.Skip(row + 1).ToList();
            table.RowList.RemoveRange(row, table.RowList.Count - row);
            int laterEnd = table.Span.End - (end - start) + text.Length;
            table.Span.End = start;
            document.Replace(start, end, text);
            if (later.Count > 0)
            {
                var rest = new Table(document, start + text.Length, 0, table.ColumnList.Count);
                rest.Span.SetRange(start + text.Length, laterEnd);
                later.ForEach(r => r.table = rest);
                rest.RowList.AddRange(later);
                document.Items.Add(rest);
            }
            if (table.RowList.Count == 0) document.Items.Remove(table);
            return new Range(document, start, start + text.Length);
        }

        /// <summary>The cell of this row in a column: its text and the cell's end mark.</summary>
        internal Range CellRange(Column column)
        {
            var bounds = table.Bounds();
            int piece = table.Piece(Index - 1, column.Index - 1);
            return new Range(table.Document, bounds[piece], bounds[piece + 1]) { EndsWithCellMark = true };
        }
    }

    public class Column
    {
        private readonly Table table;

        internal Column(Table table)
        {
            this.table = table;
        }

        public int Index => table.ColumnList.IndexOf(this) + 1;
        public Cells Cells => new Cells(table.RowList.Select(r => new Cell(r, this)));
        public WdPreferredWidthType PreferredWidthType { get; set; } = WdPreferredWidthType.wdPreferredWidthAuto;

        /// <summary>Deletes the column's cell from every row; deleting the last column deletes the table.</summary>
        public void Delete()
        {
            var bounds = table.Bounds();
            int column = Index - 1;
            table.ColumnList.Remove(this);
            for (int row = table.RowList.Count - 1; row >= 0; row--)
            {
                int piece = row * (table.ColumnList.Count + 2) + column;
                table.Document.Replace(bounds[piece], bounds[piece + 1], string.Empty);
            }
            if (table.ColumnList.Count == 0) table.Delete();
        }
    }

    public class Rows : IEnumerable
    {
        private readonly Table table;

        internal Rows(Table table)
        {
            this.table = table;
        }

        public int Count => table.RowList.Count;

        public Row this[int Index] => table.RowList[Index - 1];

        public IEnumerator GetEnumerator() => table.RowList.ToList().GetEnumerator();

        public Row Add(ref object BeforeRow) => Add(BeforeRow);

        /// <summary>Adds an empty row before the one given, or at the end.</summary>
        public Row Add(object BeforeRow = null)
        {
            int index = BeforeRow is Row before && table.RowList.Contains(before) ? before.Index - 1 : Count;
            int at = table.Bounds()[table.Piece(index, 0)];
            int first = table.Span.Start, last = table.Span.End;
            string cells = string.Concat(Enumerable.Repeat(Table.EndMark, table.ColumnList.Count + 1));
            table.Document.Replace(at, at, cells);
            table.Span.SetRange(first, last + cells.Length);
            var row = new Row(table);
            table.RowList.Insert(index, row);
            return row;
        }
    }

    public class Columns : IEnumerable
    {
        private readonly Table table;

        internal Columns(Table table)
        {
            this.table = table;
        }

        public int Count => table.ColumnList.Count;

        public Column this[int Index] => table.ColumnList[Index - 1];

        public IEnumerator GetEnumerator() => table.ColumnList.ToList().GetEnumerator();

        public Column Add(ref object BeforeColumn) => Add(BeforeColumn);

        /// <summary>Adds an empty column before the one given, or at the end.</summary>
        public Column Add(object BeforeColumn = null)
        {
            int index = BeforeColumn is Column before && table.ColumnList.Contains(before) ? before.Index - 1 : Count;
            var bounds = table.Bounds();
            int first = table.Span.Start, last = table.Span.End;
            for (int row = table.RowList.Count - 1; row >= 0; row--)
            {
                int at = bounds[table.Piece(row, index)];
                table.Document.Replace(at, at, Table.EndMark);
            }
            table.Span.SetRange(first, last + Table.EndMark.Length * table.RowList.Count);
            var column = new Column(table);
            table.ColumnList.Insert(index, column);
            return column;
        }

        public void DistributeWidth()
        {
            foreach (var column in table.ColumnList)
            {
                column.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
            }
        }
    }

    public class Cell
    {
        internal Cell(Row row, Column column)
        {
            Row = row;
            Column = column;
        }

        internal Row Row { get; }
        internal Column Column { get; }
        public int RowIndex => Row.Index;
        public int ColumnIndex => Column.Index;

        /// <summary>The cell's text followed by its end mark "\r\a"; setting its Text keeps the mark.</summary>
        public Range Range => Row.CellRange(Column);
    }

    public class Cells : IEnumerable
    {
        private readonly List<Cell> items;

        internal Cells(IEnumerable<Cell> cells)
        {
            items = cells.ToList();
        }

        public int Count => items.Count;

        public Cell this[int Index] => items[Index - 1];

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
