/*
 * Holds the in-memory model that a mapping format is built from and the row data it reads or
 * writes. Column, Columns and ColumnList describe row layouts. Row, Rows, Cell and CellVal hold
 * values. The other classes keep conditions, conversion items, alternate documents, row links,
 * extra values, item translations and transaction ranges. Most of them wrap a List<T> with an
 * indexer, Add, Insert, Remove and Count. Column and Value keep a reference to their owning
 * collection, and their getters follow Owner up to a Format to pick a formula for a particular
 * partner. A Cell can point at an XmlNode, and Row reads and writes go through that node when it
 * is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json;
using Obdalia.Pub.Map;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// One field in a row layout. DataType picks one of the COL_TYPE codes below. ParamIndex and
    /// CalcStr can be overridden for each partner through PrtnrFormulas.
    /// </summary>
    public class Column : IPartnerFormulas
    {
        /// <summary>
        /// Codes stored in DataType. The field defaults to 0, which is COL_TYPE_STR, so a column
        /// whose type was never set is handled as text.
        /// </summary>
        public const int COL_TYPE_STR = 0,
            COL_TYPE_DATE = 1,
            COL_TYPE_TIME = 2,
            COL_TYPE_INT = 3,
            COL_TYPE_REAL = 4,
            COL_TYPE_FIXED_DECIMAL = 5,
            COL_TYPE_MONEY = 6,
            COL_TYPE_PERCENT = 7,
            COL_TYPE_COBOL_REAL = 8,
            COL_TYPE_TRUNC_REAL = 9,
            COL_TYPE_SIBLING_ROW = 10,
            COL_TYPE_DATETIME = 11,
            COL_TYPE_BOOLEAN = 12;

        /// <summary>
        /// Date layout codes. They share their numbers with the time, datetime and boolean code
        /// groups below, so a value only has meaning together with the data type it goes with.
        /// </summary>
        public const int COL_DATE_FORMAT_WIN = 0,
            COL_DATE_FORMAT_CCYYMMDD = 1,
            COL_DATE_FORMAT_YYMMDD = 2,
            COL_DATE_FORMAT_MM_DD_CCYY = 3,
            COL_DATE_FORMAT_M_D_CCYY = 4,
            COL_DATE_FORMAT_MMDDYY = 5,
            COL_DATE_FORMAT_MMDDCCYY = 6,
            COL_DATE_FORMAT_MM_DD_YY = 7,
            COL_DATE_FORMAT_M_D_YY = 8,
            COL_DATE_FORMAT_ISO8601 = 9;

        public const int COL_TIME_FORMAT_WIN = 0;

        public const int COL_DATETIME_FORMAT_ISO8601 = 0,
            COL_DATETIME_FORMAT_ISO8601_TZ = 1,
            COL_DATETIME_FORMAT_SHORT_DATE = 2,
            COL_DATETIME_FORMAT_LONG_DATE = 3,
            COL_DATETIME_FORMAT_FULL_DATE_SHORT_TIME = 4,
            COL_DATETIME_FORMAT_FULL_DATE_LONG_TIME = 5,
            COL_DATETIME_FORMAT_GENERAL_DATE_SHORT_TIME = 6,
            COL_DATETIME_FORMAT_GENERAL_DATE_LONG_TIME = 7,
            COL_DATETIME_FORMAT_MONTH_DAY = 8,
            COL_DATETIME_FORMAT_ROUND_TRIP = 9,
            COL_DATETIME_FORMAT_RFC1123 = 10,
            COL_DATETIME_FORMAT_SORTABLE = 11,
            COL_DATETIME_FORMAT_SHORT_TIME = 12,
            COL_DATETIME_FORMAT_LONG_TIME = 13,
            COL_DATETIME_FORMAT_UNIVERSAL_SORTABLE = 14,
            COL_DATETIME_FORMAT_UNIVERSAL_FULL = 15,
            COL_DATETIME_FORMAT_YEAR_MONTH = 16,
            COL_DATETIME_FORMAT_DOTNET_JAVASCRIPT = 17,
            COL_DATETIME_FORMAT_DOTNET_JSON = 18;

        public const int COL_BOOLEAN_FORMAT_CSHARP = 0,
            COL_BOOLEAN_FORMAT_BASIC = 1,
            COL_BOOLEAN_FORMAT_UPPER = 2,
            COL_BOOLEAN_FORMAT_LOWER = 3,
            COL_BOOLEAN_FORMAT_CAMEL_CASE = 4;

        /// <summary>
        /// These share the values 1 and 2 with COL_TYPE_DATE and COL_TYPE_TIME, so a bare 1 or 2
        /// means different things depending on which field holds it.
        /// </summary>
        public const int COL_TYPE_HEADER = 1,
            COL_TYPE_ITEM = 2;

        public Columns Owner;
        public int DataType = 0;
        public int Size = 0;
        public bool ItemLevel = false;
        /// <summary>
        /// Columns.Add() sets this to the list position at the moment of creation. Columns.Insert,
        /// Remove and Add(value) don't touch it, so after those calls it can differ from the
        /// column's place in the list.
        /// </summary>
        public int FileColIndex;
        public bool Quoted = false;
        public bool NullIfEmpty = false;
        public bool IncludeEmptyValues = false;
        public bool IsAttribute = false;
        public bool HasAttributes = false;
        public bool AllowTextFormattingCharacters = false;
        /// <summary>
        /// Becomes true on any assignment to XPathQuery, even of an empty string, and nothing in
        /// this class sets it back to false.
        /// </summary>
        private bool _bHasXPathQuery = false;
        public bool HasFileRowCount = false;
        public bool HasTransactionRowCount = false;
        public LoopIdTokens LoopIdToken;
        public int LoopId;
        public bool LoopKey = false;

        public int SubType = -1;
        public string Title = "";
        public int SubLoopIndex = -1;
        private int _iParamIndex = -1;
        private string _sCalcStr = string.Empty;
        public string AttributeName = "";
        public string AttributeValue = "";
        private string _sXPathQuery = "";
        /// <summary>
        /// The setter marks the column as having a query. HasXPathQuery therefore reports that the
        /// property was assigned, not that the query text is non-empty.
        /// </summary>
        public string XPathQuery
        {
            get { return _sXPathQuery; }
            set
            {
                _sXPathQuery = value;
                _bHasXPathQuery = true;
            }
        }

        public bool HasXPathQuery
        {
            get { return _bHasXPathQuery; }
        }

        /// <summary>
        /// Per-partner overrides for ParamIndex and CalcStr. When this list is empty, both getters
        /// return the stored defaults.
        /// </summary>
        protected PartnerFormulas _oPrtnrFormulas = new PartnerFormulas();
        public PartnerFormulas PrtnrFormulas
        {
            get { return _oPrtnrFormulas; }
            set { _oPrtnrFormulas = value; }
        }

        /// <summary>
        /// The getter goes through Owner (a Columns) to Owner.Owner. If that is exactly a
        /// ColumnList, the Format is taken from ColumnList.Owner. If its runtime type derives
        /// directly from Format, it is used as the Format. The Format's override partner name then
        /// selects the first formula with that PartnerName. For example, with formulas A→4 and B→7
        /// and override name B, the getter returns 7. With an empty override name or no match, it
        /// returns _iParamIndex. The setter only changes that stored default.
        /// </summary>
        public int ParamIndex
        {
            get
            {
                if (PrtnrFormulas.Formulas.Count > 0 && Owner != null && Owner.Owner != null)
                {
                    string partnerName = string.Empty;
                    if (Owner.Owner.GetType() == typeof(ColumnList))
                    {
                        partnerName = ((Format)((ColumnList)Owner.Owner).Owner).GetOverridePartnerName();
                    }
                    else if (Owner.Owner.GetType().BaseType == typeof(Format))
                    {
                        partnerName = ((Format)Owner.Owner).GetOverridePartnerName();
                    }

                    if (!string.IsNullOrEmpty(partnerName))
                    {
                        foreach (PartnerFormula oFormula in PrtnrFormulas.Formulas)
                        {
                            if (oFormula.PartnerName == partnerName)
                            {
                                return oFormula.ParamIndex;
                            }
                        }
                    }
                }
                return _iParamIndex;
            }
            set
            {
                _iParamIndex = value;
            }
        }

        /// <summary>
        /// Walks the owners the same way as ParamIndex, but matches formulas against
        /// Format.Mapper.PartnerName instead of the override partner name. The two getters can
        /// therefore take their values from different formulas for the same column. Without a
        /// mapper or without a match, the stored _sCalcStr is returned.
        /// </summary>
        public string CalcStr
        {
            get
            {
                if (PrtnrFormulas.Formulas.Count > 0 && Owner != null && Owner.Owner != null)
                {
                    ITokenMapper mapper = null;
                    if (Owner.Owner.GetType() == typeof(ColumnList))
                    {
                        mapper = ((Format)((ColumnList)Owner.Owner).Owner).Mapper;
                    }
                    else if (Owner.Owner.GetType().BaseType == typeof(Format))
                    {
                        mapper = ((Format)Owner.Owner).Mapper;
                    }

                    if (mapper != null)
                    {
                        foreach (PartnerFormula oFormula in PrtnrFormulas.Formulas)
                        {
                            if (oFormula.PartnerName == mapper.PartnerName)
                            {
                                return oFormula.CalcStr;
                            }
                        }
                    }
                }
                return _sCalcStr;
            }
            set
            {
                _sCalcStr = value;
            }
        }

        /// <summary>
        /// Owner may be null. In that case ParamIndex and CalcStr always return the stored
        /// defaults, because their getters check Owner before walking it.
        /// </summary>
        public Column(Columns Owner)
        {
            this.Owner = Owner;
        }
    }

    /// <summary>
    /// One row layout: an ordered list of Column definitions plus row-level settings such as row
    /// type, loop ids, conditions and row identifiers.
    /// </summary>
    public class Columns
    {
        protected List<Column> oColumns = new List<Column>();

        public string Name = "";
        public RowTypes RowType = RowTypes.Undefined;
        public int ChildOf = -1;
        protected RowIDList oRowIDList = new RowIDList();
        public int Index = -1;
        public int NodePosition = -1;
        public int LoopID;
        public int DefaultLoopID;
        public int ParentLoopID;
        public int LoopIDToken;
        public int ParentLoopIDToken;
        /// <summary>
        /// Public field behind CurrentFileRow. Writing either one changes the same value. -1 is its
        /// starting value.
        /// </summary>
        public int iCurrentFileRow = -1;
        public bool HasFileRowCount = false;
        public bool HasTransactionRowCount = false;
        public int CurrentFileRow
        {
            get { return iCurrentFileRow; }
            set { iCurrentFileRow = value; }
        }
        /// <summary>
        /// Snapshot slot filled by ColumnList.BackupFileRows and read back by
        /// ColumnList.ResetFileRows.
        /// </summary>
        public int BackupFileRow = -1;
        public string RowIDString = string.Empty;
        public List<Columns> RowsWithDuplicateIdentifiers = new List<Columns>();
        public List<int> MappedChildRows = new List<int>();
        public bool AlwaysProcessChildren = true;
        public bool ProcessAllLoopEntries { get; set; } = false;
        public bool IncludeUnmappedLoop { get; set; } = false;
        public bool IncludeEmptyValues { get; set; } = false;

        public Cond Cond1 = new Cond();
        public Cond Cond2 = new Cond();
        public bool SiblingOfLoop = false;
        public List<Columns> ChildRows = new List<Columns>();
        public Object Owner;

        public Columns(Object Owner)
        {
            this.Owner = Owner;
        }

        /// <summary>
        /// Reading outside 0..Count-1 returns null instead of throwing, so callers can probe for a
        /// column. The setter has no such check and throws for an index outside the list.
        /// </summary>
        public Column this[int index]
        {
            get
            {
                if (index < 0 || index > oColumns.Count - 1)
                {
                    return null;
                }
                else
                {
                    return oColumns[index];
                }
            }
            set { oColumns[index] = value; }
        }

        /// <summary>
        /// Exposes the live list. Items added through it bypass Add(), so their FileColIndex stays
        /// at 0 and their Owner is whatever they were constructed with.
        /// </summary>
        public List<Column> Col
        {
            get { return (oColumns); }
        }

        public void Clear()
        {
            oColumns.Clear();
        }

        /// <summary>
        /// Creates a column owned by this layout and numbers it by the current count. For example,
        /// with two columns already present the new one gets FileColIndex 2.
        /// </summary>
        public Column Add()
        {
            var oValue = new Column(this);
            oValue.FileColIndex = oColumns.Count;
            oColumns.Add(oValue);
            return (oValue);
        }

        /// <summary>
        /// Adds the given column as it is. Neither its Owner nor its FileColIndex is changed, so a
        /// column built for another layout keeps pointing at that layout.
        /// </summary>
        public Column Add(FormatMapper.Column value)
        {
            oColumns.Add(value);
            return (value);
        }

        public FormatMapper.Column Insert(FormatMapper.Column value, int index)
        {
            oColumns.Insert(index, value);
            return (value);
        }

        /// <summary>
        /// Looks up the element and then removes it by reference. If the same Column instance
        /// appears earlier in the list, that earlier entry is the one removed.
        /// </summary>
        public void Remove(int index)
        {
            oColumns.Remove(oColumns[index]);
        }

        public int Count
        {
            get { return (oColumns.Count); }
        }

        public RowIDList RowIDList
        {
            get { return oRowIDList; }
            set { oRowIDList = value; }
        }

        /// <summary>
        /// Throws away every existing column, with all its settings, and creates iTotal fresh ones
        /// numbered 0..iTotal-1. Zero or a negative total leaves the layout empty and is still
        /// returned as given.
        /// </summary>
        public int SetNumColumns(int iTotal)
        {
            oColumns.Clear();

            for (int iIndex = 0; iIndex < iTotal; iIndex++)
            {
                this.Add();
            }

            return (iTotal);
        }

        /// <summary>
        /// Flattens the row identifiers into one string, writing each as Position,Value and
        /// separating identifiers with a comma. For example, identifiers (3,"H") and (7,"D") give
        /// "3,H,7,D". An empty list gives an empty string.
        /// </summary>
        public void BuildRowIDString()
        {
            StringBuilder sb = new StringBuilder();
            bool bFirst = true;

            foreach (RowID row in oRowIDList.RowID)
            {
                if (!bFirst)
                    sb.Append(',');
                bFirst = false;

                sb.Append(row.Position.ToString());
                sb.Append(',');
                sb.Append(row.Value);
            }
            RowIDString = sb.ToString();
        }
    }

    /// <summary>
    /// Ordered row layouts of a format. Add(), Insert and Remove keep each layout's Index equal to
    /// its position in the list, but Add(value) leaves Index as it was.
    /// </summary>
    public class ColumnList
    {
        protected List<Columns> oColumns = new List<Columns>();
        public Object Owner;

        public ColumnList(Object Owner)
        {
            this.Owner = Owner;
        }

        public Columns this[int index]
        {
            get
            {
                // An out-of-range read returns null, as in Columns. The setter still throws.
                if (index < 0 || index >= oColumns.Count)
                {
                    return null;
                }
                else
                {
                    return oColumns[index];
                }
            }
            set { oColumns[index] = value; }
        }

        public List<Columns> Columns
        {
            get { return oColumns; }
        }

        public void Clear()
        {
            oColumns.Clear();
        }

        public Columns Add()
        {
            // Passing this list as owner is what lets Column.ParamIndex and Column.CalcStr reach
            // the Format through ColumnList.Owner.
            var oValue = new Columns(this);
            oValue.Index = oColumns.Count;
            oColumns.Add(oValue);
            return (oValue);
        }

        public Columns Add(FormatMapper.Columns value)
        {
            oColumns.Add(value);
            return (value);
        }

        /// <summary>
        /// Renumbers every layout after the insert, because the layouts after the slot shift by
        /// one.
        /// </summary>
        public Columns Insert(FormatMapper.Columns value, int index)
        {
            oColumns.Insert(index, value);
            // Re-number indexes
            for (int iIndex = 0; iIndex < oColumns.Count; iIndex++)
            {
                oColumns[iIndex].Index = iIndex;
            }
            return (value);
        }

        /// <summary>
        /// Same renumbering after removal. For example, removing index 1 from four layouts leaves
        /// Index values 0, 1, 2.
        /// </summary>
        public void Remove(int index)
        {
            oColumns.Remove(oColumns[index]);
            // Re-number indexes
            for (int iIndex = 0; iIndex < oColumns.Count; iIndex++)
            {
                oColumns[iIndex].Index = iIndex;
            }
        }

        public int Count
        {
            get { return (oColumns.Count); }
        }

        /// <summary>
        /// Saves every layout's CurrentFileRow so a later ResetFileRows can restore it. Calling
        /// ResetFileRows without a prior backup sets every CurrentFileRow to -1, the starting value
        /// of BackupFileRow.
        /// </summary>
        public void BackupFileRows()
        {
            foreach (var oCols in this.Columns)
            {
                oCols.BackupFileRow = oCols.CurrentFileRow;
            }
        }

        public void ResetFileRows()
        {
            foreach (var oCols in this.Columns)
            {
                oCols.CurrentFileRow = oCols.BackupFileRow;
            }
        }
    }

    /// <summary>
    /// A single value in a Row. When Node is set, Row reads and writes that node's text and ignores
    /// Value.
    /// </summary>
    public class Cell
    {
        public string Value = "";
        public int DataType = 0;
        public int MaxSize = 0;
        public System.Xml.XmlNode Node;
        public bool AllowTextFormattingCharacters;

        public Cell()
        {
        }
    }

    /// <summary>
    /// String view of a Row's cells, used through Row.CellValue. Reads are cut to MaxSize when
    /// MaxSize is above zero. An index at or past the cell count reads as an empty string.
    /// </summary>
    public class CellVal
    {
        Row row;

        public CellVal(FormatMapper.Row Owner)
        {
            row = Owner;
        }

        public String this[int index]
        {
            get
            {
                if (index < row.Cell.Count)
                {
                    // Truncation example: a value of "ABCDEFG" with MaxSize 4 reads as "ABCD".
                    // With MaxSize 10 it comes back whole, because Math.Min limits the length to
                    // the string's own.
                    if (row[index].MaxSize > 0)
                        return (row.GetCellValue(index).Substring(0, Math.Min(row[index].MaxSize, row.GetCellValue(index).Length)));
                    else
                        return (row.GetCellValue(index));
                }
                else
                {
                    return ("");
                }
            }
            // Writing goes through Row.SetCellValue, so cells missing up to the index are created
            // first and no MaxSize limit is applied.
            set { row.SetCellValue(index, value); }
        }
    }

    /// <summary>
    /// Read-only two-index view whose lookups are all done by the File instance passed in.
    /// </summary>
    public class Cells
    {
        File file;

        public Cells(File File)
        {
            this.file = File;
        }

        public string this[int Col, int Row]
        {
            get
            {
                return (file.GetCells(Col, Row));
            }
        }
    }

    /// <summary>
    /// One data row: its cells, the node it came from or goes to, and bookkeeping flags. FileIndex
    /// is kept by Rows.
    /// </summary>
    public class Row
    {
        public CellVal CellValue;
        public bool Processed = false;
        public int TransactionIndex = -1;
        public int FormatRowIndex;
        public int FileIndex = -1;
        public System.Xml.XmlNode Node = null;
        public bool NaturalChild = false;
        private int _iLoopLevel = -1;
        protected List<Cell> oCells = new List<Cell>();

        public bool WriteXmlProcessed { get; set; } = false;

        public int LoopLevel
        {
            get { return _iLoopLevel; }
            set { _iLoopLevel = value; }
        }

        public Row()
        {
            CellValue = new FormatMapper.CellVal(this);
        }

        /// <summary>
        /// A read past the end returns a new Cell that is not added to the row, so anything written
        /// to it is lost.
        /// </summary>
        public Cell this[int index]
        {
            get
            {
                if (index < oCells.Count)
                {
                    return oCells[index];
                }
                else
                {
                    return (new FormatMapper.Cell());
                }
            }
            set { oCells[index] = value; }
        }

        public List<Cell> Cell
        {
            get { return oCells; }
        }

        public void Clear()
        {
            oCells.Clear();
        }

        public Cell Add()
        {
            var oValue = new FormatMapper.Cell();
            oCells.Add(oValue);
            return (oValue);
        }

        public Cell Add(FormatMapper.Cell value)
        {
            oCells.Add(value);
            return (value);
        }

        public Cell Insert(FormatMapper.Cell value, int index)
        {
            oCells.Insert(index, value);
            return (value);
        }

        public void Remove(int index)
        {
            oCells.Remove(oCells[index]);
        }

        public int Count
        {
            get { return (oCells.Count); }
        }

        /// <summary>
        /// Node text takes priority over Value, which is why AddNode cells report their XML
        /// content. A negative or too-large index gives an empty string.
        /// </summary>
        public String GetCellValue(int iIndex)
        {
            if (iIndex < oCells.Count && iIndex >= 0)
            {

                if (oCells[iIndex].Node != null)
                {
                    return oCells[iIndex].Node.InnerText;
                }
                else
                {
                    return oCells[iIndex].Value;
                }

            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// The empty for loop appends blank cells until iIndex exists. For example, with 2 cells
        /// and iIndex 4 it adds cells 2, 3 and 4. If the cell is bound to a node, the node's
        /// InnerText, and with it the XML document, is changed, while Value is left as it was.
        /// </summary>
        public void SetCellValue(int iIndex, String sValue)
        {
            Cell oCell = null;

            for (; iIndex > oCells.Count - 1; oCells.Add(new Cell())) ;

            oCell = oCells[iIndex];

            if (oCell != null)
            {
                if (oCell.Node != null)
                {
                    oCell.Node.InnerText = sValue;
                }
                else
                {
                    oCell.Value = sValue;
                }
            }
        }


        /// <summary>
        /// Always writes Value, even when the cell has a Node, so GetCellValue will still return
        /// the node text. A call with exactly four arguments binds here rather than to the overload
        /// below, because C# prefers the candidate that needs no default argument filled in. Such a
        /// call leaves AllowTextFormattingCharacters unchanged.
        /// </summary>
        public void SetCellInfo(int iIndex, String sValue, int iDataType, int iMaxSize)
        {
            Cell oCell = null;

            for (; iIndex > oCells.Count - 1; oCells.Add(new Cell()));

            oCell = oCells[iIndex];

            if (oCell != null)
            {
                oCell.Value = sValue;
                oCell.DataType = iDataType;
                oCell.MaxSize = iMaxSize;
            }

        }

        /// <summary>
        /// Same padding and writes as above, and also sets AllowTextFormattingCharacters.
        /// </summary>
        public void SetCellInfo(int iIndex, String sValue, int iDataType, int iMaxSize, bool bAllowTextFormattingCharacters = false)
        {
            Cell oCell = null;

            for (; iIndex > oCells.Count - 1; oCells.Add(new Cell())) ;

            oCell = oCells[iIndex];

            if (oCell != null)
            {
                oCell.Value = sValue;
                oCell.DataType = iDataType;
                oCell.MaxSize = iMaxSize;
                oCell.AllowTextFormattingCharacters = bAllowTextFormattingCharacters;
            }

        }

        /// <summary>
        /// Compares the stored Value, not node text, and returns the first matching cell index or
        /// -1. With a non-exact search, an empty search string matches the first cell, since every
        /// string contains "".
        /// </summary>
        public int Search(String sSearch, bool bExactMatch)
        {
            String sValue = "";
            int iReturn = -1;

            for (int iIndex = 0; iIndex < oCells.Count; iIndex++)
            {
                sValue = oCells[iIndex].Value;

                bool bFound = false;
                if (bExactMatch == true && sValue == sSearch)
                {
                    bFound = true;
                }
                else if (bExactMatch == false && sValue.Contains(sSearch))
                {
                    bFound = true;
                }

                if (bFound == true) { iReturn = iIndex; break; }
            }
            return (iReturn);
        }

        /// <summary>
        /// A negative index appends a new cell. Otherwise the row is padded up to the index and
        /// that cell is overwritten. An overwritten cell that already has a Node keeps it, so reads
        /// still return the node's text.
        /// </summary>
        public void AddValue(String sValue, int iDataType, int iMaxSize, int iIndex)
        {
            Cell oCell = null;

            if (iIndex < 0)
            {
                oCell = Add();
            }
            else
            {
                for (; iIndex > oCells.Count - 1; Add()) ;

                oCell = oCells[iIndex];
            }
            oCell.Value = sValue;
            oCell.DataType = iDataType;
            oCell.MaxSize = iMaxSize;
        }

        /// <summary>
        /// Always appends, by passing -1 to the overload above.
        /// </summary>
        public void AddValue(String sValue, int iDataType, int iMaxSize)
        {
            AddValue(sValue, iDataType, iMaxSize, -1);
        }

        /// <summary>
        /// Binds the cell to an XmlNode and leaves its Value alone. Later reads and writes of that
        /// cell go to the node.
        /// </summary>
        public void AddNode(XmlNode Node, int iDataType, int iMaxSize, int iIndex)
        {
            Cell oCell = null;

            if (iIndex < 0)
            {
                oCell = Add();
            }
            else
            {
                for (; iIndex > oCells.Count - 1; Add()) ;

                oCell = oCells[iIndex];
            }
            oCell.Node = Node;
            oCell.DataType = iDataType;
            oCell.MaxSize = iMaxSize;
        }

        public void AddNode(XmlNode Node, int iDataType, int iMaxSize)
        {
            AddNode(Node, iDataType, iMaxSize, -1);
        }
    }

    /// <summary>
    /// Rows of a file in order. Every Add sets FileIndex to the row's position, and Insert and
    /// Remove renumber all rows, so FileIndex matches the list index.
    /// </summary>
    public class Rows
    {
        protected List<Row> oRows = new List<Row>();

        /// <summary>
        /// Unlike ColumnList, this indexer throws for an index outside the list.
        /// </summary>
        public Row this[int index]
        {
            get { return oRows[index]; }
            set { oRows[index] = value; }
        }

        public List<Row> Row
        {
            get { return oRows; }
        }

        public void Clear()
        {
            oRows.Clear();
        }

        public Row Add()
        {
            var oValue = new Row();
            oValue.FileIndex = oRows.Count;
            oRows.Add(oValue);
            return (oValue);
        }

        public Row Add(FormatMapper.Row value)
        {
            // Overwrites any FileIndex the row already had, including one from another Rows list.
            value.FileIndex = oRows.Count;
            oRows.Add(value);
            return (value);
        }

        public Row Insert(Row value, int index)
        {
            oRows.Insert(index, value);

            for (int iIndex = 0; iIndex < oRows.Count; iIndex++)
            {
                oRows[iIndex].FileIndex = iIndex;
            }

            return (value);
        }

        public void Remove(int index)
        {
            oRows.Remove(oRows[index]);

            for (int iIndex = 0; iIndex < oRows.Count; iIndex++)
            {
                oRows[iIndex].FileIndex = iIndex;
            }
        }

        public int Count
        {
            get { return (oRows.Count); }
        }

        /// <summary>
        /// Reads through CellVal, so node text and MaxSize truncation apply, unlike Row.Search. For
        /// example, a cell holding "ABCDEFG" with MaxSize 3 matches an exact search for "ABC". A
        /// row with too few cells reads as "", so an exact search for "" matches it.
        /// </summary>
        public int SearchColumns(int iCol, String sSearch, bool bExactMatch)
        {
            var sValue = "";
            int iReturn = -1;

            for (int iIndex = 0; iIndex < oRows.Count; iIndex++)
            {
                sValue = oRows[iIndex].CellValue[iCol];

                bool bFound = false;
                if (bExactMatch == true && sValue == sSearch)
                {
                    bFound = true;
                }
                else if (bExactMatch == false && sValue.Contains(sSearch))
                {
                    bFound = true;
                }

                if (bFound == true) { iReturn = iIndex; break; }
            }
            return (iReturn);
        }
    }

    /// <summary>
    /// Two-operand condition. Each side is given by a calc string and a parameter index. A new one
    /// has Condition 0, empty strings and parameter indexes of -1.
    /// </summary>
    public class Cond
    {
        public int Condition = 0;
        public String CalcStr1 = "";
        public int ParamIndex1 = -1;
        public String CalcStr2 = "";
        public int ParamIndex2 = -1;
    }

    public class Conditions
    {
        protected List<Cond> oConditions = new List<Cond>();

        public Cond this[int index]
        {
            get { return oConditions[index]; }
            set { oConditions[index] = value; }
        }

        public List<Cond> Condition
        {
            get { return (oConditions); }
        }

        public void Clear()
        {
            oConditions.Clear();
        }

        public Cond Add()
        {
            var oValue = new FormatMapper.Cond();
            oConditions.Add(oValue);
            return (oValue);
        }

        public Cond Add(FormatMapper.Cond value)
        {
            oConditions.Add(value);
            return (value);
        }

        public Cond Insert(Cond value, int index)
        {
            oConditions.Insert(index, value);
            return (value);
        }

        public void Remove(int index)
        {
            oConditions.Remove(oConditions[index]);
        }

        public int Count
        {
            get { return (oConditions.Count); }
        }

        /// <summary>
        /// Discards the existing conditions and creates iTotal new default ones, so earlier
        /// settings are not kept.
        /// </summary>
        public void SetNumConditions(int iTotal)
        {
            Clear();

            for (int iIndex = 0; iIndex < iTotal; iIndex++)
            {
                Add();
            }
        }
    }

    /// <summary>
    /// A conversion step with its own conditions. A ConvertItem built directly has ItemLevel,
    /// AddResult and RemoveItem false and null strings. One made by ConvertItems.Add() has those
    /// flags true and empty strings.
    /// </summary>
    public class ConvertItem
    {
        public int ID;
        public String CalcStr;
        public int ParamIndex;
        public bool ItemLevel = false;
        public String Level;
        public bool AddResult = false;
        public bool RemoveItem;
        public String CondCalcStr;
        public Cond Cond1 = new Cond();
        public Cond Cond2 = new Cond();
        public int SubLoopIndex;
        public int LoopIDToken;
    }

    public class ConvertItems
    {
        protected List<ConvertItem> oConvertItems = new List<ConvertItem>();

        public ConvertItem this[int index]
        {
            get { return oConvertItems[index]; }
            set { oConvertItems[index] = value; }
        }

        public List<ConvertItem> ConvertItem
        {
            get { return oConvertItems; }
        }

        public void Clear()
        {
            oConvertItems.Clear();
        }

        /// <summary>
        /// The defaults are set after the item is already in the list. The caller receives the same
        /// instance with those values filled in.
        /// </summary>
        public ConvertItem Add()
        {
            var oValue = new FormatMapper.ConvertItem();
            oConvertItems.Add(oValue);
            oValue.ID = -1;
            oValue.ParamIndex = -1;
            oValue.CalcStr = "";
            oValue.CondCalcStr = "";
            oValue.ItemLevel = true;
            oValue.Level = "";
            oValue.AddResult = true;
            oValue.RemoveItem = true;
            oValue.SubLoopIndex = -1;
            return (oValue);
        }

        public ConvertItem Add(FormatMapper.ConvertItem value)
        {
            oConvertItems.Add(value);
            return (value);
        }

        public ConvertItem Insert(FormatMapper.ConvertItem value, int index)
        {
            oConvertItems.Insert(index, value);
            return (value);
        }

        public void Remove(int index)
        {
            oConvertItems.Remove(oConvertItems[index]);
        }

        public int Count
        {
            get { return (oConvertItems.Count); }
        }

        /// <summary>
        /// Keeps existing items and only trims or extends the tail. For example, with five items, a
        /// total of 3 removes items 3 and 4, and a total of 7 appends two default items.
        /// </summary>
        public void SetNumConvertItems(int iTotal)
        {

            if (iTotal < oConvertItems.Count)
            {
                oConvertItems.RemoveRange(iTotal, oConvertItems.Count - iTotal);
            }
            else
            {
                while (oConvertItems.Count < iTotal)
                {
                    Add();
                }
            }
        }
    }

    /// <summary>
    /// Alternative format chosen by a condition. AltDocs.Add() starts it with empty strings and
    /// FormatIndex -1.
    /// </summary>
    public class AltDoc
    {
        public String FormatName;
        public int FormatIndex;
        public String CondCalcStr;
        public Cond Cond1 = new Cond();
        public Cond Cond2 = new Cond();
    }

    public class AltDocs
    {
        private List<AltDoc> oAltDocs = new List<AltDoc>();

        public AltDoc this[int index]
        {
            get { return oAltDocs[index]; }
            set { oAltDocs[index] = value; }
        }

        public List<AltDoc> AltDoc
        {
            get { return oAltDocs; }
        }

        public void Clear()
        {
            oAltDocs.Clear();
        }

        public AltDoc Add()
        {
            var oValue = new FormatMapper.AltDoc();
            oValue.CondCalcStr = "";
            oValue.FormatName = "";
            oValue.FormatIndex = -1;
            oAltDocs.Add(oValue);
            return (oValue);
        }

        public AltDoc Add(FormatMapper.AltDoc value)
        {
            oAltDocs.Add(value);
            return (value);
        }

        public AltDoc Insert(FormatMapper.AltDoc value, int index)
        {
            oAltDocs.Insert(index, value);
            return (value);
        }

        public void Remove(int index)
        {
            oAltDocs.Remove(oAltDocs[index]);
        }

        public int Count
        {
            get { return (oAltDocs.Count); }
        }
    }

    /// <summary>
    /// Link number tied to a partner name. Link defaults to 0 and PartnerName to null.
    /// </summary>
    public class RowLink
    {
        public int Link = 0;
        public String PartnerName;
    }

    public class RowLinks
    {
        protected List<RowLink> oRowLinks = new List<RowLink>();

        public RowLink this[int index]
        {
            get { return oRowLinks[index]; }
            set { oRowLinks[index] = value; }
        }

        public List<RowLink> RowLink
        {
            get { return oRowLinks; }
        }

        public void Clear()
        {
            oRowLinks.Clear();
        }

        public RowLink Add()
        {
            var oValue = new FormatMapper.RowLink();
            oRowLinks.Add(oValue);
            return (oValue);
        }

        public RowLink Add(FormatMapper.RowLink value)
        {
            oRowLinks.Add(value);
            return (value);
        }

        /// <summary>
        /// Creates and appends a link in one step with both fields filled in.
        /// </summary>
        public RowLink Add(int Link, string PartnerName)
        {
            var oValue = new FormatMapper.RowLink();
            oValue.Link = Link;
            oValue.PartnerName = PartnerName;
            oRowLinks.Add(oValue);
            return (oValue);
        }

        public RowLink Insert(FormatMapper.RowLink value, int index)
        {
            oRowLinks.Insert(index, value);
            return (value);
        }

        public void Remove(int index)
        {
            oRowLinks.Remove(oRowLinks[index]);
        }

        public int Count
        {
            get { return (oRowLinks.Count); }
        }
    }

    /// <summary>
    /// An extra value with the same per-partner override as Column. ParamIndex tests owners with
    /// is, so a ValuesList subclass or any Format, however derived, matches. CalcStr tests the
    /// exact ValuesList type and a direct Format base type, so the two getters can accept different
    /// owners.
    /// </summary>
    public class Value : IPartnerFormulas
    {
        public string IDName;
        public int ID = 0;
        public int Level = 0;
        public Values Owner;

        protected PartnerFormulas _oPrtnrFormulas = new PartnerFormulas();
        public PartnerFormulas PrtnrFormulas
        {
            get { return _oPrtnrFormulas; }
            set { _oPrtnrFormulas = value; }
        }

        private int _iParamIndex = -1;
        private string _sCalcStr = string.Empty;

        public Value(Values Owner)
        {
            this.Owner = Owner;
        }

        public int ParamIndex
        {
            get
            {
                if (PrtnrFormulas.Formulas.Count > 0 && Owner != null && Owner.Owner != null)
                {
                    string attr = string.Empty;
                    if (Owner.Owner is ValuesList)
                    {
                        // Here the Format is taken from the ValuesList's own Owner, the way Column
                        // goes through ColumnList.
                        attr = ((Format)((ValuesList)Owner.Owner).Owner)
                            .GetOverridePartnerName();
                    }
                    else if (Owner.Owner is Format)
                    {
                        attr = ((Format)Owner.Owner)
                            .GetOverridePartnerName();
                    }

                    if (!string.IsNullOrEmpty(attr))
                    {
                        foreach (PartnerFormula oFormula
                            in PrtnrFormulas.Formulas)
                        {
                            if (oFormula.PartnerName == attr)
                            {
                                return oFormula.ParamIndex;
                            }
                        }
                    }
                }
                return _iParamIndex;
            }
            set
            {
                _iParamIndex = value;
            }
        }

        public string CalcStr
        {
            get
            {
                if (PrtnrFormulas.Formulas.Count > 0 && Owner != null && Owner.Owner != null)
                {
                    ITokenMapper mapper = null;
                    if (Owner.Owner.GetType() == typeof(ValuesList))
                    {
                        mapper = ((Format)((ValuesList)Owner.Owner).Owner).Mapper;
                    }
                    else if (Owner.Owner.GetType().BaseType == typeof(Format))
                    {
                        mapper = ((Format)Owner.Owner).Mapper;
                    }

                    if (mapper != null)
                    {
                        foreach (PartnerFormula oFormula in PrtnrFormulas.Formulas)
                        {
                            if (oFormula.PartnerName == mapper.PartnerName)
                            {
                                return oFormula.CalcStr;
                            }
                        }
                    }
                }
                return _sCalcStr;
            }
            set
            {
                _sCalcStr = value;
            }
        }
    }

    /// <summary>
    /// A group of extra values with a placement and two conditions. Its indexer only reads and
    /// throws outside the list.
    /// </summary>
    public class Values
    {
        protected List<Value> oValues = new List<Value>();
        public ExtraRowType Placement;
        public Cond Cond1 = new Cond();
        public Cond Cond2 = new Cond();
        public Object Owner;

        public Values(Object Owner)
        {
            this.Owner = Owner;
        }

        public Value this[int index]
        {
            get { return oValues[index]; }
        }

        public List<Value> Value
        {
            get { return (oValues); }
        }

        public void Clear()
        {
            oValues.Clear();
        }

        /// <summary>
        /// The default ParamIndex and CalcStr are assigned through the property setters, which only
        /// set the stored defaults. Partner formulas added later still take priority when read.
        /// </summary>
        public Value Add()
        {
            var oValue = new FormatMapper.Value(this);
            oValue.ID = 0;
            oValue.Level = 0;
            oValue.ParamIndex = -1;
            oValue.CalcStr = "";
            oValues.Add(oValue);
            return (oValue);
        }

        public Value Add(FormatMapper.Value value)
        {
            oValues.Add(value);
            return (value);
        }

        public Value Insert(FormatMapper.Value value, int index)
        {
            oValues.Insert(index, value);
            return (value);
        }

        public void Remove(int index)
        {
            oValues.Remove(oValues[index]);
        }

        public int Count
        {
            get { return (oValues.Count); }
        }

        /// <summary>
        /// Trims or extends the tail as in ConvertItems. Existing values keep their settings.
        /// </summary>
        public void SetNumValues(int iTotal)
        {
            if (iTotal < oValues.Count)
            {
                oValues.RemoveRange(iTotal, oValues.Count - iTotal);
            }
            else
            {
                while (oValues.Count < iTotal)
                {
                    this.Add();
                }
            }
        }
    }

    /// <summary>
    /// Passing this list as owner in Add() is how Value reaches its Format through
    /// ValuesList.Owner.
    /// </summary>
    public class ValuesList
    {
        protected List<Values> oValues = new List<Values>();
        public Object Owner;

        public ValuesList(Object Owner)
        {
            this.Owner = Owner;
        }

        public Values this[int index]
        {
            get { return oValues[index]; }
            set { oValues[index] = value; }
        }

        public List<Values> Values
        {
            get { return oValues; }
        }

        public void Clear()
        {
            oValues.Clear();
        }

        public Values Add()
        {
            var oValue = new FormatMapper.Values(this);
            oValues.Add(oValue);
            return (oValue);
        }

        public Values Add(FormatMapper.Values value)
        {
            oValues.Add(value);
            return (value);
        }

        public Values Insert(FormatMapper.Values value, int index)
        {
            oValues.Insert(index, value);
            return (value);
        }

        public void Remove(int index)
        {
            oValues.Remove(oValues[index]);
        }

        public int Count
        {
            get { return (oValues.Count); }
        }
    }

    /// <summary>
    /// Maps a cell position (Col, Row) to an IDName. ItemTranslationList.Add() starts one with Row
    /// -1, Col 0 and empty strings.
    /// </summary>
    public class ItemTranslation
    {
        public String IDName;
        public int Col = 0;
        public int Row;
        public String CalcStr;
        public bool Active;
    }

    public class ItemTranslationList
    {
        protected List<ItemTranslation> oValues = new List<ItemTranslation>();

        public ItemTranslation this[int index]
        {
            get { return oValues[index]; }
            set { oValues[index] = value; }
        }

        public List<ItemTranslation> Value
        {
            get { return (oValues); }
        }

        public void Clear()
        {
            oValues.Clear();
        }

        public ItemTranslation Add()
        {
            var oValue = new FormatMapper.ItemTranslation();
            oValue.Col = 0;
            oValue.Row = -1;
            oValue.CalcStr = "";
            oValue.IDName = "";
            oValues.Add(oValue);
            return (oValue);
        }

        public ItemTranslation Add(FormatMapper.ItemTranslation value)
        {
            oValues.Add(value);
            return (value);
        }

        public void Remove(int index)
        {
            oValues.Remove(oValues[index]);
        }

        public ItemTranslation Insert(FormatMapper.ItemTranslation value, int index)
        {
            oValues.Insert(index, value);
            return (value);
        }

        public int Count
        {
            get { return (oValues.Count); }
        }

        public void SetNumValues(int iTotal)
        {
            if (iTotal < oValues.Count)
            {
                oValues.RemoveRange(iTotal, oValues.Count - iTotal);
            }
            else
            {
                while (oValues.Count < iTotal)
                {
                    this.Add();
                }
            }
        }

        /// <summary>
        /// Names come back in list order with duplicates kept. An item added through Add(value)
        /// without an IDName contributes a null.
        /// </summary>
        public List<String> GetIDNameList()
        {
            List<String> sIDNameList = new List<String>();

            foreach (ItemTranslation IT in oValues)
            {
                sIDNameList.Add(IT.IDName);
            }

            return sIDNameList;
        }

        /// <summary>
        /// Returns the IDName of the first item with this Col and Row, or "" if none matches. Later
        /// duplicates for the same position are never reached.
        /// </summary>
        public String FindTranslationName(int iCol, int iRow)
        {

            for (int i = 0; i < oValues.Count; i++)
            {
                if (oValues[i].Col == iCol && oValues[i].Row == iRow)
                {
                    return oValues[i].IDName;
                }
            }

            return "";
        }
    }

    /// <summary>
    /// One transaction's row range plus a position inside it. All three start at 0.
    /// </summary>
    public class Tran
    {
        public int StartRow = 0;
        public int EndRow = 0;
        public int CurrentRow = 0;
    }

    /// <summary>
    /// Transaction ranges for the format whose index is in FormatIndex, which starts at 0. Indexing
    /// past the list throws, as in the other List-backed collections.
    /// </summary>
    public class Trans
    {
        protected List<Tran> oTrans = new List<Tran>();
        public int FormatIndex = 0;
        protected int oiCurrentTran = 0;

        public Tran this[int index]
        {
            get { return oTrans[index]; }
            set { oTrans[index] = value; }
        }

        public List<Tran> Tran
        {
            get { return (oTrans); }
        }

        public void Clear()
        {
            oTrans.Clear();
        }

        public Tran Add()
        {
            var oValue = new FormatMapper.Tran();
            oTrans.Add(oValue);
            return (oValue);
        }

        public Tran Add(FormatMapper.Tran value)
        {
            oTrans.Add(value);
            return (value);
        }

        public Tran Insert(FormatMapper.Tran value, int index)
        {
            oTrans.Insert(index, value);
            return (value);
        }

        public void Remove(int index)
        {
            oTrans.Remove(oTrans[index]);
        }

        public int Count
        {
            get { return (oTrans.Count); }
        }
    }
}
