/*
 * Binds rows of a parsed file to the rows of a Format and clears those bindings again. Each format
 * row's CurrentFileRow holds the file row it is currently bound to, with -1 meaning none.
 * FixInvalidChildOfProperties turns the ChildOf indexes into an acyclic parent tree and fills each
 * parent's ChildRows, and CheckForLoopKeys sets bProcessNestedLoops and each column's LoopId. The
 * Link methods walk the file rows of the current transaction and record matches depth-first
 * through LinkChildRows, while the Reset methods recurse down the same ChildOf tree to set them
 * back to -1. Loop keys are the values of loop-key columns joined with '~', and CheckLoopKey
 * compares a parent's key with a child's to decide whether they belong together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obdalia.Pub.Map;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Row state lives in Format.Rows, and every method here reads and writes it in place. A value
    /// of -1 marks both an unbound CurrentFileRow and a missing ChildOf parent.
    /// </summary>
    public static class FormatMapperExtensions
    {
        #region ResetSiblingRows

        /// <summary>
        /// Clears every other Loop row that shares the start row's LoopIDToken, together with the
        /// SubLoop rows right after it and all rows below it in the ChildOf tree. The start row
        /// itself is not cleared, and rows of other types with the same token stay bound.
        /// iStartFormatRowIndex must be a valid index, since that row is read on every pass.
        /// </summary>
        public static void ResetSiblingRows(this Format oFormat, int iStartFormatRowIndex)
        {
            for (int iCurrentFormatRowIndex = 0; iCurrentFormatRowIndex < oFormat.Rows.Count; iCurrentFormatRowIndex++)
            {
                if (iCurrentFormatRowIndex != iStartFormatRowIndex && oFormat.Rows[iCurrentFormatRowIndex].RowType == RowTypes.Loop && oFormat.Rows[iStartFormatRowIndex].LoopIDToken == oFormat.Rows[iCurrentFormatRowIndex].LoopIDToken)
                {
                    oFormat.Rows[iCurrentFormatRowIndex].CurrentFileRow = -1;

                    oFormat.ResetSubRows(iCurrentFormatRowIndex);
                    oFormat.ResetChildRows(iCurrentFormatRowIndex);
                }
            }
        }

        #endregion

        #region ResetSubRows

        /// <summary>
        /// Clears the run of SubLoop rows directly after the start row, and their children. The run
        /// ends at the first row of any other type or at the end of Rows, so a start row followed
        /// by a Child row resets nothing here.
        /// </summary>
        public static void ResetSubRows(this Format oFormat, int iStartFormatRowIndex)
        {
            for (int iCurrentFormatRowIndex = iStartFormatRowIndex + 1; iCurrentFormatRowIndex < oFormat.Rows.Count && oFormat.Rows[iCurrentFormatRowIndex].RowType == RowTypes.SubLoop; iCurrentFormatRowIndex++)
            {
                oFormat.Rows[iCurrentFormatRowIndex].CurrentFileRow = -1;
                oFormat.ResetChildRows(iCurrentFormatRowIndex);
            }
        }

        #endregion

        #region ResetChildRows

        /// <summary>
        /// Clears every row whose ChildOf is ParentRowIndex and, by recursion, their descendants.
        /// Loop children also clear their trailing SubLoop rows, Child children recurse further,
        /// and other types are cleared without going deeper. The recursion follows ChildOf links,
        /// so a cycle among them would never end; FixInvalidChildOfProperties removes such cycles.
        /// </summary>
        public static void ResetChildRows(this Format oFormat, int ParentRowIndex)
        {
            int i = ParentRowIndex + 1;

            // Scans every row from index 0, since a row's ChildOf parent can sit anywhere in Rows.
            for (i = 0; i < oFormat.Rows.Count; i++)
            {
                if (oFormat.Rows[i].ChildOf == ParentRowIndex)
                {
                    oFormat.Rows[i].CurrentFileRow = -1;

                    switch (oFormat.Rows[i].RowType)
                    {
                        case RowTypes.Loop:
                            oFormat.ResetSubRows(i);
                            oFormat.ResetChildRows(i);
                            break;
                        case RowTypes.Child:
                            oFormat.ResetChildRows(i);
                            break;
                    }
                }
            }

            // For a Loop parent, the SubLoop rows that follow it get their children cleared, with
            // Child rows between them stepped over, though the SubLoop rows' own CurrentFileRow is
            // not reset here. The first row of another type ends the walk.
            if (oFormat.Rows[ParentRowIndex].RowType == RowTypes.Loop)
            {
                i = ParentRowIndex + 1;

                for (; i < oFormat.Rows.Count; i++)
                {
                    if (oFormat.Rows[i].RowType == RowTypes.SubLoop)
                        oFormat.ResetChildRows(i);
                    else if (oFormat.Rows[i].RowType == RowTypes.Child)
                        continue;
                    else
                        break;
                }
            }
        }

        #endregion

        #region ResetChildLoops

        /// <summary>
        /// Finds loops nested under parentLoop by Path prefix and clears the rows that hang below
        /// each of their Loop rows. Any loop other than the parent whose Path begins with the
        /// parent's Path string counts, and loops with no Loop-type format row are skipped. The
        /// Loop rows' own CurrentFileRow values are not cleared, only their SubLoop runs and
        /// ChildOf descendants.
        /// </summary>
        public static void ResetChildLoops(this Format oFormat, ILoopTableEntry parentLoop)
        {
            List<ILoopTableEntry> resetLoops = new List<ILoopTableEntry>();

            foreach (ILoopTableEntry loop in oFormat.Mapper.Loops)
            {
                if (loop != parentLoop && loop.Path.StartsWith(parentLoop.Path))
                {
                    if ((from fmtRows in oFormat.Rows.Columns
                         where fmtRows.LoopID == loop.Id && fmtRows.RowType == RowTypes.Loop
                         select fmtRows).Any())
                    {
                        resetLoops.Add(loop);
                    }
                }
            }

            // Every Loop row with a matching LoopID is handled, so a loop used by two format rows
            // resets both.
            foreach (ILoopTableEntry loop in resetLoops)
            {
                for (int i = 0; i < oFormat.Rows.Count; i++)
                {
                    if (oFormat.Rows[i].RowType == RowTypes.Loop && oFormat.Rows[i].LoopID == loop.Id)
                    {
                        oFormat.ResetSubRows(i);
                        oFormat.ResetChildRows(i);
                    }
                }
            }
        }

        #endregion

        #region LinkStartOfFileRows

        /// <summary>
        /// Binds a StartOfFile file row, plus the file rows whose format rows are direct ChildOf
        /// children of its format row, marking each of those as a NaturalChild. It returns without
        /// change when the index is outside the file, the file row has no format row (-1), or that
        /// format row is not StartOfFile.
        /// </summary>
        public static void LinkStartOfFileRows(this Format oFormat, int iStartOfFileRow)
        {
            List<Row> oFile = oFormat.Owner.oFile.Row;
            Columns oFormatRow, oStartOfFileRow;

            if (iStartOfFileRow < 0 || iStartOfFileRow >= oFile.Count)
                return;
            if (oFile[iStartOfFileRow].FormatRowIndex == -1)
                return;
            if (oFormat.Rows[oFile[iStartOfFileRow].FormatRowIndex].RowType != RowTypes.StartOfFile)
                return;

            oStartOfFileRow = oFormat.Rows[oFile[iStartOfFileRow].FormatRowIndex];
            oStartOfFileRow.CurrentFileRow = iStartOfFileRow;

            // Scanning stops at the first StartOfTransaction file row, so only rows before the
            // first transaction are linked. Each later match overwrites CurrentFileRow, so the
            // last one wins: with file rows 0 StartOfFile, 1 and 2 both child A, and 3
            // StartOfTransaction, A ends at 2 and rows 1 and 2 are both NaturalChild.
            for (int i = iStartOfFileRow; i < oFile.Count; i++)
            {
                if (oFile[i].FormatRowIndex != -1)
                {
                    oFormatRow = oFormat.Rows[oFile[i].FormatRowIndex];

                    if (oFormatRow.RowType == RowTypes.StartOfTransaction)
                        break;

                    // Matches against the start row's Index property, and only direct children
                    // match; grandchildren are not linked here.
                    if (oFormatRow.ChildOf == oStartOfFileRow.Index)
                    {
                        oFormatRow.CurrentFileRow = i;
                        oFile[i].NaturalChild = true;
                    }
                }
            }
        }

        #endregion

        #region LinkChildRows

        /// <summary>
        /// Binds the Child rows that belong under file row iParentFileRow, within the current
        /// transaction up to TranEndRow, and recurses on each bound row so its own children are
        /// bound depth-first. oNestedRows holds the format rows that share a loop-key column title
        /// with the parent's format row; only they are tested with CheckLoopKey.
        /// </summary>
        public static void LinkChildRows(this Format oFormat, int iParentFileRow)
        {
            List<Columns> oNestedRows = new List<Columns>();
            Row oRow;
            int iParentFormatRowIndex = oFormat.Owner.oFile[iParentFileRow].FormatRowIndex;
            int iStart;

            foreach (Columns oColumn in oFormat.Rows.Columns)
            {
                if (oColumn != oFormat.Rows[iParentFormatRowIndex] && oFormat.CanMatchLoopKey(oFormat.Rows[iParentFormatRowIndex], oColumn))
                    oNestedRows.Add(oColumn);
            }

            // In nested-loop mode the whole transaction is searched, because nested rows may be
            // linked even before the parent. Otherwise the search starts just after the parent and
            // ends at TranEndRow or at the next file row of the parent's format row.
            iStart = oFormat.ProcessNestedLoops ? oFormat.Owner.oFile.TranStartRow : iParentFileRow + 1;

            for (int i = iStart; i <= oFormat.Owner.oFile.TranEndRow; i++)
            {
                oRow = oFormat.Owner.oFile[i];

                if (oRow.FormatRowIndex < 0)
                    continue;

                if (oFormat.ProcessNestedLoops)
                {
                    // In nested mode a format row that is already bound keeps its first match, and
                    // rows from another transaction are ignored.
                    if (oFormat.Rows[oRow.FormatRowIndex].CurrentFileRow != -1 || oRow.TransactionIndex != oFormat.Owner.oFile.TransIndex)
                        continue;

                    // At or before the parent, only nested rows may be linked. Reaching a file row
                    // of the parent's own format row there ends the search, and other rows are
                    // skipped.
                    if (!(i > iParentFileRow) && !oNestedRows.Contains(oFormat.Rows[oRow.FormatRowIndex]))
                    {
                        if (oRow.FormatRowIndex != iParentFormatRowIndex)
                            continue;
                        else
                            break;
                    }
                }
                else if (oRow.FormatRowIndex == iParentFormatRowIndex)
                    break;

                // Only Child-type format rows are bound by this method; SubLoop rows are bound by
                // LinkSubLoopRows.
                if (oFormat.Rows[oRow.FormatRowIndex].RowType != RowTypes.Child)
                    continue;

                // A child is bound only while its ChildOf parent holds a file row, which need not
                // be iParentFileRow itself.
                if (!oFormat.ParentRowIsMapped(oRow.FormatRowIndex))
                    continue;

                // A nested row must also carry the same loop-key values as the parent file row, or
                // it is skipped and left free for a later match.
                if (oFormat.ProcessNestedLoops && oNestedRows.Contains(oFormat.Rows[oRow.FormatRowIndex]))
                {
                    if (!oFormat.CheckLoopKey(oFormat.Owner.oFile[iParentFileRow], oFormat.Owner.oFile[i]))
                    {
                        continue;
                    }
                }

                // Binding before recursing lets the recursive call see this row as a mapped parent
                // in ParentRowIsMapped.
                oFormat.Rows[oRow.FormatRowIndex].CurrentFileRow = i;
                oFormat.LinkChildRows(i);
            }
        }

        #endregion

        #region LinkSubLoopRows

        /// <summary>
        /// Binds the SubLoop rows that follow a Loop file row, and their children through
        /// LinkChildRows, using the same search window, nested-row list and skips as LinkChildRows.
        /// Reaching a Loop file row ends the search, unless nested mode is on and that row is a
        /// nested row of the parent. Rows of other types are passed over without binding.
        /// </summary>
        public static void LinkSubLoopRows(this Format oFormat, int iParentFileRow)
        {
            List<Columns> oNestedRows = new List<Columns>();
            Row oRow;
            int iParentFormatRowIndex = oFormat.Owner.oFile[iParentFileRow].FormatRowIndex;
            int iStart;

            foreach (Columns oColumn in oFormat.Rows.Columns)
            {
                if (oColumn != oFormat.Rows[iParentFormatRowIndex] && oFormat.CanMatchLoopKey(oFormat.Rows[iParentFormatRowIndex], oColumn))
                    oNestedRows.Add(oColumn);
            }

            iStart = oFormat.ProcessNestedLoops ? oFormat.Owner.oFile.TranStartRow : iParentFileRow + 1;

            for (int i = iStart; i <= oFormat.Owner.oFile.TranEndRow; i++)
            {
                oRow = oFormat.Owner.oFile[i];

                if (oRow.FormatRowIndex < 0)
                    continue;

                if (oFormat.ProcessNestedLoops)
                {
                    if (oFormat.Rows[oRow.FormatRowIndex].CurrentFileRow != -1 || oRow.TransactionIndex != oFormat.Owner.oFile.TransIndex)
                        continue;

                    // Unlike LinkChildRows, a non-nested row at or before the parent is only
                    // skipped; nothing there ends the search.
                    if (!(i > iParentFileRow) && !oNestedRows.Contains(oFormat.Rows[oRow.FormatRowIndex]))
                        continue;
                }

                switch (oFormat.Rows[oRow.FormatRowIndex].RowType)
                {
                    case RowTypes.Loop:
                        if (!oFormat.ProcessNestedLoops || !oNestedRows.Contains(oFormat.Rows[oRow.FormatRowIndex]))
                        {
                            return;
                        }
                        break;
                    // In nested mode a SubLoop that shares a loop-key title must match the
                    // parent's key values, and a mismatch leaves it unbound for a later file row.
                    // SubLoop rows are bound without a ParentRowIsMapped check.
                    case RowTypes.SubLoop:
                        if (oFormat.ProcessNestedLoops && oNestedRows.Contains(oFormat.Rows[oRow.FormatRowIndex]))
                        {
                            if (!oFormat.CheckLoopKey(oFormat.Owner.oFile[iParentFileRow], oFormat.Owner.oFile[i]))
                            {
                                continue;
                            }
                        }

                        oFormat.Rows[oRow.FormatRowIndex].CurrentFileRow = i;
                        oFormat.LinkChildRows(i);
                        break;
                }
            }
        }

        #endregion

        #region ParentRowIsMapped

        /// <summary>
        /// Tells whether the row a format row depends on currently holds a file row, by searching
        /// back from ThisFormatRowIndex for the nearest row of the governing type. StartOfFile rows
        /// always count as mapped. When no governing row exists, StartOfTransaction and EndOfFile
        /// count as mapped and every other case counts as unmapped.
        /// </summary>
        public static bool ParentRowIsMapped(this Format oFormat, int ThisFormatRowIndex)
        {
            Columns oRow = oFormat.Rows[ThisFormatRowIndex];
            int i;

            switch (oRow.RowType)
            {
                case RowTypes.StartOfFile:
                    return true;
                // Both are governed by the nearest StartOfFile row above them.
                case RowTypes.StartOfTransaction:
                case RowTypes.EndOfFile:
                    for (i = ThisFormatRowIndex - 1; i >= 0; i--)
                    {
                        if (oFormat.Rows[i].RowType == RowTypes.StartOfFile)
                            return oFormat.Rows[i].CurrentFileRow != -1;
                    }
                    return true;
                // Both are governed by the nearest StartOfTransaction row above them.
                case RowTypes.EndOfTransaction:
                case RowTypes.SubHeader:
                    for (i = ThisFormatRowIndex-1; i >= 0; i--)
                    {
                        if (oFormat.Rows[i].RowType == RowTypes.StartOfTransaction)
                            return oFormat.Rows[i].CurrentFileRow != -1;
                    }
                    return false;
                case RowTypes.Child:
                    // A Child row is mapped exactly when its ChildOf row holds a file row; ChildOf
                    // must index a valid row here, which FixInvalidChildOfProperties ensures by
                    // clamping out-of-range values to -1, and -1 counts as unmapped.
                    return oRow.ChildOf >= 0 && oFormat.Rows[oRow.ChildOf].CurrentFileRow != -1;
                // A top-level loop (ParentLoopID 0) depends on the nearest StartOfTransaction
                // above it, and a nested loop on the nearest earlier Loop row whose LoopID equals
                // its ParentLoopID. For example, a Loop with ParentLoopID 3 at index 6 is mapped
                // only while the last Loop row with LoopID 3 in indexes 0 to 5 holds a file row.
                case RowTypes.Loop:
                    if (oRow.ParentLoopID == 0)
                    {
                        for (i = ThisFormatRowIndex - 1; i >= 0; i--)
                        {
                            if (oFormat.Rows[i].RowType == RowTypes.StartOfTransaction)
                                return oFormat.Rows[i].CurrentFileRow != -1;
                        }
                    }
                    else
                    {
                        for (i = ThisFormatRowIndex - 1; i >= 0; i--)
                        {
                            if (oFormat.Rows[i].RowType == RowTypes.Loop && oFormat.Rows[i].LoopID == oRow.ParentLoopID)
                                return oFormat.Rows[i].CurrentFileRow != -1;
                        }
                    }
                    return false;
                // A SubLoop depends on the nearest Loop row above it, whatever that loop's ID.
                case RowTypes.SubLoop:
                    for (i = ThisFormatRowIndex - 1; i >= 0; i--)
                    {
                        if (oFormat.Rows[i].RowType == RowTypes.Loop)
                            return oFormat.Rows[i].CurrentFileRow != -1;
                    }
                    return false;
                default:
                    return false;
            }
        }

        #endregion

        #region BuildLoopKeyList_CB

        /// <summary>
        /// Maps each loop Id in Mapper.Loops to the loop key of file row iFileRow, read through the
        /// format-level Columns rather than a single format row. An Id listed more than once keeps
        /// the key from its first entry, and a loop with no loop-key columns gets an empty string.
        /// </summary>
        public static Dictionary<int, string> BuildLoopKeyList_CB(this Format oFormat, int iFileRow)
        {
            Dictionary<int, string> oLoopKeyList = new Dictionary<int, string>();

            foreach (ILoopTableEntry oLoop in oFormat.Mapper.Loops)
            {
                if (!oLoopKeyList.ContainsKey(oLoop.Id))
                    oLoopKeyList.Add(oLoop.Id, oFormat.GetLoopKey(oFormat.Columns, oFormat.Owner.oFile.Row[iFileRow], oLoop.Id));
            }

            return oLoopKeyList;
        }

        #endregion

        /// <summary>
        /// Recomputes the nested-loop flag and the list of loop IDs from scratch, so repeated calls
        /// do not accumulate. A ColumnBased format has one column set in Columns; other formats
        /// have one set per row, each scanned in row order.
        /// </summary>
        public static void CheckForLoopKeys(this Format oFormat)
        {
            oFormat.bProcessNestedLoops = false;
            oFormat.oLoopsToFill.Clear();

            if (oFormat.FormatType == FormatType.ColumnBased)
                oFormat.CheckForLoopKeyColumns(oFormat.Columns);
            else
            {
                for (int i = 0; i < oFormat.Rows.Count; i++)
                    oFormat.CheckForLoopKeyColumns(oFormat.Rows.Columns[i]);
            }
        }

        /// <summary>
        /// Resolves each column's LoopId from its LoopIdToken and records the distinct IDs in
        /// oLoopsToFill. Nested-loop processing is switched on by any loop-key column, or by a
        /// column whose token, other than Undefined, Header or Item, resolves to an integer; it is
        /// never switched off here.
        /// </summary>
        public static void CheckForLoopKeyColumns(this Format oFormat, Columns columns)
        {
            int iLoopId;

            foreach (Column oColumn in columns.Col)
            {
                if (oColumn.LoopKey)
                    oFormat.bProcessNestedLoops = true;

                switch (oColumn.LoopIdToken)
                {
                    case LoopIdTokens.Undefined:
                    case LoopIdTokens.Header:
                        oColumn.LoopId = 0;
                        break;
                    case LoopIdTokens.Item:
                        oColumn.LoopId = (int)LoopLevel.Item;

                        // Item defaults to LoopLevel.Item but takes the mapper's value for the
                        // token when that value parses as an integer. Unlike the other tokens,
                        // this does not enable nested processing.
                        if (oFormat.Mapper != null && int.TryParse(oFormat.Mapper.Value[(int)oColumn.LoopIdToken], out iLoopId))
                        {
                            oColumn.LoopId = iLoopId;
                        }
                        break;
                    default:
                        // For other tokens, the entry of Mapper.Value at the token's integer value
                        // supplies the loop ID. If the mapper is null or the value does not parse,
                        // LoopId keeps whatever it already held.
                        if (oFormat.Mapper != null && int.TryParse(oFormat.Mapper.Value[(int)oColumn.LoopIdToken], out iLoopId))
                        {
                            oColumn.LoopId = iLoopId;
                            oFormat.bProcessNestedLoops = true;
                        }
                        break;
                }

                // Each ID enters oLoopsToFill once, in the order first seen.
                if (!oFormat.oLoopsToFill.Contains(oColumn.LoopId))
                    oFormat.oLoopsToFill.Add(oColumn.LoopId);
            }
        }
        
        /// <summary>
        /// Concatenates, in column order, the data row's cell values for every loop-key column of
        /// FormatRow with the given LoopId, each followed by '~'. Cell values "A" and "7" give
        /// "A~7~", and with no matching column the result is empty. The separator keeps "A" plus
        /// "B7" ("A~B7~") apart from "AB" plus "7" ("AB~7~").
        /// </summary>
        public static string GetLoopKey(this Format oFormat, Columns FormatRow, Row DataRow, int LoopId)
        {
            StringBuilder sLoopKey = new StringBuilder();

            foreach (Column oColumn in FormatRow.Col)
            {
                if (oColumn.LoopKey && oColumn.LoopId == LoopId)
                {
                    sLoopKey.Append(DataRow.CellValue[oColumn.FileColIndex]);
                    sLoopKey.Append('~');
                }
            }

            return sLoopKey.ToString();
        }

        /// <summary>
        /// Decides whether a child file row belongs to a parent file row. Each parent loop-key
        /// column is paired with the first child loop-key column of the same Title, and the two
        /// '~'-joined keys must be equal. With no pair at all, the result is false unless
        /// UseUpdatedLoopKeyLogic is set and the child is a NaturalChild, in which case the
        /// backward search decides.
        /// </summary>
        public static bool CheckLoopKey(this Format oFormat, Row ParentRow, Row ChildRow)
        {
            Columns oParentRow = oFormat.Rows[ParentRow.FormatRowIndex];
            Columns oChildRow = oFormat.Rows[ChildRow.FormatRowIndex];
            StringBuilder oParentLoopKey = new StringBuilder();
            StringBuilder oChildLoopKey = new StringBuilder();
            Column oColumn;
            bool returnValue = false;

            foreach (Column colParent in oParentRow.Col)
            {
                if (colParent.LoopKey)
                {
                    oColumn = (from cols in oChildRow.Col
                               where cols.Title == colParent.Title && cols.LoopKey == true
                               select cols).FirstOrDefault();

                    if (oColumn != null)
                    {
                        oParentLoopKey.Append(ParentRow.CellValue[colParent.FileColIndex]); oParentLoopKey.Append('~');
                        oChildLoopKey.Append(ChildRow.CellValue[oColumn.FileColIndex]); oChildLoopKey.Append('~');
                    }
                }
            }

            if (oParentLoopKey.Length > 0)
            {
                // string.CompareTo is a culture-sensitive comparison, and equal keys give 0.
                returnValue = oParentLoopKey.ToString().CompareTo(oChildLoopKey.ToString()) == 0;
            }
            else if (oFormat.UseUpdatedLoopKeyLogic && ChildRow.NaturalChild)
            {
                //then we need to verify that oChildRow.ChildOf row is by the parent line
                bool foundStartRow = false;
                // For a child at file row 9 whose nearest earlier file row of its ChildOf format
                // row is 5, the result is true only when that format row's CurrentFileRow is 5; if
                // no such file row exists, it is false.
                for (int i = ChildRow.FileIndex - 1; i >= 0; i--)
                {
                    if (oFormat.Owner.oFile[i].FormatRowIndex == oChildRow.ChildOf)
                    {
                        //is it the natural child?
                        if (oFormat.Rows[oChildRow.ChildOf].CurrentFileRow == i)
                        {
                            foundStartRow = true;
                        }

                        break;
                    }
                }

                returnValue = foundStartRow;
            }

            return returnValue;
        }

        /// <summary>
        /// Tells whether two format rows share a column title on which both columns are loop keys.
        /// It returns on the first such pair and is false when the parent has no loop-key columns.
        /// </summary>
        public static bool CanMatchLoopKey(this Format oFormat, Columns ParentRow, Columns ChildRow)
        {
            foreach (Column colParent in ParentRow.Col)
            {
                if (colParent.LoopKey)
                {
                    foreach (Column oColumn in (from cols in ChildRow.Col
                          where cols.Title == colParent.Title && cols.LoopKey == true
                          select cols))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rewrites every format row's ChildOf so it names a valid parent or -1, then links each
        /// row into its parent's ChildRows. Explicit in-range ChildOf values on StartOfTransaction,
        /// Child and Loop rows are kept, and other rows get a default parent by type. Cycles are
        /// broken last, so the ChildOf tree that the Reset and Link methods recurse on terminates.
        /// </summary>
        public static void FixInvalidChildOfProperties(this Format oFormat)
        {
            int FileRowIndex = -1;
            int TransRowIndex = -1;
            int FirstLoopRowIndex = -1;
            int LoopRowIndex = -1;
            List<int> modifiedRows = new List<int>();

            // The first pass forces ChildOf to -1 on StartOfFile, SubHeader, SubLoop, EndOfFile
            // and EndOfTransaction rows and clamps out-of-range values to -1. It also notes the
            // last StartOfFile and StartOfTransaction indexes, which later passes use as default
            // parents.
            for (int i = 0; i < oFormat.Rows.Count; i++)
            {
                switch (oFormat.Rows[i].RowType)
                {
                    case RowTypes.StartOfFile:
                        FileRowIndex = i;
                        oFormat.Rows[i].ChildOf = -1;
                        break;
                    case RowTypes.StartOfTransaction:
                        TransRowIndex = i;
                        break;
                    case RowTypes.SubHeader:
                    case RowTypes.SubLoop:
                    case RowTypes.EndOfFile:
                    case RowTypes.EndOfTransaction:
                        oFormat.Rows[i].ChildOf = -1;
                        break;
                }

                if (oFormat.Rows[i].ChildOf < -1 || oFormat.Rows[i].ChildOf >= oFormat.Rows.Count)
                {
                    oFormat.Rows[i].ChildOf = -1;
                }

                // modifiedRows marks rows whose ChildOf is settled, which later passes leave
                // alone; here that means a StartOfTransaction, Child or Loop row with an explicit
                // in-range parent. Child rows are never given a default, so a Child without a
                // parent stays at -1.
                if (!modifiedRows.Contains(i))
                {
                    if (oFormat.Rows[i].RowType == RowTypes.StartOfTransaction ||
                        oFormat.Rows[i].RowType == RowTypes.Child ||
                        oFormat.Rows[i].RowType == RowTypes.Loop)
                    {
                        if (oFormat.Rows[i].ChildOf >= 0 && oFormat.Rows[i].ChildOf < oFormat.Rows.Count)
                            modifiedRows.Add(i);
                    }
                }
            }

            // The second pass assigns defaults in row order. FileRowIndex and TransRowIndex hold
            // the last such rows from the first pass, not the nearest preceding ones, so with two
            // transactions every unset SubHeader points at the second StartOfTransaction.
            for (int i = 0; i < oFormat.Rows.Count; i++)
            {
                if (oFormat.Rows[i].RowType == RowTypes.Loop)
                {
                    // A Loop row's default parent is the latest earlier Loop row with a defined
                    // token, else the StartOfTransaction, else the StartOfFile. With rows 0
                    // StartOfFile, 1 StartOfTransaction, 2 Loop, 3 SubLoop and 4 Loop, all tokens
                    // defined, row 2 gets ChildOf 1, row 3 gets 2 and row 4 gets 2.
                    if (LoopRowIndex >= 0)
                        FirstLoopRowIndex = LoopRowIndex;
                    else if (TransRowIndex >= 0)
                        FirstLoopRowIndex = TransRowIndex;
                    else if (FileRowIndex >= 0)
                        FirstLoopRowIndex = FileRowIndex;

                    // Only loops with a defined token become the parent for following SubLoop and
                    // Loop rows; a Loop with an Undefined token is passed over.
                    if (oFormat.Rows[i].LoopIDToken != (int)LoopIdTokens.Undefined)
                        LoopRowIndex = i;
                }

                if (!modifiedRows.Contains(i))
                {
                    switch (oFormat.Rows[i].RowType)
                    {
                        // A row whose default parent does not exist keeps ChildOf -1 and stays out
                        // of modifiedRows.
                        case RowTypes.StartOfTransaction:
                            if (FileRowIndex < 0) continue;
                            oFormat.Rows[i].ChildOf = FileRowIndex;
                            modifiedRows.Add(i);
                            break;
                        case RowTypes.SubHeader:
                            if (TransRowIndex < 0) continue;
                            oFormat.Rows[i].ChildOf = TransRowIndex;
                            modifiedRows.Add(i);
                            break;
                        case RowTypes.Loop:
                            if (FirstLoopRowIndex < 0) continue;
                            oFormat.Rows[i].ChildOf = FirstLoopRowIndex;
                            modifiedRows.Add(i);
                            break;
                        case RowTypes.SubLoop:
                            if (LoopRowIndex < 0) continue;
                            oFormat.Rows[i].ChildOf = LoopRowIndex;
                            modifiedRows.Add(i);
                            break;
                    }
                }
            }

            // The third pass gives unset EndOfFile and EndOfTransaction rows the StartOfFile and
            // StartOfTransaction rows as parents.
            for (int i = 0; i < oFormat.Rows.Count; i++)
            {
                switch (oFormat.Rows[i].RowType)
                {
                    case RowTypes.StartOfFile:
                        if (FileRowIndex < 0)
                            FileRowIndex = i;
                        break;
                    case RowTypes.StartOfTransaction:
                        if (TransRowIndex < 0)
                            TransRowIndex = i;
                        break;
                }

                if (!modifiedRows.Contains(i))
                {
                    switch (oFormat.Rows[i].RowType)
                    {
                        case RowTypes.EndOfFile:
                            if (FileRowIndex < 0) continue;
                            oFormat.Rows[i].ChildOf = FileRowIndex;
                            modifiedRows.Add(i);
                            break;
                        case RowTypes.EndOfTransaction:
                            if (TransRowIndex < 0) continue;
                            oFormat.Rows[i].ChildOf = TransRowIndex;
                            modifiedRows.Add(i);
                            break;
                    }
                }
            }

            // Ensure there are no child rows invalid parent cycles.
            for (int i = 0; i < oFormat.Rows.Count; i++)
            {
                // Rows are checked in order and each cut takes effect at once, so a row loses its
                // parent only if its chain still leads into a cycle when it is reached. With rows
                // 3 and 4 pointing at each other and row 5 at 3, row 3 is cut to -1, after which
                // rows 4 and 5 no longer reach a cycle.
                if (IsInvalidChild(oFormat, i))
                    oFormat.Rows[i].ChildOf = -1;
            }

            // Remap children.
            for (int i = 0; i < oFormat.Rows.Count; i++)
            {
                // Rows are appended to their parent's existing ChildRows in row order; ChildOf is
                // in range here because of the earlier clamping.
                if (oFormat.Rows[i].ChildOf == -1)
                    continue;
                oFormat.Rows[oFormat.Rows[i].ChildOf].ChildRows.Add(oFormat.Rows[i]);
            }
        }

        /// <summary>
        /// Follows ChildOf links from iRowIndex and returns true when a link leads back to a row
        /// already visited, including a row that names itself. It returns false once a link leaves
        /// the valid range, such as -1. Each step adds a new index or returns, so the walk ends
        /// within Rows.Count steps.
        /// </summary>
        private static bool IsInvalidChild(Format oFormat, int iRowIndex)
        {
            HashSet<int> iTestedChildren = new HashSet<int>();
            while (iRowIndex >= 0 && iRowIndex < oFormat.Rows.Count)
            {
                iTestedChildren.Add(iRowIndex);
                iRowIndex = oFormat.Rows[iRowIndex].ChildOf;
                if (iTestedChildren.Contains(iRowIndex))
                    return true;
            }
            return false;
        }
    }
}
