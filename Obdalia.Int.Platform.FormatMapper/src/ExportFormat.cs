/*
 * Builds the rows of an export file from the token mapper's loop data, for column-based layouts,
 * row-based layouts and XML label layouts. A caller runs SetTransaction once per transaction: it
 * writes the beginning-of-file rows if the output is still empty, then dispatches on FormatType
 * and the file extension, and finally records the transaction's first and last output rows. EOF
 * writes trailer rows and then refills file-wide row count cells. Loop traversal sets
 * Mapper.LoopIndex entries before each GetStrCalcResults call, so every calculated cell reads the
 * current loop iteration. Counters, the loop stack and the item-translation FieldList live on the
 * instance and are read back by the Get* overrides, while address, lookup, translation and
 * shipping requests go out as XML strings through events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Obdalia.Pub.Utils;
using Obdalia.Pub.Map;

namespace Obdalia.Int.Platform.FormatMapper
{
    #region ExportFormat

    /// <summary>
    /// Output-side format whose instance state is shared by every transaction written to one file.
    /// SetTransaction resets the item counter, error counters and translation tokens at the start
    /// of each transaction. oiNumTrans is never reset here, so it keeps counting across the whole
    /// file.
    /// </summary>
    public class ExportFormat : Format
    {
        #region Collections

        /// <summary>
        /// Extra rows keyed by placement (before or after the header, a transaction, an item, or
        /// the end of file). AddExtraRows writes every entry whose Placement matches the requested
        /// one, each as a new output row.
        /// </summary>
        public ValuesList ExtraRows;
        /// <summary>
        /// Column-based only: each entry whose Cond1 and Cond2 both pass yields one additional item
        /// row after the loop rows, and GetRowCount adds one for each such entry.
        /// </summary>
        public ValuesList ConvertHeaders;

        /// <summary>
        /// Columns whose value ProcessFileCalculations derives by summing or counting output rows
        /// of the current transaction, starting at TranStartRow.
        /// </summary>
        public List<Column> DestTxnCalcCols { get; } = new List<Column>();

        /// <summary>
        /// Like DestTxnCalcCols, but the scan starts at output row 0, so the whole file is
        /// aggregated.
        /// </summary>
        public List<Column> DestFileCalcCols { get; } = new List<Column>();

        #endregion

        #region Variables

        /// <summary>
        /// Nesting depth of the loop currently being written; AddAndFillRow and AddAndFillRowXML
        /// store its Count as each row's LoopLevel, so every Push must be matched by a Pop even on
        /// early return.
        /// </summary>
        private readonly Stack<int> oLoopStack = new Stack<int>();
        /// <summary>
        /// Token id whose value is sent for item translation; 0 or less turns translation off in
        /// SetItemTranslationRecord and IsTranslatable.
        /// </summary>
        protected int oiItemTranslationToken = 0;
        public bool HeaderSplit = false;
        public bool SaveBlankCells = false;
        /// <summary>
        /// Item rows written in the current transaction; SetTransaction and SetTransaction_XML
        /// reset it, and GetItemNum reports it.
        /// </summary>
        protected internal int oiNumItems = 0;
        /// <summary>
        /// Pack, order and tare position counters for XML label export. Packing lists keep
        /// incrementing them across parent iterations, while other types set them to the 1-based
        /// level.
        /// </summary>
        protected internal int oiPackIndex = 0;
        protected internal int oiPackCount = 0;
        protected internal int oiOrderIndex = 0;
        protected internal int oiOrderCount = 0;
        protected internal int oiTareIndex = 0;
        protected internal int oiTareCount = 0;
        /// <summary>
        /// Output row count at the start of the current transaction; transaction-relative indexes
        /// and counts subtract it, e.g. 12 rows now with a start of 5 gives 7.
        /// </summary>
        protected internal int oiTxnStartIndex = 0;


        /// <summary>
        /// Item translation fields from the latest response, keyed by token id from T&lt;n&gt; or
        /// Field_&lt;n&gt; elements, or by the fixed keys 0, 1, 2 and 11. RequestItemTranslation
        /// clears it on every request.
        /// </summary>
        private SortedList<int, string> FieldList = new SortedList<int, string>();
        /// <summary>
        /// When false, the header row is cleared after the first item row of a column-based
        /// transaction, so later item rows start from the cleared header instead of repeating the
        /// header values.
        /// </summary>
        public bool RepeatHeaderInfo = true;
        /// <summary>
        /// Pairs of loop id and format row index, ordered so that ancestor loops come before
        /// descendants. OrderLoopIDs or SetTransaction_RB rebuilds it per transaction, and the
        /// recursive loop writers walk it by position.
        /// </summary>
        protected OrderedLoopDataList oOrderedLoopIDs = new OrderedLoopDataList();
        /// <summary>
        /// Column titles that PopulateRow checks in packing lists; dropping the last three
        /// characters gives the loop name, e.g. "Pack_Id" gives "Pack".
        /// </summary>
        protected List<string> oLoopIdCells = new List<string>() { "Order_Id", "Tare_Id", "Pack_Id", "Item_Id" };
        /// <summary>
        /// When true, ProcessLoopsRB only moves to a later loop whose parent loop row (per
        /// GetParentLoopRow) matches the current loop's row, or matches its parent for siblings.
        /// </summary>
        public bool DisableCrossRowLooping;
        /// <summary>
        /// Only affects packing lists: consolidated output shares one Shipment element and header
        /// block across all transactions (see DetermineWriteXMLNodes_PopulateLoops).
        /// </summary>
        public bool IsConsolidated;

        #endregion

        #region Constructor

        public ExportFormat(Obdalia.Int.Platform.FormatMapper.Formats Owner) : base(Owner)
        {
            // Both lists are bound to this format as their owner.
            ExtraRows = new ValuesList(this);
            ConvertHeaders = new ValuesList(this);
        }

        #endregion

        /// <summary>
        /// Computes sum or count columns after the rows exist. For each calculated column with a
        /// parameter, it validates and parses its calc string into a source format row and column.
        /// It then scans output rows from the start line, accumulates over rows produced by the
        /// source format row, and writes the total into every output row produced by the column's
        /// own format row. The transaction variant starts at Owner.oFile.TranStartRow, which
        /// SetTransaction sets, so it must run after that transaction has been written.
        /// </summary>
        public void ProcessFileCalculations(FileCalculationType eCalcType)
        {
            List<Column> oCols;
            int iStartLine;

            switch (eCalcType)
            {
                case FileCalculationType.Transaction:
                    oCols = DestTxnCalcCols;
                    iStartLine = Owner.oFile.TranStartRow;
                    break;
                case FileCalculationType.File:
                    oCols = DestFileCalcCols;
                    iStartLine = 0;
                    break;
                default:
                    throw new Exception(string.Format("File calculation type of {0} was not recognized.", eCalcType));
            }

            #region Calculate Sum or Count

            foreach (Column DestCol in oCols)
            {
                if (DestCol.ParamIndex >= 0)
                {
                    string sCalcStr = DestCol.CalcStr;

                    if (!FileFunctions.IsValidFileCalc(sCalcStr))
                    {
                        throw new Exception(string.Format("The calculation string {0} is in an invalid format for a {1} function.", sCalcStr, eCalcType));
                    }

                    // The text kept lies between "(" and the last character, e.g. "F(abc2.4 q)"
                    // (length 11, "(" at 1) gives length 11-1-2 = 8 from position 2, i.e. "abc2.4
                    // q".
                    var iStart = sCalcStr.IndexOf("(");
                    var iEnd = sCalcStr.IndexOf(")");
                    var iLen = sCalcStr.Length - iStart - 2;

                    sCalcStr = sCalcStr.Substring(iStart + 1, iLen);

                    // The row number sits after the first three characters and before the first
                    // "."; for "abc2.4 q" the dot is at 4, so one character "2" is read and the
                    // 1-based row 2 becomes index 1.
                    var iEnd2 = sCalcStr.IndexOf(".");
                    var iLen2 = iEnd2 - 3;
                    var iSrcRow = Convert.ToInt32(sCalcStr.Substring(3, iLen2)) - 1;

                    // The parameter's function type, not eCalcType, chooses between sum and count;
                    // Txn and File variants of each share one branch and differ only in where the
                    // scan starts.
                    ParameterFunctionTypes eFunctType = Params[DestCol.ParamIndex].FunctionType;

                    int iSrcCol;
                    List<int> ilDestRowIndex = new List<int>();
                    double dCalcSum;

                    switch (eFunctType)
                    {
                        case ParameterFunctionTypes.TxnSum:
                        case ParameterFunctionTypes.FileSum://   SUM[name.columnname]

                            // The column number runs from just after the dot to the first space;
                            // for "abc2.4 q" that is "4", i.e. column index 3. The sum form
                            // therefore needs a space after the column number, while the count
                            // form never reads a column.
                            iSrcCol = iEnd2 + 1;
                            int iSrcColLen = sCalcStr.IndexOf(" ") - iSrcCol;
                            iSrcCol = Convert.ToInt32(sCalcStr.Substring(iSrcCol, iSrcColLen)) - 1;

                            dCalcSum = 0;

                            for (int iRow = iStartLine; iRow < Owner.oFile.Row.Count; iRow++)
                            {
                                var currentRow = Owner.oFile.Row[iRow];

                                // Cells that do not parse as double are skipped without error, so
                                // a blank or text value adds nothing to the sum.
                                if (currentRow.FormatRowIndex == iSrcRow && double.TryParse(currentRow[iSrcCol].Value, out var value))
                                {
                                    dCalcSum += value;
                                }

                                // test the destination row
                                if (DestCol.Owner == Rows[currentRow.FormatRowIndex])
                                {
                                    ilDestRowIndex.Add(iRow);
                                }
                            }

                            // assign the sum to all the rows that need it
                            foreach (var destRow in ilDestRowIndex)
                            {
                                int iDestCol = DestCol.Owner.Col.IndexOf(DestCol);
                                Owner.oFile.Row[destRow].SetCellValue(iDestCol, dCalcSum.ToString());
                            }
                            break;
                        // Counts output rows produced by the source format row regardless of their
                        // contents, e.g. three such rows give "3" in every destination row.
                        case ParameterFunctionTypes.TxnCount:
                        case ParameterFunctionTypes.FileCount:

                            ilDestRowIndex = new List<int>();
                            var fcCount = 0;

                            for (int iRow = iStartLine; iRow < Owner.oFile.Row.Count; iRow++)
                            {
                                var currentRow = Owner.oFile.Row[iRow];

                                if (currentRow.FormatRowIndex == iSrcRow)
                                {
                                    fcCount += 1;
                                }

                                if (DestCol.Owner == Rows[currentRow.FormatRowIndex])
                                {
                                    ilDestRowIndex.Add(iRow);
                                }
                            }

                            foreach (var destRow in ilDestRowIndex)
                            {
                                var iDestCol = DestCol.Owner.Col.IndexOf(DestCol);
                                Owner.oFile.Row[destRow].SetCellValue(iDestCol, fcCount.ToString());
                            }

                            break;

                        default:
                            throw new FormatMapperException($"File calculation type of {eFunctType} was not recognized.");
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Rebuilds oOrderedLoopIDs for XML label export. For packing lists it adds each of the
        /// tare, order, pack and item labeling loops that has a positive id and exists. Each is
        /// paired with the index of the first format row with the same name, or -1 if none, and the
        /// list is then reordered so ancestors precede descendants. For other types it finds the
        /// smallest positive and largest labeling loop ids and measures each id's depth in that
        /// range by following GetParentLoopId until 0; an id whose chain reaches -1 is skipped.
        /// </summary>
        protected void OrderLoopIDs()
        {
            oOrderedLoopIDs.Clear();

            if (Owner.BSPType == BspType.PackingList)
            {
                for (int i = 0; i < 4; i++)
                {
                    int LoopID = -1, RowIndex = -1;
                    string Name = "";

                    switch (i)
                    {
                        case 0:
                            LoopID = Mapper.LabelingTareLoopID;
                            Name = "Tare";
                            break;
                        case 1:
                            LoopID = Mapper.LabelingOrderLoopID;
                            Name = "Order";
                            break;
                        case 2:
                            LoopID = Mapper.LabelingPackLoopID;
                            Name = "Pack";
                            break;
                        case 3:
                            LoopID = Mapper.LabelingItemLoopID;
                            Name = "Item";
                            break;
                    }

                    if (LoopID > 0 && Mapper.FindLoop(LoopID) != null)
                    {
                        for (int Index = 0; Index < Rows.Count; Index++)
                        {
                            if (Rows[Index].Name == Name)
                            {
                                RowIndex = Index;
                                break;
                            }
                        }

                        oOrderedLoopIDs.Add(LoopID, RowIndex);
                    }
                }

                // Pairwise pass that swaps entry i with a later entry j when i's loop path differs
                // from j's but starts with it, i.e. i lies below j. For example, paths "A.B" at 0
                // and "A" at 1 are swapped so the ancestor comes first.
                if (oOrderedLoopIDs.Count > 0)
                {
                    for (int i = 0; i < oOrderedLoopIDs.Count - 1; i++)
                    {
                        for (int j = i + 1; j < oOrderedLoopIDs.Count; j++)
                        {
                            ILoopTableEntry Loop1 = Mapper.FindLoop(oOrderedLoopIDs[i].LoopId);
                            ILoopTableEntry Loop2 = Mapper.FindLoop(oOrderedLoopIDs[j].LoopId);

                            if (Loop1 != null && Loop2 != null && Loop1.Path != Loop2.Path && Loop1.Path.StartsWith(Loop2.Path))
                            {
                                oOrderedLoopIDs.Swap(i, j);
                            }
                        }
                    }
                }

                return;
            }

            // The max and min start from 0 and 9999, and only positive ids lower the minimum, so
            // unmapped (0 or negative) labeling loops do not widen the scanned range.
            var MaxLevel = 0;

            if (Mapper.LabelingTareLoopID > MaxLevel)
            {
                MaxLevel = Mapper.LabelingTareLoopID;
            }

            if (Mapper.LabelingOrderLoopID > MaxLevel)
            {
                MaxLevel = Mapper.LabelingOrderLoopID;
            }

            if (Mapper.LabelingPackLoopID > MaxLevel)
            {
                MaxLevel = Mapper.LabelingPackLoopID;
            }

            if (Mapper.LabelingItemLoopID > MaxLevel)
            {
                MaxLevel = Mapper.LabelingItemLoopID;
            }

            var minLevel = 9999;

            if (Mapper.LabelingTareLoopID < minLevel && Mapper.LabelingTareLoopID > 0)
            {
                minLevel = Mapper.LabelingTareLoopID;
            }

            if (Mapper.LabelingOrderLoopID < minLevel && Mapper.LabelingOrderLoopID > 0)
            {
                minLevel = Mapper.LabelingOrderLoopID;
            }

            if (Mapper.LabelingPackLoopID < minLevel && Mapper.LabelingPackLoopID > 0)
            {
                minLevel = Mapper.LabelingPackLoopID;
            }

            if (Mapper.LabelingItemLoopID < minLevel && Mapper.LabelingItemLoopID > 0)
            {
                minLevel = Mapper.LabelingItemLoopID;
            }

            for (int i = minLevel; i <= MaxLevel; i++)
            {
                int j = 0;

                int Level = i;
                var bValid = true;
                while (Level != 0)
                {
                    Level = Mapper.GetParentLoopId(Level);
                    if (Level == -1)
                    {
                        bValid = false;
                        break;
                    }

                    j++;
                }

                if (bValid)
                {
                    oOrderedLoopIDs[j - 1].LoopId = i;
                }
            }
        }

        /// <summary>
        /// Maps a labeling loop id to the format row named Order, Item, Tare or Pack whose labeling
        /// id it equals, and loop id 0 to the "Header" row. The first row in Rows order that
        /// matches wins, and null means no row matches.
        /// </summary>
        protected Columns GetFormatRow(int iLoopID)
        {
            for (int i = 0; i < Rows.Count; i++)
            {
                var fr = Rows[i];

                if (fr.Name == "Order" && iLoopID == Mapper.LabelingOrderLoopID)
                {
                    return fr;
                }

                if (fr.Name == "Item" && iLoopID == Mapper.LabelingItemLoopID)
                {
                    return fr;
                }

                if (fr.Name == "Tare" && iLoopID == Mapper.LabelingTareLoopID)
                {
                    return fr;
                }

                if (fr.Name == "Pack" && iLoopID == Mapper.LabelingPackLoopID)
                {
                    return fr;
                }

                if (fr.Name == "Header" && iLoopID == 0)
                {
                    return fr;
                }
            }

            return null;
        }

        /// <summary>
        /// Name lookup over Rows.Columns; returns the first row with that exact name, or null.
        /// </summary>
        protected Columns GetFormatRow(string Name)
        {
            foreach (var fr in Rows.Columns)
            {
                if (fr.Name == Name)
                {
                    return fr;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes one XML element row per non-empty column value of FormatRow at the current loop
        /// position; empty values produce no output row. Outside packing lists, a non-empty
        /// [T:2237] column counts an item and marks the row as set. A non-empty "[I:Item Loop
        /// Index]" column is then written only if that earlier column was non-empty in this same
        /// row. In packing lists, an id column naming another loop is written only when that loop
        /// is an ancestor of this row's loop.
        /// </summary>
        protected void PopulateRow(Columns FormatRow)
        {
            try
            {
                string sData;

                // Address values are recalculated here through GetStrCalcResults, so they are
                // re-evaluated at the loop position this row is being written for.
                ProcessAddresses();

                bool bSetRow = false;
                // bShouldSetNode is reset to true after each non-empty column, so each suppression
                // applies to one column only.
                bool bShouldSetNode = true;
                for (int k = 0; k < FormatRow.Count; k++)
                {
                    try
                    {
                        sData = GetStrCalcResults(FormatRow[k].ParamIndex);
                        sData = FormatValue(FormatRow[k].DataType, FormatRow[k].SubType, FormatRow[k].Size, sData);
                    }
                    catch (FormatMapperException ex)
                    {
                        // Context is added to the message; a FormatMapperException keeps the
                        // original as inner exception, while any other exception keeps only its
                        // message.
                        throw new FormatMapperException($"PopulateRow, Row {FormatRow.Name}, Column {FormatRow[k].Title}, CalcStr {FormatRow[k].CalcStr}: {ex.Message}", ex);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatMapperException($"PopulateRow, Row {FormatRow.Name}, Column {FormatRow[k].Title}, CalcStr {FormatRow[k].CalcStr}: {ex.Message}");
                    }

                    if (sData.Length > 0)
                    {
                        if (Owner.BSPType != BspType.PackingList)
                        {
                            // Column order matters: the [T:2237] column has to come before the
                            // item loop index column in the row, otherwise bSetRow is still false
                            // and the index column is dropped.
                            if (FormatRow[k].CalcStr == "[T:2237]")
                            {
                                oiNumItems++;
                                bSetRow = true;
                            }

                            if (FormatRow[k].CalcStr == "[I:Item Loop Index]")
                            {
                                bShouldSetNode = bSetRow;
                            }
                        }
                        else if (oLoopIdCells.Contains(FormatRow[k].Title))
                        {
                            // Loop name taken from the title, e.g. "Tare_Id" becomes "Tare"; an id
                            // column naming the row's own loop is always written.
                            var LoopName = FormatRow[k].Title.Substring(0, FormatRow[k].Title.Length - 3);
                            if (LoopName != "Shipment")
                            {
                                if (FormatRow.Name != LoopName)
                                {
                                    var IsParent = false;
                                    // Finds this row's entry in the ordered list, walks back
                                    // through earlier entries (ancestors sort first) to the one
                                    // whose row has LoopName, then climbs this loop's ParentTable
                                    // chain looking for it. For example, an Order_Id column on the
                                    // Item row is written only if the Order loop is an ancestor of
                                    // the Item loop; if no entry is found the column is
                                    // suppressed.
                                    for (int i = 0; i < oOrderedLoopIDs.Count; i++)
                                    {
                                        if (FormatRow.Index == oOrderedLoopIDs[i].FormatRowIndex)
                                        {
                                            ILoopTableEntry Loop = Mapper.FindLoop(oOrderedLoopIDs[i].LoopId);
                                            if (Loop == null)
                                            {
                                                break;
                                            }

                                            for (int j = i - 1; j >= 0; j--)
                                            {
                                                if (Rows[oOrderedLoopIDs[j].FormatRowIndex].Name == LoopName)
                                                {
                                                    ILoopTableEntry ParentLoop = Mapper.FindLoop(oOrderedLoopIDs[j].LoopId);
                                                    if (ParentLoop == null)
                                                    {
                                                        break;
                                                    }

                                                    while (Loop.ParentTable != null)
                                                    {
                                                        if (Loop.ParentTable == ParentLoop)
                                                        {
                                                            IsParent = true;
                                                            break;
                                                        }

                                                        Loop = Loop.ParentTable;
                                                    }

                                                    break;
                                                }
                                            }

                                            break;
                                        }
                                    }

                                    if (!IsParent)
                                    {
                                        bShouldSetNode = false;
                                    }
                                }
                            }
                        }

                        if (bShouldSetNode)
                        {
                            // Each value becomes its own output row with the element in cell 0,
                            // typed and sized from the column.
                            Owner.oFile.Add().SetCellInfo(0, CreateNodeAndData(FormatRow[k].Title, sData), FormatRow[k].DataType, FormatRow[k].Size);
                        }
                        bShouldSetNode = true;
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"PopulateRow"}: {ex.Message}");
            }
        }

        /// <summary>
        /// Recursive element writer for XML label export. iLoopID is a position in oOrderedLoopIDs,
        /// not a loop id. For each entry of that loop it updates the matching counter, writes the
        /// opening element, sets LoopIndex, and populates the row. It then recurses into the first
        /// later entry whose loop is a direct child, and writes the closing element. After all
        /// entries it hands over to the first later entry with the same parent, which chains on to
        /// the next sibling in turn. An entry whose loop id is not positive writes nothing and ends
        /// that chain.
        /// </summary>
        protected void ProcessLoopsXML(int iLoopID)
        {
            try
            {
                if (oOrderedLoopIDs[iLoopID].LoopId > 0)
                {
                    var CurrentLoop = Mapper.FindLoop(oOrderedLoopIDs[iLoopID].LoopId);

                    Columns FormatRow;
                    int LoopCount;
                    int Level;
                    LoopCount = Mapper.LoopCount[oOrderedLoopIDs[iLoopID].LoopId];
                    for (Level = 0; Level < LoopCount; Level++)
                    {
                        FormatRow = GetFormatRow(oOrderedLoopIDs[iLoopID].LoopId);
                        switch (FormatRow.Name)
                        {
                            case "Pack":
                                // Packing lists keep counting across parent iterations (two orders
                                // with three packs each give pack indexes 1 to 6), while other
                                // types restart at Level+1 each time (1 to 3, then 1 to 3). The
                                // count holds the loop count of the latest pass.
                                if (Owner.BSPType == BspType.PackingList)
                                {
                                    oiPackIndex++;
                                }
                                else
                                {
                                    oiPackIndex = Level + 1;
                                }

                                oiPackCount = LoopCount;
                                break;
                            case "Order":
                                if (Owner.BSPType == BspType.PackingList)
                                {
                                    oiOrderIndex++;
                                }
                                else
                                {
                                    oiOrderIndex = Level + 1;
                                }

                                oiOrderCount = LoopCount;
                                break;
                            case "Tare":
                                if (Owner.BSPType == BspType.PackingList)
                                {
                                    oiTareIndex++;
                                }
                                else
                                {
                                    oiTareIndex = Level + 1;
                                }

                                oiTareCount = LoopCount;
                                break;
                            // Only packing lists count items here; for other types PopulateRow
                            // counts them through the [T:2237] column.
                            case "Item" when Owner.BSPType == BspType.PackingList:
                                oiNumItems++;
                                break;
                        }

                        // Opening element written before LoopIndex is set, so the element content
                        // that follows is evaluated at this entry.
                        Owner.oFile.Add().SetCellInfo(0, CreateNode(FormatRow.Name, false), 0, 50);
                        Mapper.LoopIndex[oOrderedLoopIDs[iLoopID].LoopId] = Level;
                        // The parent-loop check flags are set only around PopulateRow and cleared
                        // again before child loops run, so each nested call sets its own values.
                        Mapper.CheckParentLoop = true;
                        Mapper.ParentLoopToCheck = oOrderedLoopIDs[iLoopID].LoopId;
                        PopulateRow(FormatRow);
                        Mapper.CheckParentLoop = false;
                        Mapper.ParentLoopToCheck = 0;

                        if (CurrentLoop != null)
                        {
                            // look for child loops
                            for (var i = iLoopID + 1; i < oOrderedLoopIDs.Count; i++)
                            {
                                var childLoop = Mapper.FindLoop(oOrderedLoopIDs[i].LoopId);
                                if (childLoop != null && childLoop.ParentTable == CurrentLoop)
                                {
                                    // Only the first direct child in list order is called here;
                                    // further children are reached through that child's own
                                    // sibling pass.
                                    ProcessLoopsXML(i);
                                    break;
                                }
                            }
                        }

                        Owner.oFile.Add().SetCellInfo(0, CreateNode(FormatRow.Name, true), 0, 50);
                    }

                    if (CurrentLoop != null)
                    {
                        // look for sibling loops
                        for (var i = iLoopID + 1; i < oOrderedLoopIDs.Count; i++)
                        {
                            var siblingLoop = Mapper.FindLoop(oOrderedLoopIDs[i].LoopId);
                            // Siblings are loops sharing this loop's parent; the break hands the
                            // rest of the chain to that sibling's call.
                            if (siblingLoop != null && siblingLoop.ParentTable == CurrentLoop.ParentTable)
                            {
                                ProcessLoopsXML(i);
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Every exception, including a detailed FormatMapperException from PopulateRow or
                // a null format row, is replaced by this fixed message without an inner exception.
                throw new FormatMapperException("Plug-in not correct for this partner.");
            }
        }

        /// <summary>
        /// Counts entries of the Pack and Item loop levels by tracing them. LoopIndex[0] is saved
        /// and restored around the traces, which can move it (ProcessSingleLoop_CB relies on the
        /// trace setting it), so the caller's master position is unchanged.
        /// </summary>
        protected void ProcessLoopsCB()
        {
            var oldLoopIndex = Mapper.LoopIndex[0];

            oiPackCount = GetCBLoopCount(LoopLevel.Pack);
            // In column-based output, GetOrderCount reports the item loop's trace count taken
            // here.
            oiOrderCount = GetCBLoopCount(LoopLevel.Item);

            Mapper.LoopIndex[0] = oldLoopIndex;
        }

        /// <summary>
        /// Sets Owner.LoopID to the requested level as a side effect and returns the number of
        /// entries the trace visits. It returns 0 when the loop does not exist or any exception
        /// occurs, since all exceptions are swallowed.
        /// </summary>
        protected int GetCBLoopCount(LoopLevel loopLevel)
        {
            var iRetVal = 0;

            try
            {
                Owner.LoopID = (int) loopLevel;
                if (Mapper.FindLoop(Owner.LoopID) != null)
                {
                    Mapper.LoopTraceSet(Owner.LoopID);
                    iRetVal = Mapper.LoopTraceCount;
                    Mapper.LoopTraceFinish();
                }
            }
            catch
            {
            }

            return iRetVal;
        }

        /// <summary>
        /// Recomputes every address from its parameters, then asks the address handler to complete
        /// it. For each address, non-empty values up to the send limit go into a RequestAddress
        /// element, one child per value named after its ValueName with spaces removed. The event is
        /// raised only when at least one value was sent. A non-empty response replaces every value,
        /// reading each by element name anywhere in the response, and fields the response lacks
        /// become empty. A failed request increments StoreErrors, but its response is still
        /// applied.
        /// </summary>
        protected void ProcessAddresses()
        {
            int iAddress;
            int iParam;
            bool bAddressSent;
            var sRequest = new StringBuilder(5000);
            var oXMLDoc = new XmlDocument();

            try
            {
                for (iAddress = 0; iAddress < Addresses.Count; iAddress++)
                {
                    bAddressSent = false;
                    sRequest = new StringBuilder();

                    for (iParam = 0; iParam < Address.ADDR_PARAM_COUNT; iParam++)
                    {
                        try
                        {
                            Addresses[iAddress].Value[iParam] = GetStrCalcResults(Addresses[iAddress].ParamIndex[iParam]);
                        }
                        catch (FormatMapperException ex)
                        {
                            throw new FormatMapperException($"ProcessAddresses, Addresses[{iAddress}].Parameter[{iParam}]: {ex.Message}", ex);
                        }
                        catch (Exception ex)
                        {
                            throw new FormatMapperException($"ProcessAddresses, Addresses[{iAddress}].Parameter[{iParam}]: {ex.Message}");
                        }
                    }

                    sRequest.AppendFormat("<{0} Type=\"{1}\">", "RequestAddress", Addresses[iAddress].AddressType);

                    for (iParam = 0; iParam < Address.ADDR_PARAM_COUNT; iParam++)
                    {
                        // The first 14 parameters are always eligible; the rest are sent only when
                        // UseMultiStore is set.
                        if (iParam < 14 || Addresses[iAddress].UseMultiStore)
                        {
                            if (Addresses[iAddress].Value[iParam].Length > 0)
                            {
                                bAddressSent = true;
                                sRequest.AppendFormat("<{0}>{1}</{0}>", Addresses.ValueName[iParam].Replace(" ", ""), TcXml.SerializeElement(Addresses[iAddress].Value[iParam]));
                            }
                        }
                    }

                    sRequest.AppendFormat($"</{"RequestAddress"}>");
                    if (bAddressSent)
                    {
                        var eEvents = new FormatMapperEventArgs(sRequest.ToString());
                        RequestAddress(eEvents);
                        // Success and Response are read independently, so a failed request that
                        // still returns text updates the address values.
                        if (!eEvents.Success)
                        {
                            Owner.StoreErrors++;
                        }

                        if (eEvents.Response.Length > 0)
                        {
                            // The same XmlDocument is reused for every address, with InnerXml
                            // replacing its previous content; malformed response XML raises and is
                            // wrapped with the method name below.
                            oXMLDoc.InnerXml = eEvents.Response;
                            XmlNode xnTemp;

                            for (iParam = 0; iParam < Address.ADDR_PARAM_COUNT; iParam++)
                            {
                                Addresses[iAddress].Value[iParam] = "";
                                if ((xnTemp = oXMLDoc.SelectSingleNode($"//{Addresses.ValueName[iParam].Replace(" ", "")}")) != null)
                                {
                                    Addresses[iAddress].Value[iParam] = TcXml.DeserializeElement(xnTemp.InnerText);
                                }
                                else
                                {
                                    Addresses[iAddress].Value[iParam] = "";
                                }
                            }
                        }
                    }

                    // Conversion to lines runs after the handler's values are in place, and also
                    // when nothing was sent.
                    if (Addresses[iAddress].ConvertLines)
                    {
                        Addresses[iAddress].ConvertToLines();
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"ProcessAddresses"}: {ex.Message}");
            }
        }

        #region GetNum Functions

        /// <summary>
        /// Sum function. Without a loop parameter, it sums param1 over every entry of the Item
        /// level by setting LoopIndex and restoring it afterwards. With one, the loop to trace
        /// comes from param2, either a loop-id token whose value parses as a loop id or a content
        /// token's loop table. When param3 gives an item loop, only trace positions whose item-loop
        /// index path equals the path at call time are added. It returns 0 when the loop cannot be
        /// resolved.
        /// </summary>
        public override double GetNumFuncSum(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            int loopId;
            var loopToHandleId = -1;
            var itemLoopId = -1;
            double dRetVal = 0;

            // A parameter counts as a loop selector only if it is a Token parameter with a
            // non-negative token id.
            if (iParamIndex2 != -1 && Params[iParamIndex2].DataType == ParameterDataTypes.Token && Params[iParamIndex2].ParamIndex1 >= 0)
            {
                loopToHandleId = Params[iParamIndex2].ParamIndex1;
            }

            if (iParamIndex3 != -1 && Params[iParamIndex3].DataType == ParameterDataTypes.Token && Params[iParamIndex3].ParamIndex1 >= 0)
            {
                itemLoopId = Params[iParamIndex3].ParamIndex1;
            }

            if (loopToHandleId == -1)
            {
                loopId = Mapper.LoopIndex[(int)LoopLevel.Item];
                int iTotalLoop = Mapper.LoopCount[(int)LoopLevel.Item];
                for (int i = 0; i < iTotalLoop; i++)
                {
                    Mapper.LoopIndex[(int)LoopLevel.Item] = i;
                    dRetVal += GetNumCalcResults(iParamIndex1);
                }

                // Restored so the caller's item position is the same after the sum.
                Mapper.LoopIndex[(int)LoopLevel.Item] = loopId;
            }
            else
            {
                ILoopTableEntry loopToHandle = null;
                ILoopTableEntry itemLoop = null;
                int intHolder;
                var targetIndex = string.Empty;
                var currentIndex = string.Empty;
                // Tokens whose id is a LoopIdTokens value above 1 hold a loop id as their value;
                // any other id is looked up as a content token and its loop table is used.
                List<int> intTokens = new List<int>(((LoopIdTokens[]) Enum.GetValues(typeof(LoopIdTokens))).Cast<int>().Where(v => v > 1));

                if (intTokens.Contains(loopToHandleId))
                {
                    if (!Int32.TryParse(Mapper.Value[loopToHandleId], out intHolder))
                    {
                        return dRetVal;
                    }

                    loopToHandle = Mapper.FindLoop(intHolder);
                    if (loopToHandle == null)
                    {
                        return dRetVal;
                    }
                }
                else
                {
                    // we expect this to be a content item when we land here
                    var itemToken = Mapper.FindToken(loopToHandleId);
                    if (itemToken == null)
                    {
                        return dRetVal;
                    }

                    loopToHandle = itemToken.LoopTable;
                }

                if (intTokens.Contains(itemLoopId))
                {
                    if (!Int32.TryParse(Mapper.Value[itemLoopId], out intHolder))
                    {
                        return dRetVal;
                    }

                    itemLoop = Mapper.FindLoop(intHolder);
                }
                else
                {
                    // we expect this to be a content item when we land here
                    var itemToken = Mapper.FindToken(itemLoopId);
                    if (itemToken != null)
                    {
                        itemLoop = itemToken.LoopTable;
                    }
                }

                // The index path is built from the current indexes of the item loop and each
                // ancestor, root first and joined with "~". For example, root at 1, parent at 0
                // and item at 2 give "1~0~2".
                if (itemLoop != null)
                {
                    var tempLoop = itemLoop;
                    targetIndex = Mapper.LoopIndex[tempLoop.Id].ToString();
                    while (tempLoop.ParentTable != null)
                    {
                        tempLoop = tempLoop.ParentTable;
                        targetIndex = Mapper.LoopIndex[tempLoop.Id] + "~" + targetIndex;
                    }
                }

                Mapper.LoopTraceSet(loopToHandle.Id);
                while (!Mapper.LoopTraceEof())
                {
                    // The same path is rebuilt at each trace position and compared with the
                    // target. When no item loop was resolved both strings stay empty, so every
                    // position is added.
                    if (!string.IsNullOrEmpty(targetIndex))
                    {
                        var tempLoop = itemLoop;
                        currentIndex = Mapper.LoopIndex[tempLoop.Id].ToString();

                        while (tempLoop.ParentTable != null)
                        {
                            tempLoop = tempLoop.ParentTable;
                            currentIndex = Mapper.LoopIndex[tempLoop.Id] + "~" + currentIndex;
                        }
                    }

                    if (currentIndex == targetIndex)
                    {
                        dRetVal += GetNumCalcResults(iParamIndex1);
                    }

                    Mapper.LoopTraceNext();
                }

                Mapper.LoopTraceFinish();
            }

            return dRetVal;
        }

        /// <summary>
        /// The per-item variant of the sum returns 0 for export formats.
        /// </summary>
        public override double GetNumFuncSumItem(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            return 0;
        }

        /// <summary>
        /// String form of the sum: without a loop parameter, it concatenates param1's string result
        /// for every Item-level entry, e.g. "A", "B", "C" give "ABC", then restores the item index.
        /// With a loop parameter, it resolves the loop and optional item path as GetNumFuncSum does
        /// and appends each matching position's result.
        /// </summary>
        public override string GetStrFuncSum(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            int loopId;
            int Index;
            int Count;
            var loopToHandleId = -1;
            var itemLoopId = -1;
            string sRetVal = "";

            try
            {
                if (iParamIndex2 != -1 && Params[iParamIndex2].DataType == ParameterDataTypes.Token && Params[iParamIndex2].ParamIndex1 >= 0)
                {
                    loopToHandleId = Params[iParamIndex2].ParamIndex1;
                }

                if (iParamIndex3 != -1 && Params[iParamIndex3].DataType == ParameterDataTypes.Token && Params[iParamIndex3].ParamIndex1 >= 0)
                {
                    itemLoopId = Params[iParamIndex3].ParamIndex1;
                }

                if (loopToHandleId == -1)
                {
                    loopId = Mapper.LoopIndex[(int)LoopLevel.Item];
                    Count = Mapper.LoopCount[(int)LoopLevel.Item];
                    for (Index = 0; Index < Count; Index++)
                    {
                        Mapper.LoopIndex[(int)LoopLevel.Item] = Index;
                        sRetVal += GetStrCalcResults(iParamIndex1);
                    }

                    Mapper.LoopIndex[(int)LoopLevel.Item] = loopId;
                    return sRetVal;
                }
                else
                {
                    ILoopTableEntry LoopInfo = null;
                    ILoopTableEntry ItemLoop = null;
                    int intHolder;
                    var TargetIndex = string.Empty;
                    var CurrentIndex = string.Empty;
                    List<int> intTokens = new List<int>(((LoopIdTokens[]) Enum.GetValues(typeof(LoopIdTokens))).Cast<int>().Where(v => v > 1));

                    if (intTokens.Contains(loopToHandleId))
                    {
                        if (!Int32.TryParse(Mapper.Value[loopToHandleId], out intHolder))
                        {
                            return sRetVal;
                        }

                        LoopInfo = Mapper.FindLoop(intHolder);
                        if (LoopInfo == null)
                        {
                            return sRetVal;
                        }
                    }
                    else
                    {
                        // we expect this to be a content item when we land here
                        var itemToken = Mapper.FindToken(loopToHandleId);
                        if (itemToken == null)
                        {
                            return sRetVal;
                        }

                        LoopInfo = itemToken.LoopTable;
                    }

                    if (intTokens.Contains(itemLoopId))
                    {
                        if (!Int32.TryParse(Mapper.Value[itemLoopId], out intHolder))
                        {
                            return sRetVal;
                        }

                        ItemLoop = Mapper.FindLoop(intHolder);
                    }
                    else
                    {
                        // we expect this to be a content item when we land here
                        var itemToken = Mapper.FindToken(itemLoopId);
                        if (itemToken != null)
                        {
                            ItemLoop = itemToken.LoopTable;
                        }
                    }

                    if (ItemLoop != null)
                    {
                        var TempLoop = ItemLoop;
                        TargetIndex = Mapper.LoopIndex[TempLoop.Id].ToString();
                        while (TempLoop.ParentTable != null)
                        {
                            TempLoop = TempLoop.ParentTable;
                            TargetIndex = Mapper.LoopIndex[TempLoop.Id] + "~" + TargetIndex;
                        }
                    }

                    Mapper.LoopTraceSet(LoopInfo.Id);
                    while (!Mapper.LoopTraceEof())
                    {
                        if (!string.IsNullOrEmpty(TargetIndex))
                        {
                            var TempLoop = ItemLoop;
                            CurrentIndex = Mapper.LoopIndex[TempLoop.Id].ToString();
                            while (TempLoop.ParentTable != null)
                            {
                                TempLoop = TempLoop.ParentTable;
                                CurrentIndex = Mapper.LoopIndex[TempLoop.Id] + "~" + CurrentIndex;
                            }
                        }

                        if (CurrentIndex == TargetIndex)
                        {
                            sRetVal += GetNumCalcResults(iParamIndex1).ToString();
                        }

                        Mapper.LoopTraceNext();
                    }

                    Mapper.LoopTraceFinish();
                }

                return sRetVal;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"GetStrFuncSum"}: {ex.Message}");
            }

        }

        public override string GetStrFuncSumItem(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            return "";
        }

        #endregion

        #region Loop Counters

        /// <summary>
        /// Item loop count plus one for each conversion header whose two conditions pass, e.g. 5
        /// items and 2 passing headers give "7".
        /// </summary>
        public override string GetRowCount()
        {
            var iRetVal = Mapper.LoopCount[(int)LoopLevel.Item];

            for (int i = 0; i < ConvertHeaders.Count; i++)
            {
                Values ConvertHeader = ConvertHeaders[i];

                if (GetLogicResult(ConvertHeader.Cond1) && GetLogicResult(ConvertHeader.Cond2))
                {
                    iRetVal++;
                }
            }

            return iRetVal.ToString();
        }

        public override string GetItemNum()
        {
            return oiNumItems.ToString();
        }

        /// <summary>
        /// Integer form of GetItemNum for callers that need the number rather than text.
        /// </summary>
        public int GetNumItems()
        {
            return oiNumItems;
        }

        /// <summary>
        /// The pack, order and tare getters report values last set by ProcessLoopsXML or
        /// ProcessLoopsCB; SetTransaction_XML resets the indexes per transaction but not the
        /// counts.
        /// </summary>
        public override string GetPackIndex()
        {
            return oiPackIndex.ToString();
        }

        public override string GetPackCount()
        {
            return oiPackCount.ToString();
        }

        public override string GetOrderIndex()
        {
            return oiOrderIndex.ToString();
        }

        public override string GetOrderCount()
        {
            return oiOrderCount.ToString();
        }

        public override string GetTareIndex()
        {
            return oiTareIndex.ToString();
        }

        public override string GetTareCount()
        {
            return oiTareCount.ToString();
        }

        public override string GetTransNum()
        {
            return oiNumTrans.ToString();
        }

        /// <summary>
        /// AddAndFillRow adds the output row before evaluating its cells, so during filling this is
        /// the 1-based position of the row being filled, e.g. "1" for the first row of the file.
        /// </summary>
        public override string GetFileRowIndex()
        {
            return Owner.oFile.Row.Count.ToString();
        }

        /// <summary>
        /// Transaction-relative position, e.g. 3 rows before the transaction and 10 now give "7";
        /// GetTxnRowCount uses the same arithmetic.
        /// </summary>
        public override string GetTxnRowIndex()
        {
            return (Owner.oFile.Row.Count - oiTxnStartIndex).ToString();
        }

        public override string GetFileRowCount()
        {
            return Owner.oFile.Row.Count.ToString();
        }

        public override string GetTxnRowCount()
        {
            return (Owner.oFile.Row.Count - oiTxnStartIndex).ToString();
        }

        /// <summary>
        /// Returns the output position recorded for the parent of the format row that produced the
        /// last output row, relative to the transaction when TxnMode is set. It returns empty when
        /// there is no parent or on any exception. Loop rows use the nearest ancestor loop with a
        /// positive id that has a Loop row, falling back to the StartOfTransaction row and then the
        /// StartOfFile row. Child rows use their ChildOf row. SubLoop rows use the nearest earlier
        /// Loop row, and SubHeader and StartOfTransaction rows the nearest earlier
        /// StartOfTransaction row.
        /// </summary>
        public override string GetParentRowIndex(bool TxnMode)
        {
            int FormatRow = Owner.oFile.Row[Owner.oFile.Count - 1].FormatRowIndex;
            int iStart = TxnMode ? oiTxnStartIndex : 0;
            try
            {
                ILoopTableEntry loop;

                switch (Rows[FormatRow].RowType)
                {
                    case RowTypes.Loop:
                        loop = Mapper.FindLoop(Rows[FormatRow].LoopID);

                        if (loop == null)
                        {
                            break;
                        }

                        while (loop != null)
                        {
                            // A loop with no parent ends the climb and falls through to the
                            // transaction and file fallbacks; ancestors with id 0 are passed over
                            // without a row lookup.
                            if (loop.ParentTable == null)
                            {
                                break;
                            }

                            loop = loop.ParentTable;
                            if (loop.Id > 0)
                            {
                                for (int i = 0; i < Rows.Count; i++)
                                {
                                    if (Rows[i].RowType == RowTypes.Loop && Rows[i].LoopID == loop.Id)
                                    {
                                        // CurrentFileRow is the output position stored when that
                                        // format row was last written, so this reflects the latest
                                        // parent instance.
                                        return (Rows[i].CurrentFileRow - iStart).ToString();
                                    }
                                }
                            }
                        }

                        for (int i = 0; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.StartOfTransaction)
                            {
                                return (Rows[i].CurrentFileRow - iStart).ToString();
                            }
                        }

                        for (int i = 0; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.StartOfFile)
                            {
                                return (Rows[i].CurrentFileRow - iStart).ToString();
                            }
                        }

                        break;
                    case RowTypes.Child:
                        return (Rows[Rows[FormatRow].ChildOf].CurrentFileRow - iStart).ToString();
                    case RowTypes.SubLoop:
                        for (int i = FormatRow - 1; i >= 0; i--)
                        {
                            if (Rows[i].RowType == RowTypes.Loop)
                            {
                                return (Rows[i].CurrentFileRow - iStart).ToString();
                            }
                        }

                        break;
                    case RowTypes.SubHeader:
                        for (int i = FormatRow - 1; i >= 0; i--)
                        {
                            if (Rows[i].RowType == RowTypes.StartOfTransaction)
                            {
                                return (Rows[i].CurrentFileRow - iStart).ToString();
                            }
                        }

                        break;
                    case RowTypes.StartOfTransaction:
                        for (int i = FormatRow - 1; i >= 0; i--)
                        {
                            if (Rows[i].RowType == RowTypes.StartOfTransaction)
                            {
                                return (Rows[i].CurrentFileRow - iStart).ToString();
                            }
                        }

                        break;
                    case RowTypes.StartOfFile:
                        break;
                }


                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
        #endregion

        /// <summary>
        /// Returns "1" when a translation handler exists, the primary item token is set and has a
        /// value, and the handler returns a non-empty response; otherwise "0". It invokes the
        /// handler directly, so unlike RequestItemTranslation it leaves FieldList and ItemErrors
        /// untouched.
        /// </summary>
        public override string IsTranslatable()
        {
            if (OnRequestItemTranslation != null && oiItemTranslationToken > 0)
            {
                string ItemID = Mapper.Value[oiItemTranslationToken];
                if (!string.IsNullOrEmpty(ItemID))
                {
                    var eEvents = new FormatMapperEventArgs(string.Format(MAPPER_EVENT_ITEM_PARAMS, oiItemTranslationToken, TcXml.SerializeElement(ItemID)));
                    OnRequestItemTranslation(this, eEvents);

                    return eEvents.Response.Length > 0 ? "1" : "0";
                }
            }

            return "0";
        }

        public override string GetIndexValue(int ParamIndex1, int ParamIndex2)
        {
            // The second parameter is a 1-based position, converted here to 0-based, e.g. 3
            // becomes index 2.
            var loopIndex = (int) GetNumCalcResults(ParamIndex2) - 1;

            try
            {
                return GetIndexedTokenValue(ParamIndex1, loopIndex);
            }
            catch
            {
                // Any exception from the lookup is reported with this fixed message, whatever its
                // cause.
                throw new FormatMapperException(string.Format("{0}: {1}", "GetIndexValue", "First parameter for @INDEXVALUE must be a token."));
            }
        }

        public override string GetFirstValue(int ParamIndex1)
        {
            var loopIndex = 0;

            try
            {
                return GetIndexedTokenValue(ParamIndex1, loopIndex);
            }
            catch
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetFirstValue", "First parameter for @INDEXVALUE must be a token."));
            }
        }

        public override string GetLastValue(int ParamIndex1)
        {
            // int.MaxValue tells GetIndexedTokenValue to use the last entry of the token's loop.
            var loopIndex = int.MaxValue;

            try
            {
                return GetIndexedTokenValue(ParamIndex1, loopIndex);
            }
            catch
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetLastValue", "First parameter for @INDEXVALUE must be a token."));
            }
        }

        /// <summary>
        /// Reads a token's value at a given entry of its own loop without disturbing the caller's
        /// loop position. Token parameters use Mapper and Link parameters use LinkMapper; anything
        /// else throws. The loop table state is saved, the index is set, the value is read, and the
        /// state is restored in finally. An unknown token, or no link mapper, gives an empty
        /// string.
        /// </summary>
        private string GetIndexedTokenValue(int ParamIndex1, int LoopIndex)
        {
            ITokenMapper iMapper = null;
            string sRetVal = string.Empty;

            if (ParamIndex1 >= 0 && Params[ParamIndex1].DataType == ParameterDataTypes.Token)
            {
                iMapper = Mapper;
            }
            else if (ParamIndex1 >= 0 && Params[ParamIndex1].DataType == ParameterDataTypes.Link)
            {
                iMapper = LinkMapper;
            }
            else
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetIndexedTokenValue", "First parameter must be a token."));
            }

            if (iMapper != null)
            {
                var tokenId = Params[ParamIndex1].ParamIndex1;
                var iToken = iMapper.FindToken(tokenId);
                if (iToken != null)
                {
                    iMapper.LoopTableSave();

                    try
                    {
                        if (LoopIndex == int.MaxValue)
                            LoopIndex = iMapper.GetLoopCount(iToken.LoopTable.Id) - 1;

                        iMapper.SetLoopIndex(iToken.LoopTable.Id, LoopIndex);
                        sRetVal = iMapper.GetValue(iToken.Id);
                    }
                    finally
                    {
                        iMapper.LoopTableRestore();
                    }
                }
            }

            return sRetVal;
        }

        #region Transaction

        /// <summary>
        /// Entry point for writing one transaction. It clears per-transaction state, binds the
        /// mapper and chooses the translation tokens, with ItemIDToken falling back to the primary
        /// item id when no translation id is set. It writes beginning-of-file rows if the output is
        /// empty and remembers where the transaction starts. It then dispatches: column-based goes
        /// to the CB writer, row-based BarCode or PackingList output with an "XML" extension to the
        /// XML writer, and other row-based output to the RB writer. Finally it records start and
        /// end rows for ProcessFileCalculations.
        /// </summary>
        public void SetTransaction(ITokenMapper Mapper, string sFileExt, int iNumTrans)
        {
            paramStack.Clear();
            osFieldConversionStack.Clear();
            sLastLinkStoreNum = null;
            sLastLinkTransID = null;
            LinkMapper = null;

            oiNumItems = 0;
            ItemIDToken = 0;
            oiItemTranslationToken = 0;

            Owner.ItemErrors = 0;
            Owner.StoreErrors = 0;
            Owner.LookupErrors = 0;
            Owner.CustomErrors = 0;

            this.Mapper = Mapper;
            oiItemTranslationToken = Mapper.PrimaryItemID;
            ItemIDToken = Mapper.ItemTranslationID;

            if (ItemIDToken <= 0)
            {
                ItemIDToken = oiItemTranslationToken;
            }

            osInvoiceNo = "";
            // Beginning-of-file rows are written only while the output has no rows, i.e. on the
            // first transaction of a file.
            if (Owner.oFile.Count == 0)
            {
                BOF();
            }

            // Captured after the beginning-of-file rows, so those rows are outside the first
            // transaction's range.
            oiTxnStartIndex = Owner.oFile.Row.Count;

            switch (FormatType)
            {
                case FormatMapper.FormatType.ColumnBased:
                    SetTransaction_CB(Mapper);
                    break;
                case FormatMapper.FormatType.RowBased:
                    // The extension check is case-insensitive through ToUpper, so "xml" also
                    // selects the XML writer.
                    if ((Owner.BSPType == BspType.BarCode || Owner.BSPType == BspType.PackingList) && sFileExt.ToUpper() == "XML")
                    {
                        SetTransaction_XML(Mapper, iNumTrans);
                    }
                    else
                    {
                        SetTransaction_RB(Mapper);
                    }

                    break;
                default:
                    throw new FormatMapperException(INVALID_FORMAT_TYPE, true);
            }

            Owner.oFile.AddTrans();
            Owner.oFile.TranStartRow = oiTxnStartIndex;
            // Last row written by this transaction, e.g. start 4 and 9 rows now give 8; a
            // transaction that wrote nothing leaves the end one below the start.
            Owner.oFile.TranEndRow = Owner.oFile.Row.Count - 1;
        }

        /// <summary>
        /// Dispatches beginning-of-file rows by layout; an unknown FormatType throws.
        /// </summary>
        public void BOF()
        {
            switch (FormatType)
            {
                case FormatMapper.FormatType.ColumnBased:
                    BOF_CB();
                    break;
                case FormatMapper.FormatType.RowBased:
                    BOF_RB();
                    break;
                default:
                    throw new FormatMapperException(INVALID_FORMAT_TYPE, true);
            }
        }

        /// <summary>
        /// Counterpart of BOF that writes trailer rows and refreshes file-wide row count cells; an
        /// unknown FormatType throws.
        /// </summary>
        public void EOF()
        {
            switch (FormatType)
            {
                case FormatMapper.FormatType.ColumnBased:
                    EOF_CB();
                    break;
                case FormatMapper.FormatType.RowBased:
                    EOF_RB();
                    break;
                default:
                    throw new FormatMapperException(INVALID_FORMAT_TYPE, true);
            }
        }

        #region Column Based Import Format Methods

        /// <summary>
        /// Column-based transaction writer: every output row begins with a copy of the header-level
        /// cells followed by the item-level cells. In order it checks loop keys, counts the pack
        /// and item loops, refreshes addresses, counts the transaction and adds BeforeTransaction
        /// extras. It then evaluates the header row, picks the loop to write and writes it nested
        /// or single. Passing conversion headers add item rows, AfterTransaction extras follow, and
        /// a fallback row is added if nothing was written. Finally the transaction row count cells
        /// are refreshed.
        /// </summary>
        public void SetTransaction_CB(ITokenMapper Mapper)
        {
            Row HeaderRow, Row;
            int i, j, k;
            string Data;

            this.CheckForLoopKeys();
            ProcessLoopsCB();
            ProcessAddresses();

            oiNumTrans++;

            AddExtraRows(ExtraRowType.BeforeTransaction);

            // The header row is never added to the output; its cells are copied into each item row
            // by CopyHeaderRow.
            HeaderRow = new Row();

            for (k = 0; k < Columns.Count; k++)
            {
                if (!Columns[k].ItemLevel)
                {
                    try
                    {
                        Data = GetStrCalcResults(Columns[k].ParamIndex);
                        Data = FormatValue(Columns[k].DataType, Columns[k].SubType, Columns[k].Size, Data);
                        HeaderRow.SetCellInfo(k, Data, Columns[k].DataType, Columns[k].Size);
                    }
                    catch (FormatMapperException ex)
                    {
                        throw new FormatMapperException($"SetTransaction_CB, Column {Columns[k].Title}, CalcStr {Columns[k].CalcStr}: {ex.Message}", ex);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatMapperException($"SetTransaction_CB, Column {Columns[k].Title}, CalcStr {Columns[k].CalcStr}: {ex.Message}");
                    }
                }
            }

            // first try to determine the loop we need to process
            ILoopTableEntry loopInfo;

            // Loop choice: BarCode uses the labeling pack loop, or the Pack level when unset.
            // Shipping tries the loop id in ShippingExportRow, then Pack, then Item, stopping at
            // the first that exists. Other types use the turnaround item loop, or the Item level
            // when unset.
            if (Owner.BSPType == BspType.BarCode)
            {
                Owner.LoopID = Mapper.LabelingPackLoopID;

                if (Owner.LoopID <= 0)
                {
                    Owner.LoopID = (int)LoopLevel.Pack;
                }

                loopInfo = Mapper.FindLoop(Owner.LoopID);
            }
            else if (Owner.BSPType == BspType.Shipping)
            {
                if (!string.IsNullOrEmpty(Mapper.ShippingExportRow))
                {
                    Owner.LoopID = int.Parse(Mapper.ShippingExportRow);
                    loopInfo = Mapper.FindLoop(Owner.LoopID);
                }
                else
                {
                    loopInfo = null;
                }

                if (loopInfo == null)
                {
                    Owner.LoopID = (int)LoopLevel.Pack;
                    loopInfo = Mapper.FindLoop(Owner.LoopID);
                }

                if (loopInfo == null)
                {
                    Owner.LoopID = (int)LoopLevel.Item;
                    loopInfo = Mapper.FindLoop(Owner.LoopID);
                }
            }
            else
            {
                Owner.LoopID = Mapper.TurnaroundItemLoopID;

                if (Owner.LoopID <= 0)
                {
                    Owner.LoopID = (int)LoopLevel.Item;
                }

                loopInfo = Mapper.FindLoop(Owner.LoopID);
            }

            // now start processing the relevant loop
            if (bProcessNestedLoops)
            {
                ProcessNestedLoops_CB(Mapper, HeaderRow, loopInfo, 0);
            }
            else
            {
                ProcessSingleLoop_CB(Mapper, HeaderRow, loopInfo);
            }

            // Each passing conversion header adds one item row: BeforeItem extras, the header
            // copy, CurrentItemID from the value bound to ItemIDCol, padding to the full column
            // count, then each value with ID >= 0 written into column ID using that column's
            // formatting, and AfterItem extras.
            for (j = 0; j < ConvertHeaders.Count; j++)
            {
                var tmpValues = ConvertHeaders[j];

                if (GetLogicResult(tmpValues.Cond1) && GetLogicResult(tmpValues.Cond2))
                {
                    oiNumItems++;
                    // call to deal with extra pre-item rows
                    AddExtraRows(ExtraRowType.BeforeItem);
                    Row = Owner.oFile.Add();
                    CopyHeaderRow(HeaderRow, Row);

                    for (k = 0; k < tmpValues.Count; k++)
                    {
                        // CurrentItemID is set before any cell of this row is evaluated, so cell
                        // calculations see the item id of this row.
                        if (tmpValues[k].ID == ItemIDCol)
                        {
                            try
                            {
                                CurrentItemID = GetStrCalcResults(tmpValues[k].ParamIndex);
                            }
                            catch (FormatMapperException ex)
                            {
                                throw new FormatMapperException($"SetTransaction_CB, ConvertHeader {tmpValues[k].IDName}, CalcStr {tmpValues[k].CalcStr}: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException($"SetTransaction_CB, ConvertHeader {tmpValues[k].IDName}, CalcStr {tmpValues[k].CalcStr}: {ex.Message}");
                            }
                        }
                    }

                    // Pads from the end of the copied header cells up to the column count, e.g. 3
                    // header cells and 8 columns add 5 empty cells.
                    for (k = Row.Cell.Count; k < Columns.Count; k++)
                    {
                        Row.SetCellInfo(k, "", 0, 1);
                    }

                    for (k = 0; k < tmpValues.Count; k++)
                    {
                        if (tmpValues[k].ID >= 0)
                        {
                            try
                            {
                                Data = GetStrCalcResults(tmpValues[k].ParamIndex);
                                Data = FormatValue(Columns[tmpValues[k].ID].DataType, Columns[tmpValues[k].ID].SubType, Columns[tmpValues[k].ID].Size, Data);
                                Row.SetCellInfo(tmpValues[k].ID, Data, Columns[tmpValues[k].ID].DataType, Columns[tmpValues[k].ID].Size);
                            }
                            catch (FormatMapperException ex)
                            {
                                throw new FormatMapperException($"SetTransaction_CB, ConvertHeader {tmpValues[k].IDName}, CalcStr {tmpValues[k].CalcStr}: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException($"SetTransaction_CB, ConvertHeader {tmpValues[k].IDName}, CalcStr {tmpValues[k].CalcStr}: {ex.Message}");
                            }
                        }
                    }

                    if (!RepeatHeaderInfo)
                        HeaderRow.Clear();

                    // also call to deal with extra post-item rows
                    AddExtraRows(ExtraRowType.AfterItem);
                }
            }

            AddExtraRows(ExtraRowType.AfterTransaction);

            // When the transaction produced no rows, one row is still written with the header
            // cells and the item-level columns evaluated at the current position.
            if (oiTxnStartIndex >= Owner.oFile.Count)
            {
                Row = Owner.oFile.Add();
                CopyHeaderRow(HeaderRow, Row);

                for (j = 0; j < Columns.Count; j++)
                {
                    if (Columns[j].ItemLevel)
                    {
                        Data = GetStrCalcResults(Columns[j].ParamIndex);
                        Data = FormatValue(Columns[j].DataType, Columns[j].SubType, Columns[j].Size, Data);

                        try
                        {
                            Row.SetCellInfo(j, Data, Columns[j].DataType, Columns[j].Size);
                        }
                        catch (FormatMapperException ex)
                        {
                            throw new FormatMapperException($"SetTransaction_CB, Column {Columns[j].Title}, CalcStr {Columns[j].CalcStr}: {ex.Message}", ex);
                        }
                        catch (Exception ex)
                        {
                            throw new FormatMapperException($"SetTransaction_CB, Column {Columns[j].Title}, CalcStr {Columns[j].CalcStr}: {ex.Message}");
                        }
                    }
                }
            }

            HeaderRow = null;

            // Transaction row count cells are recalculated for every row of the transaction after
            // all rows exist, so a count based on GetTxnRowCount gives each row the final total,
            // e.g. "4" in each of 4 rows.
            if (HasTransactionRowCount)
            {
                for (i = oiTxnStartIndex; i < Owner.oFile.Count; i++)
                {
                    for (j = 0; j < Columns.Count; j++)
                    {
                        if (Columns[j].HasTransactionRowCount)
                        {
                            try
                            {
                                Data = GetStrCalcResults(Columns[j].ParamIndex);
                                Data = FormatValue(Columns[j].DataType, Columns[j].SubType, Columns[j].Size, Data);
                                Owner.oFile[i].SetCellInfo(j, Data, Columns[j].DataType, Columns[j].Size);
                            }
                            catch (FormatMapperException ex)
                            {
                                throw new FormatMapperException($"SetTransaction_CB, Column {Columns[j].Title}, CalcStr {Columns[j].CalcStr}: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException($"SetTransaction_CB, Column {Columns[j].Title}, CalcStr {Columns[j].CalcStr}: {ex.Message}");
                            }
                        }
                    }
                }
            }
        }

        private bool ProcessNestedLoops_CB(ITokenMapper Mapper, Row HeaderRow, ILoopTableEntry itemLoopInfo, int CurrentLoopId)
        {
            //** This function is called recursively.
            //** It locates the right table and loops through the rows and writes the output
            var bNeedToCreateBlankRow = false;
            // Depth-first walk of the loop tree from CurrentLoopId, where 0 is the master with a
            // single pass. For each entry it sets LoopIndex and recurses into every loop whose
            // parent id is this loop. A loop listed in oLoopsToFill writes its own row only when
            // none of its children wrote one for that entry. For example, with Order and Item both
            // listed, items write the rows, but an order with no items writes one row itself. The
            // returned flag is the value from the final entry, and false when the loop has no
            // entries.
            var bLoopMapped = oLoopsToFill.Contains(CurrentLoopId);
            var bChildLoopMapped = false;
            int loopCount;

            // different calculation if we're dealing with the master loop (0) or a loop table
            if (CurrentLoopId == 0)
            {
                loopCount = 1;
            }
            else
            {
                loopCount = Mapper.LoopCount[CurrentLoopId];
            }

            // for each iteration of the current loop
            for (var Level = 0; Level < loopCount; Level++)
            {
                bChildLoopMapped = false;

                // set the value of the current loop iteration
                if (CurrentLoopId != 0)
                {
                    Mapper.LoopIndex[CurrentLoopId] = Level;
                }

                // process all child loops to the current loop
                foreach (ILoopTableEntry loopInfo in Mapper.Loops)
                {
                    // check if the parent loop is the current loop
                    if (loopInfo.ParentTable != null && loopInfo.ParentTable.Id == CurrentLoopId)
                    {
                        if (ProcessNestedLoops_CB(Mapper, HeaderRow, itemLoopInfo, loopInfo.Id))
                        {
                            bChildLoopMapped = true;
                        }
                    }
                }

                if (bLoopMapped && !bChildLoopMapped)
                {
                    // check if we need to fill a loop
                    FillLoop_CB(Mapper, HeaderRow, itemLoopInfo, CurrentLoopId, out bNeedToCreateBlankRow);
                    bChildLoopMapped = true;
                }
            }

            return bChildLoopMapped;
        }

        private void ProcessSingleLoop_CB(ITokenMapper Mapper, Row HeaderRow, ILoopTableEntry itemLoopInfo)
        {
            FormatMapperEventArgs eEvents;
            var bNeedToCreateBlankRow = false;
            // Master position at entry; the trace visits the traced loop's entries, and only those
            // whose master index equals it are written.
            var Level = Mapper.LoopIndex[0];

            Mapper.LoopTraceSet(Owner.LoopID);
            while (!Mapper.LoopTraceEof())
            {
                if (Mapper.LoopIndex[0] == Level)
                {
                    FillLoop_CB(Mapper, HeaderRow, itemLoopInfo, itemLoopInfo.Id, out bNeedToCreateBlankRow);

                    // Shipping output with an item id notifies the shipping handler once per
                    // written row, passing the item id as LinkValue.
                    if (Owner.BSPType == BspType.Shipping && !string.IsNullOrEmpty(CurrentItemID))
                    {
                        eEvents = new FormatMapperEventArgs(string.Format("<SaveShippingData><LinkValue>{0}</LinkValue></SaveShippingData>", TcXml.SerializeElement(CurrentItemID)));
                        SaveShippingData(eEvents);
                    }
                }
                else if (Mapper.LoopIndex[0] > Level)
                {
                    // Leaving once the master index passes the starting one assumes the trace
                    // visits master entries in increasing order.
                    break;
                }
                Mapper.LoopTraceNext();
            }

            Mapper.LoopTraceFinish();
        }

        private void FillLoop_CB(ITokenMapper Mapper, Row HeaderRow, ILoopTableEntry itemLoopInfo, int CurrentLoopId, out bool bItemTranslationSet)
        {
            ITokenTableEntry token;
            string Data;
            int i;
            Row Row;
            var bFillTable = true;
            ILoopTableEntry loopInfo = null, tokenLoopInfo = null;

            // Writes one item row. It refreshes addresses, counts the item, adds BeforeItem extras
            // when at the item loop, copies the header and resolves CurrentItemID: a translated
            // value first, otherwise the ItemIDParamIndex calculation. It then fills the
            // item-level columns, preferring a translated value over the calculation. The out flag
            // reports whether translation returned any fields.
            ProcessAddresses();

            oiNumItems++;

            if (CurrentLoopId == itemLoopInfo.Id)
            {
                AddExtraRows(ExtraRowType.BeforeItem);
            }

            Row = Owner.oFile.Add();
            CopyHeaderRow(HeaderRow, Row);

            bItemTranslationSet = SetItemTranslationRecord();
            Data = "";
            if (bItemTranslationSet)
                Data = GetTranslationValue(ItemIDCol, ItemIDRow);

            if (Data.Length == 0)
            {
                try
                {
                    Data = GetStrCalcResults(ItemIDParamIndex);
                }
                catch (FormatMapperException ex)
                {
                    throw new FormatMapperException($"FillLoop_CB, ItemTranslation: {ex.Message}", ex);
                }
                catch (Exception ex)
                {
                    throw new FormatMapperException($"FillLoop_CB, ItemTranslation: {ex.Message}");
                }
            }

            CurrentItemID = Data;

            if (bProcessNestedLoops)
            {
                loopInfo = Mapper.FindLoop(CurrentLoopId);
            }

            for (i = 0; i < Columns.Count; i++)
            {
                if (Columns[i].ItemLevel)
                {
                    Data = "";

                    if (bProcessNestedLoops)
                    {
                        tokenLoopInfo = Mapper.FindLoop(Columns[i].LoopId);
                        // In nested mode a column is evaluated only when its loop's path is a
                        // prefix of the current loop's path or extends it; a column on another
                        // branch gets an empty value that is still formatted and written.
                        bFillTable = tokenLoopInfo != null && (tokenLoopInfo.Path.StartsWith(loopInfo.Path) || loopInfo.Path.StartsWith(tokenLoopInfo.Path));
                    }

                    // columns bound to a fixed sub loop entry read that entry
                    if (itemLoopInfo != null && Columns[i].SubLoopIndex != -1 && Params[Columns[i].ParamIndex].ParamType == ParameterTypes.Data && Params[Columns[i].ParamIndex].DataType == ParameterDataTypes.Token)
                    {
                        token = Mapper.FindToken(Params[Columns[i].ParamIndex].ParamIndex1);
                        if (token != null && token.LoopTable != itemLoopInfo)
                        {
                            // A token on a different loop from the item loop is pinned to the
                            // column's fixed entry when its loop path lies under the item loop's
                            // path or does not mention the item loop's name.
                            if (token.LoopTable.Path.StartsWith(itemLoopInfo.Path) || !token.LoopTable.Path.Contains(itemLoopInfo.Name))
                            {
                                Mapper.LoopIndex[token.LoopTable.Id] = Columns[i].SubLoopIndex;
                            }
                        }
                    }

                    if (bFillTable)
                    {
                        if (bItemTranslationSet)
                            Data = GetTranslationValue(i, -1);

                        if (Data.Length == 0)
                        {
                            try
                            {
                                Data = GetStrCalcResults(Columns[i].ParamIndex);
                            }
                            catch (FormatMapperException ex)
                            {
                                throw new FormatMapperException($"FillLoop_CB, Column {Columns[i].Title}, CalcStr {Columns[i].CalcStr}: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException($"FillLoop_CB, Column {Columns[i].Title}, CalcStr {Columns[i].CalcStr}: {ex.Message}");
                            }
                        }
                    }

                    // FormatValue also runs for empty values, so skipped columns still receive a
                    // formatted cell with the column's type and size.
                    Data = FormatValue(Columns[i].DataType, Columns[i].SubType, Columns[i].Size, Data);
                    Row.SetCellInfo(i, Data, Columns[i].DataType, Columns[i].Size);
                }
            }

            if (!RepeatHeaderInfo)
                HeaderRow.Clear();

            if (CurrentLoopId == itemLoopInfo.Id)
            {
                AddExtraRows(ExtraRowType.AfterItem);
            }
        }

        #endregion

        public void BOF_CB()
        {
            Row HeaderRow;
            // BeforeMainHeader extras, an optional title row, then AfterMainHeader extras; passing
            // 1 | 2 to SetColumnTitles writes titles of both header-level and item-level columns.
            AddExtraRows(ExtraRowType.BeforeMainHeader);

            if (HeaderIncluded)
            {
                HeaderRow = Owner.oFile.Add();
                SetColumnTitles(HeaderRow, Columns, 1 | 2);
            }

            AddExtraRows(ExtraRowType.AfterMainHeader);
        }

        public void EOF_CB()
        {
            try
            {
                // End-of-file extras are added first, so they are included when the file row count
                // cells are recalculated for every output row below.
                AddExtraRows(ExtraRowType.EndOfFile);

                string Data;
                if (HasFileRowCount)
                {
                    for (int i = 0; i < Owner.oFile.Count; i++)
                    {
                        for (int j = 0; j < Columns.Count; j++)
                        {
                            if (Columns[j].HasFileRowCount)
                            {
                                try
                                {
                                    Data = GetStrCalcResults(Columns[j].ParamIndex);
                                    Data = FormatValue(Columns[j].DataType, Columns[j].SubType, Columns[j].Size, Data);
                                    Owner.oFile[i].SetCellInfo(j, Data, Columns[j].DataType, Columns[j].Size);
                                }
                                catch (FormatMapperException ex)
                                {
                                    throw new FormatMapperException($"EOF_CB, Column {Columns[j].Title}, CalcStr {Columns[j].CalcStr}: {ex.Message}", ex);
                                }
                                catch (Exception ex)
                                {
                                    throw new FormatMapperException($"EOF_CB, Column {Columns[j].Title}, CalcStr {Columns[j].CalcStr}: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"EOF_CB"}: {ex.Message}");
            }
        }

        #region Row Based Import/Export Format Methods

        public void SetTransaction_RB(ITokenMapper Mapper)
        {
            int i, j, k, Index;
            bool bLoopFilled = false;
            bool bSubLoopFilled = false;
            bool bSubHeaderFilled = false;
            string sCurrentItemID;
            string Data;

            try
            {
                // Row-based transaction writer. It resets the loop stack, refreshes addresses,
                // counts the transaction and rebuilds the ordered loop list from Loop rows whose
                // mapped token names an existing non-zero loop, then sorts ancestors first. It
                // writes StartOfTransaction rows and notes which row types exist. Except for JSON
                // or sequencing output, it then writes SubHeader rows, the loops and
                // EndOfTransaction rows. Finally it refreshes transaction row count cells.
                oLoopStack.Clear();

                ProcessAddresses();

                oiNumTrans++;

                oOrderedLoopIDs.Clear();
                for (j = 0; j < Rows.Count; j++)
                {
                    var currentRowObject = Rows[j];
                    if (currentRowObject.RowType == RowTypes.Loop)
                    {
                        // Every Loop row goes back to its default loop id first, so a mapping from
                        // an earlier transaction does not carry over when this one has none.
                        currentRowObject.LoopID = currentRowObject.DefaultLoopID;
                        int iIndex = GetMappedTokenLoopID(currentRowObject.LoopIDToken);
                        // Consolidation can have loops/rows mapped to loops that we don't want to export. Checking whether a row is mapped is not correct since
                        // the default line gets mapped to 0 for export and that creates a blank line (but we don't want to export a blank line).
                        if (Owner.BSPType != BspType.PointToPointV2 || iIndex < 2000) // instruction row is the first row we want to prevent from being exported
                        {
                            if (Mapper.FindLoop(iIndex) != null && iIndex != 0)
                            {
                                // Only rows mapped to an existing loop other than 0 take part in
                                // ordered looping; the others keep their default id.
                                oOrderedLoopIDs.Add(iIndex, j);
                                currentRowObject.LoopID = iIndex;
                            }
                        }
                    }
                }

                if (oOrderedLoopIDs.Count > 0)
                {
                    for (i = 0; i < oOrderedLoopIDs.Count - 1; i++)
                    {
                        for (j = i + 1; j < oOrderedLoopIDs.Count; j++)
                        {
                            ILoopTableEntry Loop1 = Mapper.FindLoop(oOrderedLoopIDs[i].LoopId);
                            ILoopTableEntry Loop2 = Mapper.FindLoop(oOrderedLoopIDs[j].LoopId);

                            if (Loop1 != null && Loop2 != null && Loop1.Path != Loop2.Path && Loop1.Path.StartsWith(Loop2.Path))
                            {
                                oOrderedLoopIDs.Swap(i, j);
                            }
                        }
                    }
                }

                for (j = 0; j < Rows.Count; j++)
                {
                    var currentRowObject = Rows[j];
                    if (currentRowObject.RowType == RowTypes.StartOfTransaction)
                    {
                        if (FileSep == FileType.JSON || EnableSequencing)
                        {
                            // JSON and sequencing outputs write through AddAndFillRowXML, which
                            // checks the row's own conditions and walks its child rows. The
                            // sub-header, loop and end-of-transaction passes below are skipped for
                            // them.
                            AddAndFillRowXML(currentRowObject, false, true, true);
                        }
                        else
                        {
                            if (GetLogicResult(currentRowObject.Cond1) && GetLogicResult(currentRowObject.Cond2))
                            {
                                AddAndFillRow(currentRowObject, false);
                            }
                        }
                    }
                    if (currentRowObject.RowType == RowTypes.Loop)
                        bLoopFilled = true;

                    if (currentRowObject.RowType == RowTypes.SubLoop)
                        bSubLoopFilled = true;

                    if (currentRowObject.RowType == RowTypes.SubHeader)
                        bSubHeaderFilled = true;
                }

                if (FileSep != FileType.JSON && !EnableSequencing)
                {
                    if (bSubHeaderFilled)
                    {
                        for (j = 0; j < Rows.Count; j++)
                        {
                            var currentRowObject = Rows[j];

                            if (currentRowObject.RowType == RowTypes.SubHeader)
                            {
                                if (GetLogicResult(currentRowObject.Cond1) && GetLogicResult(currentRowObject.Cond2))
                                {
                                    AddAndFillRow(currentRowObject, false);
                                }
                            }
                        }
                    }

                    if (oOrderedLoopIDs.Count > 0)
                    {
                        // Ordered looping starts at the first (outermost) entry; siblings and
                        // children are reached through ProcessLoopsRB's own recursion.
                        ProcessLoopsRB(0);
                    }
                    else if (bLoopFilled && bSubLoopFilled)
                    {
                        // Fallback when no loop row is mapped but Loop and SubLoop rows exist: for
                        // each entry of the turnaround order loop, every Loop row writes one row
                        // per item-loop entry, after resolving the item id through translation or
                        // the item id calculation.
                        int OrderLoopID = Mapper.TurnaroundOrderLoopID, OrderCount;
                        int ItemLoopID = Mapper.TurnaroundItemLoopID, ItemCount;
                        bool bTranslated;
                        if (ItemLoopID <= 0)
                        {
                            ItemLoopID = (int)LoopLevel.Item;
                        }

                        OrderCount = Mapper.LoopCount[OrderLoopID];
                        for (Index = 0; Index < OrderCount; Index++)
                        {
                            Mapper.LoopIndex[OrderLoopID] = Index;
                            for (j = 0; j < Rows.Count; j++)
                            {
                                var currentRowObject = Rows[j];
                                if (currentRowObject.RowType == RowTypes.Loop)
                                {
                                    ItemCount = Mapper.LoopCount[ItemLoopID];
                                    for (k = 0; k < ItemCount; k++)
                                    {
                                        Mapper.LoopIndex[ItemLoopID] = k;
                                        bTranslated = SetItemTranslationRecord();
                                        sCurrentItemID = "";

                                        if (bTranslated)
                                        {
                                            sCurrentItemID = GetTranslationValue(ItemIDCol, ItemIDRow);
                                        }

                                        if (sCurrentItemID.Length == 0)
                                        {
                                            try
                                            {
                                                sCurrentItemID = GetStrCalcResults(ItemIDParamIndex);
                                            }
                                            catch (FormatMapperException ex)
                                            {
                                                throw new FormatMapperException($"SetTransaction_RB, ItemTranslation: {ex.Message}", ex);
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new FormatMapperException($"SetTransaction_RB, ItemTranslation: {ex.Message}");
                                            }
                                        }

                                        CurrentItemID = sCurrentItemID;

                                        if (GetLogicResult(currentRowObject.Cond1) && GetLogicResult(currentRowObject.Cond2))
                                        {
                                            // The item loop is pushed only around the write, so
                                            // these rows get loop level 1 and the stack is empty
                                            // again afterwards.
                                            oLoopStack.Push(ItemLoopID);
                                            oiNumItems++;
                                            AddAndFillRow(currentRowObject, bTranslated);
                                            oLoopStack.Pop();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Plain item fallback: for each item entry only Loop rows whose LoopID
                        // equals the item loop are written, but item translation is requested for
                        // every format row before its type is checked.
                        int ItemLoopID = Mapper.TurnaroundItemLoopID, ItemCount;
                        bool bTranslated;

                        if (ItemLoopID <= 0)
                        {
                            ItemLoopID = (int)LoopLevel.Item;
                        }

                        ItemCount = Mapper.LoopCount[ItemLoopID];
                        for (Index = 0; Index < ItemCount; Index++)
                        {
                            Mapper.LoopIndex[ItemLoopID] = Index;
                            for (j = 0; j < Rows.Count; j++)
                            {
                                bTranslated = SetItemTranslationRecord();
                                sCurrentItemID = "";

                                if (bTranslated)
                                {
                                    sCurrentItemID = GetTranslationValue(ItemIDCol, ItemIDRow);
                                }

                                if (sCurrentItemID.Length == 0)
                                {
                                    try
                                    {
                                        sCurrentItemID = GetStrCalcResults(ItemIDParamIndex);
                                    }
                                    catch (FormatMapperException ex)
                                    {
                                        throw new FormatMapperException($"SetTransaction_RB, ItemTranslation: {ex.Message}", ex);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new FormatMapperException($"SetTransaction_RB, ItemTranslation: {ex.Message}");
                                    }
                                }

                                CurrentItemID = sCurrentItemID;

                                var currentRowObject = Rows[j];
                                if (currentRowObject.RowType == RowTypes.Loop && currentRowObject.LoopID == ItemLoopID)
                                {
                                    if (GetLogicResult(currentRowObject.Cond1) && GetLogicResult(currentRowObject.Cond2))
                                    {
                                        oLoopStack.Push(ItemLoopID);
                                        oiNumItems++;
                                        AddAndFillRow(currentRowObject, bTranslated);
                                        oLoopStack.Pop();
                                    }
                                }
                            }
                        }
                    }

                    for (j = 0; j < Rows.Count; j++)
                    {
                        var currentRowObject = Rows[j];
                        if (currentRowObject.RowType == RowTypes.EndOfTransaction)
                        {
                            if (GetLogicResult(currentRowObject.Cond1) && GetLogicResult(currentRowObject.Cond2))
                            {
                                AddAndFillRow(currentRowObject, false);
                            }
                        }
                    }
                }

                if (HasTransactionRowCount)
                {
                    for (j = oiTxnStartIndex; j < Owner.oFile.Count; j++)
                    {
                        var tmpFormatRow = Rows[Owner.oFile[j].FormatRowIndex];
                        if (tmpFormatRow.HasTransactionRowCount)
                        {
                            for (k = 0; k < tmpFormatRow.Count; k++)
                            {
                                if (tmpFormatRow[k].HasTransactionRowCount)
                                {
                                    try
                                    {
                                        Data = GetStrCalcResults(tmpFormatRow[k].ParamIndex);
                                        Data = FormatValue(tmpFormatRow[k].DataType, tmpFormatRow[k].SubType, tmpFormatRow[k].Size, Data);
                                        Owner.oFile[j].SetCellInfo(k, Data, tmpFormatRow[k].DataType, tmpFormatRow[k].Size);
                                    }
                                    catch (FormatMapperException ex)
                                    {
                                        throw new FormatMapperException($"SetTransaction_RB, Row {tmpFormatRow.Name}, Column {tmpFormatRow[k].Title}, CalcStr {tmpFormatRow[k].CalcStr}: {ex.Message}", ex);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new FormatMapperException($"SetTransaction_RB, Row {tmpFormatRow.Name}, Column {tmpFormatRow[k].Title}, CalcStr {tmpFormatRow[k].CalcStr}: {ex.Message}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"SetTransaction_RB"}: {ex.Message}");
            }
        }

        public void ProcessLoopsRB(int iLoopIndex)
        {
            ILoopTableEntry thisLoop;
            ILoopTableEntry nextLoop;
            int iRowIndex = -1;
            int iEndIndex = -1;
            try
            {
                int i, j, k, iCount;

                // Recursive row writer for one ordered loop entry. It finds the Loop row for this
                // loop at or after its recorded format row, then for each entry writes that row
                // once (counting an item) when its conditions pass. When the conditions passed or
                // the row has AlwaysProcessChildren, it descends into one later child loop. After
                // the last entry it pops the stack and hands over to one later sibling loop.
                var iLoopID = oOrderedLoopIDs[iLoopIndex].LoopId;
                oLoopStack.Push(iLoopID);

                for (i = oOrderedLoopIDs[iLoopIndex].FormatRowIndex; i < Rows.Count; i++)
                {
                    if (Rows[i].RowType == RowTypes.Loop && Rows[i].LoopID == iLoopID)
                    {
                        iRowIndex = i;
                        break;
                    }
                }

                // No Loop row carries this loop id, so the push is undone to keep the stack
                // balanced before returning.
                if (iRowIndex == -1)
                {
                    oLoopStack.Pop();
                    return;
                }

                for (i = iRowIndex + 1; i < Rows.Count; i++)
                {
                    if (Rows[i].RowType == RowTypes.Loop)
                    {
                        iEndIndex = i - 1;
                    }
                }

                if (iEndIndex == -1)
                {
                    iEndIndex = Rows.Count - 1;
                }

                // Loop id 0 is written once without touching LoopIndex.
                if (iLoopID == 0)
                {
                    iCount = 1;
                }
                else
                {
                    iCount = Mapper.LoopCount[iLoopID];
                }

                thisLoop = Mapper.FindLoop(iLoopID);

                for (j = 0; j < iCount; j++)
                {
                    var bProcessedLoop = false;

                    if (iLoopID != 0)
                    {
                        Mapper.LoopIndex[iLoopID] = j;
                    }

                    for (i = iRowIndex; i <= iEndIndex; i++)
                    {
                        bool bTranslated;
                        string sCurrentItemID;

                        bTranslated = SetItemTranslationRecord();
                        sCurrentItemID = "";

                        if (bTranslated)
                        {
                            sCurrentItemID = GetTranslationValue(ItemIDCol, ItemIDRow);
                        }

                        if (sCurrentItemID.Length == 0)
                        {
                            try
                            {
                                sCurrentItemID = GetStrCalcResults(ItemIDParamIndex);
                            }
                            catch (FormatMapperException ex)
                            {
                                throw new FormatMapperException($"{"ProcessLoopsRB"}, ItemTranslation: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException($"{"ProcessLoopsRB"}, ItemTranslation: {ex.Message}");
                            }
                        }

                        CurrentItemID = sCurrentItemID;

                        var currentRowObject = Rows[i];
                        // bProcessedLoop lets only the first matching Loop row in the range be
                        // written per entry, even if several rows share this loop id.
                        if (currentRowObject.RowType == RowTypes.Loop && currentRowObject.LoopID == iLoopID && !bProcessedLoop)
                        {
                            bProcessedLoop = true;
                            var bLogicTrue = false;
                            if (GetLogicResult(currentRowObject.Cond1) && GetLogicResult(currentRowObject.Cond2))
                            {
                                oiNumItems++;
                                bLogicTrue = true;
                                AddAndFillRow(currentRowObject, bTranslated);
                            }

                            // Children are also processed when the row's conditions failed,
                            // provided the row is marked AlwaysProcessChildren.
                            if ((thisLoop != null) && (currentRowObject.AlwaysProcessChildren | bLogicTrue))
                            {
                                for (k = iLoopIndex + 1; k < oOrderedLoopIDs.Count; k++)
                                {
                                    if (!DisableCrossRowLooping || GetParentLoopRow(oOrderedLoopIDs[k].FormatRowIndex) == oOrderedLoopIDs[iLoopIndex].FormatRowIndex)
                                    {
                                        nextLoop = Mapper.FindLoop(oOrderedLoopIDs[k].LoopId);
                                        if (nextLoop != null)
                                        {
                                            // A direct child is processed at once unless the
                                            // format contains a process-all row; then
                                            // ProcessAllLoopEntriesRB decides, and scanning stops
                                            // only when it reports the child handled.
                                            if (!ContainsProcessAllLoopsRow && nextLoop.ParentTable == thisLoop)
                                            {
                                                ProcessLoopsRB(k);
                                                break;
                                            }

                                            if (ProcessAllLoopEntriesRB(currentRowObject, thisLoop, nextLoop, k))
                                                break;
                                        }
                                    }
                                }
                            }

                        }
                    }
                }

                // Popped before the sibling pass so a sibling is written at the same depth as this
                // loop.
                oLoopStack.Pop();

                if (thisLoop != null)
                {
                    // Only the first qualifying sibling is called here; that call then chains to
                    // its own next sibling, so siblings run one after another in list order.
                    for (k = iLoopIndex + 1; k < oOrderedLoopIDs.Count; k++)
                    {
                        if (!DisableCrossRowLooping || GetParentLoopRow(oOrderedLoopIDs[k].FormatRowIndex) == GetParentLoopRow(oOrderedLoopIDs[iLoopIndex].FormatRowIndex))
                        {
                            int tmpThisParentRow;
                            int tmpNextParentRow = int.MaxValue;
                            nextLoop = Mapper.FindLoop(oOrderedLoopIDs[k].LoopId);
                            if (nextLoop != null)
                            {
                                var bLogicTrue = nextLoop.ParentTable == thisLoop.ParentTable;

                                // if not the same parent, but process all loop is true, we are in a sub-loop scenario.  We should still process if the sub-loop is on the same row.
                                if (!bLogicTrue && StartTranProcessAllLoops)
                                {
                                    // figure out the current row information
                                    tmpThisParentRow = (from l in oOrderedLoopIDs.OrderedLoopData
                                        where l.LoopId == thisLoop.Id
                                        select l.FormatRowIndex).First();

                                    // figure out the next row information
                                    tmpNextParentRow = (from l in oOrderedLoopIDs.OrderedLoopData
                                        where l.LoopId == nextLoop.Id
                                        select l.FormatRowIndex).First();

                                    // look up the parent row of the current loop
                                    var tmpThisChildOf = Rows[tmpThisParentRow].ChildOf;

                                    // look at the parent of the next loop
                                    tmpNextParentRow = Rows[tmpNextParentRow].ChildOf;

                                    // determine if they are the same row... if so, they can be processed in paralell
                                    bLogicTrue = tmpThisChildOf == tmpNextParentRow;
                                }

                                if (bLogicTrue)
                                {
                                    ProcessLoopsRB(k);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"ProcessLoopsRB"}: {ex.Message}");
            }
        }

        ///<sumary>
        /// Relevant for consolidation prodcuers, who have line rows that can receive multiple
        /// parent items. If a user indicates "Process All Linkages" on a line row with a parent
        /// that is deeper in the loop hierarchy, then the corresponding parent row will end up being
        /// processed many times (for ex. in transaction lines with full carton cases, we would process a line row multiple times).
        /// This test ensures that we only do the processing one single time at the top of the subset to be processed, and that
        /// we don't process sibling loops to that level if we are looping them in parallel (this is the important test behind this method).
        ///</sumary>
        private bool ProcessAllLoopEntriesRB(Columns ParentFormatRow, ILoopTableEntry parentLoop, ILoopTableEntry childLoop, int iNextLoopIndex)
        {
            // Returns true when the caller should stop looking at further loops. For a direct
            // child this is true unless ProcessAllLoopEntries is set and ProcessDeepLoop reported
            // nothing; it is also true when neither branch ran. For a deeper descendant it is true
            // only when ProcessAllLoopEntries is set and deep processing reached the loop as a
            // direct child.
            var bProcessedLoop = false;
            var bLogicTrue = false;

            // if it is the next direct child of the loop provided
            if (childLoop.ParentTable == parentLoop)
            {
                // Climbs ChildOf links from the child loop row's parent until a Loop or SubLoop
                // row is found; if that row is the one being processed, the child loop is written
                // directly.
                int iParentIndex = Rows[oOrderedLoopIDs[iNextLoopIndex].FormatRowIndex].ChildOf;
                var tmpFormatRow = Rows.Columns.FirstOrDefault(x => x.Index == iParentIndex);
                while (tmpFormatRow != null && (tmpFormatRow.RowType != RowTypes.Loop && tmpFormatRow.RowType != RowTypes.SubLoop))
                {
                    tmpFormatRow = Rows.Columns.FirstOrDefault(x => x.Index == tmpFormatRow.ChildOf);
                }

                if (tmpFormatRow == ParentFormatRow)
                {
                    // data can be processed straight away
                    ProcessLoopsRB(iNextLoopIndex);
                }
                else if (ParentFormatRow.ProcessAllLoopEntries)
                {
                    // move to the next loop level recursively and process all possible combinations
                    bProcessedLoop = ProcessDeepLoop(parentLoop, iNextLoopIndex);
                }
                
                if ((bProcessedLoop && ParentFormatRow.ProcessAllLoopEntries) || !ParentFormatRow.ProcessAllLoopEntries)
                {
                    bLogicTrue = true;
                }
            }
                // if it is a deeper version of the loop provided
            else if (childLoop.ParentTable.Path.StartsWith(parentLoop.Path) && ParentFormatRow.ProcessAllLoopEntries && ProcessDeepLoop(parentLoop, iNextLoopIndex))
            {
                bLogicTrue = true;
            }

            return bLogicTrue;
        }

        protected bool ProcessDeepLoop(ILoopTableEntry parentLoop, int iOrderedLoopIndex)
        {
            // For each direct child of parentLoop on the path to the target loop, iterates all its
            // entries, writing the target at each entry if it is a direct child of that level, or
            // recursing one level deeper otherwise. For example, target T under D under C under P:
            // for each C entry, every D entry writes T. The result is true only when the last
            // matching level was the target's direct parent, which is false in that example.
            bool bLogicTrueTwo = false;
            ILoopTableEntry childLoop = Mapper.FindLoop(oOrderedLoopIDs[iOrderedLoopIndex].LoopId);

            foreach (ILoopTableEntry childLevelLoop in Mapper.Loops)
            {
                if (childLevelLoop.ParentTable == parentLoop && childLoop.Path.StartsWith(childLevelLoop.Path))
                {
                    bLogicTrueTwo = false;

                    foreach (ILoopTableEntry loop in Mapper.Loops)
                    {
                        if (loop.ParentTable == childLevelLoop && loop == childLoop)
                        {
                            bLogicTrueTwo = true;
                            break;
                        }
                    }

                    // the first index requested is 0 not 1
                    for (var j = 0; j < Mapper.LoopCount[childLevelLoop.Id]; j++)
                    {
                        Mapper.LoopIndex[childLevelLoop.Id] = j;
                        if (bLogicTrueTwo)
                        {
                            ProcessLoopsRB(iOrderedLoopIndex);
                        }
                        else
                        {
                            ProcessDeepLoop(childLevelLoop, iOrderedLoopIndex);
                        }
                    }
                }
            }

            return bLogicTrueTwo;
        }

        public void EOF_RB()
        {
            int i, j;
            string Data;
            Columns FormatRow;

            try
            {
                // End-of-file rows are written without checking their Cond1 and Cond2; file row
                // count cells are then recalculated for every output row whose format row has such
                // columns.
                for (j = 0; j < Rows.Count; j++)
                {
                    FormatRow = Rows[j];
                    if (FormatRow.RowType == RowTypes.EndOfFile)
                    {
                        AddAndFillRow(FormatRow, false);
                    }
                }

                if (HasFileRowCount)
                {
                    for (j = 0; j < Owner.oFile.Count; j++)
                    {
                        FormatRow = Rows[Owner.oFile[j].FormatRowIndex];
                        if (FormatRow.HasFileRowCount)
                        {
                            for (i = 0; i < FormatRow.Count; i++)
                            {
                                if (FormatRow[i].HasFileRowCount)
                                {
                                    try
                                    {
                                        Data = GetStrCalcResults(FormatRow[i].ParamIndex);
                                        Data = FormatValue(FormatRow[i].DataType, FormatRow[i].SubType, FormatRow[i].Size, Data);
                                        Owner.oFile[j].SetCellInfo(i, Data, FormatRow[i].DataType, FormatRow[i].Size);
                                    }
                                    catch (FormatMapperException ex)
                                    {
                                        throw new FormatMapperException($"EOF_RB, Row {FormatRow.Name}, Column {FormatRow[i].Title}, CalcStr {FormatRow[i].CalcStr}: {ex.Message}", ex);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new FormatMapperException($"EOF_RB, Row {FormatRow.Name}, Column {FormatRow[i].Title}, CalcStr {FormatRow[i].CalcStr}: {ex.Message}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"EOF_RB"}: {ex.Message}");
            }
        }

        public void BOF_RB()
        {
            Columns FormatRow;

            // For XML output, DOCTYPE rows are written first through AddAndFillRowXML, which
            // checks conditions and walks child rows, before the StartOfFile rows.
            if (FileSep == FileType.Xml)
            {
                // write doctype rows
                for (int j = 0; j < Rows.Count; j++)
                {
                    FormatRow = Rows[j];
                    if (FormatRow.RowType == RowTypes.DOCTYPE)
                    {
                        AddAndFillRowXML(FormatRow, false);
                    }
                }
            }

            for (int j = 0; j < Rows.Count; j++)
            {
                FormatRow = Rows[j];
                if (FormatRow.RowType == RowTypes.StartOfFile)
                {
                    AddAndFillRow(FormatRow, false);
                }
            }
        }

        protected void AddAndFillRow(Columns FormatRow, bool ItemTranslation)
        {
            // Appends one output row for FormatRow, recording its format row index, current loop
            // depth and its own 0-based position in CurrentFileRow. Each cell takes a translated
            // value when requested and available, otherwise the calculation. It then writes
            // dependent rows recursively: SubLoop rows after this Loop row up to the next later
            // Loop row, unmapped child Loop rows marked IncludeUnmappedLoop, and Child rows whose
            // ChildOf is this row.
            string Data = "";
            int i;

            try
            {
                int j;
                Row tmpRow;
                tmpRow = Owner.oFile.Add();
                tmpRow.FormatRowIndex = FormatRow.Index;
                tmpRow.LoopLevel = oLoopStack.Count;
                // Stored before the cells are evaluated, so GetParentRowIndex calls from child
                // rows written below find this row.
                FormatRow.CurrentFileRow = Owner.oFile.Count - 1;

                if (FormatRow.LoopIDToken == 1130 || FormatRow.RowType == RowTypes.StartOfTransaction)
                    SetLinkMapper(false);

                for (j = 0; j < FormatRow.Count; j++)
                {
                    if (ItemTranslation)
                    {
                        Data = GetTranslationValue(j, FormatRow.Index);
                    }
                    else
                    {
                        Data = "";
                    }

                    if (Data.Length == 0)
                    {
                        var iParam = FormatRow[j].ParamIndex;
                        try
                        {
                            Data = GetStrCalcResults(iParam);
                        }
                        catch (FormatMapperException ex)
                        {
                            throw new FormatMapperException($"AddAndFillRow, Row {FormatRow.Name}, Column {FormatRow[j].Title}, CalcStr {FormatRow[j].CalcStr}: {ex.Message}", ex);
                        }
                        catch (Exception ex)
                        {
                            throw new FormatMapperException($"AddAndFillRow, Row {FormatRow.Name}, Column {FormatRow[j].Title}, CalcStr {FormatRow[j].CalcStr}: {ex.Message}");
                        }
                    }

                    Data = FormatValue(FormatRow[j].DataType, FormatRow[j].SubType, FormatRow[j].Size, Data);
                    tmpRow.SetCellInfo(j, Data, FormatRow[j].DataType, FormatRow[j].Size, FormatRow[j].AllowTextFormattingCharacters);
                }

                var bDone = !(FormatRow.RowType == RowTypes.Loop); // we're done when we've written out all the children of this loop
                // For rows [Loop A, SubLoop, Loop B, SubLoop], writing A also writes the first
                // SubLoop, then reaching B sets bDone, so the second SubLoop is left for B.
                for (i = 0; i < Rows.Count; i++)
                {
                    switch (Rows[i].RowType)
                    {
                        case RowTypes.SubLoop:
                            // sub loops specify an explicit parent loop be processed first
                            if (!bDone && Rows[i].Index > FormatRow.Index && GetLogicResult(Rows[i].Cond1) && GetLogicResult(Rows[i].Cond2))
                            {
                                AddAndFillRow(Rows[i], ItemTranslation);
                            }

                            break;
                        case RowTypes.Loop:
                            // unmapped loops that are children of this row are written out with it
                            if (Rows[i].ChildOf == FormatRow.Index && Rows[i].IncludeUnmappedLoop && Rows[i].LoopID == 0 && GetLogicResult(Rows[i].Cond1) && GetLogicResult(Rows[i].Cond2))
                            {
                                AddAndFillRow(Rows[i], ItemTranslation);
                            }
                            else if (Rows[i].Index > FormatRow.Index)
                            {
                                // if the loop is not a child of our activity row, we are done after processing this iteration
                                bDone = true;
                            }

                            break;
                        case RowTypes.Child:
                            // the row is mapped to us - write it out
                            if (Rows[i].ChildOf == FormatRow.Index && GetLogicResult(Rows[i].Cond1) && GetLogicResult(Rows[i].Cond2))
                            {
                                AddAndFillRow(Rows[i], ItemTranslation);
                            }

                            break;
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"AddAndFillRow"}: {ex.Message}");
            }
        }

        protected void AddAndFillRowXML(Columns FormatRow, bool ItemTranslation, bool FillRow = true, bool UpdateCount = true)
        {
            // Tree walker over ChildRows. When the row's conditions pass and FillRow is set, it
            // writes the row, counting an item for Loop rows when UpdateCount is set. A pass marks
            // the row as matched even without writing. A row that neither matched nor has
            // AlwaysProcessChildren stops the walk. Unmapped Loop children are written uncounted
            // when IncludeUnmappedLoop is set, or only searched otherwise. Mapped Loop children go
            // to ProcessLoopsXML with their nearest StartOfTransaction or Loop ancestor. Any other
            // child is walked only under a matched row, with the same FillRow and UpdateCount.
            string Data = "";
            int i;
            Row tmpRow;
            int iParam;
            bool bMatchedParentLoopRow = false;

            try
            {
                if (GetLogicResult(FormatRow.Cond1) && GetLogicResult(FormatRow.Cond2))
                {
                    if (FillRow)
                    {
                        if (FormatRow.RowType == RowTypes.Loop)
                        {
                            if (UpdateCount)
                                oiNumItems++;
                        }

                        tmpRow = Owner.oFile.Add();
                        tmpRow.FormatRowIndex = FormatRow.Index;
                        tmpRow.LoopLevel = oLoopStack.Count;
                        FormatRow.CurrentFileRow = Owner.oFile.Count;

                        for (i = 0; i < FormatRow.Count; i++)
                        {
                            if (ItemTranslation)
                            {
                                Data = GetTranslationValue(i, FormatRow.Index);
                            }
                            else
                            {
                                Data = "";
                            }

                            if (Data.Length == 0)
                            {
                                iParam = FormatRow[i].ParamIndex;
                                try
                                {
                                    Data = GetStrCalcResults(iParam);
                                }
                                catch (FormatMapperException ex)
                                {
                                    throw new FormatMapperException($"AddAndFillRowXML, Row {FormatRow.Name}, Column {FormatRow[i].Title}, CalcStr {FormatRow[i].CalcStr}: {ex.Message}", ex);
                                }
                                catch (Exception ex)
                                {
                                    throw new FormatMapperException($"AddAndFillRowXML, Row {FormatRow.Name}, Column {FormatRow[i].Title}, CalcStr {FormatRow[i].CalcStr}: {ex.Message}");
                                }
                            }

                            Data = FormatValue(FormatRow[i].DataType, FormatRow[i].SubType, FormatRow[i].Size, Data);
                            tmpRow.SetCellInfo(i, Data, FormatRow[i].DataType, FormatRow[i].Size);
                        }
                    }

                    bMatchedParentLoopRow = true;
                }

                if (!bMatchedParentLoopRow && !FormatRow.AlwaysProcessChildren)
                {
                    return;
                }

                foreach (Columns childFormatRow in FormatRow.ChildRows)
                {
                    switch (childFormatRow.RowType)
                    {
                        case RowTypes.Loop:
                            // loops have to have at least one parent row, which is usually a Loop itself that contains multiple Children, but it can be a
                            // a root row or a trailer row when trailer rows have counts.
                            if (bMatchedParentLoopRow || FormatRow.AlwaysProcessChildren)
                            {
                                // if no loop token is defined, the loop still may just have Children
                                if (childFormatRow.LoopID == 0)
                                {
                                    if (childFormatRow.IncludeUnmappedLoop)
                                    {
                                        AddAndFillRowXML(childFormatRow, ItemTranslation, true, false);
                                    }
                                    else
                                    {
                                        // this means we don't fill the row, we just look down the path for other rows that may have loop information
                                        AddAndFillRowXML(childFormatRow, ItemTranslation, false, true);
                                    }
                                }
                                else
                                {
                                    // we find the parent row we want, get the loop from it and then hand it along to the recursive next call
                                    Columns primaryParentRow = childFormatRow;
                                    // Climbs ChildOf links until a StartOfTransaction or Loop row
                                    // is found; if the climb reaches a row with no parent first,
                                    // the loop child is not written.
                                    while (primaryParentRow.ChildOf >= 0)
                                    {
                                        primaryParentRow = Rows[primaryParentRow.ChildOf];
                                        if (primaryParentRow.RowType == RowTypes.StartOfTransaction || primaryParentRow.RowType == RowTypes.Loop)
                                        {
                                            ProcessLoopsXML(childFormatRow, primaryParentRow, ItemTranslation, childFormatRow.LoopID, primaryParentRow.LoopID);
                                            // once we have found a parentrow we are done with that child
                                            break;
                                        }
                                    }
                                }
                            }

                            break;
                        default:
                            if (bMatchedParentLoopRow)
                            {
                                // write out the child row
                                AddAndFillRowXML(childFormatRow, ItemTranslation, FillRow, UpdateCount);
                            }

                            break;
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"AddAndFillRowXML"}: {ex.Message}");
            }
        }

        public void ProcessLoopsXML(Columns ChildFormatRow, Columns ParentFormatRow, bool ItemTranslation, int ChildLoopId, int ParentLoopId)
        {
            // Writes ChildFormatRow once per entry of its loop when that loop's parent is the
            // parent row's loop, pushing the loop and resolving the item id per entry. Otherwise,
            // if the parent row has AlwaysProcessChildren and the child loop lies under the parent
            // loop by path, it climbs to the ancestor directly under the parent loop. It then
            // iterates that ancestor's entries and recurses with it as parent. For example, T
            // under C under P runs T's entries once per C entry.
            var currentLoop = Mapper.FindLoop(ChildLoopId);
            ILoopTableEntry loopToProcess = Mapper.FindLoop(ParentLoopId);

            if (currentLoop != null && loopToProcess != null)
            {
                // if the parent loop is the loop outside us, then all we have to do is process our loop for each iteration and we're done
                if (currentLoop.ParentTable == loopToProcess)
                {
                    oLoopStack.Push(currentLoop.Id);

                    var loopCount = Mapper.LoopCount[currentLoop.Id];
                    for (var i = 0; i < loopCount; i++)
                    {
                        Mapper.LoopIndex[currentLoop.Id] = i;

                        bool bTranslated = SetItemTranslationRecord();
                        string sCurrentItemID = "";

                        if (bTranslated)
                        {
                            sCurrentItemID = GetTranslationValue(ItemIDCol, ItemIDRow);
                        }

                        if (sCurrentItemID.Length == 0)
                        {
                            try
                            {
                                sCurrentItemID = GetStrCalcResults(ItemIDParamIndex);
                            }
                            catch (FormatMapperException ex)
                            {
                                throw new FormatMapperException($"{"ProcessLoopsXML(ChildFormatRow, ParentFormatRow, ItemTranslation, ChildLoopId, ParentLoopId)"}, ItemTranslation: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException($"{"ProcessLoopsXML(ChildFormatRow, ParentFormatRow, ItemTranslation, ChildLoopId, ParentLoopId)"}, ItemTranslation: {ex.Message}");
                            }
                        }

                        CurrentItemID = sCurrentItemID;

                        AddAndFillRowXML(ChildFormatRow, bTranslated);
                    }

                    oLoopStack.Pop();
                }
                else if (ParentFormatRow.AlwaysProcessChildren)
                {
                    // otherwise we may be dealing with partial processing, check if the current loop is the same as or a subloop of the process all parent
                    if (currentLoop.Path.StartsWith(loopToProcess.Path))
                    {
                        // go up the tree until we find the one that is relevant
                        while (currentLoop != null && currentLoop.ParentTable != loopToProcess)
                        {
                            currentLoop = currentLoop.ParentTable;
                        }

                        if (currentLoop != null)
                        {
                            var loopCount = Mapper.LoopCount[currentLoop.Id];
                            for (var i = 0; i < loopCount; i++)
                            {
                                Mapper.LoopIndex[currentLoop.Id] = i;
                                ProcessLoopsXML(ChildFormatRow, ParentFormatRow, ItemTranslation, ChildLoopId, currentLoop.Id);
                            }
                        }
                    }
                }
            }
        }

        #region XML
        public void SetTransaction_XML(ITokenMapper Mapper, int iNumTrans)
        {
            // oiNumTrans counts transactions written so far, so LabelExport opens before the first
            // and closes after the call where it reaches iNumTrans, e.g. opened in call 1 and
            // closed in call 3 of 3.
            if (oiNumTrans == 0)
            {
                Owner.oFile.Add().SetCellInfo(0, CreateNode("LabelExport", false), 0, 50);
            }

            oiNumTrans++;
            // Write Option 1: We want to write the open shipment node only on the first transaction. 
            // We want to write the closing node only on the last transaction. For Shipments which have only one record, the first and last transaction is the same.

            if (DetermineWriteXMLNodes_PopulateLoops(iNumTrans, true, false))
            {
                Owner.oFile.Add().SetCellInfo(0, CreateNode("Shipment", false), 0, 50);
            }

            // Header content is populated with the parent-loop check on and loop 0 as the parent,
            // after loop ordering and the counter resets.
            Mapper.CheckParentLoop = true;
            Mapper.ParentLoopToCheck = 0;
            OrderLoopIDs();
            oiNumItems = 0;
            oiPackIndex = 0;
            oiOrderIndex = 0;
            oiTareIndex = 0;

            if (DetermineWriteXMLNodes_PopulateLoops(iNumTrans, true, true))
            {
                PopulateRow(GetFormatRow(0));
            }

            // Each labeling loop whose id is -1 is written once as a single element from the
            // format row of the same name, outside any loop iteration.
            if (Owner.BSPType == BspType.PackingList && DetermineWriteXMLNodes_PopulateLoops(iNumTrans, true, true))
            {
                if (Mapper.LabelingOrderLoopID == -1)
                {
                    PopulateUndefinedLoop("Order");
                }

                if (Mapper.LabelingPackLoopID == -1)
                {
                    PopulateUndefinedLoop("Pack");
                }

                if (Mapper.LabelingTareLoopID == -1)
                {
                    PopulateUndefinedLoop("Tare");
                }

                if (Mapper.LabelingItemLoopID == -1)
                {
                    PopulateUndefinedLoop("Item");
                }
            }
            Mapper.CheckParentLoop = false;
            Mapper.ParentLoopToCheck = 0;
            // Loop elements start from the first ordered entry, after the check flags are cleared.
            ProcessLoopsXML(0);

            // write the closing shipment node
            if (DetermineWriteXMLNodes_PopulateLoops(iNumTrans, false, true))
            {
                Owner.oFile.Add().SetCellInfo(0, CreateNode("Shipment", true), 0, 50);
            }

            if (oiNumTrans == iNumTrans)
            {
                Owner.oFile.Add().SetCellInfo(0, CreateNode("LabelExport", true), 0, 50);
            }
        }

        private bool DetermineWriteXMLNodes_PopulateLoops(int iNumTrans, bool bWriteOpeningShipmentNode = true, bool bWriteClosingShipmentNode = true)
        {
            //bWriteOpeningShipmentNode = true --> Write the open shipment node 
            //bWriteClosingShipmentNode = true --> Write the closing shipment node 

            bool bWrite = false;

            // True for every type except packing lists, and for packing lists that are not
            // consolidated. For consolidated packing lists it is true on the first transaction
            // when the opening flag is set, and on the last when only the closing flag is set.
            // Thus the Shipment opening and header content are written once, in transaction 1, and
            // the closing in transaction iNumTrans; with a single transaction both happen in the
            // same call.
            if (Owner.BSPType != BspType.PackingList)
            {
                return bWrite = true;
            }

            // Default: write everything if we are not consolidated
            if (Owner.BSPType == BspType.PackingList && !IsConsolidated)
            {
                return bWrite = true;
            }

            if (Owner.BSPType == BspType.PackingList && IsConsolidated)
            {
                // Last Transaction
                if (oiNumTrans == iNumTrans)
                {
                    if (bWriteClosingShipmentNode && !bWriteOpeningShipmentNode)
                    {
                        return bWrite = true;
                    }
                }

                // First Transaction
                if (oiNumTrans == 1)
                {
                    if (bWriteOpeningShipmentNode)
                    {
                        return bWrite = true;
                    }
                }
            }

            return bWrite;
        }

        public void PopulateUndefinedLoop(string LoopName)
        {
            // Wraps the named format row's values in one opening and closing element pair.
            Owner.oFile.Add().SetCellInfo(0, CreateNode(LoopName, false), 0, 50);
            PopulateRow(GetFormatRow(LoopName));
            Owner.oFile.Add().SetCellInfo(0, CreateNode(LoopName, true), 0, 50);
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Latest translation field for the key, or an empty string when absent.
        /// </summary>
        public string GetFieldListValue(int iKey)
        {
            if (FieldList.ContainsKey(iKey))
            {
                return FieldList[iKey];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Cells are appended, so callers use it right after oFile.Add(), which places the header
        /// cells in the row's first positions.
        /// </summary>
        public void CopyHeaderRow(Row HeaderRow, Row Row)
        {
            for (int i = 0; i < HeaderRow.Count; i++)
            {
                Row.AddValue(HeaderRow[i].Value, HeaderRow[i].DataType, HeaderRow[i].MaxSize);
            }
        }

        /// <summary>
        /// Appends one output row for each extra row with the requested placement. Each value with
        /// ID &gt;= 0 is calculated, formatted with the type and size of column ID, and written at
        /// its own position in the extra row. It returns at once when there is no output file.
        /// </summary>
        public void AddExtraRows(ExtraRowType iPlacement)
        {
            try
            {
                if (Owner.oFile == null)
                {
                    return;
                }

                Values tmpvalues;
                Row tmpRow;
                string tmpStrData;
                for (int i = 0; i < ExtraRows.Count; i++)
                {
                    tmpvalues = ExtraRows[i];
                    if (tmpvalues.Placement == iPlacement)
                    {
                        tmpRow = Owner.oFile.Add();

                        for (int j = 0; j < tmpvalues.Count; j++)
                        {
                            if (tmpvalues[j].ID >= 0)
                            {
                                try
                                {
                                    tmpStrData = GetStrCalcResults(tmpvalues[j].ParamIndex);
                                    tmpStrData = FormatValue(Columns[tmpvalues[j].ID].DataType, Columns[j].SubType, Columns[tmpvalues[j].ID].Size, tmpStrData);
                                    tmpRow.SetCellInfo(j, tmpStrData, Columns[tmpvalues[j].ID].DataType, Columns[tmpvalues[j].ID].Size);
                                }
                                catch (FormatMapperException ex)
                                {
                                    throw new FormatMapperException($"AddExtraRows, ExtraRow {tmpvalues.Value}, Column {tmpvalues[j].ID}, CalcStr {tmpvalues[j].CalcStr}: {ex.Message}", ex);
                                }
                                catch (Exception ex)
                                {
                                    throw new FormatMapperException($"AddExtraRows, ExtraRow {tmpvalues.Value}, Column {tmpvalues[j].ID}, CalcStr {tmpvalues[j].CalcStr}: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"AddExtraRows"}: {ex.Message}");
            }
        }

        /// <summary>
        /// Bit 1 writes titles of header-level columns and bit 2 titles of item-level columns, e.g.
        /// 3 writes all titles and 2 only item-level ones.
        /// </summary>
        public void SetColumnTitles(Row Row, Columns Col, int iType)
        {
            for (int i = 0; i < Col.Count; i++)
            {
                if (((iType & 1) == 1) && (!Col[i].ItemLevel))
                {
                    Row.SetCellInfo(i, Col[i].Title, Col[i].DataType, Col[i].Size);
                }
                else if (((iType & 2) == 2) && (Col[i].ItemLevel))
                {
                    Row.SetCellInfo(i, Col[i].Title, Col[i].DataType, Col[i].Size);
                }
            }
        }

        public override string GetFieldConversion(int iParamIndex)
        {
            string InternalValue;
            FieldConversion Lookup = null;

            try
            {
                // An out-of-range conversion index gives an empty string without raising the
                // event.
                if (iParamIndex < 0 || iParamIndex >= FieldConversions.Count)
                {
                    return "";
                }

                Lookup = FieldConversions[iParamIndex];
                FormatMapperEventArgs eEvents;

                // Default conversions send a RequestDefault with name and level; others evaluate
                // the parameter and send a RequestLookup that includes the internal value.
                if (Lookup.Default)
                {
                    eEvents = new FormatMapperEventArgs(string.Format("<{0}><{1}>{2}</{1}><{3}>{4}</{3}></{0}>", "RequestDefault", "DefaultName", TcXml.SerializeElement(Lookup.Title), "DefaultLevel", Lookup.TableType));
                }
                else
                {
                    InternalValue = GetStrCalcResults(Lookup.ParamIndex);
                    eEvents = new FormatMapperEventArgs(string.Format("<{0}><{1}>{2}</{1}><{3}>{4}</{3}><{5}>{6}</{5}></{0}>", "RequestLookup", "LookupName", TcXml.SerializeElement(Lookup.Title), "LookupLevel", Lookup.TableType, "InternalValue", TcXml.SerializeElement(InternalValue)));
                }

                RequestFieldConversion(eEvents);
                // A failed request counts as a store error for address lookups and as a lookup
                // error otherwise; the response is returned either way.
                if (!eEvents.Success)
                {
                    if (!Lookup.Default && FormatMapperUtils.IsAddressLookup(Lookup.Title))
                        Owner.StoreErrors++;
                    else
                        Owner.LookupErrors++;
                }

                return eEvents.Response;
            }
            catch (FormatMapperParameterException)
            {
                throw;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"GetFieldConversion"}: {ex.Message}");
            }
        }

        /// <summary>
        /// When a primary item token is set, sends its current value to the translation handler,
        /// which rebuilds FieldList, and returns true if any fields came back. It must run at the
        /// item's loop position before GetTranslationValue, since FieldList holds only the latest
        /// response. With no token it returns false and leaves FieldList unchanged.
        /// </summary>
        public bool SetItemTranslationRecord()
        {
            string ItemID;
            bool bRetVal = false;

            if (oiItemTranslationToken > 0)
            {
                ItemID = Mapper.Value[oiItemTranslationToken];
                var eEvents = new FormatMapperEventArgs(string.Format(MAPPER_EVENT_ITEM_PARAMS, oiItemTranslationToken, TcXml.SerializeElement(ItemID)));
                RequestItemTranslation(eEvents);
                bRetVal = FieldList.Count > 0;
            }

            return bRetVal;
        }

        public string GetTranslationValue(int iCol, int iRow)
        {
            string FieldName;
            var ReturnVal = "";

            try
            {
                // The column and row pair is mapped to a translation field name; "User Item ID"
                // reads key 0, and any other name is turned into a token id by caption and read
                // from FieldList. Any exception gives an empty string, which makes callers fall
                // back to the calculation.
                FieldName = ItemTranslationTitles.FindTranslationName(iCol, iRow);

                if (FieldName.Length > 0)
                {
                    if (FieldName == "User Item ID")
                    {
                        if (FieldList.ContainsKey(0))
                        {
                            ReturnVal = FieldList.Values[FieldList.IndexOfKey(0)];
                        }
                    }
                    else
                    {
                        int iToken = Mapper.FindTokenByCaption(FieldName, true);
                        if (iToken > 0)
                        {
                            if (FieldList.ContainsKey(iToken))
                            {
                                ReturnVal = FieldList.Values[FieldList.IndexOfKey(iToken)];
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return ReturnVal;
        }

        #region Event Handling Functions

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestAddress;

        protected virtual void RequestAddress(FormatMapperEventArgs e)
        {
            if (OnRequestAddress != null)
                OnRequestAddress(this, e);
        }

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestFieldConversion;

        protected virtual void RequestFieldConversion(FormatMapperEventArgs e)
        {
            if (OnRequestFieldConversion != null)
                OnRequestFieldConversion(this, e);
        }

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestItemTranslation;

        /// <summary>
        /// FieldList is cleared first, so without a handler, or with an empty response, no
        /// translation fields remain.
        /// </summary>
        protected virtual void RequestItemTranslation(FormatMapperEventArgs e)
        {
            FieldList.Clear();

            if (OnRequestItemTranslation != null)
            {
                OnRequestItemTranslation.Invoke(this, e);
                if (!e.Success)
                {
                    Owner.ItemErrors++;
                }

                if (e.Response.Length > 0)
                {
                    XmlDocument response;
                    XmlNode responseNode;

                    response = new XmlDocument();
                    response.InnerXml = e.Response;
                    // A single child node is treated as a wrapper whose children hold the fields;
                    // otherwise the document's own children are read.
                    if (response.ChildNodes.Count == 1)
                    {
                        responseNode = response.FirstChild;
                    }
                    else
                    {
                        responseNode = response;
                    }

                    foreach (XmlNode oNode in responseNode.ChildNodes)
                    {
                        if (oNode.NodeType == XmlNodeType.Element)
                        {
                            try
                            {
                                // T<n> and Field_<n> elements map to key n, e.g. "T45" to 45 and
                                // "Field_7" to 7. A duplicate key or a non-numeric suffix throws
                                // inside the try and that element is skipped, so the first
                                // occurrence of a key is kept.
                                if (oNode.Name.StartsWith("T"))
                                {
                                    FieldList.Add(Convert.ToInt32(oNode.Name.Substring(1)), TcXml.DeserializeElement(oNode.InnerText));
                                }
                                else if (oNode.Name.StartsWith("Field_"))
                                {
                                    FieldList.Add(Convert.ToInt32(oNode.Name.Substring(6)), TcXml.DeserializeElement(oNode.InnerText));
                                }
                                else if (oNode.Name == "ItemTranslation")
                                {
                                    FieldList.Add(0, TcXml.DeserializeElement(oNode.InnerText));
                                }
                                else if (oNode.Name == "Income")
                                {
                                    FieldList.Add(1, TcXml.DeserializeElement(oNode.InnerText));
                                }
                                else if (oNode.Name == "Expense")
                                {
                                    FieldList.Add(2, TcXml.DeserializeElement(oNode.InnerText));
                                }
                                else if (oNode.Name == "CostOfSales")
                                {
                                    FieldList.Add(11, TcXml.DeserializeElement(oNode.InnerText));
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnSaveShippingData;

        /// <summary>
        /// Raised for each filled row of single-loop Shipping output that has an item id.
        /// </summary>
        protected virtual void SaveShippingData(FormatMapperEventArgs e)
        {
            if (OnSaveShippingData != null)
                OnSaveShippingData(this, e);
        }

        #endregion
    }

    #endregion
}
