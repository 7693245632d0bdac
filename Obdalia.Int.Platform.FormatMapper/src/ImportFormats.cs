/*
 * Splits incoming import data into transactions, identifies each transaction's format and trading
 * partner, and fills a token mapper from it. ParseFrameworkData drives the flow. For each
 * transaction node, or for one raw buffer, it replaces the shared oFile and runs MapFile on every
 * format. For each transaction found it calls GetFormatInfo, asks OnRequestMap for maps, then
 * calls GetTransaction and raises OnSaveTransaction. Results are counted per partner into an XML
 * status document. Every step shares oFile's TransIndex, FormatIndex and transaction row range, so
 * oFile must be loaded (MainData or ParseFrameworkData) before GetFormatInfo,
 * GetShippingFormatInfo or GetTransaction run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Pub.Formats;
using Obdalia.Pub.Map;
using Obdalia.Pub.Utils;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Holds ImportFormat entries, adds import-only event routing, and holds the per-transaction
    /// lookups that decide which format, partner and document ID apply to each transaction in
    /// oFile.
    /// </summary>
    public class ImportFormats : Formats
    {
        #region Declarations

        protected int oiNumTrans;
        public string ForceTrans;

        #endregion

        #region Constructors

        public ImportFormats()
        {
        }

        public ImportFormats( TcFrameworkInterface Owner )
            :
            base(Owner)
        {
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// The getter returns the raw input buffer of the current file.
        /// </summary>
        public string MainData
        {
            get { return oFile.BufferIn; }
            set
            {
                // Each assignment builds a new File, so TransIndex, FormatIndex and transaction
                // splits from earlier data are discarded and MapFile has to run again. SystemType
                // is copied before the buffer is assigned.
                oFile = new File();
                oFile.SystemType = SystemType;
                oFile.BufferIn = value;
            }
        }
        #endregion

        #region Public Method

        /// <summary>
        /// The FormatType argument is not used: every format added here is an ImportFormat owned by
        /// this collection and appended at the end.
        /// </summary>
        public override Format Add( string FormatType )
		{
			ImportFormat oFmt = new ImportFormat(this);
			oFormats.Add(oFmt);
			return oFmt;
		}

        /// <summary>
        /// Returns the first format whose TPName matches sTPName and whose FormatName matches that
        /// of the entry at iTransIndex, comparing both in upper case. With no match, iTransIndex is
        /// returned unchanged. Example: entry 0 is "ORDERS" with an empty TPName and entry 3 is
        /// "Orders" with TPName "TP1"; called with ("tp1", 0) the method returns 3.
        /// </summary>
        protected int GetTPFormatIndex( string sTPName, int iTransIndex )
        {
			int I;
            string sFormat = this[iTransIndex].FormatName.ToUpper();
			for(I = 0;I < Count; I++)
			{
                if (((ImportFormat) this[I]).TPName.ToUpper() == sTPName.ToUpper()
                    && sFormat == this[I].FormatName.ToUpper())
				{
					return I;
				}
			}
			return iTransIndex;
        }

        /// <summary>
        /// Reads the document ID and the store number of transaction iIndex. Both out strings start
        /// empty, and a value is read only when its row can be located.
        /// </summary>
        public void GetShippingFormatInfo(int iIndex, ref string sFormatName, ref string sDocIDValue, ref string sStoreNumValue)
        {
			int iDataRow	= 0;

			// TransIndex is assigned first, so the FormatIndex and TranStartRow read below refer
			// to transaction iIndex.
			oFile.TransIndex	=	iIndex;
			int FormatIndex		=	oFile.FormatIndex;
            ImportFormat oFmt	= (ImportFormat) this[FormatIndex];
            sFormatName = oFmt.FormatName;
            oFmt.SetTransactionIndex(iIndex);

            sDocIDValue = string.Empty;
            sStoreNumValue = string.Empty;
				// Row-based formats keep the ID on the transaction's first file row. Other formats
				// look up the file row recorded in the format row's CurrentFileRow, which
				// GetFormatInfo's mapping loop assigns; a negative value means no file row was
				// matched and the ID stays empty.
				if(oFmt.FormatType == FormatType.RowBased)
				{
					sDocIDValue	= oFile[oFile.TranStartRow].CellValue[oFmt.DocIDCol];
				}
				else
				{
					iDataRow	= oFmt.Rows[oFmt.DocIDRow].CurrentFileRow;
					if(iDataRow >= 0)
					{
						sDocIDValue = oFile[iDataRow].CellValue[oFmt.DocIDCol];
					}
				}
				// The row ID column counts as the store number only when its token type is RowID.
				if(oFmt.RowIDCol > - 1 && oFmt.RowIDToken == RowTokenTypes.RowID)
				{
					if(oFmt.FormatType == FormatType.RowBased)
					{
						sStoreNumValue	= oFile[oFile.TranStartRow].CellValue[oFmt.RowIDCol];
					}
					else
					{
						iDataRow	= oFmt.Rows[oFmt.RowIDRow].CurrentFileRow;
						if(iDataRow >= 0)
						{
							sStoreNumValue = oFile[iDataRow].CellValue[oFmt.RowIDCol];
						}
					}
				}
				// The store ID column is checked last, so when both columns are configured its
				// value replaces the one read from the row ID column.
				if(oFmt.StoreIDCol > - 1)
				{
					if(oFmt.FormatType == FormatType.RowBased)
					{
						sStoreNumValue	= oFile[oFile.TranStartRow].CellValue[oFmt.StoreIDCol];
					}
					else
					{
					iDataRow	= oFmt.Rows[oFmt.StoreIDRow].CurrentFileRow;
					if(iDataRow >= 0)
					{
						sStoreNumValue = oFile[iDataRow].CellValue[oFmt.StoreIDCol];
						}
					}
				}
		}

        /// <summary>
        /// Convenience overload that drops the transaction type.
        /// </summary>
        public void GetFormatInfo(int iIndex, ref string PartnerName, ref string FormatName)
		{
            string sTransactionType = string.Empty;

            GetFormatInfo(iIndex, ref PartnerName, ref FormatName, ref sTransactionType);
        }

        /// <summary>
        /// Convenience overload that drops the consolidation key.
        /// </summary>
        public void GetFormatInfo(int iIndex, ref string PartnerName, ref string FormatName, ref string TransactionType)
        {
            string sConsolidationKey = string.Empty;

            GetFormatInfo(iIndex, ref PartnerName, ref FormatName, ref TransactionType, ref sConsolidationKey);
        }

        /// <summary>
        /// Resolves the format and trading partner for transaction iIndex. It can switch to a
        /// better-matching format, records which file row each format row matched, evaluates the
        /// format's calculated IDs, and asks OnRequestTradingPartner for the partner name. It
        /// throws when the transaction cannot be mapped to a format or no partner name comes back.
        /// </summary>
        public void GetFormatInfo(int iIndex, ref string PartnerName, ref string FormatName, ref string TransactionType, ref string ConsolidationKey)
        {
            // Initialize all variables that are used later
            PartnerName = string.Empty;
            // Cleared up front so a failure below leaves no document ID from the previous
            // transaction.
            IntegratedDocID = string.Empty;

			oFile.TransIndex = iIndex;
			int FormatIndex	= oFile.FormatIndex;
			ImportFormat oFmt			= (ImportFormat)this[FormatIndex];
			FormatName		= oFmt.FormatName;

            if (oFmt.Rows.Count > 0) // ColumnBased with HeaderIncluded or RowBased
            {
                // A non-negative FormatIdentifierRow points at the file row that identifies the
                // format.
                if (oFmt.FormatIdentifierRow >= 0) // ColumnBased with HeaderIncluded
                {
                    Row Row = oFile[oFmt.FormatIdentifierRow];

                    // When the identifier row is not a loop row, the loop rows before it are
                    // counted and subtracted from the start row passed to FindFormat. Example:
                    // TranStartRow 10 with two loop rows among file rows 0 to
                    // FormatIdentifierRow-1 gives FindFormat(8).
                    if (oFmt.Rows[Row.FormatRowIndex].RowType != RowTypes.Loop)
                    {
                        // Count the number of Data Rows
                        int iLoopRowCount = 0;
                        for (int iRow = 0;iRow < oFmt.FormatIdentifierRow;iRow++)
                        {
                            Row = oFile[iRow];
                            if (oFmt.Rows[oFile[iRow].FormatRowIndex].RowType == RowTypes.Loop)
                            {
                                iLoopRowCount++;
                            }
                        }

                        // find the Import Format
                        int iResult = FindFormat(oFile.TranStartRow - iLoopRowCount);
                        // switch the Import Format if needed
                        if (iResult != oFile.FormatIndex)
                        {
                            // After a format switch, the new format re-splits the file with
                            // MapFile, and TransIndex is assigned again so oFile's row range
                            // follows that split.
                            oFile.FormatIndex = iResult;
                            FormatIndex = oFile.FormatIndex;
                            oFmt = (ImportFormat)this[FormatIndex];
                            FormatName = oFmt.FormatName;
                            oFmt.MapFile();
                            oFile.TransIndex = iIndex;
                        }
                    }
                }

                // map the Format row to the file row
                int iStart = oFile.TranStartRow;
                int iEnd = oFile.TranEndRow;
                int iLastFormatRowIndex = 0;
                // Walks the transaction's rows and records, in each format row's CurrentFileRow,
                // the file row that matched it. Recording continues only while format row indexes
                // strictly increase. Example: rows 5 to 8 carry format indexes 0 (start of
                // transaction), 1, 2, 1, giving row 1 → 6 and row 2 → 7. At row 8 the index drops
                // back, iLastFormatRowIndex becomes -1 and later rows are not recorded.
                for (int iPass = iStart;iPass <= iEnd;iPass++)
                {
                    Row Row = oFile[iPass];

                    if (Row.FormatRowIndex >= 0)
                    {
                        if (iLastFormatRowIndex >= 0 && oFmt.Rows[Row.FormatRowIndex].RowType != RowTypes.StartOfTransaction)
                        {
                            if (Row.FormatRowIndex > iLastFormatRowIndex)
                            {
                                oFmt.Rows[Row.FormatRowIndex].CurrentFileRow = iPass;
                                iLastFormatRowIndex = Row.FormatRowIndex;
                            }
                            else
                            {
                                iLastFormatRowIndex = -1;
                            }
                        }

                        // Start and end of transaction rows are recorded on every pass, even after
                        // tracking of the other rows has stopped.
                        if (oFmt.Rows[Row.FormatRowIndex].RowType == RowTypes.StartOfTransaction || oFmt.Rows[Row.FormatRowIndex].RowType == RowTypes.EndOfTransaction)
                        {
                            oFmt.Rows[Row.FormatRowIndex].CurrentFileRow = iPass;
                        }
                    }
                }
            }
            else // ColumnBased with Header not Included
            {
                // Without format rows, the format is picked from the transaction's first row
                // alone.
                try
				{
					// find the Import Format
					int iResult = FindFormat(oFile.TranStartRow);
					// switch the Import Format if needed
					if(iResult != oFile.FormatIndex)
					{
						oFile.FormatIndex = iResult;
						FormatIndex = oFile.FormatIndex;
						oFmt = (ImportFormat)this[FormatIndex];
						FormatName = oFmt.FormatName;
						oFmt.MapFile();
                        oFile.TransIndex = iIndex;
					}
				}
				catch(FormatMapperException Ex)
				{
                    // Check to see if this was a Short transaction. It is possible that we are at a detail level,
                    // the format is based on a header that has been excluded.
                    if ((Ex.Message != "Data file could not be mapped to an Import format")
                        || (oFmt.FormatType != FormatType.ColumnBased)
                        || !oFmt.HeaderIncluded)
                    {
                        throw new FormatMapperException("Data file could not be mapped to an Import format", true);
                    }
                }
            }

            // The transaction index is set before the calculated parameters are read, so their
            // results come from this transaction.
            SetTransactionIndex(iIndex);
            string sAccountID = oFmt.GetStrCalcResults(oFmt.AccountIDParamIndex).Trim();
            string sCompanyName = oFmt.GetStrCalcResults(oFmt.CompanyIDParamIndex).Trim();
            string sInternalCompanyID = oFmt.GetStrCalcResults(oFmt.InternalCompanyIDParamIndex).Trim();
            IntegratedDocID = oFmt.GetStrCalcResults(oFmt.IntegratedTxnIDParamIndex).Trim();
            ConsolidationKey = oFmt.GetStrCalcResults(oFmt.ConsolidationKeyParamIndex).Trim();

            // Builds the partner lookup request. AccountingID is always present, while CompanyName
            // and InternalCompanyID are added only when non-empty, e.g.
            // <RequestTradingPartner><AccountingID>123</AccountingID></RequestTradingPartner>.
            var oRequestTradingPartner = new XElement("RequestTradingPartner");
            oRequestTradingPartner.Add(new XElement("AccountingID", sAccountID));
            if (!string.IsNullOrEmpty(sCompanyName))
            {
                oRequestTradingPartner.Add(new XElement("CompanyName", sCompanyName));
            }
            if (!string.IsNullOrEmpty(sInternalCompanyID))
            {
                oRequestTradingPartner.Add(new XElement("InternalCompanyID", sInternalCompanyID));
            }

            var xeRequestTradingPartner = new XDocument(oRequestTradingPartner);

            FormatMapperEventArgs e = new FormatMapperEventArgs(xeRequestTradingPartner.ToString());

            RequestTradingPartner(e);
            // The partner name is whatever the handler put in Response; a null or empty value ends
            // the call with the exception below.
            PartnerName = e.Response;

            if (string.IsNullOrEmpty(PartnerName))
            {
                throw new FormatMapperException(
                    string.Format(
                        "Trading Partner is not defined.  Accounting ID: {0}",
                        sAccountID),
                    true);
            }

            // Assigned only after a partner was found, so on failure the caller's TransactionType
            // stays unchanged.
            TransactionType = oFmt.GetStrCalcResults(oFmt.TransTypeIDParamIndex).Trim();
		}

        /// <summary>
        /// Fills Mapper with transaction iIndex. It first picks the partner-specific variant of the
        /// current format, then applies the alternate-document rules, which may redirect to another
        /// format or skip the transaction. bSkipCreation set to true fills a transaction already
        /// open in Mapper instead of creating one.
        /// </summary>
        public void GetTransaction( int iIndex, ITokenMapper Mapper, string PartnerName, string EDFPrefix, string sTransactionName, string sVersion, bool bSkipCreation = false)
        {
			ImportFormat oFmt	=	null;

			try
			{
                IntegratedDocID = string.Empty;

				int iFormatIndex	= oFile.FormatIndex;
                iFormatIndex		= GetTPFormatIndex(EDFPrefix, iFormatIndex);
				oFmt				= (ImportFormat) this[iFormatIndex];
                // The column cursor is placed on the transaction's first row before any
                // alternate-document condition is evaluated.
                oFmt.Columns.CurrentFileRow = oFile.TranStartRow;
                oFmt.LinkMapper		= null;

				int iNumAlt			= oFmt.AltDocs.Count;
				// Alternate rules are tried in order and only the first rule whose two conditions
				// both hold applies. A negative target index means the transaction is skipped.
				for(int iPass = 0; iPass < iNumAlt; iPass++)
				{
					if(oFmt.GetLogicResult(oFmt.AltDocs[iPass].Cond1) && oFmt.GetLogicResult(oFmt.AltDocs[iPass].Cond2))
					{
						if(oFmt.AltDocs[iPass].FormatIndex < 0)
						{
							oFmt = null;
							break;
						}
						oFmt = (ImportFormat) this[oFmt.AltDocs[iPass].FormatIndex];
						break;
					}
				}

				if(oFmt == null)
				{
					// The message uses a one-based number, so iIndex 0 reports "Transaction # 1
					// Skipped".
					throw new FormatMapperException(string.Format("Transaction # {0} Skipped",iIndex + 1), true);
				}

                // The iterator calls back into the chosen format for values, conversions,
                // addresses, item conversion and mapper loops.
                var oFormatMapperDataItterator = new FormatMapperDataItterator(oFmt);
                oFormatMapperDataItterator.OnFillValuesAndConversionItems += oFmt.FillValuesAndConversionItems;
                oFormatMapperDataItterator.OnUpdateValuesAndConversionItems += oFmt.UpdateValuesAndConversionItems;
                oFormatMapperDataItterator.OnProcessAddresses += oFmt.ProcessAddresses;
                oFormatMapperDataItterator.OnConvertItem += oFmt.ConvertItem;
                oFormatMapperDataItterator.OnProcessMapperLoop += oFmt.ProcessMapperLoop;

                if (!bSkipCreation)
                {
                    try
                    {
                        // Any exception from creating the transaction is replaced by a
                        // FormatMapperException naming the transaction and the partner.
                        Mapper.CreateTransaction(PartnerName, sTransactionName, sVersion);
                    }
                    catch
                    {
                        throw new FormatMapperException(string.Format("Mapper file could not be created for {0} from {1}", sTransactionName, PartnerName), true);
                    }
                }

                oFormatMapperDataItterator.GetTransaction(iIndex, Mapper);
				Mapper.SetImportDefaults( "Import" );
				Mapper.SetCreationDefaults( "Import" );

                // Read from the format finally used, which may be an alternate one.
                IntegratedDocID = oFmt.GetStrCalcResults(oFmt.IntegratedTxnIDParamIndex).Trim();
			}
			finally
			{
				// Runs even when an exception is thrown. The format checked here may be the
				// alternate one; the first format's LinkMapper was already cleared before the
				// swap.
				if(oFmt != null)
				{
                    oFmt.LinkMapper = null;
				}
			}
		}

        /// <summary>
        /// Re-runs the value pass on transaction iIndex with the current format. Unlike
        /// GetTransaction, it applies no partner-specific lookup, no alternate rules and no
        /// mapper-loop handler. The import defaults are applied only when the update reports
        /// success, and that status is returned.
        /// </summary>
        public bool UpdateShippingData(int iIndex, ITokenMapper Mapper)
        {
            bool bStatus = false;
            ImportFormat oFmt = null;

            try
            {
                oFmt = (ImportFormat)this[oFile.FormatIndex];
                oFmt.Columns.CurrentFileRow = oFile.TranStartRow;
                oFmt.LinkMapper = null;

                var oFormatMapperDataItterator = new FormatMapperDataItterator(oFmt);
                oFormatMapperDataItterator.OnFillValuesAndConversionItems += oFmt.FillValuesAndConversionItems;
                oFormatMapperDataItterator.OnUpdateValuesAndConversionItems += oFmt.UpdateValuesAndConversionItems;
                oFormatMapperDataItterator.OnProcessAddresses += oFmt.ProcessAddresses;
                oFormatMapperDataItterator.OnConvertItem += oFmt.ConvertItem;

                bStatus = oFormatMapperDataItterator.UpdateTransaction(iIndex, Mapper);
                if (bStatus)
                {
                    Mapper.SetImportDefaults("Import");
                    Mapper.SetCreationDefaults("Import");
                }
            }
            finally
            {
                if (oFmt != null)
                {
                    oFmt.LinkMapper = null;
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Refills StrControl with format names keyed by their index in this collection, so
        /// duplicate names do not collide. Names equal to sSkipName (case-sensitive) are left out,
        /// and a null list is ignored.
        /// </summary>
        public void GetFormatNames(string sSkipName, SortedList<int, string> StrControl)
        {
            if (StrControl != null)
            {
                StrControl.Clear();
                for (int iPass = 0; iPass < Count; iPass++)
                {
                    if (this[iPass].FormatName != sSkipName)
                    {
                        StrControl.Add(iPass, this[iPass].FormatName);
                    }
                }
            }
        }
        #endregion

        #region Public Event
        /// <summary>
        /// The first four request events are passed on to the format in AddImportFormatData.
        /// OnRequestTradingPartner and OnSaveTransaction are raised by this class, and
        /// ParseFrameworkData throws if OnRequestMap has no subscriber.
        /// </summary>
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestAddress;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestFieldConversion;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestItemTranslation;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestTradingPartner;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestSecondFileName;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnSaveTransaction;
        public event TokenMapperEventArgs.TokenMapperEvtHandler OnRequestMap;
        #endregion

        #region Protected Method

        /// <summary>
        /// Method for adding Format Data from the config file
        /// </summary>
        /// <param name="paramParser">Params for replacing tags</param>
        /// <returns>Boolean revealing if errors were found</returns>
        public override bool AddSpecificFormatData( ParameterParser paramParser )
        {
            // Only the first ImportFormat node under ImportFormats is read.
            XmlNode ImpFmt = oFormatDoc.SelectSingleNode( "//ImportFormats/ImportFormat" );

            return AddImportFormatData( ImpFmt, paramParser );
        }
        protected bool AddImportFormatData(XmlNode oFormatRoot, ParameterParser paramParser)
        {
            // With no format node nothing is read and true is returned.
            if (oFormatRoot == null)
                return true;

            // The handlers passed on are the subscribers present at this moment. Anyone who
            // subscribes to these events after format data is loaded is not reached by the format.
            var importFormat = ((ImportFormat)oFormat);
            importFormat.OnRequestAddress += OnRequestAddress;
            importFormat.OnRequestFieldConversion += OnRequestFieldConversion;
            importFormat.OnRequestItemTranslation += OnRequestItemTranslation;
            importFormat.OnRequestSecondFileName += OnRequestSecondFileName;
            return ImportFormatMapReader.AddFormatData(this, oFormat, oFormatRoot, paramParser);
        }

        /// <summary>
        /// Method for getting the error or success status of the import transactions
        /// </summary>
        /// <param name="Data">Data node of the transactions to be imported</param>
        /// <returns>Data node with the status of the import transactions</returns>
        public override XmlNode ParseFrameworkData( XmlNode Data )
        {
            // Imports every transaction in Data and returns a ResponseStatus document with
            // per-partner and overall success and failure counts. A missing Mode or "Xml" reads
            // ResponseData/Transaction nodes, and "Raw" decodes Data's text into a single buffer.
            // Any other mode throws before anything is imported.
            var results = new SortedList<string, ImportStatus>();
            var sMapRequest = new StringBuilder();
            FormatMapperEventArgs oSaveTransArgs;
            TokenMapperEventArgs oMapStatus;

            MemoryStream memStr = new MemoryStream();
            XmlTextWriter responseWriter = new XmlTextWriter( memStr, System.Text.Encoding.UTF8 );
            XmlNodeList nTransNodes = null;
            string sTransactionKey = string.Empty;
            XmlNode oNodeMode;
            string sTransID = string.Empty;

            string sConsolidationKey = string.Empty;
            string partner = "";
            string format = "";
            bool bRawTrans = false;
            int iSuccess = 0;
            int iFail = 0;

            oNodeMode = Data.Attributes["Mode"];
            int iNumTrans = 0;

            if (oNodeMode == null || oNodeMode.InnerText == "Xml")
            {
                nTransNodes = Data.SelectNodes(string.Format("{0}/{1}", "ResponseData", "Transaction"));
                iNumTrans = nTransNodes.Count;
            }
            else if (oNodeMode.InnerText == "Raw")
            {
                oFile = new File();
                oFile.BufferOut = Encoding.UTF8.GetBytes(TcXml.DeserializeElement(Data.InnerText));
                bRawTrans = true;
                iNumTrans = 1;
                sTransactionKey = string.Empty;
                sTransID = string.Empty;
            }
            else
            {
                throw new FormatMapperException(string.Format("{0}: Invalid response mode.\nMode=\"{1}\"","ParseFrameworkData()",oNodeMode.InnerText));
            }

            responseWriter.WriteStartElement("ResponseStatus");

            // Each Xml transaction node gets a fresh File. A raw buffer is loaded once, before the
            // loop.
            for(int iTransIndex = 0; iTransIndex < iNumTrans; iTransIndex++)
            {
                if (bRawTrans)
                {
                    sTransactionKey = string.Empty;
                    sTransID = string.Empty;
                    sConsolidationKey = string.Empty;
                }
                else
                {
                    sTransactionKey = nTransNodes[iTransIndex].Attributes["TransactionKey"].InnerText;
                    sTransID = nTransNodes[iTransIndex].Attributes["TransactionID"].InnerText;
                    if (nTransNodes[iTransIndex].Attributes["ConsolidationKey"] != null)
                    {
                        sConsolidationKey = nTransNodes[iTransIndex].Attributes["ConsolidationKey"].InnerText;
                    }
                    else
                    {
                        sConsolidationKey = string.Empty;
                    }
                    oFile = new File();
                    oFile.DataNode = nTransNodes[iTransIndex];
                }

                // Every format splits the current file; MapFile returns how many transactions it
                // found under that format.
                for(int I = 0;I < Count;I++)
                {
					oFile.FormatIndex = I;
                    int iCount = ((ImportFormat) this[I]).MapFile(); // Split the File into Transactions
                    for(int iPass = 0;iPass < iCount;iPass++)
                    {
                        try
                        {
                            GetFormatInfo(iPass, ref partner, ref format);
                        }
                        catch (Exception Ex)
                        {
                            // A transaction whose format or partner cannot be resolved counts only
                            // toward the overall failure total, because no partner is known for
                            // it.
                            Owner.LogActivity("Error", "", Ex.Message, sTransactionKey, sTransID);
                            iFail++;
                            continue;
                        }
						int iMapIndex = 0;
                        // Requests maps with MapIndex 0, 1, 2 and so on until the handler sets
                        // Skip, Cancel or a failed status. This lets one transaction feed several
                        // consolidation maps.
                        while (true)
                        {
                            if (OnRequestMap != null)
                            {
                                // The request looks like
                                // <RequestMap><PartnerName>P</PartnerName><FormatName>F</FormatName><MapIndex>0</MapIndex><ConsolidationKey>K</ConsolidationKey></RequestMap>,
                                // with text values serialized by TcXml.
                                sMapRequest.Length = 0;
                                sMapRequest.AppendFormat("<{0}>", "RequestMap");
                                sMapRequest.AppendFormat("<{0}>{1}</{0}>", "PartnerName", TcXml.SerializeElement(partner));
                                sMapRequest.AppendFormat("<{0}>{1}</{0}>", "FormatName", TcXml.SerializeElement(format));
                                sMapRequest.AppendFormat("<{0}>{1}</{0}>", "MapIndex", iMapIndex);
                                sMapRequest.AppendFormat("<{0}>{1}</{0}>", "ConsolidationKey", TcXml.SerializeElement(sConsolidationKey));
                                sMapRequest.AppendFormat("</{0}>", "RequestMap");

                                oMapStatus = new TokenMapperEventArgs(sMapRequest.ToString());
                                OnRequestMap(TokenMapper, oMapStatus);

                                // Skip ends the map loop without counting anything.
                                if (oMapStatus.Skip)
                                {
                                    // Do not create or update this map
                                    break;
                                }

                                if (oMapStatus.Cancel)
                                {
                                    // Cancel at MapIndex 0 means no map exists at all, so it is
                                    // logged and counted as a failure. Cancel at a later index
                                    // just ends the loop after the maps already processed.
                                    if (iMapIndex == 0)
                                    {
                                        Owner.LogActivity("Error", "", string.Format("Unable to Import transactions for {0}.  Please ensure the Transaction is active, and the Import Document Type is set for the Transaction, in the Transactions section under the Trading Partner screen.", partner), sTransactionKey, sTransID);

                                        if (!results.ContainsKey(partner))
                                        {
                                            results.Add(partner, new ImportStatus());
                                        }

                                        results[partner].Failed++;
                                        iFail++;
                                    }
                                    break;
                                }

                                if (!oMapStatus.Success)
                                {
                                    if (!results.ContainsKey(partner))
                                    {
                                        results.Add(partner, new ImportStatus());
                                    }

                                    results[partner].Failed++;
                                    iFail++;
                                    break;
                                }
                            }
                            else
                            {
                                // A missing OnRequestMap handler stops the whole import, not just
                                // this transaction.
                                throw new FormatMapperException(string.Format("{0}:{1}", "ParseFrameworkData()", "OnRequestMap() has not been defined"));
                            }

                            try
                            {
                                // Uses the token mapper's partner, prefix, transaction name and
                                // version as they stand after the map request. Creation is skipped
                                // when the handler did not ask for a new transaction.
                                GetTransaction(iPass, TokenMapper, TokenMapper.PartnerName, TokenMapper.EDFPrefix, TokenMapper.TransactionName, TokenMapper.EDIVersion, !oMapStatus.Create);
                                
								// Picks the first consolidated transaction whose TransactionKey
								// equals this one. In Raw mode the key is empty, so only a node
								// with an empty key attribute would match.
								XmlNode oMatchingConsNode = Data.SelectNodes("ResponseData/ConsolidatedTransactions/Transaction")
									.Cast<XmlNode>()
									.Where(t => t.Attributes["TransactionKey"] != null && t.Attributes["TransactionKey"].InnerText == sTransactionKey)
									.FirstOrDefault();

								// The save request carries the key, the ID and, when found, a copy
								// of the matching consolidated node.
								var xeSaveTransaction = new XDocument(new XElement("SaveTransaction",
                                    new XElement("TransactionKey", sTransactionKey),
                                    new XElement("TransactionID", sTransID)
									));

								if (oMatchingConsNode != null)
								{
									xeSaveTransaction.Root.Add(XElement.Parse(oMatchingConsNode.OuterXml));
								}

								oSaveTransArgs = new FormatMapperEventArgs(xeSaveTransaction.ToString());
                                this.SaveTransaction(oSaveTransArgs);

                                if (!results.ContainsKey(partner))
                                {
                                    results.Add(partner, new ImportStatus());
                                }

                                // The save handler's Success flag decides whether this pass counts
                                // as imported or failed for the partner and for the totals.
                                if (oSaveTransArgs.Success)
                                {
                                    results[partner].Success++;
                                    iSuccess++;
                                }
                                else
                                {
                                    results[partner].Failed++;
                                    iFail++;
                                }
                            }
                            catch (Exception Ex)
                            {
                                // A failure while filling or saving is logged and counted, and the
                                // loop goes on to the next map index instead of stopping.
                                Owner.LogActivity("Error", "", Ex.Message, sTransactionKey, sTransID);
                                if (!results.ContainsKey(partner))
                                {
                                    results.Add(partner, new ImportStatus());
                                }

                                results[partner].Failed++;
                                iFail++;
                            }

                            iMapIndex++; // For ConsolidationKey maps, make multiple passes
                        }
                    }
                }
            }

            // Partners come out sorted by name. A success element is written for each partner even
            // with a count of 0, and a failure element only when something failed.
            foreach (string val in results.Keys)
            {
                responseWriter.WriteStartElement("Status");
                responseWriter.WriteAttributeString("StatusSeverity", "Info");
                responseWriter.WriteAttributeString("StatusMessage", "Transactions successfully imported.");
                responseWriter.WriteAttributeString("StatusCode", results[val].Success.ToString());
                responseWriter.WriteAttributeString("CustomerName", val);
                responseWriter.WriteEndElement();
                if (results[val].Failed > 0)
                {
                    responseWriter.WriteStartElement("Status");
                    responseWriter.WriteAttributeString("StatusSeverity", "Info");
                    responseWriter.WriteAttributeString("StatusMessage", "Transactions failed to import.");
                    responseWriter.WriteAttributeString("StatusCode", results[val].Failed.ToString());
                    responseWriter.WriteAttributeString("CustomerName", val);
                    responseWriter.WriteEndElement();
                }
            }

            // Overall totals follow. The failure total also includes transactions that failed
            // before a partner was known. Example: partner A with 2 imported and 1 failed, plus 1
            // unresolved transaction, gives A 2/1, total failed 2, total succeeded 2.
            if (iFail > 0)
            {
                responseWriter.WriteStartElement("Status");
                responseWriter.WriteAttributeString("StatusSeverity", "Info");
                responseWriter.WriteAttributeString("StatusMessage", "Transactions failed to import.");
                responseWriter.WriteAttributeString("StatusCode", iFail.ToString());
                responseWriter.WriteEndElement();
            }

            if (iSuccess > 0)
            {
                responseWriter.WriteStartElement("Status");
                responseWriter.WriteAttributeString("StatusSeverity", "Info");
                responseWriter.WriteAttributeString("StatusMessage", "Transactions successfully imported.");
                responseWriter.WriteAttributeString("StatusCode", iSuccess.ToString());
                responseWriter.WriteEndElement();
            }

            responseWriter.WriteEndElement();
            responseWriter.Flush();
            // The stream is rewound so the document loads from the start of what the writer
            // produced.
            memStr.Position = 0;

            XmlDocument oStatusDoc = new XmlDocument();
            oStatusDoc.Load(memStr);

            memStr = null;
            responseWriter = null;

            return oStatusDoc;
        }

        /// <summary>
        /// Raises OnRequestTradingPartner when it has subscribers; otherwise e keeps its initial
        /// Response.
        /// </summary>
        protected virtual void RequestTradingPartner(FormatMapperEventArgs e)
        {
            if (OnRequestTradingPartner != null)
            {
                OnRequestTradingPartner(this, e);
            }
        }

        /// <summary>
        /// Raises OnSaveTransaction when subscribed; otherwise e keeps its initial Success value,
        /// which ParseFrameworkData then counts.
        /// </summary>
        protected virtual void SaveTransaction(FormatMapperEventArgs e)
        {
            if (OnSaveTransaction != null)
            {
                OnSaveTransaction(this, e);
            }
        }
		#endregion
    }
}
