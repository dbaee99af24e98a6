/*
 * Turns a data-access Value into a flat, tab-joinable FunctionTable. The header JSON becomes one
 * or more header rows, the nested rows are flattened depth-first with sequential IDs, parent IDs
 * and levels, and the footer becomes a single row. The helper methods fill a FunctionTable created
 * by GetFunctionTable. The table's string properties then join every cell and row with tabs, and
 * row cells are indented with dashes by nesting level.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Collections.Generic;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.Helpers
{
    public class FunctionTableHelper
    {
        /// <summary>
        /// The two flags only affect how shorter header rows are padded; rows and footers are
        /// copied unchanged. Each section is skipped when its source is null.
        /// </summary>
        public static FunctionTable GetFunctionTable(Ralbedor.DataAccess.Domain.Value value, bool hasmargins, bool hasworstcase)
        {
            FunctionTable functionTable = new FunctionTable();
            //Headers
            if (value.headers != null)
            {
                GetFunctionTableAddHeaders(functionTable, value, hasmargins, hasworstcase);
            }
            //Rows
            if (value.rows != null)
            {
                GetFunctionTableAddRow(functionTable, value.rows, 0, 0);
            }
            //Footers
            if (value.footer != null)
            {
                GetFunctionTableAddFooters(functionTable, value);
            }
            return functionTable;
        }
        /// <summary>
        /// Walks the rows depth-first in pre-order, appending each row that has columns with a
        /// 1-based ID equal to its insertion position. For example, [A with child B, then C] gives
        /// A (ID 1, level 0, parent 0), B (ID 2, level 1, parent 1) and C (ID 3, level 0, parent
        /// 0). A parent ID of 0 marks a top-level row.
        /// </summary>
        public static void GetFunctionTableAddRow(FunctionTable fnTable, List<Row> rows, int level, int parentID)
    {
            foreach (Row row in rows)
            {
                int ID = 0;
                bool hasRows = row.rows != null && row.rows.Count > 0;

                // A row without columns adds no entry. Its children are still visited, but ID
                // stays 0, so they are given parent ID 0.
                if (row.cols != null && row.cols.Count > 0)
                {
                    FunctionTableRow newRow = new FunctionTableRow();
                    newRow.Level = level;
                    ID = newRow.ID = fnTable.Rows.Count + 1;
                    newRow.ParentId = parentID;
                    newRow.ColumValues = new List<string>(row.cols);
                    newRow.HasChild = hasRows;
                    fnTable.Rows.Add(newRow);
                }
                if (hasRows)
                {
                    GetFunctionTableAddRow(fnTable, row.rows, level + 1, ID);
                }
            }
            // This runs at the end of every recursive call as well. The outermost call sets the
            // final value over all rows, for example 1 for the A/B/C case.
            fnTable.MaxLevel = fnTable.Rows.Count > 0 ? fnTable.Rows.Max(l => l.Level) : 0;

        }
        public static void GetFunctionTableAddHeaders(FunctionTable fnTable, Ralbedor.DataAccess.Domain.Value value, bool hasmargins, bool hasworstcase)
    {
            // The header object is cast to a JArray, so a header of any other type throws here.
            var headers = ((JArray)value.headers).Cast<object>().ToList();
            // An array of arrays means several header rows. Otherwise the elements form one flat
            // header row, which is built below.
            if (headers.Count > 0 && (headers[0] is JArray)) {
                int maxOFheader = headers.Select(x => ((JArray)x).Count).Max();
                foreach (var header in headers)
                {
                    List<string> colValues = new List<string>();
                    var headerJ = ((JArray)header);
                    foreach (var item in headerJ)
                    {
                        colValues.Add(item.ToString());
                        // For a row shorter than the longest, padding follows each item from the
                        // second onward. With a longest row of 3, the row ["x","y"] and margins
                        // on, the result is x, y and four empty cells. With worst cases also on,
                        // it has six empty cells.
                        if (colValues.Count > 1 && headerJ.Count < maxOFheader) {
                            if (hasmargins) colValues.AddRange(new List<string>() {string.Empty,string.Empty, string.Empty, string.Empty });
                            if (hasworstcase) colValues.AddRange(new List<string>() { string.Empty, string.Empty});

                        }
                    }
                    fnTable.Headers.Add(new FunctionTableHeader() { ID = fnTable.Headers.Count + 1, ColumValues = new List<string>(colValues.ToList()) });
                }

            }
            // This also runs when the header array is empty, giving one header row with no cells.
            if (fnTable.Headers.Count == 0)
                fnTable.Headers.Add(new FunctionTableHeader() { ID = 1, ColumValues = headers.Select(x => x.ToString()).ToList() });

        }
        public static void GetFunctionTableAddFooters(FunctionTable fnTable, Ralbedor.DataAccess.Domain.Value value){
            // The footer always forms exactly one row with ID 0, holding a copy of the footer
            // values.
            fnTable.Footers.Add(new FunctionTableFooter()
            {
                ID = 0,
                ColumValues = new List<string>(value.footer)
            });
        }
    }

    public class FunctionTable
    {
        public FunctionTable()
        {
            Headers = new List<FunctionTableHeader>();
            Rows = new List<FunctionTableRow>();
            Footers = new List<FunctionTableFooter>();
            
        }
        public int MaxLevel { get; set; }
        public List<FunctionTableHeader> Headers { get; set; }
        public List<FunctionTableRow> Rows { get; set; }
        public List<FunctionTableFooter> Footers { get; set; }
        public int TableRowCount
        {
            get
            {
                // Counts one line per header, data row and footer.
                return Headers.Count + Rows.Count + Footers.Count;
            }
        }
        public int TableColumnCount
        {
            get
            {
                // The widest row in any section decides the count, and empty sections count as 0.
                return new List<int>() {
                    Headers.Count > 0 ? Headers.Max(x => x.ColumValues.Count) : 0,
                    Rows.Count > 0 ? Rows.Max(x=>x.ColumValues.Count):0,
                    Footers.Count > 0 ? Footers.Max(x=>x.ColumValues.Count) : 0
                }.Max();
            }
        }
        public string RowString
        {
            get
            {
                // Rows are joined with a tab, the same separator as cells, so row boundaries
                // cannot be told apart from cell boundaries in the result.
                return string.Join("\t", Rows.Select(x => x.RowString).ToList());
            }
        }

        public string HeaderString
        {
            get
            {
                return string.Join("\t", Headers.Select(x => x.RowString).ToList());
            }
        }

        public string FooterString
        {
            get
            {
                return string.Join("\t", Footers.Select(x => x.RowString).ToList());
            }
        }

        public string TableString
        {
            get
            {
                var tableRowStrings = new List<string>();
                // Sections whose string is empty or whitespace-only are left out, so a missing
                // footer adds no trailing tab.
                if (!string.IsNullOrWhiteSpace(HeaderString)) {
                    tableRowStrings.Add(HeaderString);
                }
                if (!string.IsNullOrWhiteSpace(RowString))
                {
                    tableRowStrings.Add(RowString);
                }
                if (!string.IsNullOrWhiteSpace(FooterString))
                {
                    tableRowStrings.Add(FooterString);
                }

                return string.Join("\t",tableRowStrings);
            }
        }
    }

    public class FunctionTableHeader
    {
        public int ID { get; set; }
        public List<string> ColumValues { get; set; }
        public string RowString
        {
            get
            {
                return string.Join("\t", ColumValues);
            }
        }
    }
    public class FunctionTableFooter
    {
        public int ID { get; set; }
        public List<string> ColumValues { get; set; }
        public string RowString
        {
            get
            {
                return string.Join("\t", ColumValues);
            }
        }
    }
    public class FunctionTableRow
    {
        public int ID { get; set; }
        public int ParentId { get; set; }
        public bool HasChild { get; set; }
        public int Level { get; set; }

        public string RowIdentifier
        {
            get
            {
                // For example, ID 5 at level 2 gives "5_2".
                return ID.ToString() + "_" + Level.ToString();
            }
        }
        public List<string> ColumValues { get; set; }

        public string RowString
        {
            get
            {
                return GetPadding() + string.Join("\t", ColumValues);
            }
        }

        /// <summary>
        /// Only the first column carries the level indentation. An index outside ColumValues throws
        /// from the list indexer.
        /// </summary>
        public string GetColValues(int colIndex)
        {
            string result = string.Empty;
            if (colIndex == 0)
            {
                result = GetPadding() + ColumValues[colIndex];
            }
            else
            {
                result = ColumValues[colIndex];
            }

            return result;
        }
        /// <summary>
        /// The prefix is three dashes per level, so level 0 gives no padding and level 2 gives
        /// "------". The leaf and parent suffixes are both empty, so HasChild leaves the result the
        /// same.
        /// </summary>
        public string GetPadding()
        {
            string leaf = "";
            string paranet = "";
            string padded = "---";
            string prefix = string.Empty;
            for (int i = 1; i <= Level; i++)
            {
                prefix += padded;
            }
            if (HasChild)
            {
                return prefix + paranet;
            }
            else
            {
                return prefix + leaf;
            }
        }
    }


}
