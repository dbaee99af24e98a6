/*
 * Defines the data contracts for a document's recorded history: a DocumentVersion holds
 * DocumentHistory entries, each with an ID, an update time, an UpdatedBy string and a list of
 * DocumentObjectType entries. DocumentObjectType is the base for five value kinds, and the
 * KnownType attributes let data-contract serialization recognise those subclasses inside the
 * base-typed DOT list. Each kind pins two Visibility values so a bound view can pick its layout
 * per kind, and MatrixTypeValue turns its cell lists into DataTables for grid display. EventType
 * holds string constants for kinds of change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace FenreNia.ViewModel
{
    [DataContract]
    public class DocumentVersion
    {
        /// <summary>
        /// Data-contract deserialization does not run constructors, so this empty list is present
        /// only on instances built in code; a deserialized instance whose data lacks DH has it
        /// null.
        /// </summary>
        public DocumentVersion()
        {
            this.DH = new List<DocumentHistory>();
        }
        [DataMember]
        public List<DocumentHistory> DH { get; set; }
    }

    [DataContract]
    public class DocumentHistory
    {
        public DocumentHistory()
        {
            this.DOT = new List<DocumentObjectType>();
        }
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public DateTime Updated { get; set; }
        [DataMember]
        public string UpdatedBy { get; set; }
        [DataMember]
        public List<DocumentObjectType> DOT { get; set; }

    }

    [DataContract]
    [KnownType(typeof(ValiTypeValue))]
    [KnownType(typeof(MatrixTypeValue))]
    [KnownType(typeof(ChartTypeValue))]
    [KnownType(typeof(TableTypeValue))]
    [KnownType(typeof(ImageTypeValue))]
    public class DocumentObjectType
    {
        [DataMember]
        public string ET { get; set; }
        [DataMember]
        public string CId{ get; set; }
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract]
    public class ValiTypeValue : DocumentObjectType
    {
        [DataMember]
        public string PV { get; set; }
        [DataMember]
        public string CV { get; set; }
        [DataMember]
        public string PD { get; set; }
        [DataMember]
        public string CD { get; set; }
        [DataMember]
        public string PR { get; set; }
        [DataMember]
        public string CR { get; set; }

        /// <summary>
        /// The getter always returns Visible and the setter discards its input, so a deserialized
        /// value has no effect; each subclass fixes its own pair of values this way.
        /// </summary>
        [DataMember]
        public Visibility ShowCurrentPastValue { get { return Visibility.Visible; } set { } }

        [DataMember]
        public Visibility ShowMatrixGrid { get { return Visibility.Collapsed; } set { } }
    }
    /// <summary>
    /// Matrix value whose CV and PV cell lists are exposed as grids through CurrentValues and
    /// PreviousValues.
    /// </summary>
    public class MatrixTypeValue : DocumentObjectType
    {
        [DataMember]
        public List<MatrixValis> CV { get; set; }

        /// <summary>
        /// Builds a grid with one column per distinct colId in first-seen order and one row per
        /// distinct rowId, each cell under the column of its colId.
        /// </summary>
        public System.Data.DataTable CurrentValues
        {
            // Example: cells (row 1, col 2, "a"), (row 1, col 5, "b") and (row 2, col 5, "c") give
            // columns "2" and "5" and two rows, ["a", "b"] and [empty, "c"]; rows follow
            // first-seen rowId order. A new table is built on every read, so edits to a returned
            // table are not kept.
            get
            {
                var table = new System.Data.DataTable();
                // A null list gives an empty table with no columns or rows.
                if(CV!=null)
                {
                    foreach (var valiCell in CV)
                    {
                        if (!table.Columns.Contains(valiCell.colId.ToString()))
                        {
                            table.Columns.Add(valiCell.colId.ToString());
                        }
                    }
                    foreach (var row in CV.Select(x=>x.rowId).Distinct())
                    {
                        // Scans the whole list once per distinct row. If two cells share a rowId
                        // and colId, the later one in the list overwrites the earlier.
                        var selectedRowCols = CV.Where(x => x.rowId == row).ToList();
                        var newRow = table.NewRow();
                        foreach (var valiCell in selectedRowCols)
                        {
                            // Each cell goes under its own column; columns the row has no cell for are left empty.
                            newRow[valiCell.colId.ToString()] = valiCell.value;
                        }
                        table.Rows.Add(newRow);
                    }
                }
                
                return table;
            }
        }

        [DataMember]
        public List<MatrixValis> PV { get; set; }
        
        /// <summary>
        /// Built exactly as CurrentValues, but from PV.
        /// </summary>
        public System.Data.DataTable PreviousValues
        {
            get
            {
                var table = new System.Data.DataTable();
                if (PV != null)
                {
                    foreach (var valiCell in PV)
                    {
                        if (!table.Columns.Contains(valiCell.colId.ToString()))
                        {
                            table.Columns.Add(valiCell.colId.ToString());
                        }
                    }
                    foreach (var row in PV.Select(x => x.rowId).Distinct())
                    {
                        var selectedRowCols = PV.Where(x => x.rowId == row).ToList();
                        var newRow = table.NewRow();
                        foreach (var valiCell in selectedRowCols)
                        {
                            newRow[valiCell.colId.ToString()] = valiCell.value;
                        }
                        table.Rows.Add(newRow);
                    }
                }
                return table;
            }
        }

        [DataMember]
        public Visibility ShowCurrentPastValue { get { return Visibility.Collapsed; } set { } }

        [DataMember]
        public Visibility ShowMatrixGrid { get { return Visibility.Visible; } set { } }

        /// <summary>
        /// Excluded from serialization and never set in this class.
        /// </summary>
        [IgnoreDataMember]
        public System.Collections.ObjectModel.ObservableCollection<DataGridColumn> MatrixColumnsCurrent { get; set; }

        [IgnoreDataMember]
        public System.Collections.ObjectModel.ObservableCollection<DataGridColumn> MatrixColumnsPrevious { get; set; }
    }

    /// <summary>
    /// One matrix cell: rowId and colId place it in the grid, and value is the text put in that
    /// cell.
    /// </summary>
    public class MatrixValis
    {
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string formula { get; set; }
        [DataMember]
        public string value { get; set; }
        [DataMember]
        public int rowId { get; set; }
        [DataMember]
        public int colId { get; set; }
    }
    [DataContract]
    public class ChartTypeValue: DocumentObjectType
    {
        [DataMember]
        public List<ChartValis> PV { get; set; }
        [DataMember]
        public List<ChartValis> CV { get; set; }


        [DataMember]
        public Visibility ShowCurrentPastValue { get { return Visibility.Collapsed; } set { } }

        [DataMember]
        public Visibility ShowMatrixGrid { get { return Visibility.Collapsed; } set { } }
    }

    /// <summary>
    /// One named value in a chart's PV or CV list.
    /// </summary>
    public class ChartValis
    {
        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string value { get; set; }
    }

    [DataContract]
    public class TableTypeValue : DocumentObjectType
    {
        [DataMember]
        public string PV { get; set; }
        [DataMember]
        public string CV { get; set; }

        [DataMember]
        public Visibility ShowCurrentPastValue { get { return Visibility.Collapsed; } set { } }

        [DataMember]
        public Visibility ShowMatrixGrid { get { return Visibility.Collapsed; } set { } }
    }

    [DataContract]
    public class ImageTypeValue : DocumentObjectType
    {
        [DataMember]
        public string PV { get; set; }
        [DataMember]
        public string CV { get; set; }


        [DataMember]
        public Visibility ShowCurrentPastValue { get { return Visibility.Collapsed; } set { } }

        [DataMember]
        public Visibility ShowMatrixGrid { get { return Visibility.Collapsed; } set { } }
    }

    /// <summary>
    /// Change-kind constants; the value of NoChange contains a space, unlike its member name.
    /// </summary>
    public class EventType
    {
        public const string Added = "Added";
        public const string Updated = "Updated";
        public const string Removed = "Removed";
        public const string NoChange = "No Change";
    }
}
