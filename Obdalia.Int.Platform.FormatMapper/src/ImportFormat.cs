/*
 * Turns a parsed input file into mapper values for one import format. For column-based files,
 * MapFile_CB splits the rows into transactions wherever the document ID column (and, when set, the
 * account, store or row ID column) changes, and records each range's start and end rows on
 * Owner.oFile. The sum functions choose a column-based or row-based walk over the current
 * transaction, moving the row cursors and restoring them afterwards. FillValuesAndConversionItems
 * and UpdateValuesAndConversionItems write calculated values into the Mapper's loops, and
 * ConvertItem applies conditional overrides around FillLoop. Address, field conversion, item
 * translation and second-file lookups are handed to event subscribers, which answer through the
 * event args' Response string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Obdalia.Pub.Map;
using Obdalia.Pub.Utils;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Import side of Format. It adds transaction splitting, loop filling and event-driven lookups
    /// on top of the base calculation engine. The inherited Columns or Rows cursors decide which
    /// file row each calculation reads, so most methods here work by moving those cursors before
    /// they call GetStrCalcResults or GetNumCalcResults.
    /// </summary>
    public class ImportFormat : Format
    {
        //this is for tracking numbers
        private const int TOKEN_PO_NUMBER = 2000;

        /// <summary>
        /// Token ID looked for among Values in UpdateSingleOrderRowTrackingNumbers. In tracking
        /// mode, UpdateByHeader opens a new loop only for a value with this ID.
        /// </summary>
        private const int TOKEN_TRACKING_NUMBER = 2279;

        public AltDocs AltDocs = new AltDocs();

        public int UniqueCol = -1; //indicates which column should be used to check if this is a unique row

        public string CompanyIDColStr = "";
        public int   CompanyIDParamIndex = -1;

        public string TransTypeIDStr = "";
        public int TransTypeIDParamIndex = -1;
        
        public string UserChargeAmountCalcStr;
        public int UserChargeAmountParam;

        /// <summary>
        /// Token ID to translated value, filled by ProcessItemTranslation from the item translation
        /// response. A key of 0 holds the ItemTranslation element itself. FillLoop copies only the
        /// entries with a positive key and a non-empty value. The list is cleared on every
        /// translation request, and also when no handler is attached.
        /// </summary>
        protected SortedList<int, string> FieldList = new SortedList<int, string>();
        /// <summary>
        /// Resets inherited settings to "not configured". IgnoreRow -1 turns off the empty-cell
        /// skip in MapFile_CB. DocIDCol -1 makes MapFile_CB throw on the first data row until a
        /// format sets it.
        /// </summary>
        public ImportFormat(Formats Owner) : base(Owner)
        {
            IgnoreRow = -1;
            DocIDCol = -1;
            Sequential = false;
            ItemCountRow = 0;
            ItemCountPosition = 0;
        }

        #region Function Methods

        #region Column Based

        /// <summary>
        /// Adds up GetNumCalcResults(iParamIndex1) over every file row of the current transaction,
        /// TranStartRow to TranEndRow inclusive. It does this by pointing Columns.CurrentFileRow at
        /// each row, because calculations read the current row. Only iParamIndex1 is used. For
        /// example, start 3, end 5 and row results 1.5, 2 and 0.5 give 4.0. If the end row is below
        /// the start row, the loop does not run and the result is 0.
        /// </summary>
        protected double GetNumFuncSum_CB(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            double dRow = 0;
            int iLoop;
            int iCurRow;
            int iOldFileRow;
            int iStartRow;
            int iEndRow;

            // The caller's row position is saved so it can be put back once the walk is done.
            iOldFileRow = Columns.CurrentFileRow;

            iStartRow = Owner.oFile.TranStartRow;
            iEndRow = Owner.oFile.TranEndRow;

            for (iLoop = iStartRow; iLoop <= iEndRow; iLoop++)
            {
                Columns.CurrentFileRow = iLoop;
                dRow = dRow + GetNumCalcResults(iParamIndex1);
            }

            // Restores the cursor. Without this, later calculations for the same caller would read
            // the transaction's last row instead of their own.
            Columns.CurrentFileRow = iOldFileRow;

            return dRow;
        }

        protected double GetNumFuncSumItem_CB(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            

            return 0;
        }

        /// <summary>
        /// String form of the column-based sum: the string result of each row in the transaction is
        /// joined in file order. For example, rows giving "A", "B" and "C" return "ABC", and an
        /// empty range returns "". The cursor is saved and restored as in the numeric version.
        /// </summary>
        protected string GetStrFuncSum_CB(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            string dRow = "";
            int iLoop;
            int iCurRow;
            int iOldFileRow;
            int iStartRow;
            int iEndRow;

            iOldFileRow = Columns.CurrentFileRow;

            iStartRow = Owner.oFile.TranStartRow;
            iEndRow = Owner.oFile.TranEndRow;

            for (iLoop = iStartRow; iLoop <= iEndRow; iLoop++)
            {
                Columns.CurrentFileRow = iLoop;
                dRow = dRow + GetStrCalcResults(iParamIndex1);
            }

            Columns.CurrentFileRow = iOldFileRow;

            return dRow;
        }

        protected string GetStrFuncSumItem_CB(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {

            return "";
        }

        protected string GetRowCount_CB()
        {

            return "0";
        }

        /// <summary>
        /// Reads the zero-based format column index from AccountIDColStr, which must look like
        /// "[C:#. Name]". A null or empty string returns -1, and MapFile_CB takes that to mean
        /// there is no account column. Any failure, including the explicit format check, reaches
        /// the catch and is wrapped with the offending string as the inner exception's context.
        /// </summary>
        private int GetAccountIdCol_CB()
        {
            int iRet = -1;

            try
            {
                if ( !string.IsNullOrEmpty(AccountIDColStr))
                {
                    if (!AccountIDColStr.StartsWith("[C:") || !AccountIDColStr.Contains("."))
                    {
                        throw new FormatMapperException("AccountIDColStr is not in a valid format of [C:#. ColumnName] for a Column Based import format.");
                    }
                    //Will always be in followin format "[C:#. ColumnName]"
                    int startIndex = AccountIDColStr.IndexOf(":");
                    int endIndex = AccountIDColStr.IndexOf(".");
                    // Takes the text between the first ':' and the first '.' and turns the
                    // one-based number into an index. For example, "[C:3. Account]" gives "3",
                    // which becomes 2. A non-numeric number makes Convert throw, and that is
                    // wrapped below.
                    iRet = Convert.ToInt32(AccountIDColStr.Substring(startIndex + 1, endIndex - startIndex - 1)) - 1;
                }

                
            }
            catch(Exception ex)
            {
                throw new FormatMapperException($"Error getting Trading Partner column number from AccountIDColStr {AccountIDColStr}", ex);
            }

            return iRet;
        }

        #region MapFile
        /// <summary>
        /// Splits a column-based file into transactions and returns Owner.oFile.TransCount. Each
        /// time a new document starts, TranEndRow is set to the row before it, AddTrans is called,
        /// and TranStartRow is moved to the current row. The first data row always takes this path
        /// because sLastDoc starts empty. After the loop, TranEndRow is set to the last row of the
        /// file so the final range reaches the end.
        /// </summary>
        internal override int MapFile_CB()
        {
            int iCurRow;

            //for 3pl shipping formats:  to check row id directly from file
            bool MonitorShippingRowID = false;
            Row oCurrentRow;

            string sLastDoc = "";
            string sThisRowIDValue = "";

            //determine if site is using multi store protocol
            if (Owner.BSPType == BspType.Shipping)
            {
                //check the row id and whether it comes from the file
                if (((RowIDCol > -1 && RowIDToken == 0) || StoreIDCol > -1))
                {
                    MonitorShippingRowID = true;
                }
            }

            //set starting row index value
            if (this.HeaderIncluded)
            {
                iCurRow = 1;
            }
            else
            {
                iCurRow = 0;
            }

            //if sequential formats has a second file that needs appended to it
            if (this.SplitFile)
            {
                // May replace Owner.oFile with a combined file, so it has to run before the header
                // search and the row loop, which both read Owner.oFile.
                FindAndCombineSecondFile(iCurRow);
            }

            //set up FileColIndex for each column
            if (this.HeaderIncluded && !this.HeaderMustBeInOrder)
            {
                for (int iCol = 0; iCol < this.Columns.Count; iCol++)
                {
                    this.Columns[iCol].FileColIndex = Owner.oFile.Row[0].Search(this.Columns[iCol].Title, true);
                }
            }
            else
            {
                for (int iCol = 0; iCol < Columns.Count; iCol++)
                    this.Columns[iCol].FileColIndex = iCol;
            }

            string lastCompanyID = string.Empty;
            int iCompanyCol = GetAccountIdCol_CB();


            // Continues from the header-adjusted start row. When the loop ends, iCurRow equals
            // Owner.oFile.Count, and the closing TranEndRow assignment relies on that.
            for (iCurRow = iCurRow; iCurRow < Owner.oFile.Count; iCurRow++)
            {
                oCurrentRow = Owner.oFile[iCurRow];

                // IgnoreRow is a format column index that is translated through FileColIndex. A
                // row is marked processed and left out of the boundary logic only when that column
                // maps to a real file column and its cell is exactly empty.
                if (IgnoreRow >= 0 && Columns[IgnoreRow].FileColIndex >= 0 && oCurrentRow.CellValue[Columns[IgnoreRow].FileColIndex] == "")
                {
                    //ignore this row
                    oCurrentRow.Processed = true;
                }
                else
                {


                    //check to see if this is the same document or not
                    if (DocIDCol == -1)
                    {
                        // This is checked on each data row, so a file with no data rows returns
                        // without complaint even when DocIDCol is unset.
                        throw new FormatMapperException("Document ID Column not set.  Please contact AllaDex to have this BSP format fixed", true);
                    }

                    // Holds the value from the document ID column of this row. It is compared with
                    // sLastDoc to detect a new document.
                    string sCompany = oCurrentRow.CellValue[Columns[DocIDCol].FileColIndex];

                    string companyID = string.Empty;
                    // When AccountIDColStr gave a column, its cell is also read. A change in this
                    // value can start a new transaction even when the document ID is unchanged.
                    if ( iCompanyCol > -1 )
                    {
                        companyID = oCurrentRow.CellValue[Columns[iCompanyCol].FileColIndex];
                    }
                    


                    //Only calculated if multistore protocol happening
                    if (MonitorShippingRowID)
                    {
                        string rowID = string.Empty;
                        if (StoreIDCol > -1)
                        {
                            rowID = oCurrentRow.CellValue[Columns[StoreIDCol].FileColIndex];
                        }
                        else
                        {
                            rowID = oCurrentRow.CellValue[Columns[RowIDCol].FileColIndex];
                        }

                        // Because && binds tighter than ||, a new transaction starts when: no
                        // document has been seen yet, the document ID changed to a non-empty
                        // value, no row ID is stored, or the row ID changed to a non-empty value.
                        // For example, doc/row values A/1, A/1, A/2 break at the third row. Since
                        // a stored empty row ID also matches, consecutive rows with a blank row ID
                        // each start their own transaction.
                        if (sLastDoc.Length == 0 || sLastDoc != sCompany && sCompany != "" || sThisRowIDValue.Length == 0 || sThisRowIDValue != rowID && rowID != "")
                        {
                            sLastDoc = sCompany;
                            sThisRowIDValue = rowID;

                            Owner.oFile.TranEndRow = iCurRow - 1;
                            Owner.oFile.AddTrans();
                            Owner.oFile.TranStartRow = iCurRow;
                        }
                    }
                    else if (string.IsNullOrEmpty(sLastDoc) || (!string.IsNullOrEmpty(sCompany) && (sLastDoc != sCompany || (!string.IsNullOrEmpty(companyID) && companyID != lastCompanyID))))
                    {
                        sLastDoc = sCompany;
                        lastCompanyID = companyID;
                        Owner.oFile.TranEndRow = iCurRow - 1;
                        Owner.oFile.AddTrans();
                        Owner.oFile.TranStartRow = iCurRow;
                    }
                }

            }

            // Closes the final range at the last file row so that the last document is complete.
            Owner.oFile.TranEndRow = iCurRow - 1;
            return Owner.oFile.TransCount;

        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Returns the loop ID of the token's loop when it is positive, 0 when the token's loop ID
        /// is zero or negative, and -1 when the Mapper has no such token.
        /// </summary>
        protected int FindShippingTokenLoopID(int TokenID)
        {
            ITokenTableEntry oToken = this.Mapper.FindToken(TokenID);
            if (oToken == null)
            {
                return -1;
            }
            if (oToken.LoopTable.Id > 0)
            {
                return oToken.LoopTable.Id;
            }
            else
            {
                return 0;
            }
        }
    
        #endregion

        #endregion

        #region Row Based

        /// <summary>
        /// Row-based sum over the current transaction. Each matched file row sets
        /// Rows[FormatRowIndex].CurrentFileRow, so calculations see the latest file row of each
        /// format row. A trigger row (a Loop-type row, or the specific format row named by a
        /// RowPosition parameter) marks a sum as pending. The sum is taken only when the next
        /// qualifying row arrives, or after the walk ends, so that the trigger's child rows have
        /// been seen first. Backup and Reset wrap the walk so the cursors are put back.
        /// </summary>
        protected double GetNumFuncSum_RB(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            int iEndRow;
            int iLoop;
            int RowFormatIndex = -1;
            bool SumLastRow = false;
            Row CurrentRow;
            double dRow = 0;

            Rows.BackupFileRows();

            int iStartRow = Owner.oFile.TranStartRow;
            iEndRow = Owner.oFile.TranEndRow;

            SumLastRow = false;

            // An optional second parameter of type RowPosition selects one format row as the
            // trigger in place of every Loop-type row. A negative ParamIndex1 leaves the default
            // in place.
            if (iParamIndex2 != -1 && Params[iParamIndex2].DataType == ParameterDataTypes.RowPosition && Params[iParamIndex2].ParamIndex1 >= 0)
            {
                RowFormatIndex = Params[iParamIndex2].ParamIndex1;
            }

            for (iLoop = iStartRow; iLoop <= iEndRow; iLoop++)
            {
                CurrentRow = Owner.oFile[iLoop];
                // With nested loop processing, only file rows tagged with the current transaction
                // index count. Other rows in the range are passed over.
                if (!bProcessNestedLoops || CurrentRow.TransactionIndex == Owner.oFile.TransIndex)
                {
                    // File rows that matched no format row have a negative FormatRowIndex and are
                    // skipped completely, so they neither trigger nor close a pending sum.
                    if (CurrentRow.FormatRowIndex >= 0)
                    {
                        if (SumLastRow)
                        {
                            // In default mode, a pending sum waits while the following rows are
                            // SubLoop or Child rows, so their values are included. For example,
                            // rows Loop a, Child b, Loop c, Child d add once at c (reading a and
                            // b) and once at the end (reading c and d). With a chosen format row,
                            // any next matched row closes the pending sum.
                            if (RowFormatIndex != -1 || (Rows[CurrentRow.FormatRowIndex].RowType != RowTypes.SubLoop && Rows[CurrentRow.FormatRowIndex].RowType != RowTypes.Child))
                            {
                                dRow = dRow + GetNumCalcResults(iParamIndex1);
                                SumLastRow = false;
                            }

                        }

                        if (RowFormatIndex == -1 && Rows[CurrentRow.FormatRowIndex].RowType == RowTypes.Loop || (RowFormatIndex != -1 && (CurrentRow.FormatRowIndex == RowFormatIndex)))
                        {
                            SumLastRow = true;
                        }

                        // The cursor moves only after the pending check, so a sum taken at this
                        // row still reads the previous rows' positions.
                        Rows[CurrentRow.FormatRowIndex].CurrentFileRow = iLoop;
                    }

                }
            }
            // Adds the sum still pending from the last trigger row, which no following row closed.
            if (SumLastRow)
            {
                dRow = dRow + GetNumCalcResults(iParamIndex1);
            }

            // Puts back the format-row cursors saved by BackupFileRows, so the caller's row
            // context is unchanged.
            Rows.ResetFileRows();

            return dRow;
        }

        protected double GetNumFuncSumItem_RB(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {


            return 0;
        }

        protected string GetStrFuncSum_RB(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {


            return "";
        }

        protected string GetStrFuncSumItem_RB(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {


            return "";
        }

        protected string GetRowCount_RB()
        {


            return "0";
        }

        #endregion

        /// <summary>
        /// Chooses the column-based or row-based numeric sum by FormatType. Any other format type
        /// throws INVALID_FORMAT_TYPE. The Item, string and string Item sums below follow the same
        /// pattern.
        /// </summary>
        public override double GetNumFuncSum(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            switch (FormatType)
            {
                case (FormatType.ColumnBased):
                    return GetNumFuncSum_CB(iParamType, iParamIndex1, iParamIndex2, iParamIndex3);

                case (FormatType.RowBased):
                    return GetNumFuncSum_RB(iParamType, iParamIndex1, iParamIndex2, iParamIndex3);

                default:
                    throw new FormatMapperException(INVALID_FORMAT_TYPE);
            }
        }

        public override double GetNumFuncSumItem(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            switch (FormatType)
            {
                case (FormatType.ColumnBased):
                    return GetNumFuncSumItem_CB(iParamType, iParamIndex1, iParamIndex2, iParamIndex3);

                case (FormatType.RowBased):
                    return GetNumFuncSumItem_RB(iParamType, iParamIndex1, iParamIndex2, iParamIndex3);

                default:
                    throw new FormatMapperException(INVALID_FORMAT_TYPE);
            }
        }

        public override string GetStrFuncSum(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            switch (FormatType)
            {
                case (FormatType.ColumnBased):
                    return GetStrFuncSum_CB(iParamType, iParamIndex1, iParamIndex2, iParamIndex3);

                case (FormatType.RowBased):
                    return GetStrFuncSum_RB(iParamType, iParamIndex1, iParamIndex2, iParamIndex3);

                default:
                    throw new FormatMapperException(INVALID_FORMAT_TYPE);
            }
        }

        public override string GetStrFuncSumItem(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3)
        {
            switch (FormatType)
            {
                case (FormatType.ColumnBased):
                    return GetStrFuncSumItem_CB(iParamType, iParamIndex1, iParamIndex2, iParamIndex3);

                case (FormatType.RowBased):
                    return GetStrFuncSumItem_RB(iParamType, iParamIndex1, iParamIndex2, iParamIndex3);

                default:
                    throw new FormatMapperException(INVALID_FORMAT_TYPE);
            }
        }

        /// <summary>
        /// Counts the rows of the current transaction inclusively, for both format types. For
        /// example, start 4 and end 9 give "6". An empty range where the end is one below the start
        /// gives "0".
        /// </summary>
        public override string GetRowCount()
        {
            return (Owner.oFile.TranEndRow - Owner.oFile.TranStartRow + 1).ToString();
        }

        #endregion

        #region Misc Functions

        /// <summary>
        /// Returns "1" when an item translation handler answers with any non-empty response for the
        /// current item ID, and "0" otherwise. It also returns "0" when there is no handler, no
        /// PrimaryItemID, or a blank item ID. It raises the event directly, without
        /// ProcessItemTranslation, so FieldList is left unchanged.
        /// </summary>
        public override string IsTranslatable()
        {

            if (OnRequestItemTranslation != null && Mapper.PrimaryItemID > 0)
            {
                string sVal;
                sVal = GetStrCalcResults(ItemIDParamIndex).Trim();
                if (!string.IsNullOrEmpty(sVal))
                {
                    FormatMapperEventArgs e = new FormatMapperEventArgs(string.Format(MAPPER_EVENT_ITEM_PARAMS, "ItemTranslation", TcXml.SerializeElement(sVal)));
                    OnRequestItemTranslation(this, e);
                    
                    if (e.Response.Length > 0)
                        return "1";
                    else
                        return "0";
                }

            }
            
            return "0";
        }

        public override string GetItemNum()
        {
            // The configured item loop is used here. The index is 0-based and is shown 1-based.
            return (Mapper.LoopIndex[oiItemLoopID] + 1).ToString();
        }

        /// <summary>
        /// LoopIndex is zero-based and is reported one-based. For example, index 0 becomes "1".
        /// </summary>
        public override string GetPackIndex()
        {
            return (Mapper.LoopIndex[oiPackLoopID] + 1).ToString();
        }

        /// <summary>
        /// Adds one to LoopCount in the same way as the index methods. For example, a LoopCount of
        /// 2 is reported as "3". The order and tare count methods below do the same.
        /// </summary>
        public override string GetPackCount()
        {
            return (Mapper.LoopCount[oiPackLoopID] + 1).ToString();
        }

        public override string GetOrderIndex()
        {
            return (Mapper.LoopIndex[oiOrderLoopID] + 1).ToString();
        }

        public override string GetOrderCount()
        {
            return (Mapper.LoopCount[oiOrderLoopID] + 1).ToString();
        }

        public override string GetTareIndex()
        {
            return (Mapper.LoopIndex[oiTareLoopID] + 1).ToString();
        }

        public override string GetTareCount()
        {
            return (Mapper.LoopCount[oiTareLoopID] + 1).ToString();
        }

        /// <summary>
        /// Shows the current transaction index as one-based.
        /// </summary>
        public override string GetTransNum()
        {
            return (Owner.oFile.TransIndex + 1).ToString();
        }
        #endregion

        #region Output Methods
        #region ConvertItem
        /// <summary>
        /// Goes through oFormat's ConvertItems, which must be an ImportFormat; otherwise the cast
        /// fails and is wrapped. Item-level entries apply only when LoopId is non-zero, and the
        /// rest only when LoopId is 0. Entries whose Cond1 and Cond2 both hold are calculated, then
        /// written to a subloop when SubLoopIndex is set and PopulateSubLoop is true, or to the
        /// current loop when PopulateLoop is true. Returns RemoveItem of the last entry whose
        /// conditions held. With both flags false it only calculates and returns that flag.
        /// </summary>
        internal bool ConvertItem(Format oFormat, int LoopId, bool PopulateLoop, bool PopulateSubLoop)
        {
            // ************************************
            //     for all the Convert Item records of the current loop
            //     check the Conditions
            // If positive
            // |    Get Calc String Result
            // |    IF Conv_Item("SubLoopIndex") <> -1 then
            // |    |    Locate token table entry
            // |    |    Determine whether the token is in the same path as the current loop
            // |    |    while loop index is less than convert items subloop index
            // |    |    |    create a new loop
            // |    |    end 
            // |    |    set the loop index to the converted item index we are working with 
            // |    |    add the value to the loop
            // |    ELSE 
            // |    |    add the value to the loop
            // |    END
            // ************************************
            try
            {
                string sCalcResult;
                int i;
                int iLoopToken;

                bool bRemoveItem = false;

                ILoopTableEntry MapLoop;
                ILoopTableEntry ConvItemLoop;
                ITokenTableEntry oToken;

                ImportFormat oImportFormat = (ImportFormat)oFormat;

                if (!bRemoveItem)
                {
                    MapLoop = oImportFormat.Mapper.FindLoop(LoopId);
                    for (i = 0; i < oImportFormat.ConvertItems.Count; i++)
                    {
                        if (oImportFormat.ConvertItems[i].ItemLevel)
                        {
                            if (oImportFormat.ConvertItems[i].LoopIDToken > 0)
                            {
                                ConvItemLoop = null;
                                
                                //get the current item index
                                if (Int32.TryParse(oFormat.Mapper.Value[oImportFormat.ConvertItems[i].LoopIDToken],out iLoopToken) && iLoopToken > 0)
                                {
                                    ConvItemLoop = oFormat.Mapper.FindLoop(iLoopToken);
                                }
                                
                                // Item-level entries tied to a loop are skipped unless the loop
                                // being mapped sits on that loop's path, that is, unless the map
                                // loop's Path begins with the convert item loop's Path.
                                if (MapLoop != null && ConvItemLoop != null && !MapLoop.Path.StartsWith(ConvItemLoop.Path))
                                {
                                    continue;
                                }
                                
                            }

                            if (LoopId == 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (LoopId != 0)
                            {
                                continue;
                            }
                        }

                        if (oImportFormat.GetLogicResult(oImportFormat.ConvertItems[i].Cond1) && oImportFormat.GetLogicResult(oImportFormat.ConvertItems[i].Cond2))
                        {
                            try
                            {
                                sCalcResult = oImportFormat.GetStrCalcResults(oImportFormat.ConvertItems[i].ParamIndex);
                            }
                            catch (FormatMapperException ex)
                            {
                                // Adds the entry's CalcStr to the message. Here the original
                                // exception is kept as the inner exception; in the generic catch
                                // below only its message is kept.
                                throw new FormatMapperException($"{"ConvertItem"}, ConvertItems, CalcStr {oImportFormat.ConvertItems[i].CalcStr}: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException($"{"ConvertItem"}, ConvertItems, CalcStr {oImportFormat.ConvertItems[i].CalcStr}: {ex.Message}");
                            }

                            if ( oImportFormat.ConvertItems[i].SubLoopIndex != - 1 )
                            {
                                if ( PopulateSubLoop )
                                {
                                    oToken = oImportFormat.Mapper.FindToken(oImportFormat.ConvertItems[i].ID );
                                    // Subloop placement applies only when the target token belongs
                                    // to a loop other than the one being mapped.
                                    if ( oToken != null && MapLoop != null && oToken.LoopTable != MapLoop ) 
                                    {
                                        // Goes ahead when the token's loop lies under the mapped
                                        // loop's path, or when its path does not mention the
                                        // mapped loop's name at all.
                                        if ( oToken.LoopTable.Path.StartsWith(MapLoop.Path) || !oToken.LoopTable.Path.Contains(MapLoop.Name) )
                                        {
                                            int iIndex = oToken.LoopTable.Id;
                                            // Adds occurrences of the token's loop until its
                                            // LoopIndex reaches SubLoopIndex. The loop ends only
                                            // if AddLoop raises that index.
                                            while (oImportFormat.Mapper.LoopIndex[iIndex] < oImportFormat.ConvertItems[i].SubLoopIndex )
                                            {
                                                oImportFormat.Mapper.AddLoop(oToken.LoopTable.Id);
                                            }

                                                
                                            // Sets the index exactly to SubLoopIndex, even when it
                                            // was already higher, so the value is written into
                                            // that occurrence.
                                            oImportFormat.Mapper.LoopIndex[oToken.LoopTable.Id] = oImportFormat.ConvertItems[i].SubLoopIndex;
                                            oImportFormat.Mapper.AddValue(oImportFormat.ConvertItems[i].ID , sCalcResult );
                                        }
                                    }
                                }
                            }
                            else if ( PopulateLoop ) 
                            {
                                oImportFormat.Mapper.AddValue(oImportFormat.ConvertItems[i].ID , sCalcResult);
                            }

                            // A later matching entry overwrites this flag, so only the last entry
                            // whose conditions held decides whether the item is removed.
                            bRemoveItem = oImportFormat.ConvertItems[i].RemoveItem;
                        }
                    }
                }

                return bRemoveItem;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"ConvertItem"}: {ex.Message}");
            }
        }

        /// <summary>
        /// True when the value is defined at the target loop itself, or when the target loop's Path
        /// begins with the Path of the value's loop, which places the value's loop above it. If
        /// either loop is unknown, the result is false.
        /// </summary>
        protected bool CheckLoopLevel(Value Value, int LoopId)
        {
            if ( Value.Level == LoopId )
            {
                return true;
            }
            else
            {
                ILoopTableEntry FLoop = Mapper.FindLoop(Value.Level);
                ILoopTableEntry LoopToMapTo = Mapper.FindLoop(LoopId);

                if ( FLoop != null && LoopToMapTo != null && LoopToMapTo.Path.StartsWith(FLoop.Path) ) 
                {
                    return true;

                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Walks up the ParentTable chain from the child loop. Returns true as soon as an
        /// ancestor's Id equals ParentLoopId. The child loop itself is not compared, and an unknown
        /// child gives false.
        /// </summary>
        protected bool IsChildLoop(int ChildLoopId, int ParentLoopId)
        {
            bool bReturn=false;
            
            ILoopTableEntry ChildLoop = Mapper.FindLoop(ChildLoopId);

            if ( ChildLoop != null )
            {
                while (ChildLoop.ParentTable != null)
                {
                    if (ChildLoop.ParentTable.Id == ParentLoopId)
                    {
                        bReturn=true;
                        break;
                    }
                    ChildLoop = ChildLoop.ParentTable;
                }

            }
            return bReturn;
        }

        /// <summary>
        /// Two loops are siblings when both exist, both have a parent, and the parent is the same
        /// ParentTable reference. A loop passed as both arguments counts as its own sibling.
        /// </summary>
        protected bool IsSiblingLoop(int CurrentLoopId, int NewLoopId)
        {
            bool bResult = false;

            ILoopTableEntry CurrentLoop = Mapper.FindLoop(CurrentLoopId);

            if (CurrentLoop == null || CurrentLoop.ParentTable == null)
            {
                return false;
            }

            ILoopTableEntry NewLoop = Mapper.FindLoop(NewLoopId);

            if (NewLoop == null || NewLoop.ParentTable == null)
            {
                return false;
            }

            bResult = (CurrentLoop.ParentTable == NewLoop.ParentTable);

            return bResult;
        }

        /// <summary>
        /// Returns the first format row whose LoopID matches, in Rows.Columns order, or null if
        /// none matches.
        /// </summary>
        protected Columns FindFormatRowByLoopId(int LoopId)
        {
            foreach (Columns oCols in this.Rows.Columns)
            {
                if (oCols.LoopID == LoopId)
                    return oCols;
            }
            return null;
        }

        #endregion
        #region Fill Loop

        /// <summary>
        /// Fills one mapper loop occurrence from Values. A value at this loop's level is written
        /// when its calculation is non-empty. When it is empty, the token's loop is committed if
        /// that loop already has entries. If nothing touched iLoopID itself, any open entry of it
        /// is committed. For item-level loops it then requests a translation when the item ID
        /// changes and copies the translated fields. Finally it applies loop defaults and evaluates
        /// counter tokens.
        /// </summary>
        protected void FillLoop(int iLoopID)
        {
            try
            {
                string sCalcResult;

                // The item ID is read only when the item loop is at the level of this loop.
                // Clearing it skips the translation block below.
                if (!_loopMgr.CheckLoopLevel(oiItemLoopID, iLoopID))
                {
                    osThisItemID = "";
                }
                else
                {
                    //obtain itemID for item translation
                    try
                    {
                        osThisItemID = GetStrCalcResults(ItemIDParamIndex).Trim();
                    }
                    catch (FormatMapperException ex)
                    {
                        throw new FormatMapperException($"{"FillLoop"}, {"ItemTranslation"}: {ex.Message}", ex);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatMapperException($"{"FillLoop"}, {"ItemTranslation"}: {ex.Message}");
                    }
                    if (LinkMapper != null)
                    {
                        try
                        {
                            // Keeps the linked mapper's occurrence index the same as this
                            // mapper's. Any exception from the linked mapper is discarded so that
                            // filling goes on.
                            LinkMapper.LoopIndex[iLoopID] = Mapper.LoopIndex[iLoopID];
                        }
                        catch { }
                    }

                }

                bool newLoopAdded = false;
                for (int x = 0; x < Values.Count; x++)
                {
                    if (_loopMgr.CheckLoopLevel(Values[x].Level, iLoopID))
                    {
                        ITokenTableEntry oMapToken = Mapper.FindToken(Values[x].ID);
                        if (oMapToken != null)
                        {
                            int i = Values[x].ParamIndex;

                            try
                            {
                                sCalcResult = GetStrCalcResults(i);
                            }
                            catch (FormatMapperException ex)
                            {
                                throw new FormatMapperException($"{"FillLoop"}, Token {Values[x].ID}, CalcStr {Values[x].CalcStr}: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException($"{"FillLoop"}, Token {Values[x].ID}, CalcStr {Values[x].CalcStr}: {ex.Message}");
                            }

                            // An empty result writes nothing. If the token's loop already holds
                            // entries, it is committed, and when that loop is iLoopID this still
                            // counts as having handled the loop.
                            if (sCalcResult.Length > 0)
                            {
                                Mapper.Value[Values[x].ID] = sCalcResult;
                                if (oMapToken.LoopTable.Id == iLoopID)
                                {
                                    newLoopAdded = true;
                                }
                            }
                            else if (Mapper.LoopCount[oMapToken.LoopTable.Id] > 0)
                            {
                                Mapper.CommitLoop(oMapToken.LoopTable.Id);
                                if (oMapToken.LoopTable.Id == iLoopID)
                                {
                                    newLoopAdded = true;
                                }
                            }
                            
                        }
                    }
                }

                // Runs when no value was written to, or committed for, iLoopID itself.
                if (!newLoopAdded)
                {
                    //if file loop added by mapper and no actual values were added to the map loops, make sure no empty loops are created
                    ILoopTableEntry oMapLoop = this.Mapper.FindLoop(iLoopID);
                    if (oMapLoop != null && this.Mapper.LoopCount[oMapLoop.Id] > 0)
                    {
                        this.Mapper.CommitLoop(oMapLoop.Id);
                    }
                }

                if (osThisItemID.Length > 0)
                {
                    // Translation is requested only when the item ID differs from the previous
                    // call's ID. Consecutive fills for the same item reuse the FieldList from the
                    // earlier response.
                    if (osThisItemID != osLastItemID)
                    {
                        //need to add the itemid to the mapper so we know what the ID of the item is
                        //used for the ItemTranslation to match up
                        if (Mapper.ItemTranslationID > 0)
                        {
                            // When the mapper has an item translation token, the untranslated item
                            // ID is stored there before the request is raised.
                            Mapper.Value[Mapper.ItemTranslationID] = osThisItemID;
                        }

                        FormatMapperEventArgs e = new FormatMapperEventArgs(string.Format(MAPPER_EVENT_ITEM_PARAMS, "ItemTranslation", TcXml.SerializeElement(osThisItemID)));

                        RequestItemTranslation(e);

                        osLastItemID = osThisItemID;
                    }

                    for (int x = 0; x < FieldList.Count; x++)
                    {
                        // Skips key 0 (the ItemTranslation entry) and empty values. Only tokens
                        // that the Mapper places in this loop are copied.
                        if (FieldList.Keys[x] > 0 && FieldList.Values[x].Length > 0 && Mapper.IsTokenInLoop(FieldList.Keys[x], iLoopID, true))
                        {
                            ITokenTableEntry oMapToken = Mapper.FindToken(FieldList.Keys[x]);
                            // A field is written only when its token's loop has a current
                            // occurrence, meaning a LoopIndex of 0 or more.
                            if (oMapToken != null && Mapper.LoopIndex[oMapToken.LoopTable.Id] >= 0)
                            {
                                Mapper.Value[FieldList.Keys[x]] = FieldList.Values[x];
                            }
                        }
                    }
                    // Cleared so that the next call starts with no item ID unless the item loop
                    // level applies again.
                    osThisItemID = "";

                }

                //set the defaults
                Mapper.SetLoopDefaults(iLoopID.ToString());

                //set the counter values for loops
                if (Mapper.HasCounters)
                {
                    // Visits this loop and then each ancestor through ParentTable, calling
                    // GetValue on every counter token. The returned value is not used here.
                    for (ILoopTableEntry currLoop = Mapper.FindLoop(iLoopID); currLoop != null; currLoop = currLoop.ParentTable)
                    {
                        foreach (ITokenTableEntry currToken in currLoop.Tokens)
                        {
                            if (currToken.IsCounter)
                            {
                                Mapper.GetValue(currToken.Id);
                            }
                        }
                    }
                }
            }
            catch (FormatMapperException)
            {
                // Exceptions already carrying context pass through unchanged. Other exceptions are
                // wrapped with the method name, and only their message is kept.
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException($"{"FillLoop"}: {ex.Message}");
            }
        }
        #endregion
        /// <summary>
        /// Order of work for one row loop. First a ConvertItem call with no populate flags only
        /// decides removal. If the item is kept, the mapper loop is opened (unless nested
        /// processing is on or MapLoopId is 0 or -99999), loop-level convert values are written,
        /// FillLoop runs, and then subloop convert values are placed. If the item is removed, only
        /// loop-level convert values are written and FillLoop does not run. ConvertItem conditions
        /// and calculations are evaluated again on each call.
        /// </summary>
        internal void FillValuesAndConversionItems(Format oFormat, int RowLoopId, int MapLoopId)
        {

            if (!ConvertItem(oFormat, RowLoopId, false, false))
            {
                if (!oFormat.bProcessNestedLoops)
                {
                    if (MapLoopId != 0 && MapLoopId != -99999)
                    {
                        this.ProcessMapperLoop(oFormat, MapLoopId);
                    }
                }

                ConvertItem(oFormat, RowLoopId, true, false);
                FillLoop(RowLoopId);

                ConvertItem(oFormat, RowLoopId, false, true);
            }
            else
            {
                ConvertItem(oFormat, RowLoopId, true, false);
            }
            
        }

        #region UpdateValuesAndConversionItems

        /// <summary>
        /// Chooses the key token and how values are written. When RowIDToken and RowIDCol are both
        /// set, the row ID is the key; otherwise the document ID is. Its cell is read from the
        /// current column-based row, or from the file row last seen for the key's format row.
        /// Header update applies when the token is unknown, in the root loop, or not at row level.
        /// Tracking mode applies when UpdateSingleOrderRowTrackingNumbers agrees. Row update
        /// applies for column-based formats or a matching level; otherwise the result is false.
        /// </summary>
        internal bool UpdateValuesAndConversionItems(Format oFormat, int RowLoopId, int MapLoopId)
        {
            //  ************************************
            //treat docid and rowid the same, get  doctoken and rowtoken
            //  ************************************
            string sDocID = string.Empty;


            ITokenTableEntry oDocIDToken;
            int iDocIDToken;
            int iDocLevel;
            bool bDocIDAtRowLevel;

            if (RowIDToken > 0 && RowIDCol > -1)
            {
                oDocIDToken = Mapper.FindToken(RowIDToken);

                if (this.FormatType == FormatType.ColumnBased)
                {
                    // For column-based formats, RowIDCol is used directly as the cell index,
                    // without going through FileColIndex.
                    sDocID = this.Owner.oFile[this.Columns.CurrentFileRow].CellValue[RowIDCol];
                }
                else
                {
                    int iFileRow = this.Rows[RowIDRow].CurrentFileRow;
                    // If the format row has not been seen in this transaction (negative file row),
                    // sDocID stays empty.
                    if (iFileRow >= 0)
                    {
                        sDocID = this.Owner.oFile[iFileRow].CellValue[RowIDCol];
                    }
                }

                iDocIDToken = RowIDToken;
                iDocLevel = RowIDLevel;
                bDocIDAtRowLevel = true;

            }
            else
            {
                oDocIDToken = Mapper.FindToken(DocIDToken);

                if (this.FormatType == FormatType.ColumnBased)
                {
                    sDocID = this.Owner.oFile[this.Columns.CurrentFileRow].CellValue[DocIDCol];
                }
                else
                {
                    int iFileRow = this.Rows[DocIDRow].CurrentFileRow;
                    if (iFileRow >= 0)
                    {
                        sDocID = this.Owner.oFile[iFileRow].CellValue[DocIDCol];
                    }
                }

                iDocIDToken = DocIDToken;
                iDocLevel = DocIDLevel;

                // The document ID is also handled at row level when a row ID token exists but has
                // no column of its own.
                if (RowIDToken > 0 && RowIDCol == -1)
                    bDocIDAtRowLevel = true;
                else
                    bDocIDAtRowLevel = false;
            }

            
            if (oDocIDToken != null)
            {
                //2000	PO_NUMBER
                //2279	UI_TRACKING_NUMBER
                //if PO number is rowID and tracking number has its own loop, that means they were terminated by the beginning of a single
                //format row

                //if doctoken is not in a subloop at row level, update by header, else by row
                if (oDocIDToken.LoopTable.Id <= 0 || !bDocIDAtRowLevel)
                {
                    // Keys in the root loop (Id 0 or below) or keys not at row level update by
                    // header, without tracking mode.
                    return UpdateByHeader(RowLoopId, oDocIDToken, false);
                }
                else
                {
                    //if docid is root loop, NOT tracking and PO (rowID is still the docid part of the token)
                    if (UpdateSingleOrderRowTrackingNumbers(oDocIDToken, iDocIDToken))
                    {
                        return UpdateByHeader(RowLoopId, oDocIDToken, true);
                    }
                    else
                    {
                        if (this.FormatType == FormatType.ColumnBased || _loopMgr.CheckLoopLevel(iDocLevel, RowLoopId))
                        {
                            return UpdateByRow(oDocIDToken, iDocIDToken, sDocID);
                        }
                    }
                } //end of else else
            } //end of if doctoken is nothing
            else
            {
                return UpdateByHeader(RowLoopId, null, false);
            }

            return false;
        }

        /// <summary>
        /// True only when the key token is TOKEN_PO_NUMBER in a non-root loop, and the first
        /// TOKEN_TRACKING_NUMBER value whose token sits in a different non-root loop calculates to
        /// a non-empty string. That first match returns at once. Values whose token is missing or
        /// shares the key's loop are passed over.
        /// </summary>
        private bool UpdateSingleOrderRowTrackingNumbers(ITokenTableEntry tokenDocID, int iRowIDToken)
        {
            if (iRowIDToken == TOKEN_PO_NUMBER && tokenDocID.LoopTable.Id > 0)
            {
                for (int i = 0; i < Values.Count; i++)
                {
                    if (Values[i].ID == TOKEN_TRACKING_NUMBER)
                    {
                        string sRowValue;
                        int iTrackingToken;
                        ITokenTableEntry oToken;

                        iTrackingToken = Values[i].ID;
                        oToken = Mapper.FindToken(iTrackingToken);
                        if (oToken != null && oToken.LoopTable.Id != tokenDocID.LoopTable.Id && oToken.LoopTable.Id > 0)
                        {
                            try
                            {
                                sRowValue = GetStrCalcResults(Values[i].ParamIndex);
                            }
                            catch (FormatMapperException ex)
                            {

                                throw new FormatMapperException($"{"UpdateSingleOrderRowTrackingNumbers"}, Token {Values[i].ID}, CalcStr {Values[i].CalcStr}: {ex.Message}", ex);
                            }
                            catch (Exception ex)
                            {

                                throw new FormatMapperException($"{"UpdateSingleOrderRowTrackingNumbers"}, Token {Values[i].ID}, CalcStr {Values[i].CalcStr}: {ex.Message}");
                            }
                            return sRowValue.Length > 0;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes every value at the row loop's level whose calculation is non-empty, and returns
        /// true if any was. When a key token is given, RowIDToken is set, and the value's token
        /// lives in another loop, a new occurrence of that loop is opened; in tracking mode this
        /// happens only for TOKEN_TRACKING_NUMBER. Before the first such loop is opened, existing
        /// traced occurrences of it are deleted, highest index first. Once a loop has been opened,
        /// its defaults are applied again after each later value.
        /// </summary>
        private bool UpdateByHeader(int RowLoopId, ITokenTableEntry tokenDocID, bool bTrackingLoop)
        {
            string sRowValue;
            bool bReturn = false;
            int iLoopID = -1;

            for (int x = 0; x < Values.Count; x++)
            {
                if (_loopMgr.CheckLoopLevel(Values[x].Level, RowLoopId))
                {
                    try
                    {
                        sRowValue = GetStrCalcResults(Values[x].ParamIndex);
                    }
                    catch (FormatMapperException ex)
                    {

                        throw new FormatMapperException($"{"UpdateByheader"}, Token {Values[x].ID}, CalcStr {Values[x].CalcStr}: {ex.Message}", ex);
                    }
                    catch (Exception ex)
                    {

                        throw new FormatMapperException($"{"UpdateByheader"}, Token {Values[x].ID}, CalcStr {Values[x].CalcStr}: {ex.Message}");
                    }

                    if (sRowValue.Length > 0)
                    {
                        ITokenTableEntry oMapToken = Mapper.FindToken(Values[x].ID);
                        if (oMapToken != null )
                        {
                            //loop count will be > 0 if being used as a header token and in a loop & would get it populated here at least twice
                            if (tokenDocID != null && RowIDToken > 0 && oMapToken.LoopTable.Id != tokenDocID.LoopTable.Id)
                            {
                                // In tracking mode only the tracking token opens a loop. Outside
                                // tracking mode, every value in another loop does.
                                if ((bTrackingLoop && oMapToken.Id == TOKEN_TRACKING_NUMBER) || !bTrackingLoop)
                                {
                                    //set up loop so all higher loops are correct in order to know if counter needs used
                                    if (!_bShipLoopCreated)
                                    {
                                        Mapper.LoopTraceSet(oMapToken.LoopTable.Id);
                                        int count = Mapper.LoopTraceCount;
                                        if (count > 0)
                                        {
                                            for (int c = count - 1; c >= 0; c--)
                                            {
                                                Mapper.DeleteLoop(oMapToken.LoopTable.Id, c);
                                            }
                                        }
                                        Mapper.LoopTraceFinish();
                                    }

                                    Mapper.AddLoop(oMapToken.LoopTable.Id);
                                    iLoopID = oMapToken.LoopTable.Id;
                                    _bShipLoopCreated = true;

                                }

                            }
                            Mapper.Value[Values[x].ID] = sRowValue;
                        }
                        bReturn = true;
                    }
                }

                // This check is inside the values loop, so defaults for the opened loop are
                // applied after each later value, not once at the end.
                if (bReturn && iLoopID != -1)
                {
                    //set the defaults
                    Mapper.SetLoopDefaults(iLoopID.ToString());
                }
            }
            return bReturn;
        }

        /// <summary>
        /// Places a trace on the key token's loop using the key token and value, then steps through
        /// it until LoopTraceEof. At each step every Value is calculated with no level filter,
        /// non-empty results are written, and that loop's defaults are applied if anything was
        /// written. The trace is finished afterwards. Returns true if any step wrote a value.
        /// </summary>
        private bool UpdateByRow(ITokenTableEntry tokenDocID, int iRowIDToken, string sRowValue)
        {
            bool bReturn = false;

            //tell the mapper the loop is at 0 starting index
            Mapper.LoopTraceSet(tokenDocID.LoopTable.Id, iRowIDToken, sRowValue);

            while (!Mapper.LoopTraceEof())
            {
                string sMapValue;
                bool bUpdateDefaultTokens = false;
                for (int x = 0; x < Values.Count; x++)
                {
                    try
                    {
                        sMapValue = GetStrCalcResults(Values[x].ParamIndex);
                    }
                    catch (FormatMapperException ex)
                    {

                        throw new FormatMapperException($"{"UpdateByRow"}, Token {Values[x].ID}, CalcStr {Values[x].CalcStr}: {ex.Message}", ex);
                    }
                    catch (Exception ex)
                    {

                        throw new FormatMapperException($"{"UpdateByRow"}, Token {Values[x].ID}, CalcStr {Values[x].CalcStr}: {ex.Message}");
                    }

                    if (sMapValue.Length > 0)
                    {
                        Mapper.Value[Values[x].ID] = sMapValue;
                        bReturn = true;
                        bUpdateDefaultTokens = true;
                    }
                }

                if (bUpdateDefaultTokens)
                {
                    //set the defaults
                    Mapper.SetLoopDefaults(tokenDocID.LoopTable.Id.ToString());
                }
                
                Mapper.LoopTraceNext();
            }

            Mapper.LoopTraceFinish();
            return bReturn;
        }

        #endregion

        #endregion
        #region Add/Process Methods (AltDocs, Addresses, FileSplit)


        /// <summary>
        /// Decides from the column count of row 0 whether the current file is the header file or
        /// the item file, and reads the key from the first data row. It then asks the handler for
        /// candidate file names until one exists, differs from the current file, has the other
        /// file's column count, and contains the key in its ID column. On a match it records both
        /// names and merges the files. If neither column count matches, the key stays empty and no
        /// candidate can match.
        /// </summary>
        protected void FindAndCombineSecondFile(int iCurrentRow)
        {
            //* *************************************
            //for a sales format:
            //   |find the first ID in file1
            //   |Event message to controller: Request second document with first ID 
            // if controller responds with something useful
            //     check file 2, if it has the ID, then 
            //         update oFile
            //   | else if it is the right file type, but it does not have the ID
            //          keep file as is
            //* ****************************************/
            bool found;
            int iFileType;
            string fileName;
            string currentFileName = "";
            string key = "";
            iFileType = 0;
            fileName = this.Owner.oFile.FileName;

            if (this.Owner.oFile[0].Count == HeaderFile_ColCount)
            {
                key = this.Owner.oFile[iCurrentRow].CellValue[HeaderFile_IDCol];
                iFileType = 1;
            }
            else if (this.Owner.oFile[0].Count == ItemFile_ColCount)
            {
                // The item file's ID cell is ItemFile_IDCol minus HeaderFile_ColCount. For
                // example, 12 and 10 give cell 2. The same offset is used when searching and
                // combining below.
                key = this.Owner.oFile[iCurrentRow].CellValue[ItemFile_IDCol - HeaderFile_ColCount];
                iFileType = 2;
            }
            found = false;
            File compFile = null;
            FormatMapperEventArgs e = new FormatMapperEventArgs();
            RequestSecondFileName(e);
            // RequestSecondFileName clears Response before each raise, so the loop ends when no
            // handler is attached or the handler returns nothing further.
            while (e.Response.Length > 0)
            {
                currentFileName = e.Response;
                if (new FileInfo(currentFileName).Exists && currentFileName != fileName)
                {
                    // Each candidate is read with the current file's type, system type and this
                    // format's field delimiter, so the column counts compare like for like.
                    compFile = new File();
                    compFile.FileType = Owner.oFile.FileType;
                    compFile.SystemType = Owner.oFile.SystemType;
                    compFile.FileName = currentFileName;
                    compFile.FieldDelimiter = FieldDelimiter;
                    compFile.ReadFile();
                    if (iFileType == 1)
                    {
                        if (compFile[0].Count == ItemFile_ColCount)
                        {
                            found = compFile.SearchColumns(ItemFile_IDCol - HeaderFile_ColCount, key, true) >= 0;
                        }
                    }
                    else if (iFileType == 2)
                    {
                        if (compFile[0].Count == HeaderFile_ColCount)
                        {
                            found = compFile.SearchColumns(HeaderFile_IDCol, key, true) >= 0;
                        }
                    }
                }
                if (found)
                {
                    break;
                }
                RequestSecondFileName(e);
            }
            if (found)
            {
                this.Owner.SecondFileName = currentFileName;
                ((ImportFormats)this.Owner).MainFileName = fileName;
                ((ImportFormats)this.Owner).DetailFileName = currentFileName;
                if (iFileType == 1)
                {
                    // When the current file holds headers, the header rows are merged into the
                    // item file, and the item file then becomes Owner.oFile, taking over the
                    // current FormatIndex.
                    compFile.CombineHeaderFile(Owner.oFile, ItemFile_IDCol - HeaderFile_ColCount, HeaderFile_IDCol, this.HeaderIncluded);
                    compFile.FormatIndex = Owner.oFile.FormatIndex;
                    Owner.oFile = null;
                    Owner.oFile = compFile;
                }
                else if (iFileType == 2)
                {
                    // When the current file holds items, the header file is merged into it and the
                    // current file stays in place.
                    Owner.oFile.CombineHeaderFile(compFile, ItemFile_IDCol - HeaderFile_ColCount, HeaderFile_IDCol, this.HeaderIncluded);
                    compFile = null;
                }
            }
        }



        /// <summary>
        /// Opens an occurrence of the given mapper loop through oFormat's loop manager. It is
        /// called before loop-level convert items and FillLoop.
        /// </summary>
        internal void ProcessMapperLoop(Format oFormat, int MapLoopId)
        {
            oFormat._loopMgr.AddLoop(MapLoopId);
        }

        /// <summary>
        /// For each address of oFormat, all ADDR_PARAM_COUNT values are calculated and optionally
        /// converted to lines. For multistore addresses, a RequestAddress XML is built with
        /// whichever of Code, AccountAddrCode and AccountingID are non-empty. The event is raised
        /// only when at least one of them is present. Only values that are still empty are filled
        /// from the response.
        /// </summary>
        internal void ProcessAddresses(Format oFormat)
        {
            int c;
            int v;

            string sThisAccountID;
            string sLastAccountID = "";
            string sLastAddrCode = "";

            StringBuilder oSB = new StringBuilder();

            //for inline replcement of multistore protocol values
            XmlDocument oReplaceValues = new XmlDocument();

            for (c = 0; c < oFormat.Addresses.Count; c++)
            {
                bool bMultiStoreRequired = false;

                // The builder is cleared for each address so requests do not carry over from the
                // previous one.
                oSB.Length = 0;
                
                //first get the values and conversions for each address
                for (v = 0; v < Address.ADDR_PARAM_COUNT; v++)
                {
                    oFormat.Addresses[c].Value[v] = oFormat.GetStrCalcResults(oFormat.Addresses[c].ParamIndex[v]);
                }

                if (oFormat.Addresses[c].ConvertLines)
                {
                    oFormat.Addresses[c].ConvertToLines();
                }


                // get unique address when multistore protocol = Yes.
                if (oFormat.Addresses[c].UseMultiStore)
                {
                    oSB.AppendFormat("<{0} Type=\"{1}\">", "RequestAddress", oFormat.Addresses[c].AddressType);

                    sLastAddrCode = oFormat.Addresses[c].Value[Address.ADDR_CODE];
                    if (!string.IsNullOrEmpty(sLastAddrCode))
                    {
                        bMultiStoreRequired = true;
                        oSB.AppendFormat("<{0}>{1}</{0}>", "Code", TcXml.SerializeElement(sLastAddrCode));
                    }

                    sLastAccountID = oFormat.Addresses[c].Value[Address.ADDR_ACCOUNT_CODE];
                    if (!string.IsNullOrEmpty(sLastAccountID))
                    {
                        bMultiStoreRequired = true;
                        oSB.AppendFormat("<{0}>{1}</{0}>", "AccountAddrCode", TcXml.SerializeElement(sLastAccountID));
                    }

                    // The account ID comes from the format's AccountIDParamIndex calculation,
                    // trimmed, not from the address values.
                    sThisAccountID = oFormat.GetStrCalcResults(oFormat.AccountIDParamIndex).Trim();
                    if (!string.IsNullOrEmpty(sThisAccountID))
                    {
                        bMultiStoreRequired = true;
                        oSB.AppendFormat("<{0}>{1}</{0}>", "AccountingID", TcXml.SerializeElement(sThisAccountID));
                    }

                    oSB.AppendFormat("</{0}>", "RequestAddress");

                    if (bMultiStoreRequired)
                    {
                        FormatMapperEventArgs e = new FormatMapperEventArgs(oSB.ToString());

                        RequestAddress(e);

                        if (e.Response.Length > 0)
                        {
                            // The response must be well-formed XML. Parsing errors are not caught
                            // here.
                            oReplaceValues.InnerXml = e.Response;
                            for (v = 0; v < Address.ADDR_PARAM_COUNT; v++)
                            {
                                if (string.IsNullOrEmpty(oFormat.Addresses[c].Value[v]))
                                {

                                    XmlNode oNode = oReplaceValues.SelectSingleNode(string.Concat("//", oFormat.Addresses.ValueName[v].Replace(" ", "")));

                                    if (oNode != null)
                                    {
                                        TcXml.DeserializeElement(oNode.InnerText);
                                        oFormat.Addresses[c].Value[v] = TcXml.DeserializeElement(oNode.InnerText);
                                    }
                                }
                            }
                        }
                    }
                }

            }
        }


        #endregion

        #region Field Converstion

        /// <summary>
        /// Looks up one field conversion by index; an index outside FieldConversions throws. A
        /// Default entry sends a RequestDefault with the title and table type. Any other entry
        /// sends a RequestLookup that also carries the calculated external value. The handler's
        /// Response is returned as it is.
        /// </summary>
        public override string GetFieldConversion(int iParamIndex)
        {
            string sExtVal;
            string sRequestString;
            FieldConversion oFC = null;

            FormatMapperEventArgs e;

            try
            {
                if (iParamIndex < 0 || iParamIndex >= this.FieldConversions.Count)
                {
                    throw new FormatMapperException("Invalid index, could not locate Field Conversion in BSP", true);
                }
                else
                {
                    oFC = this.FieldConversions[iParamIndex];
                    
                    if (oFC.Default) //set a default lookup
                    {
                        // The title is passed through TcXml.SerializeElement, while TableType is
                        // inserted as it is.
                        sRequestString = string.Format("<{0}><{1}>{2}</{1}><{3}>{4}</{3}></{0}>", "RequestDefault", "DefaultName", TcXml.SerializeElement(oFC.Title), "LookupLevel", oFC.TableType);
                        e = new FormatMapperEventArgs(sRequestString);
                    }
                    else //set a regular lookup
                    {
                        sExtVal = GetStrCalcResults(oFC.ParamIndex);
                        sRequestString = string.Format("<{0}><{1}>{2}</{1}><{3}>{4}</{3}><{5}>{6}</{5}></{0}>", "RequestLookup", "LookupName", TcXml.SerializeElement(oFC.Title), "LookupLevel", oFC.TableType, "ExternalValue", TcXml.SerializeElement(sExtVal));
                        e = new FormatMapperEventArgs(sRequestString);

                    }

                    RequestFieldConversion(e);

                    return e.Response;

                }
            }
            catch (FormatMapperParameterException)
            {
                //rethrow these
                throw;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Exceptions not already of a format mapper type are wrapped with the method name,
                // and only their message is kept.
                throw new FormatMapperException($"{"GetFieldConversion"}: {ex.Message}");
            }
        }
        #endregion


        #region Events

        /// <summary>
        /// Raises the address request for ProcessAddresses, if anyone has subscribed. With no
        /// subscriber the event args are left untouched.
        /// </summary>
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
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestSecondFileName;

        /// <summary>
        /// Clears Response before raising, so a name from the previous answer is never returned
        /// again. The candidate loop in FindAndCombineSecondFile depends on this to stop.
        /// </summary>
        protected virtual void RequestSecondFileName(FormatMapperEventArgs e)
        {
            e.Response = "";
            if (OnRequestSecondFileName != null)
                OnRequestSecondFileName(this, e);
        }

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestItemTranslation;
        /// <summary>
        /// With a handler, raises the request and then parses the answer into FieldList. Without
        /// one, FieldList is cleared so that FillLoop copies no stale translated fields.
        /// </summary>
        protected virtual void RequestItemTranslation(FormatMapperEventArgs e)
        {
            if (OnRequestItemTranslation != null)
            {
                OnRequestItemTranslation(this, e);
                ProcessItemTranslation(e);
            }
            else
            {
                FieldList.Clear();
            }
        }


        /// <summary>
        /// Rebuilds FieldList from the translation response. When the document has exactly one
        /// child node, that node's children are read; otherwise the document's own children are
        /// read. Element "T&lt;n&gt;" or "Field_&lt;n&gt;" stores its deserialized text under key
        /// n, and "ItemTranslation" is stored under key 0. For example, T2050 with "abc" gives
        /// {2050: "abc"}.
        /// </summary>
        protected void ProcessItemTranslation(FormatMapperEventArgs e)
        {
            //the xml processing of the conversion can be changed for better speed in C#
            // I couldn't get the exact xpath syntax to work so I just iterated through and found the value

            FieldList.Clear();
            if (e.Response.Length > 0)
            {
                XmlDocument oReturn = new XmlDocument();
                // Malformed XML throws here and is not caught in this method.
                oReturn.InnerXml = e.Response;

                XmlNode oNode;
                if (oReturn.ChildNodes.Count == 1)
                {
                    oNode = oReturn.FirstChild;
                }
                else
                {
                    oNode = oReturn;
                }


                foreach (XmlNode node in oNode.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        try
                        {
                            // A name starting with "T" that has a non-numeric rest, or a key
                            // already in the list (SortedList.Add throws), is skipped by the empty
                            // catch. For a duplicate key, the first value is kept.
                            if (node.Name.StartsWith("T"))
                            {
                                FieldList.Add(Convert.ToInt32(node.Name.Substring(1)), TcXml.DeserializeElement(node.InnerText));
                            }
                            else if (node.Name.StartsWith("Field_"))
                            {
                                FieldList.Add(Convert.ToInt32(node.Name.Substring(6)), TcXml.DeserializeElement(node.InnerText));
                            }
                            else if (node.Name == "ItemTranslation")
                            {
                                FieldList.Add(0, TcXml.DeserializeElement(node.InnerText));
                            }
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }
        #endregion
    }
}
