/*
 * Drives the mapping of one transaction from a parsed file into a token mapper, for both
 * column-based and row-based formats. GetTransaction and UpdateTransaction reset shared state on
 * the Format and then choose the column or row path. Each path assigns loop levels to format rows
 * and values, records which file row each format row points at, and then walks the transaction's
 * file rows. The walkers create loop instances through the Format's LoopManager and pass each
 * record to the caller-supplied delegates, which do the actual filling or updating. Row-based
 * formats are walked either in file order or, when nested loops are enabled, by recursive key
 * matching that starts from the transaction's first row.
 */
using Obdalia.Pub.Map;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// One instance serves one Format. All working state lives on that Format, except the recursion
    /// stack used by ProcessLoopRow.
    /// </summary>
    public class FormatMapperDataItterator
    {
        Format oFormat;
        /// <summary>
        /// Holds the format rows that ProcessLoopRow is currently expanding, from the outermost
        /// call inward. A format row already on the stack is not entered again.
        /// </summary>
        Stack<Columns> loopKeyRowStack = new Stack<Columns>();
        public FormatMapperDataItterator(Format owner)
        {
            oFormat = owner;
        }

        /// <summary>
        /// The address, fill, update and convert delegates are invoked without a null check, so
        /// they must be set before any transaction call. The fill and update delegates receive the
        /// row loop id before the map loop id.
        /// </summary>
        public ProcessAddressesDelegate OnProcessAddresses;
        public FillValuesAndConversionItemsDelegate OnFillValuesAndConversionItems;
        public UpdateValuesAndConversionItemsDelegate OnUpdateValuesAndConversionItems;
        /// <summary>
        /// When this returns true, a column-based row is skipped and a keyed row-based loop gets no
        /// new instance.
        /// </summary>
        public ConvertItemDelegate OnConvertItem;
        public ProcessMapperLoop OnProcessMapperLoop;

        /// <summary>
        /// Loads transaction iIndex into Mapper. The resets come first because both format paths
        /// read this state, and an unknown FormatType throws.
        /// </summary>
        public void GetTransaction(int iIndex, ITokenMapper Mapper)
        {
            // Clear the per-transaction stacks, link state and error counters so nothing from the
            // previous transaction carries into this one.
            oFormat.paramStack.Clear();
            oFormat.osFieldConversionStack.Clear();

            oFormat.sLastLinkStoreNum = null;
            oFormat.sLastLinkTransID = null;
            oFormat.LinkMapper = null;
            oFormat.oeLinkBackStatus = LinkBackStatus.Unchecked;

            oFormat.Owner.ItemErrors = 0;
            oFormat.Owner.StoreErrors = 0;
            oFormat.Owner.LookupErrors = 0;
            oFormat.Owner.CustomErrors = 0;

            // The mapper is stored on the Format because the walkers and delegates later reach it
            // through oFormat.Mapper.
            oFormat.Mapper = Mapper;
            FormatMapperExtensions.CheckForLoopKeys(oFormat);
            oFormat.osThisItemID = "";
            oFormat.osLastItemID = null;

            oFormat.oiOrderLoopID = Mapper.TurnaroundOrderLoopID;
            // The tare loop id is read from a token value and converted from text, not taken from
            // a mapper property.
            oFormat.oiTareLoopID = Conversions.StrToInt(Mapper.GetValue((int)LoopIdTokens.Tare));
            oFormat.oiPackLoopID = Mapper.TurnaroundPackLoopID;
            oFormat.oiItemLoopID = Mapper.TurnaroundItemLoopID;

            // Non-positive loop ids fall back. The item loop becomes LoopLevel.Item and the order
            // loop becomes 0, so an order id of -1 becomes 0.
            if (oFormat.oiItemLoopID <= 0)
                oFormat.oiItemLoopID = (int)LoopLevel.Item;
            if (oFormat.oiOrderLoopID <= 0) oFormat.oiOrderLoopID = 0;
            switch (oFormat.FormatType)
            {
                case FormatType.ColumnBased:
                    GetTransaction_CB(iIndex, Mapper);
                    break;

                case FormatType.RowBased:
                    // XML and JSON files are positioned by transaction index. Other row-based
                    // files are remapped from the file's current TransIndex, so iIndex is not
                    // passed on in that case.
                    if (oFormat.Owner.oFile.FileType == FileType.Xml || oFormat.Owner.oFile.FileType == FileType.JSON)
                        oFormat.SetTransactionIndex_RB(iIndex);
                    else
                        oFormat.MapFile_RB(oFormat.Owner.oFile.TransIndex);
                    GetTransaction_RB(iIndex, Mapper);
                    break;

                default:
                    throw (new FormatMapperException("Invalid Format Type"));
            }
        }

        /// <summary>
        /// Fills the mapper for a row-based transaction in four stages. It resets each format row's
        /// loop id and file-row pointer, points format rows at this transaction's file rows, and
        /// computes value levels and terms. It then fills loop 0 and walks the loop rows. Any
        /// exception other than FormatMapperException is rethrown as FormatMapperException, with
        /// the method name prefixed to the message.
        /// </summary>
        public void GetTransaction_RB(int iIndex, ITokenMapper Mapper)
        {
            try
            {
                int i;
                var Level = 0;
                var RowLevel = 0;

                var SOT = oFormat.Owner.oFile.TranStartRow;
                var EOT = oFormat.Owner.oFile.TranEndRow;

                for (i = 0; i < oFormat.Rows.Count; i++)
                {
                    var r = oFormat.Rows[i];
                    if (r.RowType != RowTypes.StartOfFile && r.RowType != RowTypes.EndOfFile)
                    {
                        // Start-of-file and end-of-file rows keep their pointers. Every other row
                        // takes its default loop id, which a loop-id token overrides only when the
                        // token resolves above 0. A child loop row with no such token gets -99999,
                        // which the sequential walk later replaces with an ancestor's loop id.
                        r.LoopID = r.DefaultLoopID;
                        r.CurrentFileRow = -1;
                        if (r.LoopIDToken > 0)
                        {
                            Level = oFormat.GetMappedTokenLoopID(r.LoopIDToken);
                            if (Level > 0)
                                r.LoopID = Level;
                        }
                        else
                        {
                            if (r.RowType == RowTypes.Loop && r.ChildOf != -1)
                            {
                                r.LoopID = -99999;
                            }
                        }
                    }
                }

                if (oFormat.UseUpdatedLoopKeyLogic)
                {
                    oFormat.LinkStartOfFileRows(0);
                }
                // Created before the walk because both walkers add loop instances through it.
                oFormat._loopMgr = new LoopManager(Mapper, oFormat);
                for (int j = SOT; j <= EOT; j++)
                {
                    var fileRow = oFormat.Owner.oFile[j];
                    if (oFormat.ProcessNestedLoops && fileRow.TransactionIndex != oFormat.Owner.oFile.TransIndex)
                        continue;  //skip if not a member of the current transaction
                    var iFormatRowIndex = fileRow.FormatRowIndex;
                    if (iFormatRowIndex < 0) continue;

                    // A child row whose parent is mapped only records its file row. Later
                    // occurrences of the same format row overwrite earlier ones, so the last one
                    // in the transaction wins.
                    if (oFormat.Rows[iFormatRowIndex].RowType == RowTypes.Child || oFormat.Rows[iFormatRowIndex].ChildOf != -1)
                    {
                        if (oFormat.ParentRowIsMapped(iFormatRowIndex))
                        {
                            oFormat.Rows[iFormatRowIndex].CurrentFileRow = j;
                            continue;
                        }
                    }
                    // Loop rows stay at -1 here; the walkers set them as they reach each loop.
                    switch (oFormat.Rows[iFormatRowIndex].RowType)
                    {
                        case RowTypes.StartOfTransaction:
                        case RowTypes.EndOfTransaction:
                        case RowTypes.SubHeader:
                            oFormat.Rows[iFormatRowIndex].CurrentFileRow = j;
                            break;
                    }
                }

                // Each value's level is the loop id of its token.
                for (i = 0; i < oFormat.Values.Count; i++)
                    oFormat.Values[i].Level = oFormat.GetTokenLoopID(oFormat.Values[i].ID);

                // The terms description and start date are only recalculated when they have a
                // parameter slot.
                if (oFormat.Terms.ParamIndex[Term.TERMS_DESCRIPTION] >= 0)
                    oFormat.Terms.Value[Term.TERMS_DESCRIPTION] = oFormat.GetStrCalcResults(oFormat.Terms.ParamIndex[Term.TERMS_DESCRIPTION]);

                if (oFormat.Terms.ParamIndex[Term.TERMS_START_DATE] >= 0)
                    oFormat.Terms.Value[Term.TERMS_START_DATE] = oFormat.GetStrCalcResults(oFormat.Terms.ParamIndex[Term.TERMS_START_DATE]);

                oFormat.Terms.ConvertTerms();

                // Addresses are processed once before the root fill; the sequential walk repeats
                // this for each loop row.
                OnProcessAddresses(oFormat);
                Level = 0;
                RowLevel = 0;
                // Fill loop 0, the root that the keyed walk starts from, before any loop row is
                // walked.
                OnFillValuesAndConversionItems(oFormat, RowLevel, Level);

                if (oFormat.ProcessNestedLoops)
                {
                    for (int j = SOT; j <= EOT; j++)
                        oFormat.Owner.oFile[j].Processed = false;

                    ProcessKeyedRows_RB(Level, RowLevel, false);
                }
                else
                    ProcessSequentialRows_RB(Level, RowLevel, false);
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw (new FormatMapperException(string.Format("{0}: {1}", "GetTransaction_RB", ex.Message)));
            }
        }

        /// <summary>
        /// Fills the mapper for a column-based transaction, where each file row is a record and
        /// each format column reads one file column.
        /// </summary>
        protected void GetTransaction_CB(int iIndex, ITokenMapper Mapper)
        {
            oFormat._loopMgr = new LoopManager(Mapper, oFormat);
            // With a header that need not be in order, each column is found by searching file row
            // 0 for its title; otherwise column i reads file column i. For example, format titles
            // Qty and Sku against a header of Sku, Qty give indexes 1 and 0.
            if (oFormat.HeaderIncluded && !oFormat.HeaderMustBeInOrder)
            {
                for (int i = 0; i < oFormat.Columns.Count; i++)
                    oFormat.Columns[i].FileColIndex = oFormat.Owner.oFile.Row[0].Search(oFormat.Columns[i].Title, true);
            }
            else
            {
                for (int i = 0; i < oFormat.Columns.Count; i++)
                    oFormat.Columns[i].FileColIndex = i;
            }

            // Unlike the row-based path, both terms are recalculated here without checking for a
            // parameter slot.
            oFormat.Terms.Value[Term.TERMS_DESCRIPTION] = oFormat.GetStrCalcResults(oFormat.Terms.ParamIndex[Term.TERMS_DESCRIPTION]);
            oFormat.Terms.Value[Term.TERMS_START_DATE] = oFormat.GetStrCalcResults(oFormat.Terms.ParamIndex[Term.TERMS_START_DATE]);
            oFormat.Terms.ConvertTerms();

            OnProcessAddresses(oFormat);
            for (int j = 0; j < oFormat.Values.Count; j++)
            {
                // With nested loops, a value's level is its token's loop table id. It is -1 when
                // the mapper has no such token, and negative table ids are raised to 0.
                if (oFormat.ProcessNestedLoops)
                {
                    var oLTok = Mapper.FindToken(oFormat.Values[j].ID);
                    if (oLTok == null)
                        oFormat.Values[j].Level = -1;
                    else
                    {
                        oFormat.Values[j].Level = oLTok.LoopTable.Id;
                        if (oFormat.Values[j].Level < 0)
                            oFormat.Values[j].Level = 0;
                    }
                }
                else
                    oFormat.Values[j].Level = oFormat.GetTokenLoopID(oFormat.Values[j].ID);
            }

            int iTranStartRow = oFormat.Owner.oFile.TranStartRow;
            int iTranEndRow = oFormat.Owner.oFile.TranEndRow;
            // The root fill at level 0 reads the transaction's first row, so the current row is
            // moved there first.
            oFormat.Columns.CurrentFileRow = iTranStartRow;
            OnFillValuesAndConversionItems(oFormat, 0, 0);
            oFormat.SetLinkMapper(false);
            if (oFormat.ProcessNestedLoops)
                ProcessNestedLoops_CB(iTranStartRow, iTranEndRow);
            else
                ProcessSingleLoop_CB(iTranStartRow, iTranEndRow);
        }

        /// <summary>
        /// Updates an existing mapper from transaction iIndex and returns true if any update
        /// callback returned true. It resets less than GetTransaction: error counters, stacks and
        /// the order, tare and pack loop ids are left as they are, while the document-id and row-id
        /// levels are recomputed.
        /// </summary>
        public bool UpdateTransaction(int iIndex, ITokenMapper Mapper)
        {
            bool bRetVal = false;
            oFormat._bShipLoopCreated = false;
            oFormat.LinkMapper = null;
            oFormat.Mapper = Mapper;
            oFormat.osThisItemID = "";
            oFormat.osLastItemID = null;

            oFormat.oiItemLoopID = Mapper.TurnaroundItemLoopID;
            if (oFormat.oiItemLoopID <= 0) oFormat.oiItemLoopID = (int)LoopLevel.Item;
            oFormat.DocIDLevel = oFormat.GetTokenLoopID(oFormat.DocIDToken);
            oFormat.RowIDLevel = oFormat.GetTokenLoopID(oFormat.RowIDToken);

            switch (oFormat.FormatType)
            {
                case FormatType.ColumnBased:
                    bRetVal = UpdateTransaction_CB(iIndex, Mapper);
                    break;

                case FormatType.RowBased:
                    // Here only XML is positioned by transaction index; JSON and other row-based
                    // files are remapped from TransIndex.
                    if (oFormat.Owner.oFile.FileType == FileType.Xml)
                        oFormat.SetTransactionIndex_RB(iIndex);
                    else
                        oFormat.MapFile_RB(oFormat.Owner.oFile.TransIndex);
                    bRetVal = UpdateTransaction_RB(iIndex, Mapper);
                    break;

                default:
                    throw (new FormatMapperException("Invalid Format Type"));
            }

            return bRetVal;
        }

        /// <summary>
        /// Mirrors GetTransaction_RB but calls the update delegate and ORs each result into the
        /// return value. It reads bProcessNestedLoops and does not link start-of-file rows. It pins
        /// child rows only when their RowType is Child, not when they merely have a ChildOf.
        /// </summary>
        public bool UpdateTransaction_RB(int iIndex, ITokenMapper Mapper)
        {
            int i, j, SOT, EOT, l;
            Row fileRow;
            Columns oFmt;
            bool retVal = false;

            try
            {
                j = 0;
                l = 0;

                SOT = oFormat.Owner.oFile.TranStartRow;
                EOT = oFormat.Owner.oFile.TranEndRow;

                for (i = 0; i < oFormat.Rows.Count; i++)
                {
                    oFmt = oFormat.Rows[i];
                    if (oFmt.RowType != RowTypes.StartOfFile && oFmt.RowType != RowTypes.EndOfFile)
                    {
                        oFmt.LoopID = oFmt.DefaultLoopID;
                        oFmt.CurrentFileRow = -1;
                        if (oFmt.LoopIDToken > 0)
                        {
                            j = oFormat.GetMappedTokenLoopID(oFmt.LoopIDToken);
                            if (j > 0)
                                oFmt.LoopID = j;
                        }
                        else if (oFmt.RowType == RowTypes.Loop && oFmt.ChildOf != -1)
                            oFmt.LoopID = -99999;
                    }
                }

                oFormat._loopMgr = new LoopManager(Mapper, oFormat);
                for (int p = SOT; p <= EOT; p++)
                {
                    fileRow = oFormat.Owner.oFile[p];
                    // With nested loops off, rows of any transaction index inside the range are
                    // considered.
                    if (!oFormat.bProcessNestedLoops || fileRow.TransactionIndex == oFormat.Owner.oFile.TransIndex)
                    {
                        if (fileRow.FormatRowIndex >= 0)
                        {
                            if ((oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.Child && oFormat.ParentRowIsMapped(fileRow.FormatRowIndex)))
                                oFormat.Rows[fileRow.FormatRowIndex].CurrentFileRow = p;
                            else if ((oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.StartOfTransaction) ||
                                      (oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.EndOfTransaction) ||
                                      (oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.SubHeader))
                                oFormat.Rows[fileRow.FormatRowIndex].CurrentFileRow = p;
                        }
                    }
                }

                for (i = 0; i < oFormat.Values.Count; i++)
                    oFormat.Values[i].Level = oFormat.GetTokenLoopID(oFormat.Values[i].ID);

                if (oFormat.Terms.ParamIndex[Term.TERMS_DESCRIPTION] >= 0)
                    oFormat.Terms.Value[Term.TERMS_DESCRIPTION] = oFormat.GetStrCalcResults(oFormat.Terms.ParamIndex[Term.TERMS_DESCRIPTION]);

                if (oFormat.Terms.ParamIndex[Term.TERMS_START_DATE] >= 0)
                    oFormat.Terms.Value[Term.TERMS_START_DATE] = oFormat.GetStrCalcResults(oFormat.Terms.ParamIndex[Term.TERMS_START_DATE]);

                oFormat.Terms.ConvertTerms();

                OnProcessAddresses(oFormat);
                j = 0;
                l = 0;
                // Loop 0 is updated first, as in the fill path, before the loop rows are walked.
                retVal |= OnUpdateValuesAndConversionItems(oFormat, l, j);

                if (oFormat.bProcessNestedLoops)
                {
                    for (int p = SOT; p <= EOT; p++)
                        oFormat.Owner.oFile[p].Processed = false;

                    retVal |= ProcessKeyedRows_RB(j, l, true);
                }
                else
                    retVal |= ProcessSequentialRows_RB(j, l, true);
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw (new FormatMapperException(string.Format("{0}: {1}", "UpdateTransaction_RB", ex.Message)));
            }

            return retVal;
        }

        /// <summary>
        /// Updates every row of the transaction at the item level, with no nested-loop handling and
        /// no terms. The result is true if any row's update returned true.
        /// </summary>
        protected bool UpdateTransaction_CB(int iIndex, ITokenMapper Mapper)
        {
            int i, iTranStartRow, iTranEndRow;
            bool bRetVal = false;

            oFormat._loopMgr = new LoopManager(Mapper, oFormat);

            if (oFormat.HeaderIncluded && !oFormat.HeaderMustBeInOrder)
            {
                for (i = 0; i < oFormat.Columns.Count; i++)
                    oFormat.Columns[i].FileColIndex = oFormat.Owner.oFile.Row[0].Search(oFormat.Columns[i].Title, true);
            }
            else
            {
                for (i = 0; i < oFormat.Columns.Count; i++)
                    oFormat.Columns[i].FileColIndex = i;
            }

            for (i = 0; i < oFormat.Values.Count; i++)
                oFormat.Values[i].Level = oFormat.GetTokenLoopID(oFormat.Values[i].ID);

            iTranStartRow = oFormat.Owner.oFile.TranStartRow;
            iTranEndRow = oFormat.Owner.oFile.TranEndRow;
            oFormat.Columns.CurrentFileRow = iTranStartRow;

            for (int tRow = iTranStartRow; tRow <= iTranEndRow; tRow++)
            {
                // The callback reads the row through Columns.CurrentFileRow, so it must be moved
                // before each call.
                oFormat.Columns.CurrentFileRow = tRow;
                bRetVal |= OnUpdateValuesAndConversionItems(oFormat, (int)LoopLevel.Item, (int)LoopLevel.Item);
            }

            return bRetVal;
        }

        /// <summary>
        /// Walks column-based rows and opens a new instance of a loop whenever that loop's key
        /// value changes from the previously walked row. Each row's key list must hold an entry for
        /// every loop in Mapper.Loops, because both dictionaries are indexed by loop id directly.
        /// </summary>
        protected void ProcessNestedLoops_CB(int iStartRow, int iEndRow)
        {
            int j;
            Dictionary<int, string> listLoopKeyValues = null;
            Dictionary<int, string> thisLoopKeyValues = null;
            // The baseline starts with empty keys, so the first row opens a new instance for
            // every loop with a key on that row.
            listLoopKeyValues = oFormat.BuildLoopKeyList_CB(iStartRow).ToDictionary(k => k.Key, k => (string)null);

            for (j = iStartRow; j <= iEndRow; j++)
            {
                oFormat.Columns.CurrentFileRow = j;

                // Processed rows, and rows the convert callback consumes, are skipped without
                // becoming the key baseline.
                if (oFormat.Owner.oFile.Row[j].Processed) continue;
                if (OnConvertItem(oFormat, (int)LoopLevel.Item, false, false)) continue;
                thisLoopKeyValues = oFormat.BuildLoopKeyList_CB(j);

                foreach (ILoopTableEntry loop in oFormat.Mapper.Loops)
                {
                    if (string.IsNullOrEmpty(thisLoopKeyValues[loop.Id])) continue;
                    // For example, keys A, A, B on three rows give two instances, and the second
                    // row fills the first instance. An empty key still becomes the baseline, so A,
                    // empty, A opens two instances.
                    if (thisLoopKeyValues[loop.Id] != listLoopKeyValues[loop.Id])
                    {
                        oFormat._loopMgr.AddLoop(loop.Id);
                        // Point the mapper at the instance just added, which is the last one for
                        // this loop.
                        oFormat.Mapper.LoopIndex[loop.Id] = oFormat.Mapper.LoopCount[loop.Id] - 1;
                    }

                    if (loop.Id == oFormat.oiOrderLoopID)
                        oFormat.SetLinkMapper(false);

                    // Every loop with a non-empty key is filled and committed on every row, not
                    // only when a new instance opens.
                    OnFillValuesAndConversionItems(oFormat, loop.Id, loop.Id);
                    oFormat.Mapper.CommitLoop(loop.Id);
                }
                listLoopKeyValues = thisLoopKeyValues;
            }
        }

        /// <summary>
        /// Fills each unprocessed row at the item level; no loop instances are added here.
        /// </summary>
        protected void ProcessSingleLoop_CB(int iStartRow, int iEndRow)
        {
            for (int j = iStartRow; j <= iEndRow; j++)
            {
                if (oFormat.Owner.oFile.Row[j].Processed) continue;
                oFormat.Columns.CurrentFileRow = j;
                OnFillValuesAndConversionItems(oFormat, (int)LoopLevel.Item, (int)LoopLevel.Item);
            }
        }

        /// <summary>
        /// Walks the transaction's rows in file order. Each Loop row starts a pending record, which
        /// is filled when the next row that is neither a child nor a sub-loop arrives, or at the
        /// end. Child rows with a mapped parent and sub-loop rows that fall in between only record
        /// their file row, so the pending fill can read them. Returns the OR of the update results,
        /// which stays false in fill mode.
        /// </summary>
        private bool ProcessSequentialRows_RB(int iMapLoopId, int iRowLoopId, bool UpdateMode)
        {
            int j, CurRow, l;
            bool bRowLoaded;
            Row fileRow;
            Columns oFmt;
            bool retVal = false;

            var tSOT = oFormat.Owner.oFile.TranStartRow;
            var tEOT = oFormat.Owner.oFile.TranEndRow;

            bRowLoaded = false;
            for (CurRow = tSOT; CurRow <= tEOT; CurRow++)
            {
                fileRow = oFormat.Owner.oFile[CurRow];

                if (fileRow.FormatRowIndex < 0) continue;

                // After the pending record is flushed, the row that triggered the flush is handled
                // below, so a following loop row opens the next record.
                if (bRowLoaded)
                {
                    if (oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.Child)
                    {
                        // A child row whose parent is unmapped is dropped and does not flush the
                        // pending record.
                        if (!oFormat.ParentRowIsMapped(fileRow.FormatRowIndex)) continue;
                        oFormat.Rows[fileRow.FormatRowIndex].CurrentFileRow = CurRow;
                        continue;
                    }

                    if (oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.SubLoop)
                    {
                        oFormat.Rows[fileRow.FormatRowIndex].CurrentFileRow = CurRow;
                        continue;
                    }

                    if (UpdateMode)
                        retVal |= OnUpdateValuesAndConversionItems(oFormat, iRowLoopId, iMapLoopId);
                    else
                        OnFillValuesAndConversionItems(oFormat, iRowLoopId, iMapLoopId);

                    bRowLoaded = false;
                }

                oFmt = oFormat.Rows[fileRow.FormatRowIndex];
                if (oFmt.RowType == RowTypes.Loop)
                {
                    oFormat.ResetSiblingRows(fileRow.FormatRowIndex);
                    oFormat.ResetSubRows(fileRow.FormatRowIndex);
                    oFormat.ResetChildRows(fileRow.FormatRowIndex);
                    oFormat.Rows[fileRow.FormatRowIndex].CurrentFileRow = CurRow;
                    // The map loop id is the row's own. The row loop id climbs ChildOf until it is
                    // no longer -99999. For example, a -99999 row whose parent has loop id 5 fills
                    // with row loop 5 and map loop -99999. A top-level row still at -99999 keeps
                    // that value.
                    iMapLoopId = oFmt.LoopID;
                    iRowLoopId = iMapLoopId;
                    j = fileRow.FormatRowIndex;
                    //Support for -99999 & update mode
                    while (iRowLoopId == -99999)
                    {
                        if (oFormat.Rows[j].ChildOf == -1)
                            break;
                        j = oFormat.Rows[j].ChildOf;
                        iRowLoopId = oFormat.Rows[j].LoopID;
                    }

                    if (oFmt.LoopIDToken == 1130) // Ship__Loop
                        oFormat.SetLinkMapper(false);

                    //Load subrows not explicitaly child rows: for
                    //row-based formats
                    j = 0;
                    // Looks ahead from this row and pins loop rows whose format indexes strictly
                    // rise. The scan stops at a loop row whose index is not higher, or at one that
                    // shares this row's parent. For example, format indexes 2, 3, 2 pin 2 and 3
                    // and stop at the second 2. The first step checks this row itself, so a child
                    // loop row, or one at format index 0, stops at once.
                    for (l = CurRow; l <= tEOT && j >= 0; l++)
                    {
                        fileRow = oFormat.Owner.oFile[l];
                        if (fileRow.FormatRowIndex >= 0 && oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.Loop)
                        {
                            if (fileRow.FormatRowIndex > j)
                            {
                                if (oFmt.ChildOf != -1 && oFmt.ChildOf == oFormat.Rows[fileRow.FormatRowIndex].ChildOf)
                                    j = -1;
                                else
                                {
                                    oFormat.Rows[fileRow.FormatRowIndex].CurrentFileRow = l;
                                    j = fileRow.FormatRowIndex;
                                }
                            }
                            else
                                j = -1;
                        }
                    }

                    // Addresses are reprocessed for each loop row, after its look-ahead rows are
                    // pinned.
                    OnProcessAddresses(oFormat);

                    bRowLoaded = true;
                }
                else if ((oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.StartOfTransaction))
                {
                    oFormat.SetLinkMapper(false);
                }
            }

            // Flush the last pending record, since no following row triggered it.
            if (bRowLoaded)
            {
                if (UpdateMode)
                    retVal |= OnUpdateValuesAndConversionItems(oFormat, iRowLoopId, iMapLoopId);
                else
                    OnFillValuesAndConversionItems(oFormat, iRowLoopId, iMapLoopId);
            }

            return retVal;
        }

        /// <summary>
        /// Starts the keyed walk at the transaction's first file row with loop 0. Loop 0 gets no
        /// new instance because ProcessLoopRow excludes id 0.
        /// </summary>
        private bool ProcessKeyedRows_RB(int iMapLoopId, int iRowLoopId, bool UpdateMode)
        {
            return ProcessLoopRow(oFormat.Owner.oFile[oFormat.Owner.oFile.TranStartRow], oFormat.Mapper.FindLoop(0), UpdateMode, true);
        }

        /// <summary>
        /// Fills one loop instance for ParentFileRow, then recurses into the file rows that belong
        /// under it. It first fills parentLoop, adding an instance when AddLoop is set, the id is
        /// nonzero and the convert callback declines. It then looks for other loop rows of the same
        /// loop whose key matches and recurses into them without a new instance. If none exist, it
        /// descends into nested loops and creates an instance for each matching row. ParentFileRow
        /// must map to a format row, since its index is used directly.
        /// </summary>
        private bool ProcessLoopRow(Row ParentFileRow, ILoopTableEntry parentLoop, bool UpdateMode, bool AddLoop)
        {
            var sortedListLoops = new List<ILoopTableEntry>();
            var deepestLoop = default(ILoopTableEntry);
            var bFoundLoop = false;
            var retVal = false;

            var tSOT = oFormat.Owner.oFile.TranStartRow;
            var tEOT = oFormat.Owner.oFile.TranEndRow;

            var iMapLoopId = parentLoop.Id;
            var iRowLoopId = iMapLoopId;
            // Returns false at once for a format row already being expanded, so rows of the same
            // loop cannot keep recursing into each other.
            if (loopKeyRowStack.Contains(oFormat.Rows[ParentFileRow.FormatRowIndex]))
            {
                return retVal;
            }
            loopKeyRowStack.Push(oFormat.Rows[ParentFileRow.FormatRowIndex]);

            //load a list of the sub loops that have
            //loop rows in this format
            foreach (ILoopTableEntry loop in oFormat.Mapper.Loops)
            {
                // Keep only loops strictly below parentLoop by path prefix that have at least one
                // Loop format row. The list keeps the order of Mapper.Loops.
                if (loop == parentLoop) continue;
                if (!loop.Path.StartsWith(parentLoop.Path)) continue;
                if (!oFormat.Rows.Columns.Where(fmtRows => fmtRows.LoopID == loop.Id
                                                   && fmtRows.RowType == RowTypes.Loop)
                                                     .Any())
                    continue;
                sortedListLoops.Add(loop);
            }

            if (AddLoop && (iMapLoopId != 0))
            {
                if (!OnConvertItem(oFormat, iRowLoopId, false, false))
                    oFormat._loopMgr.AddLoop(iMapLoopId);
            }

            if (UpdateMode)
                retVal |= OnUpdateValuesAndConversionItems(oFormat, iRowLoopId, iMapLoopId);
            else
                OnFillValuesAndConversionItems(oFormat, iRowLoopId, iMapLoopId);

            for (var CurRow = tSOT; CurRow <= tEOT; CurRow++)
            {
                var fileRow = oFormat.Owner.oFile[CurRow];
                if ((fileRow.TransactionIndex == oFormat.Owner.oFile.TransIndex) && (fileRow.FormatRowIndex >= 0))
                {
                    if (oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.Loop)
                    {
                        if (!loopKeyRowStack.Contains(oFormat.Rows[fileRow.FormatRowIndex]) &&
                            oFormat.Rows[fileRow.FormatRowIndex].LoopID == parentLoop.Id &&
                            fileRow.FormatRowIndex != ParentFileRow.FormatRowIndex)
                        {
                            // A row counts as found even when its key does not match, and that
                            // still blocks the descent into nested loops below.
                            bFoundLoop = true;
                            oFormat.Rows[fileRow.FormatRowIndex].CurrentFileRow = CurRow;
                            oFormat.ResetSiblingRows(fileRow.FormatRowIndex);
                            oFormat.ResetSubRows(fileRow.FormatRowIndex);
                            oFormat.ResetChildRows(fileRow.FormatRowIndex);

                            if (oFormat.Rows[fileRow.FormatRowIndex].LoopIDToken == 1130) // Ship__Loop
                                oFormat.SetLinkMapper(false);

                            if (oFormat.CheckLoopKey(ParentFileRow, fileRow))
                            {
                                oFormat.LinkSubLoopRows(CurRow);
                                oFormat.LinkChildRows(CurRow);
                                // Same loop, no new instance: the matching row's values go into
                                // the instance already open.
                                retVal |= ProcessLoopRow(fileRow, parentLoop, UpdateMode, false);
                            }
                        }
                    }
                    else
                    {
                        // Non-loop rows are only traced, except that a start-of-transaction row
                        // resets the link mapper.
                        Format.Log.TraceInformation(string.Format("FileRow {0} is not a loop", fileRow.FileIndex));
                        if ((oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.StartOfTransaction))
                            oFormat.SetLinkMapper(false);
                    }
                }
            }

            //if cant find the loop, go with the sub loop that has the loop for this loop in its
            //path; this will create any arbitrary subloops that do not exist in the doc yet
            if (!bFoundLoop)
            {
                // The first loop tried claims its path, and later loops nested under it are
                // skipped because its recursion handles them. If it has no rows, deepestLoop is
                // cleared so the loops nested under it are tried directly. For example, with loop
                // C nested in B, rows for B cause C to be skipped here; no rows for B cause C to
                // be tried.
                foreach (ILoopTableEntry theLoop in sortedListLoops)
                {
                    if (deepestLoop != null && theLoop.Path.StartsWith(deepestLoop.Path))
                        continue;
                    deepestLoop = theLoop;
                    bFoundLoop = false;

                    for (var x = tSOT; x <= tEOT; x++)
                    {
                        var fileRow = oFormat.Owner.oFile[x];
                        if ((fileRow.TransactionIndex == oFormat.Owner.oFile.TransIndex) && (fileRow.FormatRowIndex >= 0))
                        {
                            if (oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.Loop)
                            {
                                if (!loopKeyRowStack.Contains(oFormat.Rows[fileRow.FormatRowIndex]) &&
                                    oFormat.Rows[fileRow.FormatRowIndex].LoopID == theLoop.Id)
                                {
                                    bFoundLoop = true;
                                    oFormat.Rows[fileRow.FormatRowIndex].CurrentFileRow = x;
                                    oFormat.ResetSiblingRows(fileRow.FormatRowIndex);
                                    oFormat.ResetSubRows(fileRow.FormatRowIndex);
                                    oFormat.ResetChildRows(fileRow.FormatRowIndex);
                                    if (oFormat.Rows[fileRow.FormatRowIndex].LoopIDToken == 1130) // Ship__Loop
                                        oFormat.SetLinkMapper(false);
                                    if (oFormat.CheckLoopKey(ParentFileRow, fileRow))
                                    {
                                        oFormat.LinkSubLoopRows(x);
                                        oFormat.LinkChildRows(x);
                                        // Rows found here open a new instance of theLoop.
                                        retVal |= ProcessLoopRow(fileRow, theLoop, UpdateMode, true);
                                    }
                                }
                            }
                            else if ((oFormat.Rows[fileRow.FormatRowIndex].RowType == RowTypes.StartOfTransaction))
                                oFormat.SetLinkMapper(false);
                        }
                    }

                    if (!bFoundLoop)
                    {
                        deepestLoop = null;
                    }
                }
            }
            // Popping lets later calls that are not nested under this one enter this format row
            // again.
            loopKeyRowStack.Pop();

            return retVal;
        }
    }
}
