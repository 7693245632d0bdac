/*
 * Maps one loaded input file (delimited, XML or JSON) onto a configured layout of format rows and
 * columns, groups the resulting file rows into transactions, and then evaluates parameter
 * expressions against a chosen transaction. MapFile picks a mapper from FormatType and
 * Owner.oFile.FileType. Each mapper writes FormatRowIndex, TransactionIndex and transaction bounds
 * into Owner.oFile, and the row-based mappers may then reassign rows to transactions by loop-key
 * values. SetTransactionIndex selects a transaction and caches, on each format row, the file row
 * its parameters will read, so it has to run before GetTransactionValue or GetStrCalcResults are
 * used for that transaction. Parameter evaluation recurses through Params, shares paramStack
 * between the string and numeric paths to catch circular references, and uses events to ask the
 * host for values it cannot compute, such as account numbers, invoice numbers and link-back
 * documents.
 */
using System;
using System.Xml;
using System.IO;
using Obdalia.Pub.Map;
using System.Text;
using Obdalia.Pub.Utils;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.Collections.Generic;
using Wmhelp.XPath2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Xml.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Many hooks that parameter evaluation calls are virtual and return 0 or an empty string in
    /// this class: sums, row and loop counters, field conversions and the INDEXVALUE, FIRSTVALUE
    /// and LASTVALUE lookups. A derived format supplies the real values, and in this base class
    /// those functions simply yield empty results.
    /// </summary>
    public class Format
    {
        #region Constructors

        /// <summary>
        /// Rows, Columns and Values get a back reference to this format before Owner is assigned.
        /// Owner may be null, and the three flag properties then read false unless they are set on
        /// this format. MapFile, DumpFile, the mappers and several request helpers dereference
        /// Owner directly, so they need it set.
        /// </summary>
        public Format(Formats Owner)
        {
            this.Rows = new ColumnList(this);
            this.Columns = new Columns(this);
            this.Values = new Values(this);
            this.Owner = Owner;
        }

        #endregion

        #region Member Variables

        /// <summary>
        /// Emptied by SetTransactionIndex together with paramStack, so field-conversion state
        /// cannot carry over from one transaction into the next.
        /// </summary>
        internal Stack<string> osFieldConversionStack = new Stack<string>();
        internal List<int> oLoopsToFill = new List<int>();

        #endregion

        #region Properties

        private bool? bEnableDuplicateRowIndentifiers;
        /// <summary>
        /// Read in MapFile_RB when several child format rows share the same identifiers. When true,
        /// each parent format row records the child formats it has already handed out, so
        /// successive file rows under one parent take successive child formats. When false, they
        /// all take the first one.
        /// </summary>
        public bool EnableDuplicateRowIdentifiers
        {
            // Each of these three flags uses its own value when one has been set. Otherwise it
            // follows Owner, and it is false when there is no Owner.
            get { return bEnableDuplicateRowIndentifiers ?? (Owner != null && Owner.EnableDuplicateRowIdentifiers); }
            set { bEnableDuplicateRowIndentifiers = value; }
        }

        private bool? bEnableSequencing;
        public bool EnableSequencing
        {
            get { return bEnableSequencing ?? (Owner != null && Owner.EnableSequencing); }
            set { bEnableSequencing = value; }
        }

        private bool? bUseUpdatedLoopKeyLogic;
        /// <summary>
        /// Chooses LinkLoopKeysV2 instead of LinkLoopKeys at the end of the row-based mapping of
        /// delimited, XML and JSON files.
        /// </summary>
        public bool UseUpdatedLoopKeyLogic
        {
            get { return bUseUpdatedLoopKeyLogic ?? (Owner != null && Owner.UseUpdatedLoopKeyLogic); }
            set { bUseUpdatedLoopKeyLogic = value; }
        }

        /// <summary>
        /// Unlike the EnableSequencing setter, this accepts null. Null clears the local choice, so
        /// the property follows Owner again.
        /// </summary>
        public void SetSequencing(bool? EnableSequencing)
        {
            bEnableSequencing = EnableSequencing;
        }

        /// <summary>
        /// Gates both loop-key linking passes. In SetTransactionIndex_RB it also hides rows whose
        /// TransactionIndex differs from the selected transaction, even when they lie inside its
        /// start-to-end range. ProcessNestedLoops exposes it read-only, so it is set from inside
        /// this assembly.
        /// </summary>
        internal bool bProcessNestedLoops = false;

        /// <summary>
        /// The getter and setter hand out the list object itself. Anything added to the returned
        /// list changes this format's list.
        /// </summary>
        public List<string> TradingPartners
        {
            get { return _tradingPartners; }
            set { _tradingPartners = value; }
        }
        public bool ProcessNestedLoops
        {
            get
            {
                return this.bProcessNestedLoops;
            }
        }

        public string FieldDelimiter
        {
            get
            {
                // An unset delimiter reads as a comma. Only the first character is ever used.
                if (osFieldDelimiter.Length == 0)
                    return ",";
                else
                    return osFieldDelimiter.Substring(0, 1);
            }
            set
            {
                // A single character is stored as given. Anything longer is read as a numeric
                // character code, for example "124" becomes '|'. Text that is not a number falls
                // back to a comma.
                if (value.Length == 1)
                {
                    osFieldDelimiter = value;
                }
                else
                {
                    try
                    {
                        // Convert.ToInt32 throws for text that is not a number, and Convert.ToChar
                        // throws for numbers outside the char range; both cases land in the catch.
                        // A null value never reaches this try, because value.Length above throws
                        // first.
                        osFieldDelimiter = Convert.ToChar(Convert.ToInt32(value)).ToString();
                    }
                    catch
                    {
                        osFieldDelimiter = ",";
                    }
                }
            }
        }

        #endregion

        public FileType FileSep = FileType.Undefined;
        public string FileExt = "";

        private string osFieldDelimiter = "";

        public FormatType FormatType;

        public System.Collections.Generic.List<string> Docs = new System.Collections.Generic.List<string>();
        private List<string> _tradingPartners = new List<string>();

        public const string MAPPER_EVENT_ITEM_PARAMS = "<RequestItem><Item Id=\"{0}\">{1}</Item></RequestItem>";

        public const string INVALID_FORMAT_TYPE = "Invalid Format Type";

        public Formats Owner;

        public string FormatName;
        public string TPName;

        public int RowIDCol = -1;
        public int RowIDRow = -1;
        public int StoreIDCol = -1;
        public int StoreIDRow = -1;

        public int DocIDCol;
        public int DocIDRow;
        public int DocIDToken;
        public int DocIDLevel;
        public int RowIDToken;
        public int RowIDLevel;

        public int ItemIDCol;
        public int ItemIDRow;
        public string ItemIDColStr;
        /// <summary>
        /// Parameter index for the item id. -1 makes GetStrCalcResults return an empty string, so
        /// an unset index reads as no item id.
        /// </summary>
        public int ItemIDParamIndex = -1;

        /// <summary>
        /// Passed as the item key to GetGLAccountValue when a GL account special parameter is
        /// evaluated. It must hold the current item before those parameters run, otherwise the
        /// item-level lookup uses a stale or empty id.
        /// </summary>
        public string CurrentItemID = "";

        public string ConsolidationKeyStr = "";
        /// <summary>
        /// Same convention as the other parameter indexes here: -1 evaluates to an empty string
        /// rather than failing.
        /// </summary>
        public int ConsolidationKeyParamIndex = -1;

        public int AccountIDCol = -1;
        public string AccountIDColStr = "";
        public int AccountIDParamIndex = -1;

        /// <summary>
        /// Parameter indexes that SetLinkMapper evaluates to build the link-back request. When both
        /// LinkTransName and LinkTransIDCol are -1, no request is made at all. Any other -1 among
        /// them only contributes an empty string to the request.
        /// </summary>
        public int LinkTransName = -1;
        public int LinkTransIDCol = -1;
        public int LinkTransIDCol2 = -1;
        public int LinkStoreNumCol = -1;
        public int LinkPartnerID = -1;

        public Guid? BSPFormatID;
        public IntegrationType IntegrationType;
        public IntegrationFormat IntegrationFormat;
        public string IntegratedTxnIDStr = string.Empty;
        public int IntegratedTxnIDParamIndex = -1;
        public string InternalCompanyIDStr = string.Empty;
        public int InternalCompanyIDParamIndex = -1;

        /// <summary>
        /// Searched by GetParamResults for Link parameters. A link whose PartnerName is empty
        /// applies to every partner and ends the search at once.
        /// </summary>
        public RowLinks RowLinks = new RowLinks();
        /// <summary>
        /// Addresses are indexed first by ParamIndex1 and then by ParamIndex2 into Value, and Terms
        /// by ParamIndex1. Their text is returned without passing through UnFormatValue.
        /// </summary>
        public Addresses Addresses = new Addresses();
        public Term Terms = new Term();
        public FieldConversions FieldConversions = new FieldConversions();
        public ItemTranslationList ItemTranslationTitles = new ItemTranslationList();
        public ConvertItems ConvertItems = new ConvertItems();

        /// <summary>
        /// When true, MapFile_RB assigns format rows in order without checking row IDs.
        /// ItemCountRow names the 0-based format row, and ItemCountPosition the 0-based cell, that
        /// hold how many times the Loop rows repeat.
        /// </summary>
        public bool Sequential;
        public int ItemCountRow;
        public int ItemCountPosition;
        /// <summary>
        /// Token id that GetUserItemId reads through the mapper for the UserItemId special
        /// parameter.
        /// </summary>
        public int ItemIDToken;

        public bool IncludeEmptyColumnValues;
        /// <summary>
        /// A 0-based cell index used by MapFile_CB: a row whose cell at this position is empty is
        /// marked processed and gets no transaction. A negative value turns the check off, and the
        /// default 0 tests the first cell.
        /// </summary>
        public int IgnoreRow;
        public string IgnoreValue;

        public bool SplitFile;
        public int HeaderFile_IDCol;
        public int HeaderFile_ColCount;
        public int ItemFile_IDCol;
        public int ItemFile_ColCount;

        /// <summary>
        /// Cache used by GetInvoiceNum. An empty string means no number is held, so the next call
        /// asks the host again.
        /// </summary>
        protected string osInvoiceNo = "";

        public int FormatIdentifierRow = -1;
        public int FormatIdentifierCell = -1;
        public string FormatIdentifierStr = "";
        public bool FormatIdentifierExactMatch = true;

        public bool HeaderIncluded;
        public bool HeaderMustBeInOrder;
        public bool AllowRaggedLines;
        public bool SingleTransactionDocument;
        public StandaloneTag StandaloneTag;

        //LinkBack variables
        internal string sLastLinkPartnerID;
        internal string sLastLinkStoreNum;
        internal string sLastLinkTransID;
        /// <summary>
        /// Set from the handler's response text in SetLinkMapper. While it is Unchecked,
        /// SetLinkMapper always sends a request.
        /// </summary>
        internal LinkBackStatus oeLinkBackStatus;

        /// <summary>
        /// Token mapper of the current document. Token values, loop tables and positions, the
        /// partner name and UCC-128 parsing are all read from it, so most evaluation paths need it
        /// set. GetToken and GetPartnerName are the only readers in this class that check it for
        /// null.
        /// </summary>
        public ITokenMapper Mapper;
        /// <summary>
        /// Token mapper of the linked document, read here only by Link parameters. When it is null
        /// they give an empty result.
        /// </summary>
        public ITokenMapper LinkMapper;
        internal LoopManager _loopMgr;

        public string LinkTransNameStr;
        public string LinkTransIDColStr;
        public string LinkTransIDColStr2;
        public string LinkStoreNumColStr;
        public string LinkPartnerColStr;
        public LinkbackTxnIDType LinkTransIDType;

        public List<int> _ProcessedRows = new List<int>();

        public Params Params = new Params();

        /// <summary>
        /// Format rows. Their list positions are what file rows store in FormatRowIndex, and what
        /// ChildOf, MappedChildRows and RowsWithDuplicateIdentifiers hold. Reordering them
        /// therefore changes every one of those references, and formulas too, which
        /// ResetCalcStrForRows rewrites.
        /// </summary>
        public ColumnList Rows;
        /// <summary>
        /// The single layout used by column-based formats. Its CurrentFileRow marks the row read by
        /// item-level Column parameters, and each column's FileColIndex says where that column sits
        /// in a file row.
        /// </summary>
        public Columns Columns;
        public Values Values;

        protected internal int oiNumTrans = 0;

        internal string osThisItemID = "";
        internal string osLastItemID = "";
        /// <summary>
        /// Loop ids that GetTxnItemIndex, GetTxnOrderIndex, GetTxnTareIndex and GetTxnPackIndex
        /// pass to GetRelativeLoopIndex.
        /// </summary>
        internal int oiItemLoopID = 0;
        internal int oiOrderLoopID = 0;
        internal int oiTareLoopID = 0;
        internal int oiPackLoopID = 0;
        internal bool _bShipLoopCreated;

        public bool AuxFormatOnly;

        public bool HasFileRowCount;
        public bool HasTransactionRowCount;
        public bool ContainsProcessAllLoopsRow;
        public bool StartTranProcessAllLoops;

        public static readonly TraceSource Log = new TraceSource("TransactionManager.FormatMapper");

        #region Rows

        /// <summary>
        /// The first template selects a child element, by title, whose named attribute has a given
        /// value. The second selects the child element that carries the named attribute at all.
        /// Both XPath expressions return elements, not attribute nodes.
        /// </summary>
        private const string XPATH_GET_NODE_WITH_ATTRIBUTE_VALUE = "{0}[@{1}='{2}']";
        private const string XPATH_GET_ATTRIBUTE_NODE = "{0}[@{1}]";

        #endregion

        #region Loop Functions

        /// <summary>
        /// Returns the nearest enclosing loop id that this format knows about. Column-based formats
        /// recognise only loop 100. Row-based formats recognise any LoopID used by a row. The
        /// result is 0 for a top-level token and -1 for an unknown token or no match.
        /// </summary>
        internal int GetTokenLoopID(int TokenID)
        {
            Obdalia.Pub.Map.ITokenTableEntry te = Mapper.FindToken(TokenID);
            if (te == null)
            {
                return -1;
            }

            Obdalia.Pub.Map.ILoopTableEntry ltable = te.LoopTable;
            // Loop ids 0 and -1 both mean the token is outside any loop.
            if (ltable.Id == 0 || ltable.Id == -1)
            {
                return 0;
            }

            // Walks from the token's own loop outward through ParentTable and returns the first
            // level this format recognises. A token inside an unrecognised sub-loop therefore
            // reports its nearest recognised ancestor.
            while (ltable != null)
            {
                // Column-based example: a token in a sub-loop of the item loop climbs to the item
                // loop and returns its id. A token whose chain reaches a top-level table first
                // returns 0.
                if (FormatType == FormatType.ColumnBased)
                {
                    if (ltable.Id == (int)LoopLevel.Item)
                    {
                        return ltable.Id;
                    }
                    if (ltable.Id == 0 || ltable.Id == -1)
                    {
                        return 0;
                    }
                }
                else
                {
                    // Row-based formats scan every format row for one whose LoopID equals the
                    // current level, which costs one pass over Rows for each level climbed.
                    for (int i = 0; i < Rows.Count; i++)
                    {
                        if (ltable.Id == Rows[i].LoopID)
                        {
                            return ltable.Id;
                        }
                    }
                }
                ltable = ltable.ParentTable;
            }
            return -1;
        }

        /// <summary>
        /// The mapper value of a token is read as a loop id. An unknown token gives 0.
        /// </summary>
        internal int GetMappedTokenLoopID(int TokenID)
        {
            Obdalia.Pub.Map.ITokenTableEntry te = Mapper.FindToken(TokenID);
            if (te == null)
            {
                return 0;
            }
            // StrToInt converts the mapper's string value. The result depends only on that
            // conversion.
            return Conversions.StrToInt(Mapper.Value[te.Id]);
        }

        #endregion

        #region Value Functions

        /// <summary>
        /// Returns the parameter index of the first Value with this title, or -1 when none matches.
        /// </summary>
        public int GetValueParamIndex(string sTitle)
        {
            int i=0;
            bool bFound = false;
            
            // Linear scan in Values order, so when titles repeat the earliest Value wins. The
            // title comparison is exact and case-sensitive.
            while (i < Values.Count && !bFound)
            {
                if (Values.Value[i].IDName == sTitle)
                {
                    bFound = true;
                    return Values.Value[i].ParamIndex;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Same lookup as the title overload, but by numeric ID.
        /// </summary>
        public int GetValueParamIndex(int iID)
        {
            int i = 0;
            bool bFound = false;

            // Same first-match rule as the title overload, comparing the numeric ID instead.
            while (i < Values.Count && !bFound)
            {
                if (Values.Value[i].ID == iID)
                {
                    bFound = true;
                    return Values.Value[i].ParamIndex;
                }
                i++;
            }
            return -1;
        }
        #endregion

        #region Calculation Functions
        /// <summary>
        /// Rewrites "[C:n]" references into "n. Title" for the reordered column position. Row-cell
        /// references "[R:r.c]" are rewritten only for row iAdjustedRow.
        /// </summary>
        public string ResetCalcStrForCells(string sValue, List<int> ColOrder, int iAdjustedRow)
        {
            // Example: "[C:2]+1" with ColOrder [0, 2, 1] copies "[C:", turns "2" into "3. "
            // followed by the title of Columns[2], then appends "]+1". Text outside references is
            // copied unchanged.
            try
            {
                int nLen = sValue.Length;
                string sNewValue = "";
                int i = 0;
                int iLast = 0;

                while (i < nLen && i >= 0)
                {
                    // Only a '[' followed directly by "C:" or "R:" starts a reference. Any other
                    // bracketed text passes through untouched and is copied later from iLast.
                    if (sValue[i] == '[')
                    {
                        i++;
                        //Is it a 'column' cell
                        if (i < nLen &&  sValue.Substring(i, 1) == "C")
                        {
                            i++;
                            if (i < nLen && sValue[i] == ':')
                            {
                                // Copies everything up to and including the ':' unchanged. Only
                                // the reference text between ':' and ']' is replaced.
                                sNewValue += sValue.Substring(iLast, i - iLast + 1);

                                i++;
                                int p = sValue.IndexOf(']', i);

                                if (p >= 0)
                                {
                                    string sValue1 = sValue.Substring(i, p - i);
                                    sNewValue += AdjustColumnStr(sValue1, ColOrder);
                                }
                                else
                                {
                                    // An unterminated column reference is a configuration error.
                                    // The true flag marks the exception as already carrying a
                                    // complete message.
                                    throw new FormatMapperException(string.Format("Invalid syntax in Value {0}", sValue),true);
                                }
                                // Both indexes land on the ']', so the closing bracket is copied
                                // with the next chunk and the loop's i++ steps past it.
                                i = p;
                                iLast = p;
                            }
                        }
                        //Is it a 'row cell
                        if (i < nLen && sValue.Substring(i, 1) == "R")
                        {
                            i++;
                            if (i < nLen && sValue[i] == ':')
                            {
                                sNewValue += sValue.Substring(iLast, i - iLast + 1);

                                i++;
                                int p = sValue.IndexOf(']', i);

                                if (p >= 0)
                                {
                                    string sValue1 = sValue.Substring(i, p - i);
                                    sNewValue += AdjustRowCellStr(sValue1, ColOrder, iAdjustedRow);
                                }
                                // When no ']' follows, p is -1 and the outer loop ends. The rest
                                // of the string is then appended unchanged from iLast.
                                i = p;
                                iLast = p;
                            }
                        }
                    }
                    i++;
                }
                // Appends everything after the last rewritten reference, starting with its closing
                // bracket. With no references iLast is still 0, and the input comes back as it
                // was.
                return sNewValue + sValue.Substring(iLast);
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oe)
            {
                // Other failures, such as a column number past the end of ColOrder or Columns, are
                // wrapped with this method's name. FormatMapperExceptions raised by the helpers
                // pass through unchanged.
                throw new FormatMapperException(string.Format("{0}: {1}","ResetCalcStrForCells",oe.Message));
            }
        }

        /// <summary>
        /// Same rewrite as ResetCalcStrForCells, but for "[R:r.c]" references against a new row
        /// order.
        /// </summary>
        public string ResetCalcStrForRows(string sValue, List<int> RowOrder)
        {
            try
            {
                int nLen = sValue.Length;
                string sNewValue = "";
                int i = 0;
                int iLast = 0;

                // Same scanner as ResetCalcStrForCells, but only "R:" references are rewritten.
                // They go through AdjustRowStr, which remaps the row rather than the cell.
                while (i < nLen && i >= 0)
                {
                    if (sValue[i] == '[')
                    {
                        i++;
                        //Is it a 'row' cell
                        if (i < nLen && sValue.Substring(i,1) == "R")
                        {
                            i++;
                            if (i < nLen && sValue[i] == ':')
                            {
                                sNewValue += sValue.Substring(iLast, i - iLast + 1);

                                i++;
                                int p = sValue.IndexOf(']', i);

                                if (p >= 0)
                                {
                                    string sValue1 = sValue.Substring(i, p - i);
                                    sNewValue += AdjustRowStr(sValue1, RowOrder);
                                }
                                i = p;
                                iLast = p;
                            }
                        }
                    }
                    i++;
                }
                return sNewValue + sValue.Substring(iLast);
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","ResetCalcStrForRows",oe.Message));
            }
        }

        public string ResetCalcStrForAddress(string sValue, string sStartAddr, string sEndAddr)
        {
            try
            {
                int nLen = sValue.Length;
                string sNewValue = "";
                int i = 0;
                int iLast = 0;

                while (i < nLen && i >= 0)
                {
                    if (sValue[i] == '[')
                    {
                        i++;
                        //Is it a address param
                        if (i < nLen && sValue.Substring(i, 1) == "A")
                        {
                        }
                    }
                    i++;
                }
                return sNewValue + sValue.Substring(iLast);
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","ResetCalcStrForAddress",oe.Message));
            }
        }

        public string ResetCalcStrForFieldConv(string sValue, string sStartField, string sEndField)
        {
            try
            {
                int nLen = sValue.Length;
                string sNewValue = "";
                int i = 0;
                int iLast = 0;

                while (i < nLen && i >= 0)
                {
                    if (sValue[i] == '[')
                    {
                        i++;
                        //Is it a field conv param
                        if (i < nLen && sValue.Substring(i, 1) == "F")
                        {
                        }
                    }
                    i++;
                }
                return sNewValue + sValue.Substring(iLast);
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","ResetCalcStrForFieldConv",oe.Message));
            }
        }

        /// <summary>
        /// Input "r.c" is 1-based. The row is remapped through RowOrder, and the result is "r.c
        /// RowName.ColTitle". Example: "2.3" with RowOrder[1] = 4 gives "5.3" plus the names of row
        /// index 4.
        /// </summary>
        protected string AdjustRowStr(string sValue, List<int> RowOrder)
        {
            int iRow;
            int iCell;
            int iPos;
            string sNewValue = "";

            try
            {
                // StrToInt is applied to the whole "r.c" text to get the row number.
                iRow = Conversions.StrToInt(sValue) - 1;
                // iPos is -1 when the text has no '.', and the cell number is then parsed from the
                // whole text.
                iPos = sValue.IndexOf('.');
                iCell = Conversions.StrToInt(sValue.Substring(iPos + 1)) - 1;

                //Reorder the rows if necessary
                if (RowOrder != null)
                    iRow = GetAdjCell(iRow, RowOrder);

                // A row or cell number below 1 in the input leaves the result empty, so that
                // reference text disappears from the rebuilt formula.
                if (iCell >= 0 && iRow >= 0)
                {
                    // The names are read from the remapped row, so the appended text shows the row
                    // the reference now points at. A row or cell past the end throws, and the
                    // exception is wrapped below.
                    sNewValue = string.Format("{0}.{1} {2}.{3}", iRow + 1, iCell + 1, Rows[iRow].Name, Rows[iRow].Col[iCell].Title);
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","AdjustRowStr",oe.Message));
            }

            return sNewValue;

        }

        /// <summary>
        /// Only references to iAdjustedRow have their cell remapped. References to other rows are
        /// returned as they were.
        /// </summary>
        protected string AdjustRowCellStr(string sValue, List<int> ColOrder, int iAdjustedRow)
        {
            int iRow;
            int iCell;
            int iPos;
            string sNewValue = "";

            try
            {
                iRow = Conversions.StrToInt(sValue) - 1;

                // iAdjustedRow is 0-based while references are 1-based. Passing 1 therefore
                // rewrites references written with row 2, such as "2.3".
                if(iRow == iAdjustedRow)
                {
                    iPos = sValue.IndexOf('.');
                    iCell = Conversions.StrToInt(sValue.Substring(iPos + 1)) - 1;

                    //Reorder the cells if necessary
                    if (ColOrder != null)
                        iCell = GetAdjCell(iCell, ColOrder);

                    if (iCell >= 0 && iRow >= 0)
                    {
                        sNewValue = string.Format("{0}.{1} {2}.{3}", iRow + 1, iCell + 1, Rows[iRow].Name, Rows[iRow].Col[iCell].Title);
                    }
                }
                else
                {
                    // References to other rows keep their original "r.c" text, without the row and
                    // column names that rewritten references receive.
                    sNewValue = sValue;
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","AdjustRowCellStr",oe.Message));
            }

            return sNewValue;

        }

        /// <summary>
        /// Without a ColOrder the reference becomes empty.
        /// </summary>
        protected string AdjustColumnStr(string sValue, List<int> ColOrder)
        {
            int i;
            string sNewValue = "";

            if (ColOrder != null)
            {
                // Example: "3" becomes position 2, ColOrder[2] gives the new 0-based position, and
                // the text is that position plus one, then ". " and that column's title.
                i = Conversions.StrToInt(sValue);
                i--;

                //Reorder the columns if necessary
                i = GetAdjCell(i, ColOrder);

                if (i >= 0)
                    sNewValue = string.Format("{0}. {1}", i + 1, Columns[i].Title);
            }

            return sNewValue;
        }

        /// <summary>
        /// ColOrder maps an old 0-based position to a new one. A negative position, or no ColOrder,
        /// passes through unchanged.
        /// </summary>
        public int GetAdjCell(int iColNum, List<int> ColOrder)
        {
            int iNewValue = iColNum;

            // ColOrder must have an entry for every old position. An index past its end throws,
            // and the callers wrap that as a FormatMapperException.
            if(ColOrder != null && iColNum >= 0)
                iNewValue = ColOrder[iColNum];

            return iNewValue;
        }

        #endregion

        #region Format Checks / Initializing

        /// <summary>
        /// Square brackets may not nest, and every '[' must be closed before the next one.
        /// Parentheses only have to balance overall. Any violation throws rather than returning
        /// false.
        /// </summary>
        public bool IsValueSyntaxCorrect(string sValue)
        {
            //[...] ILE(...)

            int nLen = sValue.Length;
            int i = 0;
            // Parentheses are only counted, so ")(" passes: the count goes to -1, back to 0, and
            // only the final value is checked.
            int nParenthesis = 0;
            int nBracket = 0;

            while (i < nLen && i >= 0)
            {
                if (sValue[i] == '[')
                {
                    // Example: "[a[b]]" throws at the second '[' because one bracket is already
                    // open, and "a]" throws at the ']' because none is open.
                    if (nBracket != 0)
                        throw new FormatMapperException(string.Format("Brackets not set correctly in value: \"{0}\"",sValue),true);
                    else
                        nBracket++;
                }
                else if (sValue[i] == ']')
                {
                    if (nBracket != 1)
                        throw new FormatMapperException(string.Format("Brackets not set correctly in value: \"{0}\"",sValue),true);
                    else
                        nBracket--;
                }
                else if (sValue[i] == '(')
                {
                    nParenthesis++;
                }
                else if (sValue[i] == ')')
                {
                    nParenthesis--;
                }
                i++;
            }
            if (nBracket != 0)
                throw new FormatMapperException(string.Format("Brackets not set correctly in value: \"{0}\"",sValue),true);

            if (nParenthesis > 0)
                throw new FormatMapperException(string.Format("Not enough ending parentheses in value: \"{0}\"",sValue),true);

            else if (nParenthesis < 0)
                throw new FormatMapperException(string.Format("Too many ending parentheses in value: \"{0}\"",sValue),true);

            // Every failure throws, so true is the only value this method returns.
            return true;
        }

        /// <summary>
        /// Walks ChildOf links upward. True when any ancestor, not only the direct parent, is
        /// iParentRowIndex. A ChildOf below 0 ends the walk.
        /// </summary>
        public bool IsChildOfRow(int iChildRowIndex, int iParentRowIndex)
        {
            bool bRet = false;

            // Example: with row 3 a child of 1, and row 1 a child of 0, IsChildOfRow(3, 0) is true
            // after two steps. The start row itself is never compared. ChildOf links must end in a
            // negative value for the walk to stop when no match exists.
            while(iChildRowIndex >= 0 && !bRet)
            {
                iChildRowIndex = Rows[iChildRowIndex].ChildOf;

                if(iChildRowIndex == iParentRowIndex)
                    bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Returns the nearest ancestor whose type is Loop, or -1 when there is none.
        /// </summary>
        public int GetParentLoopRow(int iChildRowIndex)
        {
            while (iChildRowIndex >= 0)
            {
                // As in IsChildOfRow, the start row is skipped and the first step moves to its
                // parent. A Loop row asking for its parent loop therefore gets an ancestor, not
                // itself.
                iChildRowIndex = Rows[iChildRowIndex].ChildOf;

                if (iChildRowIndex >= 0 && Rows[iChildRowIndex].RowType == RowTypes.Loop)
                    return iChildRowIndex;
            }
            return -1;
        }
        #endregion

        #region Map File

        /// <summary>
        /// Debug output: one header line per file row followed by its quoted cells.
        /// </summary>
        public string DumpFile()
        {
            var dump = new StringBuilder();
            // Reads Owner.oFile directly, so Owner must be set and a file loaded. Cell values are
            // written between double quotes exactly as stored.
            for (var i = 0; i < Owner.oFile.Row.Count; i++)
            {
                dump.AppendFormat("RowIndex={0}, FormatRowIndex={1}\r\n", i, Owner.oFile.Row[i].FormatRowIndex);
                for (var j = 0; j < Owner.oFile.Row[i].Cell.Count; j++)
                {
                    dump.AppendFormat("\"{0}\"", Owner.oFile.Row[i].Cell[j].Value);
                    // A row without cells writes only its header line, and no empty line follows
                    // it.
                    if (j < Owner.oFile.Row[i].Cell.Count - 1)
                    {
                        dump.Append(",");
                    }
                    else
                    {
                        dump.AppendLine();
                    }
                }
            }
            return dump.ToString();
        }

        /// <summary>
        /// Debug CSV of how each file row was mapped. The last two columns list the row's loop-key
        /// titles and their values, separated by ';'.
        /// </summary>
        public string DumpRowMappings()
        {
            var dump = new StringBuilder();
            dump.AppendLine("TransactionIndex,FileIndex,Cell[0],FormatRowIndex,ChildOf,Name,RowType,NaturalChild,LoopKeyFields,LoopKeyValues");
            foreach (var row in Owner.oFile.Row)
            {
                // Each file row must have a FormatRowIndex of 0 or more. A row left unmatched at
                // -1 makes this Rows lookup throw.
                Columns format = Rows[row.FormatRowIndex];
                // Only the first eight columns are written here. The loop-key titles and the
                // loop-key values are appended after two separate commas.
                dump.Append(string.Format("{0},{1},{2},{3},{4},{5},{6},{7}",
                    row.TransactionIndex,
                    row.FileIndex,
                    row.CellValue[0],
                    row.FormatRowIndex,
                    format.ChildOf,
                    format.Name,
                    format.RowType,
                    row.NaturalChild
                    ));
                dump.Append(",");
                bool first = true;
                foreach (var col in format.Col)
                {
                    if (col.LoopKey)
                    {
                        if (!first)
                        {
                            dump.Append(";");
                        }
                        dump.Append(col.Title);
                        first = false;
                    }
                }
                dump.Append(",");
                first = true;
                foreach (var col in format.Col)
                {
                    if (col.LoopKey)
                    {
                        if (!first)
                        {
                            dump.Append(";");
                        }
                        // Cells are read through FileColIndex, the position that format column
                        // took in the file row.
                        dump.Append(row.CellValue[col.FileColIndex]);
                        first = false;
                    }
                }
                dump.AppendLine();
            }
            return dump.ToString();
        }

        /// <summary>
        /// Loop keys are checked and the old transaction list is cleared before mapping, because
        /// each mapper rebuilds the transactions from scratch.
        /// </summary>
        public int MapFile()
        {
            this.CheckForLoopKeys();
            Owner.oFile.ClearTrans();

            int Return;

            // Column-based formats handle XML and delimited data. JSON is read only by row-based
            // formats, and every other file type goes to the delimited mappers.
            switch (FormatType)
            {
                    #region Column Based

                case FormatType.ColumnBased:

                    if (Owner.oFile.FileType == FileType.Xml)
                    {
                        Return = MapXml_CB();
                    }
                    else
                    {
                        Return = MapFile_CB();
                    }
                    break;
                    #endregion

                    #region Row Based
                case FormatType.RowBased:

                    if (Owner.oFile.FileType == FileType.Xml)
                    {
                        Return = MapXml_RB();
                    }
                    else if (Owner.oFile.FileType == FileType.JSON)
                    {
                        Return = MapJSON_RB();
                    }
                    else
                    {
                        Return = MapFile_RB();
                    }
                    break;
                    #endregion

                default:
                        throw new FormatMapperException(INVALID_FORMAT_TYPE);
            }

            // The result is the number of transactions built.
            return Return;
        }

        #region JSON
        /// <summary>
        /// JSON is walked from the root. The last transaction's end is set only after the walk,
        /// because each start of transaction closes only the previous one.
        /// </summary>
        protected virtual int MapJSON_RB()
        {
            Owner.oFile.Clear();

            // The root token is passed with no parent format row. FindJsonFormatRow then tries
            // only start-of-file rows, or start-of-transaction rows when the format has no
            // start-of-file row.
            MapJsonChild_RB(null, Owner.oFile.JData);

            Owner.oFile.TranEndRow = Owner.oFile.Row.Count - 1;

            if (UseUpdatedLoopKeyLogic)
            {
                LinkLoopKeysV2();
            }
            else
            {
                LinkLoopKeys();
            }

            return Owner.oFile.TransCount;
        }

        /// <summary>
        /// Maps the json children, string kind.
        /// </summary>
        /// <param name="parentFormatRow">Parent format row.</param>
        /// <param name="Data">data.</param>
        protected virtual void MapJsonChild_RB(Columns parentFormatRow, JToken Data)
        {
            JToken currJObj = null;

            Columns currFormatRow = null;

            //find the current "format row"
            currFormatRow = FindJsonFormatRow(parentFormatRow, Data);

            // A token that matches no format row is skipped together with all of its descendants,
            // because the recursion below runs only after a match.
            if (currFormatRow != null)
            {
                // CurrentFileRow is set before the row is added, so it equals the index the new
                // row will get.
                currFormatRow.CurrentFileRow = Owner.oFile.Row.Count;

                var iCurrentFileRow = Owner.oFile.Count;

                Row currFileRow = Owner.oFile.Add();
                currFileRow.FormatRowIndex = currFormatRow.Index;

                // A start-of-transaction row closes the previous transaction at the row just
                // before it, then opens a new one at this row.
                if (currFormatRow.RowType == RowTypes.StartOfTransaction)
                {
                    Owner.oFile.TranEndRow = iCurrentFileRow - 1;
                    Owner.oFile.AddTrans();
                    Owner.oFile.TranStartRow = iCurrentFileRow;
                }
                // TransCount - 1 is the transaction opened most recently, so each row is given the
                // transaction whose start row came last before it in document order.
                currFileRow.TransactionIndex = Owner.oFile.TransCount - 1;

                // A scalar inside an array has no properties. Its own value fills the first cell.
                if (Data.Parent != null && Data.Parent.Type == JTokenType.Array && !Data.HasValues)
                {
                    // The scalar fills the first cell. A format row with no columns gets no cell
                    // for it.
                    if (currFormatRow.Count > 0)
                    {
                        var propValue = Data.Value<string>() ?? string.Empty;
                        currFileRow.AddValue(propValue, 0, 0);
                    }
                }
                else
                {
                    //fill the cell values of the current row
                    for (var i = 0; i < currFormatRow.Count; i++)
                    {
                        string propValue;
                        // A property missing from the object gives an empty cell, so the cells
                        // stay aligned with the format columns.
                        currJObj = Data[currFormatRow[i].Title];
                        if (currJObj != null)
                        {
                            // Value<string> gives the text of numbers and booleans, and null for a
                            // JSON null, which the ?? turns into an empty cell.
                            propValue = currJObj.Value<string>() ?? string.Empty;
                        }
                        else
                        {
                            propValue = string.Empty;
                        }
                        currFileRow.AddValue(propValue, 0, 0);
                    }

                    //iterate child tokens
                    foreach (JToken childValue in Data.Values())
                    {
                        //Process the child data
                        switch (childValue.Type)
                        {
                            case JTokenType.Object:
                                MapJsonChild_RB(currFormatRow, childValue);
                                break;
                            case JTokenType.Array:
                                // Each array element is mapped against the same parent format row,
                                // so every element can become its own file row. A scalar element
                                // takes the scalar branch above, because its parent is the array.
                                foreach (var child in childValue as JArray)
                                {
                                    MapJsonChild_RB(currFormatRow, child);
                                }
                                break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The incoming iCurrentFileRow is overwritten. The returned value is the index of the
        /// added row, and it also closes the previous transaction when this row starts a new one.
        /// </summary>
        private int AddNewFileRow(Columns currFormatRow, out Row oCurrFileRow, int iCurrentFileRow)
        {
            iCurrentFileRow = Owner.oFile.Count;
            currFormatRow.CurrentFileRow = iCurrentFileRow;

            oCurrFileRow = Owner.oFile.Add();
            oCurrFileRow.FormatRowIndex = currFormatRow.Index;

            if (currFormatRow.RowType == RowTypes.StartOfTransaction)
            {
                Owner.oFile.TranEndRow = iCurrentFileRow - 1;
                Owner.oFile.AddTrans();
                Owner.oFile.TranStartRow = iCurrentFileRow;
            }
            return iCurrentFileRow;
        }

        /// <summary>
        /// A start-of-file row takes priority. Otherwise the first start-of-transaction row is
        /// used, and null when there is neither.
        /// </summary>
        internal Columns GetStartOfDocumentRow()
        {
            for(var i=0; i < Rows.Count; i++)
            {
                if(Rows[i].RowType == RowTypes.StartOfFile)
                {
                    return Rows[i];
                }
            }

            for(var i = 0; i < Rows.Count; i++)
            {
                if(Rows[i].RowType == RowTypes.StartOfTransaction)
                {
                    return Rows[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the format row for a JSON token from its parent's format row. Rows declared as
        /// children of that parent through ChildOf are tried first, then rows of the types allowed
        /// under the parent's type. The result is null when nothing matches.
        /// </summary>
        private Columns FindJsonFormatRow(Columns ParentFormatRow, JToken Data)
        {
            // Below the top level, the token's name is compared exactly with each candidate format
            // row's Name.
            var sName = JsonExtensions.GetName(Data);

            //if top level, skip to first start of transaction or start of file if no start of transaction
            if (ParentFormatRow == null)
            {
                // At the top level, only start-of-file rows are tried first. Start-of-transaction
                // rows are tried only when the format has no start-of-file row at all.
                var bSOTxnFound = false;
                // At the top level the name is not compared. A row is chosen by its row IDs alone,
                // so a start row with no IDs accepts any root token.
                for (var i = 0; i < Rows.Count; i++)
                {
                    if (Rows[i].RowType == RowTypes.StartOfFile)
                    {
                        bSOTxnFound = true;
                        if (CheckJsonFormatRowIDs(Rows[i], Data))
                        {
                            return Rows[i];
                        }
                    }
                }

                if (!bSOTxnFound)
                {
                    for (var i = 0; i < Rows.Count; i++)
                    {
                        if (Rows[i].RowType == RowTypes.StartOfTransaction)
                        {
                            if (CheckJsonFormatRowIDs(Rows[i], Data))
                            {
                                return Rows[i];
                            }
                        }
                    }
                }
            }
            else
            {
                //first look for a child of the passed formatRow
                for (var i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                {
                    // Child rows are searched only after the parent's position, and their ChildOf
                    // must point at this exact parent row.
                    if (Rows[i].RowType == RowTypes.Child && Rows[i].ChildOf >= 0 && sName == Rows[i].Name && Rows[i].ChildOf == ParentFormatRow.Index)
                    {
                        if (CheckJsonFormatRowIDs(Rows[i], Data))
                        {
                            return Rows[i];
                        }
                    }
                }

                // Failing that, rows of the types allowed under the parent's type are tried in
                // format order. Each needs both the name and the row IDs to match.
                switch (ParentFormatRow.RowType)
                {
                    case RowTypes.StartOfFile:
                        for (var i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.StartOfTransaction || Rows[i].RowType == RowTypes.Loop || Rows[i].RowType == RowTypes.EndOfFile)
                            {
                                if (sName == Rows[i].Name && CheckJsonFormatRowIDs(Rows[i], Data))
                                {
                                    return Rows[i];
                                }
                            }
                        }
                        break;
                    case RowTypes.StartOfTransaction:
                        for (var i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.SubHeader || Rows[i].RowType == RowTypes.Loop || Rows[i].RowType == RowTypes.EndOfTransaction)
                            {
                                if (sName == Rows[i].Name && CheckJsonFormatRowIDs(Rows[i], Data))
                                {
                                    return Rows[i];
                                }
                            }
                        }
                        break;
                    case RowTypes.Loop:
                        //all contiguous child subloops 
                        var bNoloopFound = true;
                        // During the scan, the first Loop row that does not match turns off
                        // SubLoop matching for the rest of the scan. Only SubLoop rows placed
                        // before the first non-matching Loop row can be reached from this loop.
                        for (var i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.Loop)
                            {
                                if (sName == Rows[i].Name && CheckJsonFormatRowIDs(Rows[i], Data))
                                {
                                    return Rows[i];
                                }
                                else
                                {
                                    bNoloopFound = false;
                                }
                            }
                            else if (Rows[i].RowType == RowTypes.SubLoop)
                            {
                                if (bNoloopFound && sName == Rows[i].Name && CheckJsonFormatRowIDs(Rows[i], Data))
                                {
                                    return Rows[i];
                                }
                            }
                        }
                        break;
                    case RowTypes.SubHeader:
                    case RowTypes.Child:

                        // Under a SubHeader or a Child, only start-of-transaction and Loop rows
                        // whose ChildOf names this parent are accepted.
                        for (var i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.StartOfTransaction || Rows[i].RowType == RowTypes.Loop)
                            {
                                if (Rows[i].ChildOf >= 0 && sName == Rows[i].Name && Rows[i].ChildOf == ParentFormatRow.Index)
                                {
                                    if (CheckJsonFormatRowIDs(Rows[i], Data))
                                    {
                                        return Rows[i];
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks whether the json token matches the row identifiers of the format row.
        /// </summary>
        /// <param name="FormatRow"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        private bool CheckJsonFormatRowIDs(Columns FormatRow, JToken Data)
        {
            JToken jToken = null;

            //Check for RowIDs
            int i;
            // A format row with no IDs matches any token, because the loop never runs and bFound
            // stays true.
            var bFound = true;
            RowID rid;
            for (i = 0; i < FormatRow.RowIDList.Count; i++)
            {
                string sValue = string.Empty;

                rid = FormatRow.RowIDList[i];
                // An ID with a negative position skips the lookup and compares an empty string, so
                // it matches only an empty or blank ID value.
                if (rid.Position >= 0)
                {
                    // Position is 1-based. Only a scalar JSON value is compared, and anything else
                    // compares as empty.
                    jToken = Data[FormatRow[rid.Position - 1].Title];
                    if (jToken != null && jToken is JValue && jToken.Type != JTokenType.Object)
                    {
                        sValue = jToken.Value<string>();
                    }
                }

                // Comparison ignores surrounding whitespace. Any one mismatching ID rejects the
                // row.
                if (sValue.Trim() != rid.Value.Trim())
                {
                    bFound = false;
                    break;
                }
            }
            return bFound;
        }

        #endregion

        #region CB Methods

        #region CB 

        /// <summary>
        /// With a header, each column is located by its title in the first row. Without one,
        /// columns are taken by position. Every row that is not ignored becomes its own one-row
        /// transaction.
        /// </summary>
        internal virtual int MapFile_CB()
        {
            int iRow;
            //Determine the column position in the file
            if (HeaderIncluded)
            {
                // Data starts at row 1 because row 0 is the header.
                iRow = 1;
                for (int c = 0; c < Columns.Count; c++)
                {
                    Columns.Col[c].FileColIndex = Owner.oFile.Row[0].Search(Columns.Col[c].Title, true);
                }
            }
            else
            {
                iRow = 0;
                for (int c = 0; c < Columns.Count; c++)
                {
                    Columns.Col[c].FileColIndex = c;
                }
            }

            // Example: a header row and three data rows with IgnoreRow 0, where the second data
            // row has an empty first cell, give two transactions, one on file row 1 and one on
            // file row 3.
            while (iRow < Owner.oFile.Count)
            {
                var row = Owner.oFile[iRow];

                //Rows with an empty value in the ignore column are skipped
                if (IgnoreRow >= 0 && string.IsNullOrEmpty(row[IgnoreRow].Value))
                {
                    row.Processed = true;
                }
                else
                {
                    //Mark current row as start/end of current transaction
                    Owner.oFile.AddTrans();
                    // Start and end are both this row, which gives a one-row transaction.
                    Owner.oFile.TranStartRow = iRow;
                    Owner.oFile.TranEndRow = iRow;
                }

                iRow++;
            }

            return Owner.oFile.TransCount;
        }
        #endregion

        #region RB

        /// <summary>
        /// -1 asks for a full map of the whole file, including transaction building and loop-key
        /// linking.
        /// </summary>
        internal virtual int MapFile_RB() { return MapFile_RB(-1); }

        /// <summary>
        /// A TransactionIndex of -1 maps the whole file and builds the transactions. Any other
        /// value re-maps only that transaction's rows and leaves the existing transaction
        /// boundaries alone.
        /// </summary>
        internal virtual int MapFile_RB(int TransactionIndex)
        {
            // In sequential mode, Loops holds the loop iterations still to read, and LastLoopRow
            // the Loop format row to return to.
            int Loops = 0;
            int LastLoopRow = 0;

            int currLine = 0;
            bool mappedRowIdentified = false;
            bool transactionStarted = false;

            for (int rowIndex = 0; rowIndex < Rows.Count; rowIndex++)
            {
                // Per-parent child assignments from an earlier run are dropped, so duplicate-ID
                // resolution starts fresh for this pass.
                Rows[rowIndex].MappedChildRows.Clear();
            }
            int iRow = 0;
            int iMaxRow = Owner.oFile.Count - 1;

            // A re-map selects the transaction and limits the walk to its current start and end
            // rows.
            if (TransactionIndex != -1)
            {
                Owner.oFile.TransIndex = TransactionIndex;
                iRow = Owner.oFile.TranStartRow;
                iMaxRow = Owner.oFile.TranEndRow;
            }

            while (iRow <= iMaxRow)
            {
                var row = Owner.oFile[iRow];
                // Each row starts unmapped, and a row that matches no format row keeps -1.
                row.FormatRowIndex = -1;
                if (TransactionIndex == -1)
                {
                    // NaturalChild is reset only on a full map, so a single-transaction re-map
                    // keeps the flags that LinkLoopKeysV2 set.
                    row.NaturalChild = false;
                }

                // Sequential formats assign format rows in order without checking IDs. The count
                // read at ItemCountRow says how many times to repeat the loop rows before moving
                // past them.
                if (Sequential)
                {
                    //Force to map to current format Row - no need to check formatRow
                    row.FormatRowIndex = currLine;

                    // Example: format rows header (0), count row (1, the ItemCountRow), Loop (2)
                    // and trailer (3), with a count of 3. Six file rows map to 0, 1, 2, 2, 2, 3.
                    // Each Loop row lowers Loops, and while Loops stays above 0 the next file row
                    // goes back to format row 2 instead of moving on to 3.
                    if (currLine == ItemCountRow)
                    {
                        Loops = Conversions.StrToInt(row[ItemCountPosition].Value);
                    }

                    //Count number of subloops so it knows at which
                    //line to continue re reading lines (increment loops.
                    if (Rows[currLine].RowType == RowTypes.Loop)
                    {
                        // Each file row mapped to a Loop row uses up one iteration, and
                        // LastLoopRow remembers where to jump back to.
                        Loops--;
                        LastLoopRow = currLine;
                    }

                    //Set to next format row
                    currLine++;
                    // Past the last format row the sequence wraps back to the first, so a file can
                    // hold repeated groups.
                    if (currLine >= Rows.Count)
                        currLine = 0;

                    //Reset "LastLoopRow" after all loops have been read.
                    if (Rows[currLine].RowType != RowTypes.Loop && Rows[currLine].RowType != RowTypes.SubLoop)
                    {
                        // While loop iterations remain, the next row goes back to the last loop
                        // row instead of moving on.
                        if (Loops > 0)
                            currLine = LastLoopRow;
                    }
                }
                else
                {
                    // Each file row is matched against the format rows from the top. The first one
                    // whose IDs match wins, unless the duplicate-ID rule below redirects it.
                    currLine = 0;
                    mappedRowIdentified = false;

                    while (currLine < Rows.Count && !mappedRowIdentified)
                    {
                        var fRow = Rows[currLine];

                        //Check row format against file row
                        bool fileRowMatchesFormatRow = FileRowMatchesFormatRow(row, fRow);

                        // Several child format rows can share the same identifiers. The choice is
                        // settled by the nearest earlier file row mapped to one of their parents.
                        // With duplicate IDs enabled, each parent takes each child format once, in
                        // the order the list gives.
                        if (fileRowMatchesFormatRow && Owner.EnableParentChild && fRow.RowType == RowTypes.Child && fRow.RowsWithDuplicateIdentifiers.Count > 1)
                        {
                            // Example: Child format rows 5 and 7 share their IDs and have ChildOf
                            // 2 and 4. A file row matching row 5's IDs is given format row 7 when
                            // the nearest earlier file row mapped to either parent was mapped to
                            // 4.
                            bool foundParentRow = false;
                            fileRowMatchesFormatRow = false;
                            // The scan stops at the first earlier file row mapped to any listed
                            // parent, even when that parent has no child format left. The file row
                            // then falls through to the later format rows.
                            for (int j = iRow - 1; j >= 0 && (!fileRowMatchesFormatRow && !foundParentRow); j--)
                            {
                                foreach (var ch in fRow.RowsWithDuplicateIdentifiers)
                                {
                                    if (Owner.oFile[j].FormatRowIndex == ch.ChildOf)
                                    {
                                        foundParentRow = true;
                                        Columns checkParentRow = this.Rows[Owner.oFile[j].FormatRowIndex];

                                        // With EnableDuplicateRowIdentifiers off nothing is
                                        // recorded, so every file row under that parent gets the
                                        // same first child format.
                                        if (!checkParentRow.MappedChildRows.Contains(ch.Index))
                                        {
                                            if (EnableDuplicateRowIdentifiers)
                                            {
                                                checkParentRow.MappedChildRows.Add(ch.Index);
                                            }

                                            currLine = ch.Index;
                                            fileRowMatchesFormatRow = true;
                                            break;
                                        }

                                    }
                                }
                            }
                        }
                        if (fileRowMatchesFormatRow)
                        {
                            // Clearing this row's list starts a fresh set of child assignments for
                            // file rows that follow it.
                            fRow.MappedChildRows.Clear();
                            row.FormatRowIndex = currLine;
                            mappedRowIdentified = true;

                            // File-level rows keep their file position for use by every
                            // transaction.
                            if (this.Rows[currLine].RowType == RowTypes.StartOfFile || this.Rows[currLine].RowType == RowTypes.EndOfFile)
                            {
                                this.Rows[currLine].CurrentFileRow = iRow;
                            }
                        }
                        // This runs after a match too, but mappedRowIdentified then ends the
                        // search, and the next file row starts again at format row 0.
                        currLine++;
                    }
                }

                if (TransactionIndex == -1 
                    && row.FormatRowIndex >= 0 
                    && this.Rows[row.FormatRowIndex].RowType == RowTypes.StartOfTransaction)
                {
                    //Mark current row as start of next transaction, and end of previous transaction set
                    //the previous SOT index to the row before the current
                    Owner.oFile.TranEndRow = iRow - 1; //Last = First - 1
                    Owner.oFile.AddTrans();
                    Owner.oFile.TranStartRow = iRow;
                    transactionStarted = true;
                }

                // Rows before the first start-of-transaction keep whatever TransactionIndex they
                // already had, because transactionStarted is still false.
                if (transactionStarted)
                {
                    row.TransactionIndex = Owner.oFile.TransCount - 1;
                }

                iRow++;
            }

            //Last row in File
            Owner.oFile.TranEndRow = iRow - 1;

            // Loop-key linking runs only after a full map. A single-transaction re-map keeps the
            // links made then.
            if (TransactionIndex == -1)
            {
                if (UseUpdatedLoopKeyLogic)
                {
                    LinkLoopKeysV2();
                }
                else
                {
                    LinkLoopKeys();
                }
            }

            return Owner.oFile.TransCount;
        }

        /// <summary>
        /// A format row with no IDs matches every file row, which makes format row order decide the
        /// match in MapFile_RB. The loop stops at the first ID that fails.
        /// </summary>
        private bool FileRowMatchesFormatRow(Row FileRow, Columns FormatRow)
        {
            bool foundRow = true;

            //Check for RowIDs
            for (int i = 0; i < FormatRow.RowIDList.Count && foundRow; i++)
            {
                string sValue = "";
                RowID rid = FormatRow.RowIDList[i];
                if (rid.Position >= 0)
                {
                    // Position is 1-based into the file row's cells, so Position 1 reads cell 0.
                    sValue = FileRow[rid.Position - 1].Value;
                }

                // Both sides are trimmed, so " 12 " matches "12", and the comparison is
                // case-sensitive.
                if (sValue.Trim() != rid.Value.Trim())
                {
                    foundRow = false;
                }
            }

            return foundRow;
        }

        /// <summary>
        /// Used only for nested loops when there are several transactions and exactly one has more
        /// than one row. Loop rows are then reattached to transactions by matching loop-key values
        /// instead of by position.
        /// </summary>
        private void LinkLoopKeys()
        {
            if (bProcessNestedLoops && Owner.oFile.TransCount > 1)
            {
                int initialIndex = Owner.oFile.TransIndex;

                // Counts the transactions that span more than one file row. The key-based
                // relinking below runs only when exactly one does.
                int iTransCountForLoop = 0;

                for (int transactionIndex = 0; transactionIndex < Owner.oFile.TransCount; transactionIndex++)
                {
                    Owner.oFile.TransIndex = transactionIndex;

                    if (Owner.oFile.TranStartRow != Owner.oFile.TranEndRow)
                    {
                        iTransCountForLoop++;
                    }
                }
                //this logic is for loopkeys based loops only.
                if (iTransCountForLoop == 1)
                {
                    //unset transactionIndex of all loop rows (this incorrectly assigns loop rows to transactions
                    foreach (var row in Owner.oFile.Row)
                    {
                        // Rows of every other type, and unmatched rows, lose their transaction and
                        // must be claimed again, either by loop key or by structure.
                        if (row.FormatRowIndex >= 0)
                        {
                            RowTypes eRowType = Rows[row.FormatRowIndex].RowType;
                            switch (eRowType)
                            {
                                case RowTypes.StartOfFile:
                                case RowTypes.StartOfTransaction:
                                case RowTypes.EndOfFile:
                                    //keep assignments
                                    break;
                                default:
                                    //Reset Assignment
                                    row.TransactionIndex = -1;
                                    break;
                            }
                        }
                        else
                        {
                            row.TransactionIndex = -1;
                        }
                    }


                    // Transactions are handled in order, so an earlier transaction gets the first
                    // chance to claim a row whose keys would also match a later one.
                    for (int transactionIndex = 0; transactionIndex < Owner.oFile.TransCount; transactionIndex++)
                    {
                        Owner.oFile.TransIndex = transactionIndex;
                        // loopRows is rebuilt for each format row, so a row claimed earlier in
                        // this pass can itself anchor claims for format rows later in the list.
                        for (int formatRowIndex = 0; formatRowIndex < Rows.Count; formatRowIndex++)
                        {
                            if (Rows[formatRowIndex].RowType != RowTypes.StartOfFile && Rows[formatRowIndex].RowType != RowTypes.EndOfFile)
                            {
                                //find unindexed rows that could be iterations of the current loop row ("checking rows")
                                var checkRows = Owner.oFile.Row
                                                    .Where(row => row.TransactionIndex == -1
                                                                    && row.FormatRowIndex != -1
                                                                    && row.FormatRowIndex != formatRowIndex
                                                                    && Rows[row.FormatRowIndex].RowType != RowTypes.StartOfFile
                                                                    && Rows[row.FormatRowIndex].RowType != RowTypes.EndOfFile
                                                                    && Rows[row.FormatRowIndex].RowType != RowTypes.StartOfTransaction).ToList();

                                //each row in this transaction that matches the current loop row
                                var loopRows = Owner.oFile.Row.Where(row => row.TransactionIndex == transactionIndex
                                                                                && row.FormatRowIndex != -1
                                                                                && row.FormatRowIndex == formatRowIndex).ToList();

                                // A check row joins this transaction when CanMatchLoopKey accepts
                                // the pair of format rows and CheckLoopKey accepts the check row
                                // against any one of the transaction's rows of the current format
                                // row.
                                foreach (Row checkRow in checkRows)
                                {
                                    if (this.CanMatchLoopKey(Rows[formatRowIndex], Rows[checkRow.FormatRowIndex]))
                                    {
                                        foreach (Row loopRow in loopRows)
                                        {
                                            if (this.CheckLoopKey(loopRow, checkRow))
                                            {
                                                checkRow.TransactionIndex = transactionIndex;
                                                break;
                                            }
                                        }

                                    }
                                }
                            }
                        }

                        // Leftover rows of these four types are attached by structure, searching
                        // only rows this transaction already owns.
                        foreach (Row unIndexedRow in Owner.oFile.Row.Where(row => row.TransactionIndex == -1
                                                                        && row.FormatRowIndex != -1
                                                                        && (Rows[row.FormatRowIndex].RowType == RowTypes.SubHeader
                                                                            || Rows[row.FormatRowIndex].RowType == RowTypes.SubLoop
                                                                            || Rows[row.FormatRowIndex].RowType == RowTypes.EndOfTransaction
                                                                            || Rows[row.FormatRowIndex].RowType == RowTypes.Child)).ToList())
                        {
                            RowTypes eRowType = Rows[unIndexedRow.FormatRowIndex].RowType;
                            Row parentRow = null;

                            switch (eRowType)
                            {
                                case RowTypes.EndOfTransaction:
                                case RowTypes.SubHeader:
                                    //first loop row in the transaction
                                    parentRow = Owner.oFile.Row.Where(row => row.TransactionIndex == transactionIndex && Rows[row.FormatRowIndex].RowType == RowTypes.StartOfTransaction).FirstOrDefault();

                                    break;
                                case RowTypes.SubLoop:
                                    parentRow = Owner.oFile.Row.Where(row => row.TransactionIndex == transactionIndex && Rows[row.FormatRowIndex].RowType == RowTypes.Loop && row.FileIndex < unIndexedRow.FileIndex).LastOrDefault();
                                    break;
                                case RowTypes.Child:
                                    //parent row
                                    parentRow = Owner.oFile.Row.Where(row => row.TransactionIndex == transactionIndex && row.FormatRowIndex == Rows[unIndexedRow.FormatRowIndex].ChildOf && row.FileIndex < unIndexedRow.FileIndex).LastOrDefault();
                                    break;
                            }
                            // A row with no parent in this transaction stays at -1 and is tried
                            // again while the next transaction is processed.
                            unIndexedRow.TransactionIndex = parentRow == null ? -1 : transactionIndex;
                        }

                        //Last Row change 
                        Owner.oFile.TranEndRow = Owner.oFile.Row.Where(row => row.TransactionIndex == transactionIndex).Select(row => row.FileIndex).Max();
                    }
                }
                // The caller's current transaction is restored, because the loop above moved
                // TransIndex.
                Owner.oFile.TransIndex = initialIndex;
            }
        }

        /// <summary>
        /// Rows inside every transaction except the last are marked as natural children. Rows of
        /// the last transaction are detached and must be re-linked by loop key or by parent.
        /// </summary>
        private void LinkLoopKeysV2()
        {
            // Unlike LinkLoopKeys, this version runs for any number of transactions, including
            // one.
            if (bProcessNestedLoops)
            {
                int initialIndex = Owner.oFile.TransIndex;

                //unset transactionIndex of all rows except (this incorrectly assigns rows to transactions
                //initialize natural children
                for (int transactionIndex = 0; transactionIndex < Owner.oFile.TransCount; transactionIndex++)
                {
                    Owner.oFile.TransIndex = transactionIndex;
                    // The loop starts after the start row, so each transaction keeps its
                    // start-of-transaction row. That row anchors key matching even for the last
                    // transaction.
                    for (int fileRow = Owner.oFile.TranStartRow + 1; fileRow <= Owner.oFile.TranEndRow; fileRow++)
                    {
                        if (transactionIndex == Owner.oFile.TransCount - 1)
                        {
                            Owner.oFile.Row[fileRow].TransactionIndex = -1;
                        }
                        else
                        {
                            Owner.oFile.Row[fileRow].NaturalChild = true;
                        }
                    }
                }

                // Same claiming pass as in LinkLoopKeys. Only rows released above are candidates,
                // and each transaction in turn may claim them by matching loop keys.
                for (int transactionIndex = 0; transactionIndex < Owner.oFile.TransCount; transactionIndex++)
                {
                    Owner.oFile.TransIndex = transactionIndex;
                    for (int formatRowIndex = 0; formatRowIndex < Rows.Count; formatRowIndex++)
                    {
                        if (Rows[formatRowIndex].RowType != RowTypes.StartOfFile && Rows[formatRowIndex].RowType != RowTypes.EndOfFile)
                        {
                            //find unindexed rows that could be iterations of the current loop row ("checking rows")
                            var checkRows = Owner.oFile.Row
                                                .Where(row => row.TransactionIndex == -1
                                                                && row.FormatRowIndex != -1
                                                                && row.FormatRowIndex != formatRowIndex
                                                                && Rows[row.FormatRowIndex].RowType != RowTypes.StartOfFile
                                                                && Rows[row.FormatRowIndex].RowType != RowTypes.EndOfFile
                                                                && Rows[row.FormatRowIndex].RowType != RowTypes.StartOfTransaction).ToList();

                            //each row in this transaction that matches the current loop row
                            var loopRows = Owner.oFile.Row.Where(row => row.TransactionIndex == transactionIndex
                                                                            && row.FormatRowIndex != -1
                                                                            && row.FormatRowIndex == formatRowIndex).ToList();

                            foreach (Row checkRow in checkRows)
                            {
                                if (this.CanMatchLoopKey(Rows[formatRowIndex], Rows[checkRow.FormatRowIndex]))
                                {
                                    foreach (Row loopRow in loopRows)
                                    {
                                        if (this.CheckLoopKey(loopRow, checkRow))
                                        {
                                            checkRow.TransactionIndex = transactionIndex;
                                            break;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                // Rows still unassigned take the transaction of their structural parent: the first
                // start-of-transaction row, the nearest earlier Loop row, or the nearest earlier
                // row of their ChildOf format. With no parent they stay at -1.
                foreach (Row unIndexedRow in Owner.oFile.Row.Where(row => row.TransactionIndex == -1
                                                                        && row.FormatRowIndex != -1
                                                                        && (Rows[row.FormatRowIndex].RowType == RowTypes.SubHeader
                                                                            || Rows[row.FormatRowIndex].RowType == RowTypes.SubLoop
                                                                            || Rows[row.FormatRowIndex].RowType == RowTypes.EndOfTransaction
                                                                            || Rows[row.FormatRowIndex].RowType == RowTypes.Child
                                                                            || Rows[row.FormatRowIndex].RowType == RowTypes.Loop)).ToList())
                {
                    RowTypes eRowType = Rows[unIndexedRow.FormatRowIndex].RowType;
                    Row parentRow = null;

                    switch (eRowType)
                    {
                        case RowTypes.EndOfTransaction:
                        case RowTypes.SubHeader:
                            //first loop row in the transaction
                            parentRow = Owner.oFile.Row.Where(row => Rows[row.FormatRowIndex].RowType == RowTypes.StartOfTransaction).FirstOrDefault();

                            break;
                        case RowTypes.SubLoop:
                            parentRow = Owner.oFile.Row.Where(row => Rows[row.FormatRowIndex].RowType == RowTypes.Loop && row.FileIndex < unIndexedRow.FileIndex).LastOrDefault();
                            break;
                        case RowTypes.Loop:
                        case RowTypes.Child:
                            //parent row
                            parentRow = Owner.oFile.Row.Where(row => row.FormatRowIndex == Rows[unIndexedRow.FormatRowIndex].ChildOf && row.FileIndex < unIndexedRow.FileIndex).LastOrDefault();

                            break;
                    }
                    // The parent's own TransactionIndex is copied. Rows are handled in the order
                    // of Owner.oFile.Row, so a parent assigned earlier in this list passes its
                    // index on, while a parent still at -1 leaves the child at -1.
                    unIndexedRow.TransactionIndex = parentRow == null ? -1 : parentRow.TransactionIndex;
                    // NaturalChild marks each row that ended up in a transaction by this
                    // structural route.
                    unIndexedRow.NaturalChild = unIndexedRow.TransactionIndex != -1;
                }

                // Each transaction still owns its start row, so the maximum below always has at
                // least one value.
                for (int transactionIndex = 0; transactionIndex < Owner.oFile.TransCount; transactionIndex++)
                {
                    Owner.oFile.TransIndex = transactionIndex;
                    //Last Row change 
                    Owner.oFile.TranEndRow = Owner.oFile.Row.Where(row => row.TransactionIndex == transactionIndex).Select(row => row.FileIndex).Max();
                }
                // The caller's current transaction is restored, because the loops above moved
                // TransIndex.
                Owner.oFile.TransIndex = initialIndex;
            }
        }
        #endregion CB
        #endregion

        #region XML COLUMN BASED

        /// <summary>
        /// Every top-level XML child becomes one row of the single column format.
        /// </summary>
        protected virtual int MapXml_CB()
        {

            Owner.oFile.Clear();

            // Each child node of DataNode goes to MapXmlChild_CB, whatever its node type, and
            // becomes one row and one transaction.
            foreach (XmlNode node in Owner.oFile.DataNode.ChildNodes)
            {
                MapXmlChild_CB(node);
            }

            Owner.oFile.TranEndRow = Owner.oFile.Row.Count - 1;

            return Owner.oFile.TransCount;
        }

        /// <summary>
        /// Maps the xml children, string kind.
        /// </summary>
        /// <param name="Data">data.</param>
        protected virtual void MapXmlChild_CB(XmlNode Data)
        {

            Row currFileRow = null;
            XmlNode currXmlNode = null;
            Columns currFormatRow = null;
            int i = 0;

            // Column-based XML has one layout, so Columns serves as the format row for every node.
            currFormatRow = Columns;

            currFormatRow.CurrentFileRow = Owner.oFile.Row.Count;

            currFileRow = Owner.oFile.Add();

            string sValue;
            string attributeTitle = "";
            // attributeSet and attributeTitle carry over between columns. After a column with
            // HasAttributes, the following IsAttribute columns read that element's attributes
            // instead of the current node's own.
            bool attributeSet = false;
            try
            {
                for (i = 0; i < currFormatRow.Count; i++)
                {
                    currXmlNode = null;
                    sValue = string.Empty;

                    //First check for formName|name attributes
                    if (!string.IsNullOrEmpty(currFormatRow[i].AttributeName))
                    {
                        //Find Attribute via FormName|Name e.g. Value[@Name='EnvelopeID']
                        currXmlNode = Data.SelectSingleNode(string.Format(XPATH_GET_NODE_WITH_ATTRIBUTE_VALUE,
                                                    currFormatRow[i].Title, currFormatRow[i].AttributeName, currFormatRow[i].AttributeValue));

                        //Prepare for attributes
                        attributeSet = currFormatRow[i].HasAttributes;
                        if (attributeSet) { attributeTitle = currFormatRow[i].Title; }
                    }
                    else if (attributeSet && currFormatRow[i].IsAttribute)
                    {
                        // The query returns the element that carries this attribute, and that
                        // element node is what gets added.
                        currXmlNode = Data.SelectSingleNode(string.Format(XPATH_GET_ATTRIBUTE_NODE,
                                                    attributeTitle, currFormatRow[i].Title));
                    }
                    else if (!attributeSet && currFormatRow[i].IsAttribute)
                    {
                        // With no element column before it, the attribute is read from the current
                        // node. The collection returns null when the attribute is absent, which
                        // yields an empty value.
                        currXmlNode = Data.Attributes[currFormatRow[i].Title];
                    }
                    else
                    {
                        if (currFormatRow[i].HasXPathQuery)
                        {
                            var xPathResult = Data.XPath2Evaluate(currFormatRow[i].XPathQuery);

                            // A node-set result takes its first node, and an empty set gives "".
                            // Any other result, such as a string or number, is used through
                            // ToString.
                            if (xPathResult is XPath2NodeIterator)
                            {
                                if ((xPathResult as XPath2NodeIterator).Count > 0)
                                {
                                    (xPathResult as XPath2NodeIterator).MoveNext();
                                    sValue = (xPathResult as XPath2NodeIterator).Current.ToString();
                                }
                            }
                            else
                            {
                                sValue = xPathResult.ToString();
                            }
                        }
                        else
                        {
                            // The XmlNode indexer returns the first child element with this name,
                            // or null, which yields an empty value.
                            currXmlNode = Data[currFormatRow[i].Title];
                        }

                        //Prepare for attributes
                        attributeSet = currFormatRow[i].HasAttributes;
                        // A column without attributes sets attributeSet to false, so attribute
                        // columns must directly follow the element column they belong to.
                        if (attributeSet) { attributeTitle = currFormatRow[i].Title; }
                    }

                    // A found node is added through AddNode. Otherwise the XPath text, or an empty
                    // string, is added through AddValue.
                    if (currXmlNode == null)
                    {
                        currFileRow.AddValue(sValue, 0, 0);
                    }
                    else
                    {
                        currFileRow.AddNode(currXmlNode, 0, 0);
                    }
                }

                // Every XML child becomes its own transaction. The previous transaction is closed
                // at the row before the one just added.
                Owner.oFile.TranEndRow = Owner.oFile.Count - 2;
                // Example: for the third node Count is 3, so the second transaction ends at row 1
                // and the third starts at row 2. MapXml_CB closes the last transaction after its
                // loop.
                Owner.oFile.AddTrans();
                Owner.oFile.TranStartRow = Owner.oFile.Count - 1;
            }
            catch (XPath2Exception oEx)
            {
                // XPath errors are rethrown with the format, row, column and query so the failing
                // configuration can be identified.
                throw new FormatMapperXPathException(FormatName, currFormatRow.Name, currFormatRow[i].Title, currFormatRow[i].XPathQuery, oEx.Message, oEx.InnerException);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region XML ROW BASED
        /// <summary>
        /// XML is walked from the document element's children. The last transaction's end is set
        /// after the walk, then loop keys are linked.
        /// </summary>
        protected virtual int MapXml_RB()
        {

            Owner.oFile.Clear();

            // Top-level nodes are matched against every format row by name and row IDs, in format
            // order.
            foreach (XmlNode node in Owner.oFile.DataNode.ChildNodes)
            {
                MapXmlChild_RB(null, node);
            }

            Owner.oFile.TranEndRow = Owner.oFile.Row.Count - 1;
            if (UseUpdatedLoopKeyLogic)
            {
                LinkLoopKeysV2();
            }
            else
            {
                LinkLoopKeys();
            }
            return Owner.oFile.TransCount;
        }

        /// <summary>
        /// Maps one XML element and, recursively, its children. A node that matches no format row
        /// is skipped together with its subtree.
        /// </summary>
        protected virtual void MapXmlChild_RB(Columns ParentFormatRow, XmlNode Data)
        {
            List<XmlNode> mappedNodes = new List<XmlNode>();
            XmlNode currXmlNode = null;
            Row currFileRow = null;

            //find the current "format row"
            Columns currFormatRow = null;
            Columns childFormatRow = null;
            int i = 0;

            string attributeTitle = "";

            try
            {
                currFormatRow = FindXmlFormatRow(ParentFormatRow, Data);

                if (currFormatRow != null)
                {
                    currFormatRow.CurrentFileRow = Owner.oFile.Row.Count;

                    var iCurrentFileRow = Owner.oFile.Count;

                    currFileRow = Owner.oFile.Add();

                    currFileRow.FormatRowIndex = currFormatRow.Index;

                    // Transactions are opened and closed exactly as in MapJsonChild_RB.
                    if (currFormatRow.RowType == RowTypes.StartOfTransaction)
                    {
                        Owner.oFile.TranEndRow = iCurrentFileRow - 1;
                        Owner.oFile.AddTrans();
                        Owner.oFile.TranStartRow = iCurrentFileRow;
                    }

                    currFileRow.TransactionIndex = Owner.oFile.TransCount - 1;

                    string sValue;
                    bool attributeSet = false;
                    // Columns are read with the same rules as in MapXmlChild_CB, including the
                    // attribute carry-over between columns.
                    for (i = 0; i < currFormatRow.Count; i++)
                    {
                        //check if attributes
                        currXmlNode = null;
                        sValue = string.Empty;

                        //First check for formName|name attributes
                        if (!string.IsNullOrEmpty(currFormatRow[i].AttributeName))
                        {
                            //Find Attribute via FormName|Name e.g. Value[@Name='EnvelopeID']
                            currXmlNode = Data.SelectSingleNode(string.Format(XPATH_GET_NODE_WITH_ATTRIBUTE_VALUE,
                                                        currFormatRow[i].Title, currFormatRow[i].AttributeName, currFormatRow[i].AttributeValue));

                            //Prepare for attributes
                            attributeSet = currFormatRow[i].HasAttributes;
                            if (attributeSet) { attributeTitle = currFormatRow[i].Title; }
                        }
                        else if (attributeSet && currFormatRow[i].IsAttribute)
                        {
                            currXmlNode = Data.SelectSingleNode(string.Format(XPATH_GET_ATTRIBUTE_NODE,
                                                        attributeTitle, currFormatRow[i].Title));
                        }
                        else if (!attributeSet && currFormatRow[i].IsAttribute)
                        {
                            currXmlNode = Data.Attributes[currFormatRow[i].Title];
                        }
                        else
                        {
                            if (currFormatRow[i].HasXPathQuery)
                            {
                                var xPathResult = Data.XPath2Evaluate(currFormatRow[i].XPathQuery);

                                if (xPathResult is XPath2NodeIterator)
                                {
                                    if ((xPathResult as XPath2NodeIterator).Count > 0)
                                    {
                                        (xPathResult as XPath2NodeIterator).MoveNext();
                                        sValue = (xPathResult as XPath2NodeIterator).Current.ToString();
                                    }
                                }
                                else
                                {
                                    sValue = xPathResult.ToString();
                                }
                            }
                            else
                            {
                                currXmlNode = Data[currFormatRow[i].Title];
                            }

                            //Prepare for attributes
                            attributeSet = currFormatRow[i].HasAttributes;
                            if (attributeSet) { attributeTitle = currFormatRow[i].Title; }
                        }

                        if (currXmlNode == null)
                        {
                            currFileRow.AddValue(sValue, 0, 0);
                        }
                        else
                        {
                            currFileRow.AddNode(currXmlNode, 0, 0);
                        }
                    }

                    // Children are mapped in three passes: structural children allowed by the
                    // parent's type, then declared Child rows of this element, then any remaining
                    // Loop rows. This order controls the file row order that later transaction
                    // linking relies on. mappedNodes stops a node being mapped twice.
                    if (Data.HasChildNodes)
                    {
                        //iterate child nodes
                        foreach (XmlNode childNode in Data.ChildNodes)
                        {
                            // Example: the format lists Order (Loop), Note (SubLoop), Ref (Child
                            // of Order) and Item (Loop). An Order element whose children are Item,
                            // Note, Item and Ref then gives file rows Order, Note, Ref, Item,
                            // Item, whatever their document order.
                            if (mappedNodes.Contains(childNode))
                            {
                                continue;
                            }

                            //Process the child data
                            childFormatRow = FindXmlFormatRow(currFormatRow, childNode);
                            if (childFormatRow != null)
                            {
                                switch (currFormatRow.RowType)
                                {
                                    case RowTypes.StartOfFile:
                                        if (childFormatRow.RowType == RowTypes.StartOfTransaction || childFormatRow.RowType == RowTypes.Loop || childFormatRow.RowType == RowTypes.EndOfFile)
                                        {
                                            MapXmlChild_RB(currFormatRow, childNode);
                                            mappedNodes.Add(childNode);
                                        }
                                        break;
                                    case RowTypes.StartOfTransaction:
                                        if (childFormatRow.RowType == RowTypes.SubHeader || childFormatRow.RowType == RowTypes.Loop || childFormatRow.RowType == RowTypes.EndOfTransaction)
                                        {
                                            MapXmlChild_RB(currFormatRow, childNode);
                                            mappedNodes.Add(childNode);
                                        }
                                        break;
                                    // Loop children of a Loop are left for the third pass, so the
                                    // sub-loops of this element are written before its nested
                                    // loops.
                                    case RowTypes.Loop:
                                        if (childFormatRow.RowType == RowTypes.SubLoop)
                                        {
                                            MapXmlChild_RB(currFormatRow, childNode);
                                            mappedNodes.Add(childNode);
                                        }
                                        break;
                                    case RowTypes.SubHeader:
                                        if (childFormatRow.RowType == RowTypes.StartOfTransaction || childFormatRow.RowType == RowTypes.Loop)
                                        {
                                            MapXmlChild_RB(currFormatRow, childNode);
                                            mappedNodes.Add(childNode);
                                        }
                                        break;
                                }
                            }
                        }

                        foreach (XmlNode childNode in Data.ChildNodes)
                        {
                            if (mappedNodes.Contains(childNode))
                            {
                                continue;
                            }

                            //Process children children
                            childFormatRow = FindXmlFormatRow(currFormatRow, childNode);
                            if (childFormatRow != null)
                            {
                                //all contiguous child children 
                                if (childFormatRow.RowType == RowTypes.Child && childFormatRow.ChildOf >= 0 && Data.Name == this.Rows[childFormatRow.ChildOf].Name)
                                {
                                    MapXmlChild_RB(currFormatRow, childNode);
                                    mappedNodes.Add(childNode);
                                }
                            }
                        }

                        foreach (XmlNode childNode in Data.ChildNodes)
                        {
                            if (mappedNodes.Contains(childNode))
                            {
                                continue;
                            }

                            //Process the remaining child data
                            childFormatRow = FindXmlFormatRow(currFormatRow, childNode);
                            if (childFormatRow != null)
                            {
                                switch (currFormatRow.RowType)
                                {
                                    // The last pass takes Loop children of start-of-transaction
                                    // and Loop elements, and start-of-transaction or Loop children
                                    // of Child elements. A child node that no pass accepts is not
                                    // mapped, and neither is its subtree.
                                    case RowTypes.StartOfTransaction:
                                    case RowTypes.Loop:
                                        if (childFormatRow.RowType == RowTypes.Loop)
                                        {
                                            MapXmlChild_RB(currFormatRow, childNode);
                                            mappedNodes.Add(childNode);
                                        }
                                        break;
                                    case RowTypes.Child:
                                        if (childFormatRow.RowType == RowTypes.StartOfTransaction || childFormatRow.RowType == RowTypes.Loop)
                                        {
                                            MapXmlChild_RB(currFormatRow, childNode);
                                            mappedNodes.Add(childNode);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (XPath2Exception oEx)
            {
                throw new FormatMapperXPathException(FormatName, currFormatRow.Name, currFormatRow[i].Title, currFormatRow[i].XPathQuery, oEx.Message, oEx.InnerException);
            }
            catch (Exception)
            {
                throw;
            }
        }

        // finds the format row that corresponds to this xmlnode
        private Columns FindXmlFormatRow(Columns ParentFormatRow, XmlNode Data)
        {
            string sName = Data.Name;

            //if top level, skip the output row
            if (ParentFormatRow == null)
            {
                // At the top level any format row may match, not only start rows, as long as the
                // name and row IDs agree. The JSON mapper, by contrast, ignores names there.
                for (int i = 0; i < Rows.Count; i++)
                {
                    if (sName == Rows[i].Name && CheckXmlFormatRowIDs(Rows[i], Data))
                    {
                        return Rows[i];
                    }
                }
            }
            else
            {
                //first look for a child of the passed formatRow
                for (int i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                {
                    if (Rows[i].RowType == RowTypes.Child && Rows[i].ChildOf >= 0 && sName == Rows[i].Name && Rows[i].ChildOf == ParentFormatRow.Index)
                    {
                        if (CheckXmlFormatRowIDs(Rows[i], Data))
                        {
                            return Rows[i];
                        }
                    }
                }

                switch (ParentFormatRow.RowType)
                {
                    case RowTypes.StartOfFile:
                        for (int i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.StartOfTransaction || Rows[i].RowType == RowTypes.Loop || Rows[i].RowType == RowTypes.EndOfFile)
                            {
                                if (sName == Rows[i].Name && CheckXmlFormatRowIDs(Rows[i], Data))
                                {
                                    return Rows[i];
                                }
                            }
                        }
                        break;
                    case RowTypes.StartOfTransaction:
                        for (int i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.SubHeader || Rows[i].RowType == RowTypes.Loop || Rows[i].RowType == RowTypes.EndOfTransaction)
                            {
                                if (sName == Rows[i].Name && CheckXmlFormatRowIDs(Rows[i], Data))
                                {
                                    return Rows[i];
                                }
                            }
                        }
                        break;
                    case RowTypes.Loop:
                        //all contiguous child subloops 
                        bool bNoloopFound = true;
                        for (int i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.Loop)
                            {
                                if (sName == Rows[i].Name && CheckXmlFormatRowIDs(Rows[i], Data))
                                {
                                    return Rows[i];
                                }
                                else
                                {
                                    bNoloopFound = false;
                                }
                            }
                            else if (Rows[i].RowType == RowTypes.SubLoop)
                            {
                                if (bNoloopFound && sName == Rows[i].Name && CheckXmlFormatRowIDs(Rows[i], Data))
                                {
                                    return Rows[i];
                                }
                            }
                        }
                        break;
                    case RowTypes.SubHeader:
                    case RowTypes.Child:
                        for (int i = ParentFormatRow.Index + 1; i < Rows.Count; i++)
                        {
                            if (Rows[i].RowType == RowTypes.StartOfTransaction || Rows[i].RowType == RowTypes.Loop)
                            {
                                if (Rows[i].ChildOf >= 0 && sName == Rows[i].Name && Rows[i].ChildOf == ParentFormatRow.Index)
                                {
                                    if (CheckXmlFormatRowIDs(Rows[i], Data))
                                    {
                                        return Rows[i];
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            return null;
        }

        // Check if the xmlnode matches the row identifiers of the format row.
        private bool CheckXmlFormatRowIDs(Columns FormatRow, XmlNode Data)
        {
            XmlNode currXmlNode = null;

            //Check for RowIDs
            int i;
            RowID rid = new RowID();
            rid.Position = 0;
            try
            {
                // Attribute, XPath or child-element text is compared trimmed against each ID. The
                // loop stops at the first mismatch, so the row matches only when every ID was
                // checked.
                for (i = 0; i < FormatRow.RowIDList.Count; i++)
                {
                    currXmlNode = null;
                    string sValue = string.Empty;

                    rid = FormatRow.RowIDList[i];
                    if (rid.Position >= 0)
                    {
                        // The ID's column decides where the value comes from: an attribute of this
                        // node, an XPath query, or the first child element named by the column
                        // title.
                        if (FormatRow[rid.Position - 1].IsAttribute)
                        {
                            currXmlNode = Data.Attributes[FormatRow[rid.Position - 1].Title];
                        }
                        else if (FormatRow[rid.Position - 1].HasXPathQuery)
                        {
                            var xPathResult = Data.XPath2Evaluate(FormatRow[rid.Position - 1].XPathQuery);

                            if (xPathResult is XPath2NodeIterator)
                            {
                                if ((xPathResult as XPath2NodeIterator).Count > 0)
                                {
                                    (xPathResult as XPath2NodeIterator).MoveNext();
                                    sValue = (xPathResult as XPath2NodeIterator).Current.ToString();
                                }

                            }
                            else
                            {
                                sValue = xPathResult.ToString();
                            }
                        }
                        else
                        {
                            currXmlNode = Data[FormatRow[rid.Position - 1].Title];
                        }

                        if (currXmlNode != null)
                        {
                            // InnerText joins the text of all descendants, so a child element with
                            // nested markup compares as its combined text.
                            sValue = currXmlNode.InnerText;
                        }
                    }


                    if (sValue.Trim() != rid.Value.Trim())
                    {
                        break;
                    }
                }

                // The index reaches the count only when no break occurred.
                return i >= FormatRow.RowIDList.Count;
            }
            catch (XPath2Exception oEx)
            {
                throw new FormatMapperXPathException(FormatName, FormatRow.Name, FormatRow[rid.Position - 1].Title, FormatRow[rid.Position - 1].XPathQuery, oEx.Message, oEx.InnerException);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
        #endregion

        #region Get Info

        public virtual void SetTransactionIndex(int iIndex)
        {
            // Both stacks are per-transaction evaluation state. They are emptied here so an
            // exception that escaped part-way through the previous transaction cannot leave
            // entries behind.
            paramStack.Clear();
            osFieldConversionStack.Clear();
            // Any other FormatType throws before a transaction is selected.
            switch (FormatType)
            {
                case FormatType.ColumnBased:
                    SetTransactionIndex_CB(iIndex);
                    break;
                case FormatType.RowBased:
                    SetTransactionIndex_RB(iIndex);
                    break;

                default:
                        throw new FormatMapperException(INVALID_FORMAT_TYPE);
            }
        }

        /// <summary>
        /// Both passes cache the answer on the format row through CurrentFileRow, so the first
        /// matching file row in the transaction becomes the value that row's parameters read.
        /// </summary>
        internal virtual void SetTransactionIndex_CB(int iIndex)
        {
            Owner.oFile.TransIndex = iIndex;
            // In both column-based mappers each transaction is a single row. Its start row is
            // therefore also the item row that item-level Column parameters read.
            Columns.CurrentFileRow = Owner.oFile.TranStartRow;
        }

        /// <summary>
        /// Every format row's CurrentFileRow is reset except file-level rows, which keep the
        /// positions set while mapping.
        /// </summary>
        internal virtual void SetTransactionIndex_RB(int iIndex)
        {
            Owner.oFile.TransIndex = iIndex;

            for (var i = 0; i < Rows.Count; i++)
            {
                var currFormatRow = Rows[i];
                if (currFormatRow.RowType != RowTypes.StartOfFile && currFormatRow.RowType != RowTypes.EndOfFile)
                {
                    currFormatRow.CurrentFileRow = -1;
                }
            }

            // For each format row, the first file row in the transaction's range that maps to it
            // becomes CurrentFileRow, which RowPosition parameters read. Later rows of the same
            // format are not seen here.
            for (var i = 0; i < Rows.Count; i++)
            {
                var currFormatRow = Rows[i];
                if (currFormatRow.RowType != RowTypes.StartOfFile && currFormatRow.RowType != RowTypes.EndOfFile)
                {
                    currFormatRow.CurrentFileRow = -1;
                    for (int FileIndex = Owner.oFile.TranStartRow; FileIndex <= Owner.oFile.TranEndRow; FileIndex++)
                    {
                        var row = Owner.oFile[FileIndex];
                        // With nested loops, rows in the range that were re-linked to another
                        // transaction are skipped.
                        if (!bProcessNestedLoops || row.TransactionIndex == Owner.oFile.TransIndex)
                        {
                            if (row.FormatRowIndex == i)
                            {
                                // A row whose parent has no row in this transaction stays unmapped
                                // (-1).
                                if (!this.ParentRowIsMapped(i))
                                {
                                    break;
                                }
                                currFormatRow.CurrentFileRow = FileIndex;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns "" when no Value has this title, because index -1 evaluates to an empty string.
        /// </summary>
        public string GetTransactionValue(string sTitle)
        {
            return GetStrCalcResults(GetValueParamIndex(sTitle));
        }

        /// <summary>
        /// The ID is turned into a parameter index. An unknown ID gives "".
        /// </summary>
        public string GetTransactionValue(int iParam)
        {
            iParam = GetValueParamIndex(iParam);
            return GetStrCalcResults(iParam);
        }

        #endregion

        #region CalculationMethods

        #region Calculate Values

        /// <summary>
        /// Indexes of the Data parameters currently being evaluated. The string and numeric paths
        /// share it, and it is emptied for each transaction.
        /// </summary>
        internal Stack<int> paramStack = new Stack<int>();

        /// <summary>
        /// True only for transaction-level sum and count parameters. An index of -1 or less always
        /// gives false.
        /// </summary>
        public bool IsDestTxnParam(int iParamIndex)
        {
            bool bRetVal = false;

            if (iParamIndex > -1)
            {
                var e = Params[iParamIndex].FunctionType;
                if (e == ParameterFunctionTypes.TxnSum || e == ParameterFunctionTypes.TxnCount)
                {
                    bRetVal = true;
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// True only for file-level sum and count parameters. An index of -1 or less always gives
        /// false.
        /// </summary>
        public bool IsDestFileParam(int iParamIndex)
        {
            bool bRetVal = false;

            if (iParamIndex > -1)
            {
                var e = Params[iParamIndex].FunctionType;
                if (e == ParameterFunctionTypes.FileSum || e == ParameterFunctionTypes.FileCount)
                {
                    bRetVal = true;
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// A negative index gives "" without error. Constants return their stored text, Data
        /// parameters go through the cycle guard, and Math and Function parameters are evaluated
        /// recursively.
        /// </summary>
        public string GetStrCalcResults(int iParamIndex)
        {
            // p stays null when the index is negative or the lookup fails. The circular-reference
            // handler checks this when it builds its message.
            Param p = null;
            string sRet = "";

            try
            {
                if (iParamIndex >= 0)
                {
                    // An index past the end of Params throws, and the exception is wrapped with
                    // this method's name below.
                    p = Params[iParamIndex];

                    switch (p.ParamType)
                    {
                        case ParameterTypes.Constant:
                            // Constants return StrValue as stored, with no formatting applied.
                            sRet = p.StrValue;
                            break;

                        case ParameterTypes.Data:
                            // paramStack holds every Data parameter currently being evaluated.
                            // Meeting the same index again means the parameters refer to each
                            // other. An unprocessed exception is thrown here and turned into a
                            // readable message as the stack unwinds.
                            if (paramStack.Contains(iParamIndex))
                            {
                                throw new FormatMapperParameterException();
                            }
                            else
                            {
                                try
                                {
                                    paramStack.Push(iParamIndex);
                                    sRet = GetParamResults(p);
                                }
                                finally
                                {
                                    // The pop sits in finally so that an exception further down
                                    // cannot leave a stale index on the stack. A stale index would
                                    // make later, unrelated evaluations report a false circular
                                    // reference.
                                    paramStack.Pop();
                                }
                            }
                            break;
                        case ParameterTypes.Math:
                            // Only Data parameters are pushed on paramStack. Math and Function
                            // parameters recurse without being recorded.
                            sRet = GetStrMathResult(p);
                            break;
                        case ParameterTypes.Function:
                            try
                            {
                                sRet = GetStrFuncResult(p);
                            }
                            catch { throw; }
                            break;
                    }
                }
                return sRet;
            }
            catch (FormatMapperParameterException oe)
            {
                // Only the innermost handler builds the message. It walks the stack to list the
                // chain of equations and rethrows with Processed set, so the outer frames pass it
                // on unchanged instead of wrapping it again.
                if (!oe.Processed)
                {
                    //If we got this far we are unraveling an exception thrown by another parameter.
                    string sTempEquation = p == null ? string.Empty : p.UnparsedEquation;
                    // Example: A is evaluated, reads B, and B asks for A again. The innermost
                    // frame has p = A and the stack [B, A] from the top. Prepending each entry
                    // gives "A, B, A", each part being that parameter's unparsed equation.
                    foreach (var iParameterIndex in paramStack.ToArray())
                    {
                        sTempEquation = string.Format("{0}, {1}", Params[iParameterIndex].UnparsedEquation, sTempEquation);
                    }
                    //If p is null (we are at the top level parameter) remove the leading comma space
                    if (p == null && sTempEquation.Length >= 2)
                    {
                        sTempEquation = sTempEquation.Substring(2);
                    }
                    throw new FormatMapperParameterException(string.Format("Circular reference between mapping parameters: {0}", sTempEquation),true);
                }
                throw;
            }
            catch (FormatMapperException oe)
            {
                // Other mapper exceptions get this method's name prefixed, so a nested failure
                // reads as a chain of method names.
                throw new FormatMapperException(string.Format("{0}: {1}", "GetStrCalcResults", oe.Message),oe);
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetStrCalcResults", oe.Message));
            }
        }

        /// <summary>
        /// A negative index gives 0 without error. Data parameters are converted with StrToFloat.
        /// </summary>
        public double GetNumCalcResults(int iParamIndex)
        {
            Param p = null;
            double dRet = 0;

            try
            {
                if (iParamIndex >= 0)
                {
                    p = Params[iParamIndex];

                    switch (p.ParamType)
                    {
                        case ParameterTypes.Constant:
                            // Constants use their stored NumValue rather than parsing StrValue.
                            dRet = p.NumValue;
                            break;

                        case ParameterTypes.Data:
                            // Same circular-reference guard as the string path. Both paths share
                            // paramStack, so a cycle that crosses between string and numeric
                            // evaluation is still detected.
                            if (paramStack.Contains(iParamIndex))
                            {
                                throw new FormatMapperParameterException();
                            }
                            else
                            {
                                try
                                {
                                    paramStack.Push(iParamIndex);
                                    dRet = Conversions.StrToFloat(GetParamResults(p));
                                }
                                finally
                                {
                                    paramStack.Pop();
                                }
                            }
                            break;
                        case ParameterTypes.Math:
                            dRet = GetMathResult(p);
                            break;
                        case ParameterTypes.Function:
                            dRet = GetNumFuncResult(p);
                            break;
                    }
                }
                return dRet;
            }
            catch (FormatMapperParameterException oe)
            {
                if (!oe.Processed)
                {
                    //If we got this far we are unraveling an exception thrown by another parameter.
                    string sTempEquation = p == null ? string.Empty : p.UnparsedEquation;
                    foreach (var iParameterIndex in paramStack.ToArray())
                    {
                        sTempEquation = string.Format("{0}, {1}", Params[iParameterIndex].UnparsedEquation, sTempEquation);
                    }
                    //If p is null (we are at the top level parameter) remove the leading comma space
                    if (p == null && sTempEquation.Length >= 2)
                    {
                        sTempEquation = sTempEquation.Substring(2);
                    }
                    throw new FormatMapperParameterException(string.Format("Circular reference between mapping parameters: {0}", sTempEquation), true);
                }
                throw;
            }
            catch (FormatMapperException oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetNumCalcResults", oe.Message), oe);
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetNumCalcResults", oe.Message));
            }
        }

        //Evaluates the data components of a parameter (data meaning non-functional)
        public string GetParamResults(Param Param)
        {
            int iRow;
            int iCell;
            int i = 0;
            string sValue1;
            Columns oRow;
            Obdalia.Pub.Map.ITokenTableEntry te;

            RowLink rl = null;
            string sRet = "";

            try
            {
                switch (Param.DataType)
                {
                    case ParameterDataTypes.Column:
                        // Item-level columns read the current item row. Every other column reads
                        // the transaction's first row.
                        if (Param.ParamIndex1 >= 0 && Columns != null)
                        {
                            // A negative FileColIndex leaves the result empty.
                            iCell = Columns[Param.ParamIndex1].FileColIndex;
                            if (iCell >= 0)
                            {
                                if (Columns[Param.ParamIndex1].ItemLevel)
                                {
                                    sValue1 = Owner.oFile[Columns.CurrentFileRow].CellValue[iCell];
                                }
                                else
                                {
                                    sValue1 = Owner.oFile[Owner.oFile.TranStartRow].CellValue[iCell];
                                }
                                // The raw cell is normalised by UnFormatValue using the column's
                                // DataType and SubType.
                                sRet = UnFormatValue(Columns[Param.ParamIndex1].DataType, Columns[Param.ParamIndex1].SubType, sValue1);
                            }
                        }
                        break;

                    case ParameterDataTypes.RowPosition:
                        if (Param.ParamIndex1 >= 0 && Param.ParamIndex2 >= 0)
                        {
                            // A format row with no file row in this transaction gives "".
                            iRow = Rows[Param.ParamIndex1].CurrentFileRow;
                            if (iRow >= 0)
                            {
                                // ParamIndex2 is a 0-based cell position in both the file row and
                                // the format row.
                                sValue1 = Owner.oFile[iRow].CellValue[Param.ParamIndex2];
                                oRow = Rows[Param.ParamIndex1];
                                sRet = UnFormatValue(oRow[Param.ParamIndex2].DataType, oRow[Param.ParamIndex2].SubType, sValue1);
                            }
                        }
                        break;

                    case ParameterDataTypes.Token:
                        sRet = GetToken(Param.ParamIndex1);
                        break;

                    case ParameterDataTypes.Information:
                        sRet = GetSpecialParam(Param.SpecialType);
                        break;

                    case ParameterDataTypes.Address:
                        // Address and terms values come straight from the stored collections,
                        // without UnFormatValue.
                        sRet = Addresses[Param.ParamIndex1].Value[Param.ParamIndex2];
                        break;

                    case ParameterDataTypes.DiscountTerms:
                        sRet = Terms.Value[Param.ParamIndex1];
                        break;

                    case ParameterDataTypes.Link:
                        // SetLinkMapper(true) runs for each Link parameter. It asks for the linked
                        // document again only when its keys changed or a re-initialisation is due.
                        SetLinkMapper(true);
                        if (LinkMapper != null)
                        {
                            // A RowLink whose partner name matches is used, but a RowLink with an
                            // empty partner name wins at once.
                            for (i = 0; i < RowLinks.Count; i++)
                            {
                                if (RowLinks[i].PartnerName == Mapper.PartnerName || RowLinks[i].PartnerName.Length == 0)
                                {
                                    rl = RowLinks[i];
                                    if (rl.PartnerName.Length == 0)
                                        break;
                                }
                            }
                            string sTokenValue = "";
                            // When LinkMapper.IsChildToken accepts the link token and the
                            // requested token, the Value whose ID equals rl.Link supplies the key,
                            // and that key is looked up in LinkMapper first.
                            if (rl != null && LinkMapper.IsChildToken(rl.Link, Param.ParamIndex1))
                            {
                                for (i = 0; i < Values.Count; i++)
                                {
                                    if (Values[i].ID == rl.Link)
                                    {
                                        sTokenValue = GetStrCalcResults(Values[i].ParamIndex);
                                        break;
                                    }
                                }
                                // When the link value cannot be found in the linked mapper, the
                                // result stays empty.
                                if (!LinkMapper.FindTokenValue(rl.Link, sTokenValue))
                                    break;
                            }
                            te = LinkMapper.FindToken(Param.ParamIndex1);
                            if (te != null)
                            {
                                // A value is read only when the token's loop in the linked mapper
                                // currently has a position.
                                if (LinkMapper.LoopIndex[te.LoopTable.Id] > -1)
                                    sRet = LinkMapper.Value[Param.ParamIndex1];
                            }
                        }
                        break;

                    case ParameterDataTypes.FieldConversion:
                        // GetFieldConversion returns an empty string in this class.
                        sRet = GetFieldConversion(Param.ParamIndex1);
                        break;
                }

                return sRet;
            }
            catch (FormatMapperParameterException)
            {
                // Rethrown unchanged, so the circular-reference handler in GetStrCalcResults still
                // receives it.
                throw;
            }
            catch (FormatMapperException oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetParamResults", oe.Message), oe);
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetParamResults", oe.Message));
            }
        }

        public string GetStrMathResult(Param Param)
        {
            string sRet = "";
            string s1 = "";
            string s2 = "";

            try
            {
                // Both operands are evaluated even when the operator is not Addition.
                s1 = GetStrCalcResults(Param.ParamIndex1);
                s2 = GetStrCalcResults(Param.ParamIndex2);

                if (Param.MathType == ParameterMathTypes.Addition)
                {
                    // String math only concatenates on Addition. The other operators give "".
                    sRet = s1 + s2;
                }
                return sRet;
            }
            catch (FormatMapperException oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","GetStrMathResult",oe.Message), oe);
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","GetStrMathResult",oe.Message));
            }

        }

        public double GetMathResult(Param Param)
        {
            double dRet = 0;
            double d1 = 0;
            double d2 = 0;

            try
            {
                // A negative operand index evaluates to 0, so a missing operand acts as zero. For
                // example, Subtraction with no second operand returns d1.
                d1 = GetNumCalcResults(Param.ParamIndex1);
                d2 = GetNumCalcResults(Param.ParamIndex2);

                switch (Param.MathType)
                {
                    case ParameterMathTypes.Addition:
                        dRet = d1 + d2;
                        break;
                    case ParameterMathTypes.Subtraction:
                        dRet = d1 - d2;
                        break;
                    case ParameterMathTypes.Multiplication:
                        dRet = d1 * d2;
                        break;
                    case ParameterMathTypes.Division:
                        // Division by zero follows double arithmetic and gives infinity or NaN
                        // without throwing.
                        dRet = d1 / d2;
                        break;
                }
                return dRet;
            }
            catch (FormatMapperException oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","GetMathResult",oe.Message),oe);
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetMathResult", oe.Message));
            }
        }

        public bool GetLogicResult(Cond Cond1)
        {
            string s1;
            string s2;
            bool bRet = true;

            try
            {
                // A Condition of 0 or less means no test, so the result is true.
                if (Cond1.Condition > 0)
                {
                    s1 = GetStrCalcResults(Cond1.ParamIndex1);
                    s2 = GetStrCalcResults(Cond1.ParamIndex2);

                    // The Condition number is cast to ComparisonType, and both sides are compared
                    // as strings by GetCompareResults.
                    bRet = Conversions.GetCompareResults(s1, s2, (ComparisonType)Cond1.Condition);
                }
                return bRet;
            }
            catch (FormatMapperException oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}","GetLogicResult",oe.Message),oe);
            }
            catch (Exception oe)
            {   
                throw new FormatMapperException(string.Format("{0}: {1}","GetLogicResult",oe.Message));
            }
        }

        /// <summary>
        /// Numeric counterpart of GetStrFuncResult. Numeric functions compute their value directly,
        /// and text functions have their result converted with StrToFloat.
        /// </summary>
        public double GetNumFuncResult(Param Param)
        {
            double dRet = 0;
            double d1;
            string s1, s2, s3;
            int i, j;
            string sFunc = "";

            try
            {
                // TxnCount and FileCount have no case here and give 0, like the sum types.
                switch (Param.FunctionType)
                {
                    // Running totals are not computed per parameter. IsDestTxnParam and
                    // IsDestFileParam identify these types so they can be handled elsewhere.
                    case ParameterFunctionTypes.TxnSum:
                    case ParameterFunctionTypes.FileSum:
                        return 0;

                    case ParameterFunctionTypes.Sum:
                        sFunc = "SUM()";
                        dRet = GetNumFuncSum(Param.ParamSubType, Param.ParamIndex1, Param.ParamIndex2, Param.ParamIndex3);
                        break;
                        
                    case ParameterFunctionTypes.SumItems:
                        sFunc = "SUM_ITEMS()";
                        dRet = GetNumFuncSumItem(Param.ParamSubType, Param.ParamIndex1, Param.ParamIndex2, Param.ParamIndex3);
                        break;

                    case ParameterFunctionTypes.Num:
                        sFunc = "NUM()";
                        dRet = GetNumCalcResults(Param.ParamIndex1);
                        break;

                    case ParameterFunctionTypes.Int:
                        sFunc = "INT()";
                        d1 = GetNumCalcResults(Param.ParamIndex1);
                        i = (int)Math.Truncate(GetNumCalcResults(Param.ParamIndex2));
                        // The cast to int truncates toward zero after scaling. Unlike the string
                        // form, no output width is applied.
                        dRet = (int)(d1 * Math.Pow(10, i));
                        break;

                    case ParameterFunctionTypes.Sign:
                        sFunc = "SIGN()";
                        d1 = GetNumCalcResults(Param.ParamIndex1);
                        // Zero counts as positive and gives 1.
                        if (d1 < 0)
                            dRet = -1;
                        else
                            dRet = 1;
                        break;

                    case ParameterFunctionTypes.Abs:
                        sFunc = "ABS()";
                        dRet = Math.Abs(GetNumCalcResults(Param.ParamIndex1));
                        break;

                    case ParameterFunctionTypes.String:
                        // STRING() in a numeric context parses the string result back into a
                        // number.
                        dRet = Conversions.StrToFloat(GetStrCalcResults(Param.ParamIndex1));
                        break;

                    case ParameterFunctionTypes.Instr:
                        sFunc = "INSTR()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);

                        // Same 1-based, case-insensitive search as the string form of INSTR. 0
                        // means not found.
                        i = s1.ToUpper().IndexOf(s2.ToUpper()) + 1;

                        if (Param.ParamIndex3 != -1)
                        {
                            j = (int)Math.Truncate(GetNumCalcResults(Param.ParamIndex3));

                            j--;
                            while (i != 0 && j > 0)
                            {
                                i = s1.ToUpper().IndexOf(s2.ToUpper(), i) + 1;
                                j--;
                            }
                        }
                        dRet = i;
                        break;

                    case ParameterFunctionTypes.Len:
                        sFunc = "LEN()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        dRet = s1.Length;
                        break;

                    // In this numeric path, the text functions run as in the string path and their
                    // result goes through StrToFloat, so only numeric text gives a useful value.
                    case ParameterFunctionTypes.StripChars:
                        sFunc = "STRIP_CHARS()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);
                        dRet = Conversions.StrToFloat(Conversions.ParseOutUnwantedChars(s1, s2));
                        break;

                    case ParameterFunctionTypes.Unescape:
                        sFunc = "UNESCAPE()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        dRet = Conversions.StrToFloat(Conversions.Unescape(s1));
                        break;

                    case ParameterFunctionTypes.ReplaceString:
                        sFunc = "REPLACE_STRING()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);
                        s3 = GetStrCalcResults(Param.ParamIndex3);
                        i = Conversions.StrToInt(GetStrCalcResults(Param.ParamIndex4));
                        dRet = Conversions.StrToFloat(Conversions.ReplaceStrings(s1, s2, s3, i));
                        break;

                    case ParameterFunctionTypes.UpperCase:
                        sFunc = "UPPER_CASE()";
                        dRet = Conversions.StrToFloat(GetStrCalcResults(Param.ParamIndex1).ToUpper());
                        break;

                    case ParameterFunctionTypes.LowerCase:
                        sFunc = "LOWER_CASE()";
                        dRet = Conversions.StrToFloat(GetStrCalcResults(Param.ParamIndex1).ToLower());
                        break;

                    case ParameterFunctionTypes.Ucc128Parse:
                        sFunc = "UCC128_PARSE()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        i = Conversions.StrToInt(GetStrCalcResults(Param.ParamIndex2));
                        dRet = Conversions.StrToFloat(Mapper.ParseUCC128(s1, i));
                        break;

                    case ParameterFunctionTypes.IsChildToken:
                        sFunc = "IS_CHILD()";
                        dRet = Conversions.StrToFloat(IsChildToken(Param.ParamIndex1, Param.ParamIndex2));
                        break;

                    case ParameterFunctionTypes.IndexValue:
                        sFunc = "INDEXVALUE()";
                        dRet = Conversions.StrToFloat(GetIndexValue(Param.ParamIndex1, Param.ParamIndex2));
                        break;

                    case ParameterFunctionTypes.FirstValue:
                        sFunc = "FIRSTVALUE()";
                        dRet = Conversions.StrToFloat(GetFirstValue(Param.ParamIndex1));
                        break;

                    case ParameterFunctionTypes.LastValue:
                        sFunc = "LASTVALUE()";
                        dRet = Conversions.StrToFloat(GetLastValue(Param.ParamIndex1));
                        break;

                    case ParameterFunctionTypes.IsTranslatable:
                        sFunc = "IS_TRANSLATABLE()";
                        dRet = Conversions.StrToFloat(IsTranslatable());
                        break;

                    case ParameterFunctionTypes.Case:
                        sFunc = "CASE()";
                        dRet = Conversions.StrToFloat(Case(Param));
                        break;

                    case ParameterFunctionTypes.RoundReal:
                        sFunc = "REAL_ROUND()";
                        d1 = GetNumCalcResults(Param.ParamIndex1);
                        // The digit count is rounded, so 1.6 digits behaves as 2.
                        i = (int)Math.Round(GetNumCalcResults(Param.ParamIndex2));
                        // Same scaling as the string form. The digit count here is rounded from a
                        // number rather than parsed as an integer string.
                        j = (int)Math.Round(Math.Pow(10, i));

                        if (!Conversions.StrToBool(GetStrCalcResults(Param.ParamIndex3)))
                            dRet = Math.Round((d1 * j), MidpointRounding.ToEven) / j;
                        else
                            dRet = Math.Round((d1 * j), MidpointRounding.AwayFromZero) / j;
                        break;
                    
                    case ParameterFunctionTypes.TruncateReal:
                        sFunc = "REAL_TRUNCATE()";
                        d1 = GetNumCalcResults(Param.ParamIndex1);
                        i = (int)Math.Round(GetNumCalcResults(Param.ParamIndex2));
                        j = (int)Math.Round(Math.Pow(10, i));
                        // Example: -1.239 with 2 digits gives -123.9, which truncates to -123, so
                        // the result is -1.23.
                        dRet = (Math.Truncate(d1 * j)) / j;
                        break;

                    case ParameterFunctionTypes.Switch:
                        sFunc = "SWITCH()";
                        //Add each sParam, if it returns a value (non-blank) use it
                        j = 0;
                        s1 = "";
                        // The first parameter that gives a non-empty string wins. When all are
                        // empty, the result is "", and in this numeric path that is then passed to
                        // StrToFloat.
                        while (j < Param.ParamIndex.Count)
                        {
                            s1 = GetStrCalcResults(Param.ParamIndex[j]);
                            if (s1.Length > 0)
                                break;
                            j++;
                        }
                        dRet = Conversions.StrToFloat(s1);
                        break;

                    case ParameterFunctionTypes.IfThenElse:
                        sFunc = "IF_THEN_ELSE()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);
                        s3 = GetStrCalcResults(Param.ParamIndex3);

                        // GetCompareResults takes value1, value2 and then the operator, so here
                        // the second parameter is the operator.
                        if (Conversions.GetCompareResults(s1, s3, s2))
                            dRet = GetNumCalcResults(Param.ParamIndex4);
                        else
                            dRet = GetNumCalcResults(Param.ParamIndex5);
                        break;

                    case ParameterFunctionTypes.IfOrThenElse:
                        sFunc = "IF_OR_THEN_ELSE()";
                        j = 0;
                        // Triples are read as value1, operator, value2. The OR form returns the
                        // then value (second to last) on the first comparison that holds, and the
                        // else value (last) when none do.
                        while (j < Param.ParamIndex.Count - 2)
                        {
                            s1 = GetStrCalcResults(Param.ParamIndex[j]);
                            s2 = GetStrCalcResults(Param.ParamIndex[j + 1]);
                            s3 = GetStrCalcResults(Param.ParamIndex[j + 2]);

                            if (Conversions.GetCompareResults(s1, s3, s2))
                            {
                                dRet = GetNumCalcResults(Param.ParamIndex[Param.ParamIndex.Count - 2]);
                                return dRet;
                            }
                            else
                            {
                                j += 3;
                            }
                        }
                        dRet = GetNumCalcResults(Param.ParamIndex[Param.ParamIndex.Count - 1]);
                        break;

                    case ParameterFunctionTypes.IfAndThenElse:
                        sFunc = "IF_AND_THEN_ELSE()";
                        j = 0;
                        // The AND form returns the else value (last) on the first comparison that
                        // fails. The then value (second to last) is used only when every triple
                        // holds.
                        while (j < Param.ParamIndex.Count - 2)
                        {
                            s1 = GetStrCalcResults(Param.ParamIndex[j]);
                            s2 = GetStrCalcResults(Param.ParamIndex[j + 1]);
                            s3 = GetStrCalcResults(Param.ParamIndex[j + 2]);

                            if (!Conversions.GetCompareResults(s1, s3, s2))
                            {
                                dRet = GetNumCalcResults(Param.ParamIndex[Param.ParamIndex.Count - 1]);
                                return dRet;
                            }
                            else
                            {
                                j += 3;
                            }
                        }
                        dRet = GetNumCalcResults(Param.ParamIndex[Param.ParamIndex.Count - 2]);
                        break;

                    case ParameterFunctionTypes.StrEqual:
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);

                        // Both strings are upper-cased, so the comparison ignores case.
                        if (s1.ToUpper() == s2.ToUpper())
                            dRet = 1;
                        else
                            dRet = 0;
                        break;

                    case ParameterFunctionTypes.InstrCS:
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);

                        // The case-sensitive form of INSTR: the strings are compared as they are.
                        i = s1.IndexOf(s2) + 1;

                        if (Param.ParamIndex3 != -1)
                        {
                            j = (int)Math.Truncate(GetNumCalcResults(Param.ParamIndex3));

                            j--;
                            while (i != 0 && j > 0)
                            {
                                i = s1.IndexOf(s2, i) + 1;
                                j--;
                            }
                        }
                        dRet = i;
                        break;

                    case ParameterFunctionTypes.StrEqualCS:
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);

                        // StrEqualCS compares exactly, so "a" and "A" give 0.
                        if (s1 == s2)
                            dRet = 1;
                        else
                            dRet = 0;
                        break;
                }
                return dRet;
            }
            catch (FormatMapperException oe)
            {
                throw new FormatMapperException(string.Format("{0}:{1}: {2}", "GetNumFuncResult",sFunc , oe.Message), oe);
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}:{1}: {2}", "GetNumFuncResult",sFunc , oe.Message));
            }
        }

        /// <summary>
        /// SUM() and SUM_ITEMS() give 0 here, and their string forms give an empty string. Derived
        /// formats override them.
        /// </summary>
        public virtual double GetNumFuncSum(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3){return 0;}
        public virtual double GetNumFuncSumItem(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3){return 0;}

        /// <summary>
        /// Evaluates a Function parameter to text. Arguments are evaluated through
        /// GetStrCalcResults or GetNumCalcResults, depending on whether the function treats them as
        /// text or numbers.
        /// </summary>
        public string GetStrFuncResult(Param Param)
        {
            string sRet = "";
            string s1, s2, s3;
            int i, j, k, l, m, n;
            long lValue;
            Nullable<DateTimeOffset> dDateTimeOffset;
            double d1;
            string sFunc = "";
            try
            {
                switch (Param.FunctionType)
                {
                    case ParameterFunctionTypes.TxnSum:
                    case ParameterFunctionTypes.FileSum:
                        return string.Empty;

                    case ParameterFunctionTypes.Sum:
                        sFunc = "SUM()";
                        sRet = GetStrFuncSum(Param.ParamSubType, Param.ParamIndex1, Param.ParamIndex2, Param.ParamIndex3);
                        break;
                        
                    case ParameterFunctionTypes.SumItems:
                        sFunc = "SUM_ITEMS()";
                        sRet = GetStrFuncSumItem(Param.ParamSubType, Param.ParamIndex1, Param.ParamIndex2, Param.ParamIndex3);
                        break;

                    // NUM() returns the double's default ToString, so 12.50 comes back as "12.5",
                    // using the current culture's decimal separator.
                    case ParameterFunctionTypes.Num:
                        sFunc = "NUM()";
                        sRet = GetNumCalcResults(Param.ParamIndex1).ToString();
                        break;

                    case ParameterFunctionTypes.Int:
                        sFunc = "INT()";
                        d1 = GetNumCalcResults(Param.ParamIndex1);

                        i = (int)Math.Truncate(GetNumCalcResults(Param.ParamIndex2));
                        // k is the output width. A longer result is cut to its first k characters,
                        // and a shorter one is zero-padded. Example: d1 12.345, i 2, k 6 gives
                        // lValue 1234 and "001234". d1 -12, i 0, k 4 pads to 3 digits, giving
                        // "-012", because the minus sign takes one place. A k of 0 or less leaves
                        // the digits as they are.
                        k = (int)Math.Truncate(GetNumCalcResults(Param.ParamIndex3));

                        // The cast to long truncates toward zero after scaling by 10^i. Example:
                        // 12.349 with i 2 gives 1234.
                        lValue = (long)(d1 * Math.Pow(10, i));
                        sRet = (lValue).ToString();

                        m = sRet.Length;
                        if (m > k && k > 0)
                        {
                            sRet = sRet.Substring(0, k);
                        }
                        else if (m < k)
                        {
                            n = lValue >= 0 ? k : k - 1;
                            sRet = lValue.ToString("D" + n);
                        }

                        break;

                    case ParameterFunctionTypes.Sign:
                        sFunc = "SIGN()";
                        d1 = GetNumCalcResults(Param.ParamIndex1);
                        // Zero gives "+".
                        if (d1 < 0)
                            sRet = "-";
                        else
                            sRet = "+";
                        break;

                    case ParameterFunctionTypes.Abs:
                        sFunc = "ABS()";
                        sRet = Math.Abs(GetNumCalcResults(Param.ParamIndex1)).ToString();
                        break;

                    case ParameterFunctionTypes.IsNumeric:
                        sFunc = "IS_NUMERIC()";
                        // IS_NUMERIC() returns "1" or "0" as text.
                        if (Conversions.IsNumeric(GetStrCalcResults(Param.ParamIndex1)))
                            sRet = "1";
                        else
                            sRet = "0";
                        break;

                    case ParameterFunctionTypes.LTrim:
                        sFunc = "TRIM_LEFT()";
                        // An empty character array trims whitespace.
                        sRet = GetStrCalcResults(Param.ParamIndex1).TrimStart(new char[] { });
                        break;

                    case ParameterFunctionTypes.RTrim:
                        sFunc = "TRIM_RIGHT()";
                        sRet = GetStrCalcResults(Param.ParamIndex1).TrimEnd(new char[] { });
                        break;

                    case ParameterFunctionTypes.Trim:
                        sFunc = "TRIM()";
                        sRet = GetStrCalcResults(Param.ParamIndex1).Trim();
                        break;

                    case ParameterFunctionTypes.Switch:
                        sFunc = "SWITCH()";
                        //Add each sParam, if it returns a value (non-blank) use it
                        j = 0;
                        sRet = "";
                        // Example: arguments that give "", "" and "X" return "X". When all are
                        // empty the result is "".
                        while (j < Param.ParamIndex.Count)
                        {
                            sRet = GetStrCalcResults(Param.ParamIndex[j]);
                            if (sRet.Length > 0)
                                break;
                            j++;
                        }
                        break;

                    case ParameterFunctionTypes.IfThenElse:
                        sFunc = "IF_THEN_ELSE()";
                        s2 = GetStrCalcResults(Param.ParamIndex2);  //operator
                        s3 = GetStrCalcResults(Param.ParamIndex3);  //value2
                        s1 = GetStrCalcResults(Param.ParamIndex1);  //value1
                        if (Conversions.GetCompareResults(s1, s3, s2))
                        {
                            // l is the chosen branch and m the other one. A -1 in l evaluates to
                            // an empty string.
                            l = Param.ParamIndex4;
                            m = Param.ParamIndex5;
                        }
                        else
                        {
                            l = Param.ParamIndex5;
                            m = Param.ParamIndex4;
                        }

                        // When the chosen branch is an Error function, it is evaluated only for
                        // its side effect of raising the error. The value then comes from the
                        // other branch, so the field is still filled when the error handler lets
                        // processing continue.
                        if (l != -1 && Params[l].ParamType == ParameterTypes.Function && Params[l].FunctionType == ParameterFunctionTypes.Error)
                        {
                            GetStrCalcResults(l); //Throw the error, don't using return value
                            sRet = GetStrCalcResults(m);
                        }
                        else
                        {
                            sRet = GetStrCalcResults(l);
                        }
                        break;

                    case ParameterFunctionTypes.IfOrThenElse:
                        sFunc = "IF_OR_THEN_ELSE()";
                        j = 0;
                        // Defaults assume no condition matches: l starts as the last (else)
                        // parameter and m as the second to last (then). The parameter list is
                        // groups of three (value1, operator, value2) followed by then and else.
                        l = Param.ParamIndex[Param.ParamIndex.Count - 1];
                        m = Param.ParamIndex[Param.ParamIndex.Count - 2];

                        while (j < Param.ParamIndex.Count - 2)
                        {
                            s1 = GetStrCalcResults(Param.ParamIndex[j]);
                            s2 = GetStrCalcResults(Param.ParamIndex[j + 1]);
                            s3 = GetStrCalcResults(Param.ParamIndex[j + 2]);

                            if (Conversions.GetCompareResults(s1, s3, s2))
                            {
                                l = Param.ParamIndex[Param.ParamIndex.Count - 2];
                                m = Param.ParamIndex[Param.ParamIndex.Count - 1];
                                break;
                            }
                            else
                            {
                                j += 3;
                            }
                        }

                        if (l != -1 && Params[l].ParamType == ParameterTypes.Function && Params[l].FunctionType == ParameterFunctionTypes.Error)
                        {
                            GetStrCalcResults(l); //Throw the error, don't using return value
                            sRet = GetStrCalcResults(m);
                        }
                        else
                        {
                            sRet = GetStrCalcResults(l);
                        }
                        break;

                    case ParameterFunctionTypes.IfAndThenElse:
                        sFunc = "IF_AND_THEN_ELSE()";
                        j = 0;
                        // AND form is the reverse of OR. l starts on the then parameter, and the
                        // first failing triple swaps to the else parameter.
                        l = Param.ParamIndex[Param.ParamIndex.Count - 2];
                        m = Param.ParamIndex[Param.ParamIndex.Count - 1];

                        while (j < Param.ParamIndex.Count - 2)
                        {
                            s1 = GetStrCalcResults(Param.ParamIndex[j]);
                            s2 = GetStrCalcResults(Param.ParamIndex[j + 1]);
                            s3 = GetStrCalcResults(Param.ParamIndex[j + 2]);

                            if (!Conversions.GetCompareResults(s1, s3, s2))
                            {
                                l = Param.ParamIndex[Param.ParamIndex.Count - 1];
                                m = Param.ParamIndex[Param.ParamIndex.Count - 2];
                                break;
                            }
                            else
                            {
                                j += 3;
                            }
                        }

                        if (l != -1 && Params[l].ParamType == ParameterTypes.Function && Params[l].FunctionType == ParameterFunctionTypes.Error)
                        {
                            GetStrCalcResults(l); //Throw the error, don't using return value
                            sRet = GetStrCalcResults(m);
                        }
                        else
                        {
                            sRet = GetStrCalcResults(l);
                        }
                        break;
                    case ParameterFunctionTypes.Copy:
                        sFunc = "COPY()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        // COPY is 1-based: a start of 0 is treated as 1, and the length is clipped
                        // to what remains. Example: "ABCDEF", start 3, length 10 gives "CDEF". A
                        // start beyond the end gives "".
                        i = (int)Math.Truncate(GetNumCalcResults(Param.ParamIndex2));
                        if (i == 0)
                            i = 1;
                        // A negative start or length makes Substring throw, and the exception is
                        // wrapped with the COPY() name.
                        j = (int)Math.Truncate(GetNumCalcResults(Param.ParamIndex3));

                        if (i > s1.Length)
                        {
                            sRet = "";
                        }
                        else
                        {
                            j = Math.Min(j, s1.Length - (i - 1));
                            sRet = s1.Substring(i - 1, j);
                        }
                        break;

                    case ParameterFunctionTypes.DateAdd:
                        sFunc = "DATEADD()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        // An empty date returns an empty result without evaluating the other
                        // arguments.
                        if (!string.IsNullOrEmpty(s1))
                        {
                            dDateTimeOffset = Conversions.StrToDateTimeOffsetY2K(s1);
                            if (!dDateTimeOffset.HasValue)
                            {
                                sRet = string.Empty;
                            }
                            else
                            {
                                j = Conversions.StrToInt(GetStrCalcResults(Param.ParamIndex2));
                                // A true third argument counts only weekdays. Otherwise j is a
                                // plain calendar-day offset. A j of 0 leaves the date unchanged in
                                // both modes.
                                if (Conversions.StrToBool(GetStrCalcResults(Param.ParamIndex3)))
                                {
                                    //Only move j by business days...
                                    if (j != 0)
                                    {
                                        // Business-day shift. iLeftOver is the weekday offset in
                                        // the direction of travel, and every 5 business days adds
                                        // 2 weekend days. Example: Friday (5) plus 1 gives
                                        // iLeftOver (5+6)%7 = 4 and AddDays(1 + (1+4)/5*2) = 3,
                                        // which is Monday. Monday (1) minus 1 gives iLeftOver
                                        // (1-12)%7 = -4 (the C# remainder keeps the sign) and
                                        // AddDays(-1 + (-5)/5*2) = -3, which is Friday.
                                        int iLeftOver = j < 0 ? ((int)(dDateTimeOffset.Value.DayOfWeek) - 12) % 7 : ((int)(dDateTimeOffset.Value.DayOfWeek) + 6) % 7;
                                        // Offsets of ±5 and ±6 mean the start date is on a
                                        // weekend. j is adjusted so the first step lands on the
                                        // nearest weekday. Example: Saturday (6) plus 1 gives
                                        // iLeftOver 5 and j 0, and AddDays(0 + 5/5*2) = 2 is
                                        // Monday.
                                        switch (iLeftOver)
                                        {
                                            case -6:
                                                j += 2;
                                                break;
                                            case -5:
                                                j++;
                                                break;
                                            case 5:
                                                j--;
                                                break;
                                            case 6:
                                                j -= 2;
                                                break;
                                        }
                                        // Example: Wednesday (3) plus 4 gives iLeftOver 2 and
                                        // AddDays(4 + 6/5*2) = 6, which lands on Tuesday.
                                        dDateTimeOffset = dDateTimeOffset.Value.AddDays(j + (j + iLeftOver) / 5 * 2);
                                    }
                                }
                                else
                                {
                                    dDateTimeOffset = dDateTimeOffset.Value.AddDays(j);
                                }

                                // The time part is dropped, and the date is written in the current
                                // culture's short date pattern.
                                sRet = dDateTimeOffset.Value.Date.ToString("d");
                            }
                        }
                        break;

                    case ParameterFunctionTypes.Instr:
                        sFunc = "INSTR()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);

                        // INSTR returns a 1-based position, or 0 when not found, and ignores case.
                        // The optional third argument picks the nth occurrence. Each further
                        // search starts at i, the 0-based index just after the previous hit's
                        // first character. Example: "abcabc", "b", 2 gives 5.
                        i = s1.ToUpper().IndexOf(s2.ToUpper()) + 1;

                        if (Param.ParamIndex3 != -1)
                        {
                            j = (int)Math.Truncate(GetNumCalcResults(Param.ParamIndex3));

                            j--;
                            while (i != 0 && j > 0)
                            {
                                i = s1.ToUpper().IndexOf(s2.ToUpper(), i) + 1;
                                j--;
                            }
                        }
                        sRet = i.ToString();
                        break;

                    case ParameterFunctionTypes.Len:
                        sFunc = "LEN()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        // Length counts UTF-16 code units.
                        sRet = s1.Length.ToString();
                        break;


                    case ParameterFunctionTypes.Unescape:
                        sFunc = "UNESCAPE()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        sRet = Conversions.Unescape(s1);
                        break;

                    case ParameterFunctionTypes.StripChars:
                        sFunc = "STRIP_CHARS()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);
                        sRet = Conversions.ParseOutUnwantedChars(s1, s2);
                        break;

                    case ParameterFunctionTypes.ReplaceString:
                        sFunc = "REPLACE_STRING()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        s2 = GetStrCalcResults(Param.ParamIndex2);
                        s3 = GetStrCalcResults(Param.ParamIndex3);
                        i = Conversions.StrToInt(GetStrCalcResults(Param.ParamIndex4));
                        sRet = Conversions.ReplaceStrings(s1, s2, s3, i);
                        break;

                    case ParameterFunctionTypes.UpperCase:
                        sFunc = "UPPER_CASE()";
                        sRet = GetStrCalcResults(Param.ParamIndex1).ToUpper();
                        break;

                    case ParameterFunctionTypes.LowerCase:
                        sFunc = "LOWER_CASE()";
                        sRet = GetStrCalcResults(Param.ParamIndex1).ToLower();
                        break;

                    case ParameterFunctionTypes.Ucc128Parse:
                        sFunc = "UCC128_PARSE()";
                        s1 = GetStrCalcResults(Param.ParamIndex1);
                        i = Conversions.StrToInt(GetStrCalcResults(Param.ParamIndex2));
                        // Mapper must be set, because ParseUCC128 is called on it directly.
                        sRet = Mapper.ParseUCC128(s1, i);
                        break;

                    case ParameterFunctionTypes.IsChildToken:
                        sFunc = "IS_CHILD()";
                        // Returns "1" or "0". Both arguments must be Token parameters, or
                        // IsChildToken throws.
                        sRet = IsChildToken(Param.ParamIndex1, Param.ParamIndex2);
                        break;

                    case ParameterFunctionTypes.IndexValue:
                        sFunc = "INDEXVALUE()";
                        sRet = GetIndexValue(Param.ParamIndex1, Param.ParamIndex2);
                        break;

                    case ParameterFunctionTypes.FirstValue:
                        sFunc = "FIRSTVALUE()";
                        sRet = GetFirstValue(Param.ParamIndex1);
                        break;

                    case ParameterFunctionTypes.LastValue:
                        sFunc = "LASTVALUE()";
                        sRet = GetLastValue(Param.ParamIndex1);
                        break;

                    case ParameterFunctionTypes.IsTranslatable:
                        sFunc = "IS_TRANSLATABLE()";
                        sRet = IsTranslatable();
                        break;

                    case ParameterFunctionTypes.Case:
                        sFunc = "CASE()";
                        sRet = Case(Param);
                        break;

                    case ParameterFunctionTypes.RoundReal:
                        sFunc = "REAL_ROUND()";
                        // This string form reads its operands as text and converts them with
                        // StrToFloat and StrToInt, while the numeric form evaluates them as
                        // numbers.
                        d1  = Conversions.StrToFloat(GetStrCalcResults(Param.ParamIndex1));
                        j = Conversions.StrToInt(GetStrCalcResults(Param.ParamIndex2));
                        // The value is scaled by 10^digits, rounded and scaled back. Example with
                        // 2 digits: 0.125 becomes 12.5, which rounds to 0.12 under ToEven and to
                        // 0.13 under AwayFromZero. A false or empty third argument selects ToEven.
                        k = (int)Math.Round(Math.Pow(10, j));

                        if (!Conversions.StrToBool(GetStrCalcResults(Param.ParamIndex3)))
                            sRet = (Math.Round((d1 * k), MidpointRounding.ToEven) / k).ToString();
                        else
                            sRet = (Math.Round((d1 * k), MidpointRounding.AwayFromZero) / k).ToString();
                        break;
                    
                    case ParameterFunctionTypes.TruncateReal:
                        sFunc = "REAL_TRUNCATE()";
                        d1 = Conversions.StrToFloat(GetStrCalcResults(Param.ParamIndex1));
                        j = Conversions.StrToInt(GetStrCalcResults(Param.ParamIndex2));
                        // Truncation goes toward zero. Example: -1.239 with 2 digits gives -1.23.
                        k = (int)Math.Round(Math.Pow(10, j));
                        sRet = ((Math.Truncate(d1 * k)) / k).ToString();
                        break;

                    case ParameterFunctionTypes.Error:
                        sFunc = "Error()";
                        string sErrorMsg = GetStrCalcResults(Param.ParamIndex1);
                        // The error text goes to ProcessError, which raises OnProcessError and
                        // counts the error when no handler marks it handled. The function itself
                        // yields "", so the field stays blank if processing goes on.
                        ProcessError(sErrorMsg);
                        sRet = string.Empty;
                        break;
                }
            }
            catch (FormatMapperException oe)
            {
                // sFunc names the function in the message. It stays empty for functions whose case
                // does not set it.
                throw new FormatMapperException(string.Format("{0}:{1}: {2}", "GetStrFuncResult",sFunc , oe.Message), oe);
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}:{1}: {2}", "GetStrFuncResult",sFunc , oe.Message));
            }

            return sRet;
        }

        public virtual string GetStrFuncSum(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3){return "";}
        public virtual string GetStrFuncSumItem(int iParamType, int iParamIndex1, int iParamIndex2, int iParamIndex3){return "";}

        /// <summary>
        /// Counters and positions return an empty string in this class, and derived formats
        /// override them.
        /// </summary>
        public virtual string GetRowCount(){return "";}
        public virtual string GetItemNum(){return "";}
        public virtual string GetPackIndex() { return ""; }
        public virtual string GetPackCount() { return ""; }
        public virtual string GetOrderIndex() { return ""; }
        public virtual string GetOrderCount() { return ""; }
        public virtual string GetTareIndex(){return "";}
        public virtual string GetTareCount(){return "";}
        public virtual string GetTransNum(){return "";}

        public virtual string GetFileRowIndex() { return ""; }
        public virtual string GetTxnRowIndex() { return ""; }

        public virtual string GetFileRowCount() { return ""; }
        public virtual string GetTxnRowCount() { return ""; }

        public virtual string GetParentRowIndex(bool TxnMode) { return ""; }

        /// <summary>
        /// Each transaction-level index counts the current iteration of its loop across all parent
        /// iterations in the transaction, through GetRelativeLoopIndex.
        /// </summary>
        public virtual string GetTxnOrderIndex() { return GetRelativeLoopIndex(oiOrderLoopID); }
        public virtual string GetTxnTareIndex() { return GetRelativeLoopIndex(oiTareLoopID); }
        public virtual string GetTxnPackIndex() { return GetRelativeLoopIndex(oiPackLoopID); }
        public virtual string GetTxnItemIndex() { return GetRelativeLoopIndex(oiItemLoopID); }

        /// <summary>
        /// Returns the 1-based position of the current iteration counted across the whole
        /// transaction, not within its parent loop. Example: an item loop under two orders with 3
        /// and 2 items, at the 2nd item of the 2nd order, gives 3 + 2 = 5.
        /// </summary>
        private string GetRelativeLoopIndex(int iLoopId)
        {
            int iRelativeIndex = 0;
            // An unknown loop id gives an empty string.
            var ltable = Mapper.FindLoop(iLoopId);
            if (ltable == null)
            {
                return string.Empty;
            }

            // loopInfos runs from the outermost loop down to the target loop, and loopIndexes
            // holds each level's position at the time of the call.
            var loopInfos = new List<Obdalia.Pub.Map.ILoopTableEntry>();
            var loopIndexes = new List<int>();

            loopInfos.Add(ltable);
            loopIndexes.Add(Mapper.GetLoopIndex(ltable.Id));
            while (ltable.ParentTable != null)
            {
                ltable = ltable.ParentTable;
                loopInfos.Insert(0, ltable);
                loopIndexes.Insert(0, Mapper.GetLoopIndex(ltable.Id));
            }

            if (loopInfos.Count == 0)
            {
                return string.Empty;
            }
            // The traversal moves loop positions, so they are saved before it and restored after
            // it.
            Mapper.LoopTableSave();
            TraverseLoops(loopInfos, loopIndexes, 0, ref iRelativeIndex);
            Mapper.LoopTableRestore();

            return iRelativeIndex.ToString();
        }

        /// <summary>
        /// Depth-first walk over the loop chain. It adds into iIndex the target-loop iterations up
        /// to and including the current one.
        /// </summary>
        private void TraverseLoops(List<Obdalia.Pub.Map.ILoopTableEntry> loopInfos, List<int> loopIndexes, int ActiveLoopIndex, ref int iIndex)
        {
            //Count this row if it is the correct one
            if (ActiveLoopIndex == loopInfos.Count - 1 && AtLoopIndex(loopInfos, loopIndexes, false))
            {
                //1 based count
                Mapper.SetLoopIndex(loopInfos[ActiveLoopIndex].Id, loopIndexes[ActiveLoopIndex]);
                // The target loop is set back to its saved position before its 0-based index is
                // read, so the current iteration adds index + 1.
                iIndex += (Mapper.GetLoopIndex(loopInfos[ActiveLoopIndex].Id) + 1);
            }
            else if (ActiveLoopIndex == loopInfos.Count - 1)
            {
                // Reached when an outer level is on an earlier iteration. All of that iteration's
                // target-loop rows are added.
                iIndex += Mapper.GetLoopCount(loopInfos[ActiveLoopIndex].Id);
            }
            else
            {
                // At outer levels each iteration is visited in order, and the walk stops once the
                // levels down to this one are back at their saved positions. In the summary's
                // example, order 0 adds its full count of 3, order 1 matches and adds index 1 plus
                // 1, and the loop stops at 5.
                var iCount = Mapper.GetLoopCount(loopInfos[ActiveLoopIndex].Id);
                for (var i = 0; i < iCount; i++)
                {
                    Mapper.SetLoopIndex(loopInfos[ActiveLoopIndex].Id, i);
                    TraverseLoops(loopInfos, loopIndexes, ActiveLoopIndex + 1, ref iIndex);
                    if (AtLoopLevel(loopInfos, loopIndexes, ActiveLoopIndex))
                    {
                        break;
                    }
                }
            }
        }

        private bool AtLoopIndex(List<Obdalia.Pub.Map.ILoopTableEntry> loopInfos, List<int> loopIndexes, bool AtParent)
        {
            // Loop positions are compared from the outermost level down. The innermost level is
            // always excluded, and AtParent also excludes the level above it.
            return AtLoopLevel(loopInfos, loopIndexes, loopInfos.Count - (AtParent ? 3 : 2));
        }

        /// <summary>
        /// True when every loop from the outermost down to Level stands at its saved position.
        /// </summary>
        private bool AtLoopLevel(List<Obdalia.Pub.Map.ILoopTableEntry> loopInfos, List<int> loopIndexes, int Level)
        {
            for (var i = 0; i <= Level; i++)
            {
                if (Mapper.GetLoopIndex(loopInfos[i].Id) != loopIndexes[i])
                {
                    return false;
                }
            }
            return true;
        }

        public virtual string GetUcc128()
        {
            FormatMapperEventArgs oArgs;
            string sRet = "";

            try
            {
                // The request is an empty element named after what is asked for. The handler
                // writes its answer to Response, which is returned as is.
                oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "RequestUcc128"));
                RequestUcc128(oArgs);
                sRet = oArgs.Response;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (System.Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetUcc128", oe.Message));
            }

            return sRet;
        }

        public virtual string GetCompanyName()
        {
            FormatMapperEventArgs oArgs;
            string sRet = "";

            try
            {
                // Same request and response pattern as GetUcc128, raised through
                // OnRequestCompanyName.
                oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "RequestCompanyName"));
                RequestCompanyName(oArgs);
                sRet = oArgs.Response;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (System.Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetCompanyName", oe.Message));
            }

            return sRet;
        }

        public virtual string GetCustomerID()
        {
            FormatMapperEventArgs oArgs;
            string sRet = "";

            try
            {
                // Same pattern again, raised through OnRequestCustomerId.
                oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "RequestCustomerID"));
                RequestCustomerID(oArgs);
                sRet = oArgs.Response;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (System.Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetCustomerID", oe.Message));
            }

            return sRet;
        }

        public virtual string GetTradingPartnerID()
        {
            FormatMapperEventArgs oArgs;
            string sRet = "";

            try
            {
                oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "RequestTradingPartnerID"));
                RequestTradingPartnerID(oArgs);
                sRet = oArgs.Response;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (System.Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetTradingPartnerID", oe.Message));
            }

            return sRet;
        }

        public virtual string GetUniqueDocumentID()
        {
            FormatMapperEventArgs oArgs;
            string sRet = "";

            try
            {
                oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "RequestUniqueDocumentID"));
                // Besides returning the answer, RequestUniqueDocumentID stores it in
                // Owner.IntegratedDocID.
                RequestUniqueDocumentID(oArgs);
                sRet = oArgs.Response;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (System.Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetUniqueDocumentID", oe.Message));
            }

            return sRet;
        }

        public virtual string GetIntegratedTxnID()
        {
            FormatMapperEventArgs oArgs;
            string sRet = "";

            try
            {
                // The request element is named IntegratedTxnID, without the Request prefix the
                // other requests use. The answer is also stored in Owner.IntegratedDocID.
                oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "IntegratedTxnID"));
                RequestIntegratedTxnID(oArgs);
                sRet = oArgs.Response;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (System.Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetIntegratedTxnID", oe.Message));
            }
            return sRet;
        }

        public virtual string GetInternalCompanyID()
        {
            FormatMapperEventArgs oArgs;
            string sRet = "";

            try
            {
                oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "InternalCompanyID"));
                RequestInternalCompanyID(oArgs);
                sRet = oArgs.Response;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (System.Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetInternalCompanyID", oe.Message));
            }
            return sRet;
        }

        public string IsChildToken(int ParamIndex1, int ParamIndex2)
        {
            int iTok1;
            int iTok2;
            Obdalia.Pub.Map.ITokenTableEntry te1;
            Obdalia.Pub.Map.ITokenTableEntry te2;

            // Both arguments must be Token parameters, otherwise an exception is thrown. The
            // result is "1" when the first token's loop path lies strictly under the second's,
            // either by token definition or by the loop ids the tokens currently hold.
            if (ParamIndex1 == -1 || Params[ParamIndex1].DataType != ParameterDataTypes.Token)
                throw new FormatMapperException(string.Format("{0}: {1}","IsChildToken","Invalid ChildToken"));
            if (ParamIndex2 == -1 || Params[ParamIndex2].DataType != ParameterDataTypes.Token)
                throw new FormatMapperException(string.Format("{0}: {1}","IsChildToken","Invalid ParentToken"));

            // ParamIndex1 of each Token parameter is its token id.
            te1 = Mapper.FindToken(Params[ParamIndex1].ParamIndex1);
            te2 = Mapper.FindToken(Params[ParamIndex2].ParamIndex1);

            if (te1 != null && te2 != null)
            {
                // A path counts as a child only when it differs from the other and starts with it.
                // Equal paths give "0" from this test.
                if (te1.LoopTable.Path != te2.LoopTable.Path && te1.LoopTable.Path.StartsWith(te2.LoopTable.Path))
                {
                    return "1";
                }
                // For token ids above 1, the tokens' current values are read as loop ids, and
                // those loops' paths are compared the same way.
                if (Params[ParamIndex1].ParamIndex1 > 1 && Params[ParamIndex2].ParamIndex1 > 1)
                {
                    iTok1 = Conversions.StrToInt(Mapper.Value[Params[ParamIndex1].ParamIndex1]);
                    iTok2 = Conversions.StrToInt(Mapper.Value[Params[ParamIndex2].ParamIndex1]);

                    var loopTable1 = Mapper.FindLoop(iTok1);
                    var loopTable2 = Mapper.FindLoop(iTok2);

                    if (loopTable1 != null && loopTable2 != null && loopTable1.Path != loopTable2.Path && loopTable1.Path.StartsWith(loopTable2.Path))
                    {
                        return "1";
                    }
                }
            }

            return "0";
        }

        public virtual string IsTranslatable()
        {
            return "0";
        }

        /// <summary>
        /// An empty message does nothing. If no handler marks the error as handled, Owner's custom
        /// error count goes up. The message is returned in either case.
        /// </summary>
        public virtual string ProcessError(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                FormatMapperEventArgs e = new FormatMapperEventArgs(message);
                ProcessError(e);
                if (!e.Success)
                {
                    Owner.CustomErrors++;
                }
                return message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string here. INDEXVALUE(), FIRSTVALUE() and LASTVALUE() call these
        /// hooks, and derived formats can override them.
        /// </summary>
        public virtual string GetIndexValue(int ParamIndex1, int ParamIndex2)
        {
            return string.Empty;
        }

        public virtual string GetFirstValue(int ParamIndex1)
        {
            return string.Empty;
        }

        public virtual string GetLastValue(int ParamIndex1)
        {
            return string.Empty;
        }

        public string Case(Param Param)
        {
            // Layout: value, default, then pairs of match and result starting at index 2. The
            // first exact, case-sensitive match wins. A match with no result parameter after it
            // gives an empty string instead of the default.
            string Value = GetStrCalcResults(Param.ParamIndex1), Default = GetStrCalcResults(Param.ParamIndex2);
            // Example: value "B" and default "X", followed by the pairs "A" with "1" and "B" with
            // "2", returns "2". A value of "C" returns "X".
            for (int caseIndex = 2; caseIndex < Param.ParamIndex.Count; caseIndex += 2)
            {
                if (Value == GetStrCalcResults(Param.ParamIndex[caseIndex]))
                {
                    if ((caseIndex + 1) < Param.ParamIndex.Count)
                        return GetStrCalcResults(Param.ParamIndex[caseIndex + 1]);
                    else // no result parameter for this case
                        return string.Empty;
                }
            }
            return Default;
        }

        /// <summary>
        /// Formats a stored value for output by data type. iDataFormat picks the variant, and iMax
        /// limits the length of string and percent results.
        /// </summary>
        public string FormatValue(int iDataType, int iDataFormat, int iMax, string sValue)
        {
            string sRet = string.Empty;
            bool bValue;
            DateTime dDate;

            Nullable<System.DateTime> dDateTime;
            long lJsonDate;

            int j;
            double d1;
            try
            {
                // Empty input always gives empty output. Any exception inside the conversion is
                // swallowed, and "" is returned.
                if (sValue.Length > 0)
                {
                    DateTime dt;
                    switch (iDataType)
                    {
                        case Column.COL_TYPE_STR:     //String    0
                            // An iMax of 0 means no limit on the length.
                            if (iMax != 0 && sValue.Length > iMax)
                                sRet = sValue.Substring(0, iMax);
                            else
                                sRet = sValue;
                            break;
                        case Column.COL_TYPE_DATE:     //Date      1
                            // An unparsable date gives "" straight away rather than a partly
                            // formatted value.
                            dDateTime = Conversions.StrToDateY2K(sValue);
                            if (dDateTime == null)
                            {
                                return string.Empty;
                            } 
                            switch (iDataFormat)
                            {
                                case Column.COL_DATE_FORMAT_WIN:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    // "d" is the current culture's short date pattern.
                                    sRet = dt.ToString("d");
                                    break;
                                case Column.COL_DATE_FORMAT_CCYYMMDD:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("yyyyMMdd");
                                    break;
                                case Column.COL_DATE_FORMAT_YYMMDD:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("yyMMdd");
                                    break;
                                case Column.COL_DATE_FORMAT_MM_DD_CCYY:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("MM/dd/yyyy");
                                    break;
                                case Column.COL_DATE_FORMAT_MM_DD_YY:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("MM/dd/yy");
                                    break;
                                case Column.COL_DATE_FORMAT_M_D_CCYY:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("M/d/yyyy");
                                    break;
                                case Column.COL_DATE_FORMAT_M_D_YY:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("M/d/yy");
                                    break;
                                case Column.COL_DATE_FORMAT_MMDDYY:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("MMddyy");
                                    break;
                                case Column.COL_DATE_FORMAT_MMDDCCYY:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("MMddyyyy");
                                    break;
                                case Column.COL_DATE_FORMAT_ISO8601:
                                    dt = dDateTime.Value;
                                    dt = dt.Date;
                                    sRet = dt.ToString("yyyy-MM-dd");
                                    break;
                            }
                            break;
                        case Column.COL_TYPE_TIME:     //Time      2
                            // Convert.ToDateTime parses with the current culture, and TimeOfDay
                            // prints as hh:mm:ss, with fractions when present.
                            dDate = Convert.ToDateTime(sValue);
                            sRet = dDate.TimeOfDay.ToString();
                            break;
                        case Column.COL_TYPE_INT:     //Integer   3
                            // Integer output is the value scaled by 10^format and rounded.
                            // Example: "12.34" with format 2 gives "1234". UnFormatValue case 3
                            // divides by the same power to reverse it.
                            sRet = ((int)Math.Round(Conversions.StrToFloat(sValue) * Math.Pow(10,iDataFormat))).ToString();
                            break;
                        case Column.COL_TYPE_REAL:     //Float     4
                            if (iDataFormat == 0)
                                sRet = Conversions.StrToFloat(sValue).ToString();
                            else
                                sRet = Conversions.FormatFloat(Conversions.StrToFloat(sValue), iDataFormat, '#');
                            break;
                        case Column.COL_TYPE_FIXED_DECIMAL:     //Float #0  5
                            // With 0 decimals a '.' is appended after the FormatFloat result.
                            sRet = Conversions.FormatFloat(Conversions.StrToFloat(sValue), iDataFormat, '0');
                            if (iDataFormat == 0)
                                sRet += ".";
                            break;
                        case Column.COL_TYPE_MONEY:     //Money     6
                            sRet = Conversions.StrToMoney(sValue, iDataFormat);
                            break;
                        case Column.COL_TYPE_PERCENT:     //Percent   7
                            if (iDataFormat == 0)
                                sRet = Conversions.StrToFloat(sValue).ToString();
                            else
                                sRet = Conversions.FormatFloat(Conversions.StrToFloat(sValue), iDataFormat, '#');
                            if (iMax > 0)
                            {
                                // The result is cut so the value plus the "%" sign fits within
                                // iMax. Example: iMax 4 turns "12.34" into "12." and then "12.%".
                                if ((sRet.Length + 1) > iMax)
                                    sRet = sRet.Substring(0, iMax - 1);
                            }
                            sRet += "%";
                            break;
                        case Column.COL_TYPE_COBOL_REAL:     //Sign      8
                            d1 = Conversions.StrToFloat(sValue);
                            // Sign format writes the absolute scaled value followed by the sign.
                            // Example: -12.5 with format 1 gives "125-". Zero and positive values
                            // get "+".
                            sRet = Math.Round(Math.Abs(d1) * Math.Pow(10,iDataFormat)).ToString();
                            if (d1 >= 0)
                                sRet += "+";
                            else
                                sRet += "-";
                            break;
                        case Column.COL_TYPE_TRUNC_REAL:     //Truncate 9
                            j = (int)Math.Round(Math.Pow(10, iDataFormat));
                            // Example: "12.349" with format 2 gives 1234.9, which truncates to
                            // 1234, so the result is 12.34.
                            sRet = ((Math.Truncate(Conversions.StrToFloat(sValue) * j)) / j).ToString();
                            break;

                        case Column.COL_TYPE_BOOLEAN: // Boolean
                            try
                            {
                                // Text that StrToBool cannot read throws and leaves "". An unknown
                                // boolean format also leaves "".
                                bValue = Conversions.StrToBool(sValue);
                                switch (iDataFormat)
                                {
                                    case Column.COL_BOOLEAN_FORMAT_CSHARP: //1,0
                                        sRet = bValue ? "1" : "0";
                                        break;
                                    case Column.COL_BOOLEAN_FORMAT_BASIC: //-1,0
                                        sRet = bValue ? "-1" : "0";
                                        break;
                                    case Column.COL_BOOLEAN_FORMAT_UPPER: // TRUE,FALSE
                                        sRet = bValue ? "TRUE" : "FALSE";
                                        break;
                                    case Column.COL_BOOLEAN_FORMAT_LOWER: // true,false
                                        sRet = bValue ? "true" : "false";
                                        break;
                                    case Column.COL_BOOLEAN_FORMAT_CAMEL_CASE: // True,False
                                        sRet = bValue ? "True" : "False";
                                        break;
                                }
                            }
                            catch
                            {
                                sRet = string.Empty;
                            }
                            break;

                        case Column.COL_TYPE_DATETIME: // DateTimeOffset
                            try
                            {
                                dDateTime = Convert.ToDateTime(sValue);

                                switch (iDataFormat)
                                {
                                    case Column.COL_DATETIME_FORMAT_ISO8601:
                                        sRet = dDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_ISO8601_TZ:
                                        sRet = dDateTime.Value.ToString("yyyy-MM-ddTHH:mm:sszzz");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_SHORT_DATE:
                                        sRet = dDateTime.Value.ToString("d");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_LONG_DATE:
                                        sRet = dDateTime.Value.ToString("D");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_FULL_DATE_SHORT_TIME:
                                        sRet = dDateTime.Value.ToString("f");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_FULL_DATE_LONG_TIME:
                                        sRet = dDateTime.Value.ToString("F");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_GENERAL_DATE_SHORT_TIME:
                                        sRet = dDateTime.Value.ToString("g");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_GENERAL_DATE_LONG_TIME:
                                        sRet = dDateTime.Value.ToString("G");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_MONTH_DAY:
                                        sRet = dDateTime.Value.ToString("m");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_ROUND_TRIP:
                                        sRet = dDateTime.Value.ToString("o");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_RFC1123:
                                        sRet = dDateTime.Value.ToString("r");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_SORTABLE:
                                        sRet = dDateTime.Value.ToString("s");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_SHORT_TIME:
                                        sRet = dDateTime.Value.ToString("t");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_LONG_TIME:
                                        sRet = dDateTime.Value.ToString("T");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_UNIVERSAL_SORTABLE:
                                        sRet = dDateTime.Value.ToString("u");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_UNIVERSAL_FULL:
                                        sRet = dDateTime.Value.ToString("U");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_YEAR_MONTH:
                                        sRet = dDateTime.Value.ToString("y");
                                        break;
                                    case Column.COL_DATETIME_FORMAT_DOTNET_JAVASCRIPT:
                                        dt = dDateTime.Value;
                                        // A value with no time-zone kind is treated as local, so
                                        // the "zzz" offset in case 18 reflects the local zone.
                                        if (dt.Kind == DateTimeKind.Unspecified)
                                        {
                                            dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);
                                        }
                                        // Milliseconds since the Unix epoch in UTC. One second
                                        // after midnight UTC on the epoch day gives
                                        // "\/Date(1000)\/".
                                        lJsonDate = (dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / TimeSpan.TicksPerMillisecond;
                                        sRet = string.Format(@"\/Date({0})\/", lJsonDate);
                                        break;
                                    case Column.COL_DATETIME_FORMAT_DOTNET_JSON:
                                        dt = dDateTime.Value;
                                        if (dt.Kind == DateTimeKind.Unspecified)
                                        {
                                            dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);
                                        }
                                        lJsonDate = (dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / TimeSpan.TicksPerMillisecond;
                                        // The local offset follows the milliseconds, for example
                                        // "\/Date(1000+02:00)\/" in a zone two hours ahead of UTC.
                                        sRet = string.Format(@"\/Date({0}{1})\/", lJsonDate, dt.ToString("zzz"));
                                        break;
                                    default:
                                        break;
                                }
                            }
                            catch
                            {
                                sRet = string.Empty;
                            }
                            break;
                        default:
                            // Unknown data types pass the value through unchanged.
                            sRet = sValue;
                            break;
                    }
                }
            }
            catch
            {
                return "";
            }

            return sRet;
        }

        /// <summary>
        /// Spaces in names become underscores so the result is a single XML element name.
        /// </summary>
        public string CreateNode(string sNodeName, bool bEndNode)
        {
            string sRet = "";

            // Example: "Ship To" gives "<Ship_To>", or "</Ship_To>" with bEndNode.
            if (bEndNode)
                sRet = string.Format("</{0}>", sNodeName.Replace(' ', '_'));
            else
                sRet = string.Format("<{0}>", sNodeName.Replace(' ', '_'));

            return sRet;
        }

        public string CreateNodeAndData(string sNodeName, string sNodeData)
        {
            string sRet = "";

            if (sNodeData.Length > 0)
            {
                if (Owner.BSPType == BspType.PackingList)
                {
                    // Packing-list output escapes the text through TcXml. Every other type wraps
                    // the data in CDATA instead. Empty data always produces a self-closing
                    // element.
                    sRet = string.Format("<{0}>{1}</{0}>", sNodeName.Replace(' ', '_'), TcXml.SerializeElement(sNodeData));
                }
                else
                {
                    sRet = string.Format("<{0}><![CDATA[{1}]]></{0}>", sNodeName.Replace(' ', '_'), sNodeData);
                }
            }
            else
            {
                sRet = string.Format("<{0}/>", sNodeName.Replace(' ', '_'));
            }

            return sRet;
        }

        /// <summary>
        /// Converts a value read from a file back into a plain form for evaluation: dates become
        /// year-first digits, scaled numbers are divided back, booleans become True or False, and
        /// numeric zero becomes empty.
        /// </summary>
        public string UnFormatValue(int iDataType, int iDataFormat, string sValue)
        {
            string sRet = string.Empty;
            double d1;
            bool bValue;
            DateTime dDate;

            try
            {

                // Empty input returns "" for every type.
                if (sValue.Length > 0)
                {
                    switch (iDataType)
                    {
                        case Column.COL_TYPE_STR: //String
                            sRet = sValue;
                            break;
                        case Column.COL_TYPE_DATE: //Date
                            int i, j;
                            string sY, sM, sD;
                            switch (iDataFormat)
                            {
                                #region formatting
                                case Column.COL_DATE_FORMAT_MM_DD_CCYY: // MM/DD/YYYY
                                case Column.COL_DATE_FORMAT_M_D_CCYY: // M/D/YYYY
                                case Column.COL_DATE_FORMAT_MM_DD_YY: // MM/DD/YY
                                case Column.COL_DATE_FORMAT_M_D_YY: // M/D/YY
                                    try
                                    {
                                        // Month and day are padded to two digits and the parts
                                        // reordered to year-month-day. Example: "3/7/2024" gives
                                        // "20240307". The year is kept as written, so a two-digit
                                        // year stays two digits. A missing slash ends in an
                                        // exception, which is swallowed and leaves "".
                                        i = sValue.IndexOf('/') + 1;
                                        j = i - 1;
                                        sM = sValue.Substring(0, j);
                                        if (j == 1)
                                        {
                                            sM = "0" + sM;
                                        }
                                        sValue = sValue.Substring(i);

                                        i = sValue.IndexOf('/') + 1;
                                        j = i - 1;
                                        sD = sValue.Substring(0, j);
                                        if (j == 1)
                                        {
                                            sD = "0" + sD;
                                        }
                                        sValue = sValue.Substring(i);

                                        sY = sValue;

                                        sRet = sY + sM + sD;
                                    }
                                    catch { }
                                    break;

                                case Column.COL_DATE_FORMAT_ISO8601: // YYYY-MM-DD
                                    try
                                    {
                                        // Each part is left-padded with zeros. Example: "2024-3-7"
                                        // gives "20240307".
                                        i = sValue.IndexOf('-') + 1;
                                        j = i - 1;
                                        sY = sValue.Substring(0, j);
                                        if (j < 4)
                                        {
                                            // Example: a year written as "24" is padded to "0024"
                                            // rather than expanded to a century.
                                            sY = "0000".Substring(j) + sY;
                                        }
                                        sValue = sValue.Substring(i);

                                        i = sValue.IndexOf('-') + 1;
                                        j = i - 1;
                                        sM = sValue.Substring(0, j);
                                        if (j < 2)
                                        {
                                            sM = "00".Substring(j) + sM;
                                        }
                                        sValue = sValue.Substring(i);

                                        j = sValue.Length;
                                        sD = sValue;
                                        if (j < 2)
                                        {
                                            sD = "00".Substring(j) + sD;
                                        }

                                        sRet = sY + sM + sD;
                                    }
                                    catch { }
                                    break;

                                case Column.COL_DATE_FORMAT_MMDDYY: // MMDDYY
                                    try
                                    {
                                        // Reorders MMDDYY to YYMMDD. Example: "030724" gives
                                        // "240307". Input shorter than 6 characters fails, and the
                                        // result stays "".
                                        sRet = sValue.Substring(4, 2) + sValue.Substring(0, 2) + sValue.Substring(2, 2);
                                    }
                                    catch { }
                                    break;

                                case Column.COL_DATE_FORMAT_MMDDCCYY: // MMDDYYYY
                                    try
                                    {
                                        // Example: "03072024" gives "20240307". Input shorter than
                                        // 8 characters leaves "".
                                        sRet = sValue.Substring(4, 4) + sValue.Substring(0, 2) + sValue.Substring(2, 2);
                                    }
                                    catch { }
                                    break;
                                #endregion
                                default: // YYYYMMDD, YYMMDD
                                    // Compact formats are already year-first and pass through
                                    // unchanged.
                                    sRet = sValue;
                                    break;
                            }
                            break;
                        case Column.COL_TYPE_TIME: //Time
                            // Time values pass through unchanged.
                            sRet = sValue;
                            break;
                        case Column.COL_TYPE_INT: //Integer
                            // Reverses the Integer format by dividing by 10^format. Example:
                            // "1234" with format 2 gives 12.34. A result of 0 becomes "", so zero
                            // and unparsable input both read as empty.
                            sRet = (Conversions.StrToFloat(sValue) / Math.Pow(10,iDataFormat)).ToString();
                            if (Conversions.StrToFloat(sRet) == 0)
                                sRet = "";
                            break;
                        case Column.COL_TYPE_COBOL_REAL: //Sign
                            // The trailing minus written by the Sign format is read here and the
                            // value negated. Example: "125-" with format 1 becomes -12.5.
                            bValue = sValue.EndsWith("-");
                            d1 = Conversions.StrToFloat(sValue);
                            d1 = d1 / Math.Pow(10,iDataFormat);
                            if (bValue) //Negative
                                d1 = -d1;   //Make negative (goes from 213- to -213)
                            if (d1 == 0)  //Stamps returns 0 for non numbers
                                sRet = "";
                            else
                                sRet = d1.ToString();
                            break;
                        case Column.COL_TYPE_REAL: //Float
                        case Column.COL_TYPE_FIXED_DECIMAL: //Float #0
                        case Column.COL_TYPE_MONEY: //Money
                        case Column.COL_TYPE_PERCENT: //Percent
                        case Column.COL_TYPE_TRUNC_REAL: //Truncate
                            sRet = sValue;
                            // A value that converts to 0 is returned empty. Zero is therefore
                            // indistinguishable from missing or non-numeric text for these types.
                            if (Conversions.StrToFloat(sRet) == 0)  //Stamps returns 0 for non numbers
                                sRet = "";  //Return nothing
                            else
                                sRet = sValue;
                            break;
                        case Column.COL_TYPE_BOOLEAN: // Boolean
                            try
                            {
                                // Convert back to Boolean, then to 
                                // "True" or "False", because Boolean lists
                                // are capitalized.
                                bValue = Conversions.StrToBool(sValue);
                                sRet = bValue.ToString();
                            }
                            catch
                            {
                                sRet = string.Empty;
                            }
                            break;

                        case Column.COL_TYPE_DATETIME:
                            try
                            {
                                // Assume we can directly convert the string to a time.
                                dDate = Convert.ToDateTime(sValue);
                                switch (iDataFormat)
                                {
                                    default:
                                        // Every format writes ISO 8601 with the local offset, for
                                        // example "2024-03-07T10:00:00+02:00" in a zone two hours
                                        // ahead of UTC.
                                        sRet = dDate.ToString("yyyy-MM-ddTHH:mm:sszzz");
                                        break;
                                }
                            }
                            catch
                            {
                                try
                                {
                                    int year, month, day;
                                    // Fallback when Convert.ToDateTime cannot parse the text:
                                    // compact 8-digit YYYYMMDD or 6-digit YYMMDD. Any other length
                                    // leaves "".
                                    if (sValue.Length == 8)
                                    {
                                        // Parse YYYYMMDD
                                        if (int.TryParse(sValue.Substring(0, 4), out year)
                                            && int.TryParse(sValue.Substring(4, 2), out month)
                                            && int.TryParse(sValue.Substring(6, 2), out day))
                                        {
                                            // Convert to .net date format
                                            dDate = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Local);
                                            // Example: "20240307" gives midnight on 2024-03-07
                                            // followed by the local offset. An invalid month or
                                            // day throws and leaves "".
                                            sRet = dDate.ToString("yyyy-MM-ddTHH:mm:sszzz");
                                        }
                                    }
                                    else if (sValue.Length == 6)
                                    {
                                        // Parse YYMMDD
                                        if (int.TryParse(sValue.Substring(0, 2), out year)
                                            && int.TryParse(sValue.Substring(2, 2), out month)
                                            && int.TryParse(sValue.Substring(4, 2), out day))
                                        {
                                            // A two-digit year is placed in the current century.
                                            // Example: in any year from 2000 to 2099, "240307"
                                            // becomes 2024-03-07.
                                            int iCenturyStart = DateTime.Now.Year;
                                            iCenturyStart = iCenturyStart - (iCenturyStart % 100);
                                            // Convert to .net date format
                                            dDate = new DateTime(iCenturyStart + year, month, day, 0, 0, 0, DateTimeKind.Local);
                                            sRet = dDate.ToString("yyyy-MM-ddTHH:mm:sszzz");
                                        }
                                    }
                                }
                                catch
                                {
                                    sRet = string.Empty;
                                }
                            }
                            break;
                    }
                }
                return sRet;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "UnFormatValue", oe.Message));
            }
        }

        /// <summary>
        /// Dispatches an Information parameter to the matching getter. Types without a case give an
        /// empty string.
        /// </summary>
        public string GetSpecialParam(ParameterSpecialTypes iType)
        {
            string sRet = "";

            try
            {
                switch (iType)
                {
                    case ParameterSpecialTypes.AccountId:
                        // Uses GetAccountID(false), which throws when the account lookup returns
                        // nothing.
                        sRet = GetAccountID(false);
                        break;
                    case ParameterSpecialTypes.GlIncomeAccount:
                    case ParameterSpecialTypes.GlExpenseAccount:
                    case ParameterSpecialTypes.ReceivableAccount:
                    case ParameterSpecialTypes.PayableAccount:
                    case ParameterSpecialTypes.GlCostOfSalesAccount:
                        // CurrentItemID must hold the current item for the item-level GL lookups.
                        sRet = GetGLAccountValue(iType, this.CurrentItemID);
                        break;
                    case ParameterSpecialTypes.InvoiceNumber:
                        sRet = GetInvoiceNum();
                        break;
                    case ParameterSpecialTypes.RowCount:
                        sRet = GetRowCount();
                        break;
                    case ParameterSpecialTypes.ItemNumber:
                        sRet = GetItemNum();
                        break;
                    case ParameterSpecialTypes.PackIndex:
                        sRet = GetPackIndex();
                        break;
                    case ParameterSpecialTypes.PackCount:
                        sRet = GetPackCount();
                        break;
                    case ParameterSpecialTypes.OrderIndex:
                        sRet = GetOrderIndex();
                        break;
                    case ParameterSpecialTypes.OrderCount:
                        sRet = GetOrderCount();
                        break;
                    case ParameterSpecialTypes.TareIndex:
                        sRet = GetTareIndex();
                        break;
                    case ParameterSpecialTypes.TareCount:
                        sRet = GetTareCount();
                        break;
                    case ParameterSpecialTypes.TransactionNumber:
                        sRet = GetTransNum();
                        break;
                    case ParameterSpecialTypes.TradingPartnerName:
                        // Read directly from Mapper, which must be set.
                        sRet = Mapper.PartnerName;
                        break;
                    case ParameterSpecialTypes.UserItemId:
                        sRet = GetUserItemId();
                        break;
                    case ParameterSpecialTypes.FileRowIndex:
                        sRet = GetFileRowIndex();
                        break;
                    case ParameterSpecialTypes.TransactionRowIndex:
                        sRet = GetTxnRowIndex();
                        break;
                    case ParameterSpecialTypes.FileRowCount:
                        sRet = GetFileRowCount();
                        break;
                    case ParameterSpecialTypes.TransactionRowCount:
                        sRet = GetTxnRowCount();
                        break;
                    case ParameterSpecialTypes.ParentFileRowIndex:
                        // false asks for the parent's file row index, and true for its transaction
                        // row index.
                        sRet = GetParentRowIndex(false);
                        break;
                    case ParameterSpecialTypes.ParentTxnRowIndex:
                        sRet = GetParentRowIndex(true);
                        break;
                    case ParameterSpecialTypes.Ucc128:
                        sRet = GetUcc128();
                        break;
                    case ParameterSpecialTypes.CompanyName:
                        sRet = GetCompanyName();
                        break;
                    case ParameterSpecialTypes.CustomerID:
                        sRet = GetCustomerID();
                        break;
                    case ParameterSpecialTypes.TradingPartnerID:
                        sRet = GetTradingPartnerID();
                        break;
                    case ParameterSpecialTypes.UniqueDocumentID:
                        sRet = GetUniqueDocumentID();
                        break;
                    case ParameterSpecialTypes.IntegratedTxnID:
                        sRet = GetIntegratedTxnID();
                        break;
                    case ParameterSpecialTypes.InternalCompanyID:
                        sRet = GetInternalCompanyID();
                        break;
                    case ParameterSpecialTypes.TxnOrderIndex:
                        sRet = GetTxnOrderIndex();
                        break;
                    case ParameterSpecialTypes.TxnTareIndex:
                        sRet = GetTxnTareIndex();
                        break;
                    case ParameterSpecialTypes.TxnPackIndex:
                        sRet = GetTxnPackIndex();
                        break;
                    case ParameterSpecialTypes.TxnItemIndex:
                        sRet = GetTxnItemIndex();
                        break;
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetSpecialParam", oe.Message));
            }

            return sRet;
        }
        #endregion
        #endregion

        #region Get Special Functions
        public virtual string GetToken(int TokenId)
        {
            string sRet = string.Empty;
            // Without a Mapper the token value is empty.
            if (Mapper != null)
                sRet = Mapper.Value[TokenId];
            return sRet;
        }

        public virtual string GetUserItemId()
        {
            // Reads the token configured in ItemIDToken.
            return GetToken(ItemIDToken);
        }

        public virtual string GetPartnerName()
        {
            string sRet = string.Empty;
            if (Mapper != null)
                sRet = Mapper.PartnerName;
            return sRet;
        }

        public virtual string GetOverridePartnerName()
        {
            return GetPartnerName();
        }

        public virtual string GetFieldConversion(int iParamIndex)
        {
            return "";
        }

        public virtual string GetAccountID()
        {
            // This overload does not allow a missing account, so an empty answer throws.
            return this.GetAccountID(false);
        }

        /// <summary>
        /// The lookup is skipped when neither Owner nor its Owner has a token mapper. An empty
        /// answer throws unless bAllowMissingAccountID is true, in which case "Not Defined" is
        /// returned.
        /// </summary>
        public virtual string GetAccountID(bool bAllowMissingAccountID)
        {
            FormatMapperEventArgs oArgs;
            string sRet = "";
            try
            {
                Obdalia.Pub.Map.ITokenMapper mapper = (Owner.TokenMapper != null) ? Owner.TokenMapper : (Owner.Owner != null) ? Owner.Owner.TokenMapper : null;
                if (mapper != null)
                {
                    // The address fields come from this format's Mapper, while DocType comes from
                    // the owner's token mapper found above. XElement escapes the values in the
                    // request.
                    oArgs = new FormatMapperEventArgs(new XDocument(
                        new XElement("RequestAccountID",
                            new XElement("CodeQualifier", Mapper.AddressCodeID),
                            new XElement("Code", Mapper.AddressStoreCode),
                            new XElement("Zip", Mapper.AddressZipCode),
                            new XElement("DocType", mapper != null ? mapper.TransactionID : string.Empty)
                            )
                        ).ToString());
                    RequestAccountId(oArgs);
                    sRet = oArgs.Response;
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (System.Exception oe)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "GetAccountID", oe.Message));
            }

            if (sRet.Length == 0 && !(bAllowMissingAccountID))
            {
                throw new FormatMapperException(string.Format("Partner missing from {0} Partner Setup", Mapper.PartnerName), true);
            }
            if (sRet.Length == 0)
            {
                if (bAllowMissingAccountID)
                    sRet = "Not Defined";
            }
            return sRet;
        }

        /// <summary>
        /// The invoice number is requested once and cached for as long as it stays non-empty.
        /// </summary>
        public virtual string GetInvoiceNum()
        {
            if (string.IsNullOrEmpty(osInvoiceNo))
            {
                FormatMapperEventArgs invoiceArgs = new FormatMapperEventArgs(string.Format("<{0} />", "RequestInvoiceNumber"));
                RequestInvoiceNumber(invoiceArgs);
                // An empty response leaves the cache empty, so the next call asks again.
                osInvoiceNo = invoiceArgs.Response;
            }
            return osInvoiceNo;
        }

        public virtual string GetGLAccountValue(ParameterSpecialTypes iType, string sItemID)
        {
            FormatMapperEventArgs oArgs;
            string sRet = string.Empty;

            switch (iType)
            {
                case ParameterSpecialTypes.ReceivableAccount:

                    // Receivable, payable and cost-of-sales accounts are asked for once. Only
                    // income and expense fall back to partner and company.
                    oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "RequestAccountsReceivable"));
                    RequestGlAccount(oArgs);
                    sRet = oArgs.Response;
                    break;

                case ParameterSpecialTypes.PayableAccount:

                    oArgs = new FormatMapperEventArgs(string.Format("<{0} />", "RequestAccountsPayable"));
                    RequestGlAccount(oArgs);
                    sRet = oArgs.Response;
                    break;

                case ParameterSpecialTypes.GlIncomeAccount:

                    // The item id goes through TcXml.SerializeElement before it is placed inside
                    // the Item element.
                    oArgs = new FormatMapperEventArgs(string.Format("<{0}><{1}>{2}</{1}></{0}>",
                        "RequestIncomeAccount", "Item", TcXml.SerializeElement(sItemID)));
                    RequestGlAccount(oArgs);
                    sRet = oArgs.Response;

                    // Lookup falls back from item to partner to company, stopping at the first
                    // non-empty answer.
                    if (sRet.Length == 0)
                    {
                        oArgs = new FormatMapperEventArgs(string.Format("<{0}><{1} /></{0}>",
                            "RequestIncomeAccount", "Partner"));
                        RequestGlAccount(oArgs);
                        sRet = oArgs.Response;
                    }

                    if (sRet.Length == 0)
                    {
                        oArgs = new FormatMapperEventArgs(string.Format("<{0}><{1} /></{0}>",
                            "RequestIncomeAccount", "Company"));
                        RequestGlAccount(oArgs);
                        sRet = oArgs.Response;
                    }

                    break;

                case ParameterSpecialTypes.GlExpenseAccount:

                    oArgs = new FormatMapperEventArgs(string.Format("<{0}><{1}>{2}</{1}></{0}>",
                        "RequestExpenseAccount", "Item", TcXml.SerializeElement(sItemID)));
                    RequestGlAccount(oArgs);
                    sRet = oArgs.Response;

                    if (sRet.Length == 0)
                    {
                        oArgs = new FormatMapperEventArgs(string.Format("<{0}><{1} /></{0}>",
                            "RequestExpenseAccount", "Partner"));
                        RequestGlAccount(oArgs);
                        sRet = oArgs.Response;
                    }

                    if (sRet.Length == 0)
                    {
                        oArgs = new FormatMapperEventArgs(string.Format("<{0}><{1} /></{0}>",
                            "RequestExpenseAccount", "Company"));
                        RequestGlAccount(oArgs);
                        sRet = oArgs.Response;
                    }

                    break;

                case ParameterSpecialTypes.GlCostOfSalesAccount:
                    oArgs = new FormatMapperEventArgs(string.Format("<{0}><{1}>{2}</{1}></{0}>",
                        "RequestCostOfSalesAccount", "Item", TcXml.SerializeElement(sItemID)));
                    RequestGlAccount(oArgs);
                    sRet = oArgs.Response;
                    break;
            }

            // An unrecognised type, or a request nobody answers, gives an empty result.
            return sRet;
        }

        /// <summary>
        /// No link is configured when both the name and the ID column are -1. The request is also
        /// skipped when both the ID and the partner are empty.
        /// </summary>
        public void SetLinkMapper(bool InitializeMapper)
        {
            if (LinkTransName == -1 && LinkTransIDCol == -1)
            {
                return;
            }
            // Negative indexes evaluate to "", so an unset name, ID or partner column contributes
            // an empty value.
            string transName = GetStrCalcResults(LinkTransName).Trim();
            string transID = GetStrCalcResults(LinkTransIDCol).Trim();
            string partnerID = GetStrCalcResults(LinkPartnerID).Trim();

            // With both ID and partner empty there is nothing to look up, and the stored keys are
            // left unchanged.
            if (!string.IsNullOrEmpty(transID) || !string.IsNullOrEmpty(partnerID))
            {
                // storeNum stays null when no store column is configured. That null is then
                // compared with, and stored as, the last store number.
                string storeNum = null;
                var dom = new XDocument(
                            new XElement("RequestLinkBack",
                                new XElement("Partner", this.Mapper.PartnerName),
                                new XElement("TransactionName", transName),
                                new XElement("DocNum", transID),
                                new XElement("DocIDType", (int)LinkTransIDType),
                                new XElement("InitializeMapper", InitializeMapper.ToString())
                            )
                        );

                if (!string.IsNullOrEmpty(LinkStoreNumColStr))
                {
                    storeNum = GetStrCalcResults(LinkStoreNumCol).Trim();
                    dom.Root.Add(new XElement("StoreNum", GetStrCalcResults(LinkStoreNumCol).Trim()));
                }
                if (!string.IsNullOrEmpty(LinkPartnerColStr))
                {
                    dom.Root.Add(new XElement("PartnerID", partnerID));
                }
                
                FormatMapperEventArgs oArgs = new FormatMapperEventArgs(dom.ToString());
                // The link-back document is requested again only when the keys changed, nothing
                // was found before, or a found document must be re-initialised. The last keys are
                // stored in every case.
                if (sLastLinkTransID != transID || sLastLinkStoreNum != storeNum || sLastLinkPartnerID != partnerID
                    || oeLinkBackStatus == LinkBackStatus.Unchecked || (oeLinkBackStatus == LinkBackStatus.Found && InitializeMapper != false))
                {
                    RequestLinkBackDocument(oArgs);
                    // An empty response leaves the previous status in place.
                    if (!string.IsNullOrEmpty(oArgs.Response))
                    {
                        // A response that does not name a LinkBackStatus value makes Enum.Parse
                        // throw.
                        oeLinkBackStatus = (LinkBackStatus)Enum.Parse(typeof(LinkBackStatus), oArgs.Response);
                    }
                }
                sLastLinkPartnerID = partnerID;
                sLastLinkStoreNum = storeNum;
                sLastLinkTransID = transID;
            }
        }
        #endregion

        #region Event Handler

        #region RequestInvoiceNumber
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestInvoiceNumber;
        protected virtual void RequestInvoiceNumber(FormatMapperEventArgs e)
        {
            // The cache is cleared before the handler runs, so an unanswered request leaves it
            // empty.
            osInvoiceNo = "";
            if (OnRequestInvoiceNumber != null)
            {
                OnRequestInvoiceNumber(this, e);
            }
        }
        #endregion

        #region RequestGlAccount
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestGlAccount;
        /// <summary>
        /// Each Request method raises its event only when a handler is attached, and without one
        /// the event args keep their initial Response. Derived classes can override these methods
        /// to answer directly.
        /// </summary>
        protected virtual void RequestGlAccount(FormatMapperEventArgs e)
        {
            if (OnRequestGlAccount != null)
            {
                OnRequestGlAccount(this, e);
            }
        }
        #endregion

        #region RequestAccountId
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestAccountId;
        protected virtual void RequestAccountId(FormatMapperEventArgs e)
        {
            if (OnRequestAccountId != null)
            {
                OnRequestAccountId(this, e);
            }
        }
        #endregion

        #region RequestLinkBackDocument
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestLinkBackDocument;
        protected virtual void RequestLinkBackDocument(FormatMapperEventArgs e)
        {
            if (OnRequestLinkBackDocument != null)
            {
                OnRequestLinkBackDocument(this, e);
            }
        }
        #endregion

        #region RequestUc128
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestUcc128;
        protected virtual void RequestUcc128(FormatMapperEventArgs e)
        {
            if (OnRequestUcc128 != null)
            {
                OnRequestUcc128(this, e);
            }
        }
        #endregion

        #region RequestCompanyName
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestCompanyName;
        protected virtual void RequestCompanyName(FormatMapperEventArgs e)
        {
            if (OnRequestCompanyName != null)
            {
                OnRequestCompanyName(this, e);
            }
        }
        #endregion

        #region RequestCustomerID
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestCustomerId;
        protected virtual void RequestCustomerID(FormatMapperEventArgs e)
        {
            if (OnRequestCustomerId != null)
            {
                OnRequestCustomerId(this, e);
            }
        }
        #endregion

        #region RequestTradingPartnerID

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestTradingPartnerId;
        protected virtual void RequestTradingPartnerID(FormatMapperEventArgs e)
        {
            if (OnRequestTradingPartnerId != null)
            {
                OnRequestTradingPartnerId(this, e);
            }
        }
        #endregion

        #region RequestUniqueDocumentID

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestUniqueDocumentId;
        protected virtual void RequestUniqueDocumentID(FormatMapperEventArgs e)
        {
            if (OnRequestUniqueDocumentId != null)
            {
                OnRequestUniqueDocumentId(this, e);
            }
            // The integrated document ID is always overwritten with the handler's response, which
            // stays at whatever the event args hold when no handler is attached.
            Owner.IntegratedDocID = e.Response;
        }
        #endregion

        #region RequestIntegratedTxnID

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestIntegratedTxnId;
        protected virtual void RequestIntegratedTxnID(FormatMapperEventArgs e)
        {
            if (OnRequestIntegratedTxnId != null)
            {
                OnRequestIntegratedTxnId(this, e);
            }
            // This writes the same Owner field as the unique document ID request, so whichever ran
            // last wins.
            Owner.IntegratedDocID = e.Response;
        }

        #endregion

        #region RequestInternalCompanyID

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestInternalCompanyId;
        protected virtual void RequestInternalCompanyID(FormatMapperEventArgs e)
        {
            if (OnRequestInternalCompanyId != null)
            {
                OnRequestInternalCompanyId(this, e);
            }
        }
        #endregion

        #region ProcessError

        public event FormatMapperEventArgs.FormatMapperEvtHandler OnProcessError;
        /// <summary>
        /// Raised by ProcessError(string) with the message. A handler marks it handled through
        /// Success, which keeps CustomErrors from counting it.
        /// </summary>
        protected virtual void ProcessError(FormatMapperEventArgs e)
        {
            if (OnProcessError != null)
            {
                OnProcessError(this, e);
            }
        }
        #endregion

        #region Debug
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnDebug;
        protected virtual void Debug(FormatMapperEventArgs e)
        {
            if (OnDebug != null)
            {
                OnDebug(this, e);
            }
        }


        /// <summary>
        /// The string overload builds the event args only when there is a listener.
        /// </summary>
        protected virtual void Debug(string e)
        {
            if (OnDebug != null)
            {
                OnDebug(this, new FormatMapperEventArgs(e));
            }
        }

        #endregion

        #endregion
    }
}
