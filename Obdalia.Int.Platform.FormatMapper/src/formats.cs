/*
 * Keeps an ordered list of Format definitions built from XML format documents and uses them to
 * recognize, load and map an import data file. AddFormat parses one format document, takes the
 * header settings from it only while the list is still empty, may append a PURCHASE ORDER document
 * entry depending on the configuration flags, then creates a Format, binds a ParameterParser to it
 * and hands it this object's event handlers. ReadFile loads the file into the shared oFile, tests
 * XML, JSON, delimited and fixed-length readings against the formats' identifier rules to choose a
 * format index, rereads the file for that format and returns the transaction count from its
 * MapFile. The transaction accessors all go through oFile.FormatIndex, so they need a loaded oFile
 * with a chosen format before they are called.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Dynamic;
using System.IO;
using Wmhelp.XPath2;
using Obdalia.Int.Pub.Integration;
using Obdalia.Pub.Map;
using Obdalia.Pub.Utils;
using Newtonsoft.Json.Linq;


namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// Summary description for Formats.
	/// </summary>
	public class Formats
	{
        /// <summary>
        /// Static trace source, shared by every instance under the given source name.
        /// </summary>
        public static readonly TraceSource Log = new TraceSource( "TransactionManager.FormatMapper" );

		/// <summary>
		/// Framework interface handed in by the second constructor; the parameterless constructor
		/// leaves it null.
		/// </summary>
		public TcFrameworkInterface Owner;
        public const int TIER_STANDARD = 1;
        public const int TIER_CUSTOM = 2;
        public ITokenMapper TokenMapper;
		/// <summary>
		/// XML document parsed by the latest AddFormat or AddSlimFormat call; each call replaces
		/// it, so after several loads it holds only the last document, including any Doc element
		/// appended to it.
		/// </summary>
		protected XmlDocument oFormatDoc;
		/// <summary>
		/// Format created by the latest AddFormat or AddSlimFormat call;
		/// FindRowsWithDuplicateRowIdentifiers and the subclass hooks work on this one, not on the
		/// whole list.
		/// </summary>
		protected Format oFormat;
		/// <summary>
		/// Position in this list is the format index used by ReadFile, FindFormat,
		/// FindFixedLengthRowFormat and oFile.FormatIndex, and detection takes the first match in
		/// list order, so the order formats are added in decides ties.
		/// </summary>
		protected List<Format> oFormats = new List<Format>();
		public int AccountingSystemId;
        public int AppLevel;
        public int ItemErrors;
        public int StoreErrors;
        public int LookupErrors;
        public int CustomErrors;
        public bool UseEDIListValues;
        public SystemType SystemType;
        public BspType BSPType;
        /// <summary>
        /// Starts as Undefined and is set from the first format document loaded while the list is
        /// empty; it decides which elements AddFormat reads and whether ReadFile tests readings (17
        /// and above) or uses the single legacy reading.
        /// </summary>
        public BspVersion BSPFileFormatVersion = BspVersion.Undefined;
        public string AccountingSystemName = "";
        public string PluginNote = "";
        public string PluginVersion = "";
        public string FileName = "";
        public string Directory = "";
        public string Author = "";
        public bool Integrated = true;
        public string AutoRunExport = "";
        public string AutoRunParamsExport = "";
        public string AutoRunImport = "";
        public string AutoRunParamsImport = "";
        public string SKU = "";
        public string AssemblyName = "";
        public string ClassName = "";
        public string TokenPrefix = "T";
        /// <summary>
        /// Collects the formula errors from AddPartnerFormulas, each tagged in its Data with the
        /// formula text and trading partner; entries accumulate across calls and are never removed
        /// here.
        /// </summary>
        public List<Exception> FormulaExceptions = new List<Exception>();
        /// <summary>
        /// Set by the Configuration setter; AddFormat and AddSlimFormat read these flags when
        /// deciding whether to add a PURCHASE ORDER document entry.
        /// </summary>
        private bool bExportPurchaseOrderAsSalesOrder;
        private bool bUsePartnerLevelConfiguration;
        private bool bExportPOcreateQuote;
        /// <summary>
        /// Raw configuration XML as last assigned, kept even when it fails to parse.
        /// </summary>
        private string sConfiguration = "";
        /// <summary>
        /// ReadFile stores the file name here and clears DetailFileName on each call.
        /// </summary>
        public string MainFileName = "";
        public string DetailFileName = "";
        public int LoopID = (int)LoopLevel.Item;
        public string SecondFileName = "";
        public string IntegratedDocID = string.Empty;
        public bool EnableSequencing;
        public bool EnableParentChild;
        public bool EnableDuplicateRowIdentifiers;
        public bool UseUpdatedLoopKeyLogic;
        /// <summary>
        /// These separator flags tell ReadFile which readings of the data file to try; nothing in
        /// this class sets them, so callers must set them before ReadFile.
        /// </summary>
        private bool _bHasCommaDel;
        private bool _bHasTabDel;
        private bool _bHasFixedLength;
        private bool _bHasXml;
        private bool _bHasUserDel;
        protected object oOwner;
        protected SortedList<int, string> oFuncSyntax = new SortedList<int, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Formats"/> class.
        /// </summary>
        public Formats()
        {
        }

        /// <summary>
        /// Same as the parameterless constructor but also stores the framework interface in Owner.
        /// </summary>
        public Formats(TcFrameworkInterface Owner)
        {
            this.Owner = Owner;
        }

        /// <summary>
        /// True only after a configuration whose SOCreationOnExport parameter has the text True; it
        /// makes the format loaders add a PURCHASE ORDER document entry next to SALES ORDER.
        /// </summary>
        public bool ExportPurchaseOrderAsSalesOrder { get { return bExportPurchaseOrderAsSalesOrder; } }
        /// <summary>
        /// True only after a configuration whose UsePartnerLevelSettings parameter has the text
        /// True and whose SOCreationOnExport parameter was not already True.
        /// </summary>
        public bool UsePartnerLevelConfiguration { get { return bUsePartnerLevelConfiguration; } }

        /// <summary>
        /// True only after a configuration whose ExportPOcreateQuote parameter is True while the
        /// two earlier parameters were not; it switches one integration to add PURCHASE ORDER
        /// beside QUOTE instead.
        /// </summary>
        public bool ExportPOcreateQuote { get { return bExportPOcreateQuote; } }

        /// <summary>
        /// Setting this stores the string and parses it as a Parameters/Parameter list to derive
        /// the three export flags.
        /// </summary>
        public String Configuration
        {
            get { return sConfiguration; }
            set
            {
                // Stored before parsing, so the getter returns the assigned text even when it is
                // not valid XML.
                sConfiguration = value;
                if(!string.IsNullOrEmpty(sConfiguration))
                {
                    // Parse and lookup errors are swallowed; control then drops to the reset
                    // below, so malformed XML clears the sales-order flag.
                    try
                    {
                        XmlDocument xmlConfiguration = new XmlDocument();
                        xmlConfiguration.InnerXml = value;

                        XmlNode node;

                        // The three parameters are checked in this order and the first one whose
                        // text equals "True" sets its flag and returns at once, so later
                        // parameters are not read on that call; the comparison is case-sensitive,
                        // so "true" does not count.
                        if ((node = xmlConfiguration.SelectSingleNode("Parameters/Parameter[@Type='Configuration'][@Name='SOCreationOnExport']")) != null)
                        {
                            if (node.InnerText == true.ToString())
                            {
                                bExportPurchaseOrderAsSalesOrder = true;
                                return;
                            }
                        }
                        if ((node = xmlConfiguration.SelectSingleNode("Parameters/Parameter[@Type='Configuration'][@Name='UsePartnerLevelSettings']")) != null)
                        {
                            if (node.InnerText == true.ToString())
                            {
                                bUsePartnerLevelConfiguration = true;
                                return;
                            }
                        }
                        if ((node = xmlConfiguration.SelectSingleNode("Parameters/Parameter[@Type='Configuration'][@Name='ExportPOcreateQuote']")) != null)
                        {
                            if (node.InnerText == true.ToString())
                            {
                                bExportPOcreateQuote = true;
                                return;
                            }
                        }

                    }
                    catch
                    {
                    }
                }
                // Reached for an empty string, unparsable XML, or when none of the three
                // parameters is "True"; only the sales-order flag is reset here, the other two
                // keep whatever an earlier assignment left.
                bExportPurchaseOrderAsSalesOrder = false;
            }
        }

		/// <summary>
		/// Positional access into the format list; an index outside 0..Count-1 throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public Format this[int index]
		{
            get { return oFormats[index]; }
            set { oFormats[index] = value; }
		}

		/// <summary>
		/// Returns the live list, not a copy, so callers that change it change this collection and
		/// its format indexes.
		/// </summary>
		public List<Format> Format
		{
            get { return oFormats; }
		}

		/// <summary>
		/// Empties only the format list; header fields such as BSPFileFormatVersion stay, and the
		/// next AddFormat will read them again because Count is then 0.
		/// </summary>
		public void Clear()
		{
            oFormats.Clear();
		}

		public virtual Format Add()
		{
			return this.Add("");
		}
		/// <summary>
		/// The FormatType argument is not used; a new Format bound to this collection is appended,
		/// so its index is Count - 1 after the call.
		/// </summary>
		public virtual Format Add(string FormatType)
		{
			Format t = new Format(this);
            oFormats.Add(t);
			return t;
		}
		/// <summary>
		/// A null value is returned without being added; otherwise the format is reparented to this
		/// collection before being appended.
		/// </summary>
		public Format Add( Format value )
		{
			if(value != null)
			{
				value.Owner = this;
                oFormats.Add( value );
			}
			
			return value;
		}
		
		/// <summary>
		/// Inserting does not set the format's Owner and shifts every later format up by one, so
		/// any stored format index for those formats, such as oFile.FormatIndex, then points at a
		/// different format.
		/// </summary>
		public Format Insert( Format value , int index )
		{
            oFormats.Insert(index, value);
			return value;
		}
		public void Remove( int index )
		{
            // Looks the element up by position and then removes its first occurrence in the list,
            // so if the same instance sits at an earlier position that earlier copy is the one
            // removed.
            oFormats.Remove(oFormats[index]);
		}
		
		public int Count
		{
			get{ return oFormats.Count; }
		}
        
		/// <summary>
		/// Parsed data file shared by all detection and transaction methods; ReadFile creates it
		/// for a non-empty file name and ParseFrameworkData replaces it, and it is null until one
		/// of them runs.
		/// </summary>
		public File oFile;
		public bool HasCommaDel
        {
            get { return this._bHasCommaDel; }
            set { this._bHasCommaDel = value; }
        }

        public bool HasTabDel
        {
            get { return this._bHasTabDel; }
            set { this._bHasTabDel = value; }
        }

        public bool HasUserDel
        {
            get { return this._bHasUserDel; }
            set { this._bHasUserDel = value; }
        }

        public bool HasFixedLength
        {
            get { return this._bHasFixedLength; }
            set { this._bHasFixedLength = value; }
        }

        public bool HasJson { get; set; }

        public bool HasXml
        {
            get { return _bHasXml; }
            set { _bHasXml = value; }
        }

        #region File Functions
        /// <summary>
        /// Returns -1 when no file is loaded, otherwise the file's current transaction position.
        /// </summary>
        public int TransIndex
        {
            get { return (this.oFile == null) ? -1 : this.oFile.TransIndex; }
        }

        /// <summary>
        /// Does nothing when no file is loaded.
        /// </summary>
        public void RemoveTransaction(int IndexToDelete)
        {
            if(this.oFile != null)
            {
                this.oFile.RemoveTransaction(IndexToDelete);
            }
        }

        /// <summary>
        /// Returns the number of transactions the chosen format maps from the file; a zero-byte
        /// file, a file that matches no format and a file with no transactions all throw
        /// FormatMapperException, and other errors are wrapped into one.
        /// </summary>
        public int ReadFile(string sFileName)
        {
            int iReturn;
            int iFormatIndex = -1, iRet = 0, iTempRet;
            bool foundXmlFormat = false, foundJsonFormat = false;
            List<string> lDelim = new List<string>();
            try
            {
                this.MainFileName = sFileName;
                this.DetailFileName = "";
                // With an empty or null name no new File is created, so the earlier oFile, if any,
                // is reused with its previous contents.
                if(!string.IsNullOrEmpty(sFileName))
                {
                    // FileInfo.Length throws for a missing file; that exception is caught below
                    // and wrapped with the method prefix.
                    if(new FileInfo(sFileName).Length == 0)
                    {
                        throw new FormatMapperException("Zero-byte file contains no usable data for Import");
                    }
                    this.oFile = new File();
                    this.oFile.SystemType = this.SystemType;
                    this.oFile.FileName = sFileName;
                }

                // Versions 17 and above test several readings of the file against the formats;
                // older versions take the legacy branch that trusts the first format's separator.
                if((int)this.BSPFileFormatVersion >= 17)
                {

                    int FormatIndex = -1;
                    if(this.HasXml)
                    {
                        // Only XmlException means "not XML" here; any other error from reading
                        // leaves this method through the outer handlers.
                        try
                        {
                            this.oFile.FileName = sFileName;
                            this.oFile.FileType = FileType.Xml;
                            foundXmlFormat = this.oFile.ReadFile();
                        }
                        catch(XmlException)
                        {
                            foundXmlFormat = false;
                        }
                        if(foundXmlFormat)
                        {//this is actually an xml document
                            // Formats are tried in list order and the first XML format whose
                            // identifier check passes and whose MapFile reports at least one
                            // transaction wins; for example, with format 1 failing its identifier
                            // and format 2 mapping 5 transactions, iFormatIndex becomes 2 and iRet
                            // 5.
                            for(int iFormat = 0; iFormat < this.Format.Count; iFormat++)
                            {
                                // IsXmlFormat navigates oFile.DataNode, which the XML read above
                                // has just filled.
                                if(((this.Format[iFormat].FileSep == FileType.Xml) && this.IsXmlFormat(this.Format[iFormat])))
                                {
                                    FormatIndex = this.Format[iFormat].MapFile();
                                    if(FormatIndex > 0)
                                    {
                                        if(iFormatIndex == -1 || FormatIndex < iFormatIndex)
                                        {
                                            iFormatIndex = iFormat;
                                            iRet = FormatIndex;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The JSON reading is attempted even after an XML reading succeeded, and any
                    // exception just marks it as not JSON.
                    if(this.HasJson)
                    {
                        this.oFile.FileName = sFileName;
                        this.oFile.FileType = FileType.JSON;
                        try
                        {
                            foundJsonFormat = this.oFile.ReadFile();
                        }
                        catch(Exception)
                        {
                            foundJsonFormat = false;
                        }
                        
                        if(foundJsonFormat)
                        {
                            int iFormat = 0;

                            // Stops at the first JSON format that passes IsJsonFormat and maps
                            // transactions, and does not start at all if an XML format was already
                            // chosen.
                            while(iFormat < this.Format.Count && iFormatIndex == -1)
                            {
                                Format jsonFormat = this.Format[iFormat];

                                if(IsJsonFormat(jsonFormat))
                                {
                                    int result = jsonFormat.MapFile();
                                    if(result > 0)
                                    {
                                        iRet = result;
                                        iFormatIndex = iFormat;
                                    }
                                }

                                iFormat++;
                            }
                        }
                    }

                    // These readings run only when the file parsed neither as XML nor as JSON; a
                    // file that parsed as XML but matched no XML format skips them and ends with
                    // "Import format not found".
                    if(!foundXmlFormat && !foundJsonFormat)
                    {
                        if(this.HasUserDel)
                        {
                            // Each distinct user delimiter is read at most once; lDelim records
                            // the delimiters tried so that the tab and comma passes below are
                            // skipped when a user format already used "\t" or ",".
                            for(int iFormat = 0; iFormat < this.Format.Count; iFormat++)
                            {
                                if(((this.Format[iFormat].FileSep == FileType.UserDelimited) && !lDelim.Contains(this.Format[iFormat].FieldDelimiter)))
                                {
                                    lDelim.Add(this.Format[iFormat].FieldDelimiter);
                                    this.oFile.FileName = sFileName;
                                    this.oFile.FileType = FileType.UserDelimited;
                                    this.oFile.FieldDelimiter = this.Format[iFormat].FieldDelimiter;
                                    // Each reading overwrites oFile's rows, so after all passes
                                    // oFile holds whichever reading ran last; that is why the
                                    // chosen format's file is read again further down.
                                    this.oFile.ReadFile();
                                    iTempRet = -1;
                                    try
                                    {
                                        // FindFormat throws when nothing matches this reading;
                                        // that is swallowed so the next pass can still try,
                                        // leaving iTempRet at -1.
                                        iTempRet = this.FindFormat();
                                    }
                                    catch {;}

                                    // A candidate is kept when none was found yet or when it is a
                                    // lower format index, so the earliest format in the list wins
                                    // across passes; for example tab finding 2 replaces a
                                    // user-delimited 4, and comma finding 3 then leaves 2.
                                    if((iTempRet > -1 && iFormatIndex == -1) || (iTempRet > -1 && iTempRet < iFormatIndex))
                                    {
                                        iFormatIndex = iTempRet;
                                        break;
                                    }
                                }
                            }
                        }
                        // Tab and comma readings come after the user-delimited pass and can still
                        // replace its result with a lower format index.
                        if(this.HasTabDel && !lDelim.Contains("\t"))
                        {
                            this.oFile.FileName = sFileName;
                            this.oFile.FileType = FileType.TabSeparated;
                            this.oFile.ReadFile();
                            iTempRet = -1;
                            try
                            {
                                iTempRet = this.FindFormat();
                            }
                            catch {;}
                            if((iTempRet > -1 && iFormatIndex == -1) || (iTempRet > -1 && iTempRet < iFormatIndex))
                            {
                                iFormatIndex = iTempRet;
                            }
                        }

                        if(this.HasCommaDel && !lDelim.Contains(","))
                        {
                            this.oFile.FileName = sFileName;
                            this.oFile.FileType = FileType.CommaSeparated;
                            this.oFile.ReadFile();
                            iTempRet = -1;
                            try
                            {
                                iTempRet = this.FindFormat();
                            }
                            catch {;}

                            if((iTempRet > -1 && iFormatIndex == -1) || (iTempRet > -1 && iTempRet < iFormatIndex))
                            {
                                iFormatIndex = iTempRet;
                            }
                        }
                        // No ReadFile here: FindFixedLengthRowFormat pulls each candidate's
                        // identifier straight from the file using that format's own layout.
                        if(this.HasFixedLength)
                        {
                            this.oFile.FileName = sFileName;
                            this.oFile.FileType = FileType.FixedLength;
                            iTempRet = -1;
                            try
                            {
                                iTempRet = this.FindFixedLengthRowFormat();
                            }
                            catch { ; }
                            if((iTempRet > -1 && iFormatIndex == -1) || (iTempRet > -1 && iTempRet < iFormatIndex))
                            {
                                iFormatIndex = iTempRet;
                            }
                        }
                    }

                    // The file is read again with the chosen format's own settings because oFile
                    // may hold a different reading from the last pass; FormatIndex is reset first
                    // so nothing maps against a stale format while reading.
                    if(iFormatIndex >= 0)
                    {
                        this.oFile.FileName = sFileName;
                        this.oFile.FormatIndex = -1;
                        // Fixed-length formats need their field layout to split lines, taken from
                        // Columns for column-based formats and from Rows for row-based ones.
                        if(this.Format[iFormatIndex].FileSep == FileType.FixedLength)
                        {
                            if (this.Format[iFormatIndex].FormatType == FormatType.ColumnBased)
                            {
                                this.oFile.ReadFileFixedLength(this.Format[iFormatIndex].Columns);
                            }
                            else if(this.Format[iFormatIndex].FormatType == FormatType.RowBased)
                            {
                                this.oFile.ReadFileFixedLength(this.Format[iFormatIndex].Rows);
                            }
                        }
                        else
                        {
                            this.oFile.FileName = sFileName;
                            this.oFile.FileType = this.Format[iFormatIndex].FileSep;
                            this.oFile.ReadFile();
                        }
                    }
                    else
                    {
                        // Thrown when no pass produced a format index; the catch below passes it
                        // on unchanged.
                        throw new FormatMapperException("Import format not found for file");
                    }
                }
                else
                {//This is a legacy file format
                    // Legacy files get a single reading using the first format's separator, so at
                    // least one format must be loaded or the indexer throws and the error is
                    // wrapped.
                    this.oFile.FileType = this.Format[0].FileSep;
                    this.oFile.FileName = sFileName;
                    if (this.Format[0].FileSep == FileType.FixedLength)
                    {
                        // The file is read with format 0's columns just to find the identifier,
                        // and read again only when another format matched, since index 0 already
                        // has the right layout.
                        if (this.Format[0].FormatType == FormatType.ColumnBased)
                        {
                            this.oFile.ReadFileFixedLength(this.Format[0].Columns);
                            this.oFile.FormatIndex = -1;
                            iFormatIndex = this.FindFormat();
                            if(iFormatIndex > 0)
                            {
                                this.oFile.ReadFileFixedLength(this.Format[iFormatIndex].Columns);
                            }
                        }
                        else if (this.Format[0].FormatType == FormatType.RowBased)
                        {
                            // Row-based formats are matched before reading, because each
                            // candidate's identifier is taken from the file with its own row
                            // layout.
                            iFormatIndex = this.FindFixedLengthRowFormat();
                            this.oFile.FormatIndex = -1;
                            if (iFormatIndex >= 0)
                            {
                                this.oFile.ReadFileFixedLength(this.Format[iFormatIndex].Rows);
                            }
                        }
                    }
                    else
                    {
                        // FindFormat is not guarded here, so its "could not be mapped" exception
                        // leaves ReadFile as is.
                        this.oFile.FileName = sFileName;
                        this.oFile.ReadFile();
                        this.oFile.FormatIndex = -1;
                        iFormatIndex = this.FindFormat();
                    }
                }
                // Records the chosen format on oFile for the transaction methods, then takes the
                // transaction count from that format's MapFile, replacing any count found while
                // testing XML or JSON.
                if(iFormatIndex >= 0)
                {
                    this.oFile.FormatIndex = iFormatIndex;
                    iRet = this.Format[iFormatIndex].MapFile();
                }

                // A zero count is an error; the legacy path also lands here when no format index
                // was found, since iRet is still 0.
                if(iRet == 0)
                {
                    throw new FormatMapperException("No transactions found in file");
                }
            }
            catch(FormatMapperException)
            {
                // FormatMapperException is passed on unchanged, keeping its message and flags;
                // only other exceptions get the method prefix below.
                throw;
            }
            catch(Exception eeee)
            {
                // Wraps the message with the method signature, e.g. "ReadFile(string sFileName):
                // Could not find file ...".
                throw new FormatMapperException($"{"ReadFile(string sFileName)"}: {eeee.Message}");
            }
            finally
            {
            }
            iReturn = iRet;
            return iReturn;
        }

        /// <summary>
        /// Finds the format for oFile's current reading, looking only at formats whose FileSep
        /// equals oFile.FileType; offset shifts the identifier row. Returns the format's list
        /// index, returns -1 when no file is loaded, and throws when nothing matches.
        /// </summary>
        protected int FindFormat(int offset)
        {
            int i;
            Format fFile;
            string sDataStr = "";
            SortedList<int, string> oFormatList = new SortedList<int, string>();
            int iConstant = -1;

            // No file loaded means nothing to compare, so -1 is returned instead of throwing.
            if (this.oFile == null)
            {
                return iConstant;
            }

            oFormatList.Clear();
            for (i = 0; i < this.Count; i++)
            {
                fFile = this.oFormats[i];
                if (fFile.FileSep == this.oFile.FileType)
                {
                    // Three identifier modes: row and cell both set compare one cell, only a row
                    // set searches that whole row, and only a cell set searches that whole column;
                    // formats with neither are left for the fallback pass.
                    if (fFile.FormatIdentifierRow >= 0)
                    {
                        if (fFile.FormatIdentifierCell >= 0)
                        {
                            // Cells is indexed column first, then row; for example cell 0 and row
                            // 2 with offset 1 reads column 0 of row 3.
                            sDataStr = this.oFile.Cells[fFile.FormatIdentifierCell, fFile.FormatIdentifierRow + offset];
                            // Exact mode needs string equality; otherwise a substring is enough,
                            // so an empty identifier string matches any cell.
                            if (fFile.FormatIdentifierExactMatch)
                            {
                                if (sDataStr == fFile.FormatIdentifierStr)
                                {
                                    oFormatList.Add(i, fFile.FormatName);
                                    break;
                                }
                            }
                            else if (sDataStr.Contains(fFile.FormatIdentifierStr))
                            {
                                oFormatList.Add(i, fFile.FormatName);
                                break;
                            }
                        }
                        else if (fFile.FormatIdentifierRow + offset < this.oFile.Count)
                        {
                            // A row search is attempted only when the shifted row exists in the
                            // file; a non-negative result means the identifier was found somewhere
                            // in that row.
                            if (this.oFile.Row[fFile.FormatIdentifierRow + offset].Search(fFile.FormatIdentifierStr, fFile.FormatIdentifierExactMatch) >= 0)
                            {
                                oFormatList.Add(i, fFile.FormatName);
                                break;
                            }
                        }
                    }
                    else if ((fFile.FormatIdentifierCell >= 0) && (this.oFile.SearchColumns(fFile.FormatIdentifierCell, fFile.FormatIdentifierStr, fFile.FormatIdentifierExactMatch) >= 0))
                    {
                        // Every pass breaks on its first hit, so the list holds at most one format
                        // and the lowest qualifying index wins.
                        oFormatList.Add(i, fFile.FormatName);
                        break;
                    }
                }
            }

            // Fallback: the first format with the same separator, no identifier row, no
            // trading-partner name and not marked auxiliary-only is taken as the default for this
            // reading.
            if (oFormatList.Count == 0)
            {
                for (i = 0; i < this.oFormats.Count; i++)
                {
                    fFile = this.oFormats[i];
                    if (fFile.FileSep == this.oFile.FileType && fFile.FormatIdentifierRow < 0 && fFile.TPName == "" && !fFile.AuxFormatOnly)
                    {
                        oFormatList.Add(i, fFile.FormatName);
                        break;
                    }
                }
            }
            // The second constructor argument is passed as true; callers in ReadFile swallow this
            // exception to try the next reading.
            if (oFormatList.Count < 1)
            {
                throw new FormatMapperException("Data file could not be mapped to an Import format", true);
            }
            else if (oFormatList.Count == 1)
            {
                // The sorted list is keyed by format index, so the key at position 0 is the
                // matched format's index.
                iConstant = this.GetConstantFromIndex(oFormatList, 0);
            }
            oFormatList = null;
            return iConstant;
        }

        protected int FindFormat()
        {
            return this.FindFormat(0);
        }

        /// <summary>
        /// Gives the index of the row that encloses a format row, which IsXmlFormat follows to
        /// build the element path from the identifier row up to the top; -1 ends that climb. Loop
        /// and Child rows name their parent directly, StartOfTransaction uses ChildOf when set and
        /// otherwise the nearest earlier StartOfFile, SubHeader the nearest earlier
        /// StartOfTransaction, SubLoop the nearest earlier Loop.
        /// </summary>
        protected int GetChildOf(Format XmlFormat, int iRowIndex)
        {
            RowTypes rowType = XmlFormat.Rows[iRowIndex].RowType;
            switch(rowType)
            {
                case RowTypes.Loop:
                case RowTypes.Child:
                    return XmlFormat.Rows[iRowIndex].ChildOf;

                // Example: rows 0 StartOfFile, 1 StartOfTransaction with ChildOf -1, 2 SubHeader;
                // row 2 gives 1, row 1 gives 0, and row 0, a type not handled here, gives -1.
                case RowTypes.StartOfTransaction:
                    if(XmlFormat.Rows[iRowIndex].ChildOf >= 0)
                    {
                        return XmlFormat.Rows[iRowIndex].ChildOf;
                    }
                    // Only rows before the given one are searched, so a StartOfFile placed later
                    // in the list is never taken as a parent.
                    for(int k = iRowIndex - 1; k >= 0; k--)
                    {
                        if(XmlFormat.Rows[k].RowType == RowTypes.StartOfFile)
                        {
                            return k;
                        }
                    }
                    break;

                case RowTypes.SubHeader:
                    for(int j = iRowIndex - 1; j >= 0; j--)
                    {
                        if(XmlFormat.Rows[j].RowType == RowTypes.StartOfTransaction)
                        {
                            return j;
                        }
                    }
                    break;

                case RowTypes.SubLoop:
                    for(int i = iRowIndex - 1; i >= 0; i--)
                    {
                        if(XmlFormat.Rows[i].RowType == RowTypes.Loop)
                        {
                            return i;
                        }
                    }
                    break;

            }

            // Reached for any other row type and when the backward search finds no suitable row.
            return -1;
        }

        /// <summary>
        /// True when the format is JSON and either has no identifier rule or at least one matching
        /// token carries the identifier value at the identifier cell position; oFile.JData must
        /// already hold the parsed JSON.
        /// </summary>
        protected bool IsJsonFormat(Format format)
        {
            bool matchesFormat = format.FileSep == FileType.JSON;

            // A JSON format without both an identifier row and cell is accepted without looking at
            // the data.
            if(matchesFormat && format.FormatIdentifierRow >= 0 && format.FormatIdentifierCell >= 0)
            {
                Columns identifierRow = format.Rows[format.FormatIdentifierRow];
                List<JToken> jMatches = new List<JToken>();

                // Reference comparison: when the identifier row is the format's start-of-document
                // row, the document root itself is the only token checked.
                if(identifierRow == format.GetStartOfDocumentRow())
                {
                    jMatches.Add(oFile.JData);
                }
                else
                {
                    string rowName = format.Rows[format.FormatIdentifierRow].Name;
                    // Otherwise every token found under the identifier row's name is a candidate.
                    jMatches = oFile.JData.FindTokens(rowName);
                }

                if(jMatches.Count > 0)
                {
                    bool rowMatches = false;

                    // Stops at the first token that matches; tokens for which PropertyValueAtIndex
                    // yields no value are skipped.
                    for(int i = 0; !rowMatches && i < jMatches.Count; i++)
                    {
                        string data;
                        if(jMatches[i].PropertyValueAtIndex(format.FormatIdentifierCell, out data))
                        {
                            if(format.FormatIdentifierExactMatch)
                            {
                                rowMatches = format.FormatIdentifierStr == data;
                            }
                            else
                            {
                                // Substring mode, so an empty identifier string matches any value
                                // that was found.
                                rowMatches = data.Contains(format.FormatIdentifierStr);
                            }
                        }
                    }

                    matchesFormat = rowMatches;
                }
                else
                {
                    // No token carries the identifier row's name, so the format cannot apply to
                    // this file.
                    matchesFormat = false;
                }
            }

            return matchesFormat;
        }

        /// <summary>
        /// Checks an XML format's identifier against oFile.DataNode: it finds the element for the
        /// identifier row by walking the row tree's names from the top down, reads the identifier
        /// value there, and compares it exactly or by substring. Formats without both an identifier
        /// row and cell are accepted without looking.
        /// </summary>
        protected bool IsXmlFormat(Format XmlFormat)
        {
            try
            {
                if ((XmlFormat.FormatIdentifierRow >= 0) && (XmlFormat.FormatIdentifierCell >= 0))
                {
                    Stack<String> rowStack = new Stack<string>();

                    int rowNum = XmlFormat.FormatIdentifierRow;
                    XmlNode xmlIterator = null;
                    XmlNode lookupFormat = null;
                    string name;
                    string responseData = string.Empty;
                    // Climbs from the identifier row through GetChildOf, pushing each row's name
                    // so the outermost name ends on top of the stack.
                    for (; this.GetChildOf(XmlFormat, rowNum) >= 0; rowNum = this.GetChildOf(XmlFormat, rowNum))
                    {
                        rowStack.Push(XmlFormat.Rows[rowNum].Name);
                    }

                    // The topmost row, whose parent is -1, is pushed last, so it is the first name
                    // popped.
                    rowStack.Push(XmlFormat.Rows[rowNum].Name);

                    // Example: rows named Root, Invoices, Invoice with Invoice as identifier row
                    // give DataNode["Root"]["Invoices"]["Invoice"]; the XmlNode indexer returns
                    // the first child element with that name, or null when there is none.
                    xmlIterator = this.oFile.DataNode;

                    while (rowStack.Any() && xmlIterator != null)
                    {
                        name = rowStack.Pop();
                        xmlIterator = xmlIterator[name];
                    }
                    // Any missing element on the path means the file does not have this format's
                    // structure.
                    if (xmlIterator == null)
                    {
                        return false;
                    }

                    // A column with an XPath query is evaluated with XPath 2 relative to the
                    // located element, instead of reading a named attribute or child.
                    if (XmlFormat.Rows[XmlFormat.FormatIdentifierRow].Col[XmlFormat.FormatIdentifierCell].HasXPathQuery)
                    {
                        object xObj = xmlIterator.XPath2Evaluate(XmlFormat.Rows[XmlFormat.FormatIdentifierRow].Col[XmlFormat.FormatIdentifierCell].XPathQuery);
                        // A node sequence yields the string of its first item; an empty sequence
                        // leaves responseData empty, so only an empty identifier string can then
                        // match.
                        if (xObj is XPath2NodeIterator)
                        {
                            if ((xObj as XPath2NodeIterator).Count > 0)
                            {
                                (xObj as XPath2NodeIterator).MoveNext();
                                responseData = (xObj as XPath2NodeIterator).Current.ToString();
                            }
                        }
                        else
                        {
                            // A scalar result, such as a string or number, is compared through its
                            // ToString text.
                            responseData = xObj.ToString();
                        }
                    }
                    else
                    {
                        // Otherwise the column's Title names either an attribute or a child
                        // element of the located element.
                        if (XmlFormat.Rows[XmlFormat.FormatIdentifierRow].Col[XmlFormat.FormatIdentifierCell].IsAttribute)
                        {
                            lookupFormat = xmlIterator.Attributes[XmlFormat.Rows[XmlFormat.FormatIdentifierRow].Col[XmlFormat.FormatIdentifierCell].Title];
                        }
                        else
                        {
                            lookupFormat = xmlIterator[XmlFormat.Rows[XmlFormat.FormatIdentifierRow].Col[XmlFormat.FormatIdentifierCell].Title];
                        }

                        // The identifier attribute or element is absent, so this format is
                        // rejected.
                        if (lookupFormat == null)
                        {
                            return false;
                        }

                        responseData = lookupFormat.InnerText;
                    }

                    if(XmlFormat.FormatIdentifierExactMatch)
                    {
                        return responseData == XmlFormat.FormatIdentifierStr;
                    }
                    else
                    {
                        return responseData.Contains(XmlFormat.FormatIdentifierStr);
                    }
                }
                // No identifier rule, so any XML file is taken to fit this format.
                return true;

            }
            catch (XPath2Exception xpe)
            {
                // XPath errors are rethrown with the format name, row name, column title and query
                // text so the failing query can be found in the format definition.
                throw new FormatMapperXPathException(XmlFormat.FormatName, XmlFormat.Rows[XmlFormat.FormatIdentifierRow].Name,
                                                     XmlFormat.Rows[XmlFormat.FormatIdentifierRow].Col[XmlFormat.FormatIdentifierCell].Title,
                                                     XmlFormat.Rows[XmlFormat.FormatIdentifierRow].Col[XmlFormat.FormatIdentifierCell].XPathQuery,
                                                     xpe.Message, xpe.InnerException);
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Fixed-length counterpart of FindFormat: each format with the same separator reads its
        /// identifier straight from the file using its own Rows or Columns layout, with the same
        /// first-match rule, the same default-format fallback and the same exception when nothing
        /// fits.
        /// </summary>
        protected int FindFixedLengthRowFormat()
        {
            int i;
            Format fFile;
            string sTempValue;
            SortedList<int, string> oFormatList = new SortedList<int, string>();
            int iConstant = -1;

            if (this.oFile == null)
            {
                return iConstant;
            }

            oFormatList.Clear();
            for (i = 0; i < this.Count; i++)
            {
                fFile = this.oFormats[i];
                if (fFile.FileSep == this.oFile.FileType)
                {
                    if (fFile.FormatType == FormatType.RowBased)
                    {
                        // ReadFixedLengthIdentifierStr gets the format's identifier row and cell,
                        // so each candidate pulls the value from its own positions in the file.
                        sTempValue = this.oFile.ReadFixedLengthIdentifierStr(fFile.Rows, fFile.FormatIdentifierRow, fFile.FormatIdentifierCell);
                    }
                    else
                    {
                        sTempValue = this.oFile.ReadFixedLengthIdentifierStr(fFile.Columns, fFile.FormatIdentifierRow, fFile.FormatIdentifierCell);
                    }
                    // Unlike FindFormat there is no identifier-row or cell gate, so every
                    // same-separator format is compared; a substring check against an empty
                    // identifier string matches at once.
                    if (fFile.FormatIdentifierExactMatch)
                    {

                        if (sTempValue == fFile.FormatIdentifierStr)
                        {
                            oFormatList.Add(i, fFile.FormatName);
                            break;
                        }
                    }
                    else if (sTempValue.Contains(fFile.FormatIdentifierStr))
                    {
                        oFormatList.Add(i, fFile.FormatName);
                        break;
                    }
                }
            }

            // Same fallback as FindFormat: the first untagged, non-auxiliary format of this
            // separator without an identifier row.
            if (oFormatList.Count == 0)
            {
                for (i = 0; i < this.oFormats.Count; i++)
                {
                    fFile = this.oFormats[i];
                    if (fFile.FileSep == this.oFile.FileType && fFile.FormatIdentifierRow < 0 && fFile.TPName == "" && !fFile.AuxFormatOnly)
                    {
                        oFormatList.Add(i, fFile.FormatName);
                        break;
                    }
                }
            }
            if (oFormatList.Count < 1)
            {
                throw new FormatMapperException("Data file could not be mapped to an Import format", true);
            }
            else if (oFormatList.Count == 1)
            {
                iConstant = this.GetConstantFromIndex(oFormatList, 0);
            }
            return iConstant;
        }

        /// <summary>
        /// Returns the key stored at the given position of the sorted list, which is a format
        /// index, e.g. {3: "Invoice"} at position 0 gives 3; a negative position gives 0.
        /// </summary>
        protected int GetConstantFromIndex(SortedList<int, string> StrControl, int iIndex)
        {
            if (iIndex >= 0)
            {
                return StrControl.Keys[iIndex];
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the indexes of all formats that apply to a trading partner and whose Docs
        /// contain the upper-cased transaction type, name or group. A format is excluded when it
        /// lists "not &lt;partner&gt;", or when it lists partners that do not include this one and
        /// are not all exclusions; an empty partner list applies to everyone.
        /// </summary>
        public int[] GetFormatIndexByTrans(string sTPName, string sTransType, string sTransName, string sTransGroup)
        {
            int i;
            ArrayList formatArray = new ArrayList();
            for(i = 0; i < oFormats.Count; i++)
            {
                Format eF = oFormats[i];
                // Case-insensitive and trimmed match of an exclusion entry written with a single
                // space, e.g. "NOT P1" excludes partner "p1".
                bool notValid = eF.TradingPartners.Any(p => string.Equals(p.Trim(), string.Format("not {0}", sTPName.Trim()), StringComparison.CurrentCultureIgnoreCase));
                if(notValid == false)
                {
                    if(eF.TradingPartners.Any())
                    {
                        if(!eF.TradingPartners.Any(p => string.Equals(p.Trim(), sTPName.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                        {
                            // A list made only of exclusions admits any partner not excluded, e.g.
                            // ["NOT P1"] admits P2, while ["P1", "NOT P3"] rejects P2 because P2
                            // is not named and not every entry is an exclusion.
                            if(!eF.TradingPartners.All(p => p.Trim().ToUpper().Contains("NOT ")))
                            {
                                notValid = true;
                            }
                        }
                    }
                }

                if(notValid == false)
                {
                    // The three arguments are upper-cased but Docs is searched as stored, so its
                    // entries must already be in upper case to match.
                    if(eF.Docs.Contains(sTransType.ToUpper()) || eF.Docs.Contains(sTransName.ToUpper()) || eF.Docs.Contains(sTransGroup.ToUpper()))
                    {
                        formatArray.Add(i);
                    }
                }
            }

            // The ArrayList holds boxed ints; ToArray with typeof(Int32) produces the int[]
            // returned.
            return (int[])formatArray.ToArray(typeof(Int32));
        }

        /// <summary>
        /// Moves both the file and the format chosen by ReadFile to a transaction; oFile and its
        /// FormatIndex must be set first.
        /// </summary>
        public virtual void SetTransactionIndex(int iTxnIndex)
		{
			// Only indexes above oFile.Count are rejected; an index equal to Count passes this
			// check.
			if(iTxnIndex > this.oFile.Count)
			{
				throw new FormatMapperException("Invalid Transaction Index", true);
			}
			this.oFile.TransIndex = iTxnIndex;
			// The format at oFile.FormatIndex must follow the same position so its calculated
			// values read the same transaction.
			this[this.oFile.FormatIndex].SetTransactionIndex(iTxnIndex);
		}

        /// <summary>
        /// Moves to the transaction and reports whether any of the format's values computes to a
        /// non-empty string; the transaction position stays changed after the call.
        /// </summary>
        public virtual bool TransactionHasData(int iTxnIndex)
        {
            SetTransactionIndex(iTxnIndex);
            // Stops at the first value with a non-empty result, so a transaction with one filled
            // field counts as having data.
            for (int i = 0; i < this[this.oFile.FormatIndex].Values.Count; i++)
            {
                if (this[this.oFile.FormatIndex].GetStrCalcResults(this[this.oFile.FormatIndex].Values[i].ParamIndex).Length > 0)
                    return true;
            }
            return false;
        }
        #endregion
        #region External Format Functions

        /// <summary>
        /// Hook called at the end of AddSlimFormat after the format is added; the base does
        /// nothing.
        /// </summary>
        protected virtual void AddSlimFormatData()
        {
            return;
        }


        /// <summary>
        /// Hook called by AddFormat after the lookups are loaded and before the link settings; its
        /// return value becomes AddFormat's result, and the base returns true.
        /// </summary>
        public virtual bool AddSpecificFormatData(ParameterParser paramParser)
        {
            return true;
        }


        /// <summary>
        /// Reads each child of a PartnerFormulas element as one partner formula with PartnerName
        /// and CalcStr attributes, converts the formula to a parameter index and adds it to oValue.
        /// </summary>
        public virtual void AddPartnerFormulas(ParameterParser paramParser, System.Xml.XmlNode rootNode, IPartnerFormulas oValue)
        {
            // A root without a PartnerFormulas element adds nothing.
            XmlNode node = rootNode.SelectSingleNode("PartnerFormulas");
            if (node != null)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    string _PartnerName = string.Empty;
                    string _CalcStr = string.Empty;
                    int _ParamIndex;
                    try
                    {
                        // A missing attribute or a formula the parser rejects lands in the catch,
                        // which records the error and skips only that child.
                        _PartnerName = child.Attributes["PartnerName"].InnerText;
                        _CalcStr = child.Attributes["CalcStr"].InnerText;
                        _ParamIndex = paramParser.ConvertCalculationToParams(_CalcStr);
                    }
                    catch (Exception ex) 
                    {
                        // The formula and partner are attached to the exception so the collected
                        // errors in FormulaExceptions can be reported per partner.
                        ex.Data.Add("Formula", _CalcStr);
                        ex.Data.Add("TradingPartner", _PartnerName);
                        FormulaExceptions.Add(ex);
                        continue;
                    }

                    // Entries are added only after the conversion succeeded, so every stored
                    // formula has a valid parameter index.
                    PartnerFormula partnerFormula = oValue.PrtnrFormulas.Add();
                    partnerFormula.PartnerName = _PartnerName;
                    partnerFormula.CalcStr = _CalcStr;
                    partnerFormula.ParamIndex = _ParamIndex;
                }
            }
        }

        /// <summary>
        /// Lighter loader than AddFormat: it reads only the version from the header, applies the
        /// same PURCHASE ORDER rules to the document, then adds a Format without parsing
        /// parameters, lookups or links, and leaves any further work to AddSlimFormatData.
        /// </summary>
        public virtual void AddSlimFormat(string sFormatData)
        {
            const string ComputerLinkIntegrationName = "Sage_X3";
            const string QuickBooksWebConnectorIntegrationName = "QuickBooks_WebConnector";
            const string IntegrationNameSearch = "//{0}/{1}";
            const string BSP = "BSP";

            oFormatDoc = new XmlDocument();
            oFormatDoc.InnerXml = sFormatData;
            //
            XmlNode rootNode, qoNode, itNode, poNode;
            XmlElement oE;
            // The root element is the first child, or the node after an XML declaration when the
            // document starts with one.
            oE = (XmlElement)((oFormatDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration) ? oFormatDoc.FirstChild.NextSibling : oFormatDoc.FirstChild);
            // Only the first document loaded sets the version; later ones inherit it.
            if (this.Count == 0)
            {
                this.BSPFileFormatVersion = (BspVersion)(Convert.ToInt32(oE["BSPFileFormatVersion"].InnerText));
            }
            // Selects the element carrying a Name attribute under the root's child that has
            // FormatType, FormatFileSep and FormatFileExt attributes; a null result skips the
            // integration rules below.
            rootNode = oFormatDoc.SelectSingleNode("/*/*[@FormatType][@FormatFileSep][@FormatFileExt]/*[@Name]");

            if (this.BSPFileFormatVersion >= BspVersion.FrameworkIntegrations && rootNode != null)
            {
                IntegrationType integType = (IntegrationType)(Convert.ToInt32(rootNode["IntegrationType"].InnerText));
                IntegrationFormat integFormat = (IntegrationFormat)(Convert.ToInt32(rootNode["IntegrationFormat"].InnerText));
                string integratedBspName = string.Empty;
                // The integration name is read only when the document's root element is named BSP;
                // otherwise it stays empty and matches neither named integration.
                if (oFormatDoc[BSP] != null)
                {
                    integratedBspName = oFormatDoc.SelectSingleNode(string.Format(IntegrationNameSearch, BSP, "IntegratedBSPName")).InnerText;
                }

                // The PURCHASE ORDER entry is added only to this document in memory, which the
                // hook that runs afterwards can read through oFormatDoc.
                if (integType == IntegrationType.BspFramework)
                {
                    if (ExportPurchaseOrderAsSalesOrder == true)
                    {//only add purchase orders if our doc types do not already include one
                        // Already has a PURCHASE ORDER entry: the method returns early, so no
                        // Format is added for this document.
                        if ((poNode = rootNode.SelectSingleNode("Docs/Doc[@Name='PURCHASE ORDER']")) != null)
                        {
                            return;
                        }

                        // The new PURCHASE ORDER entry is appended to the same parent as SALES
                        // ORDER; with no SALES ORDER entry nothing is added.
                        if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                        {
                            poNode = qoNode.OwnerDocument.CreateElement("Doc");
                            qoNode.ParentNode.AppendChild(poNode);

                            XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                            attr.InnerText = "PURCHASE ORDER";
                            poNode.Attributes.SetNamedItem(attr);
                        }
                    }
                    else
                    {
                        //Sage X3 export allows POs to be converted to Quotes in Sage X3
                        if (integratedBspName == ComputerLinkIntegrationName)
                        {
                            // In quote mode a document that already has SALES ORDER returns early
                            // without adding a Format; otherwise PURCHASE ORDER is placed next to
                            // QUOTE.
                            if (ExportPOcreateQuote == true)
                            {//only add purchase orders if our doc types do not already include one
                                if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                                {
                                    return;
                                }

                                if ((itNode = rootNode.SelectSingleNode("Docs/Doc[@Name='QUOTE']")) != null)
                                {
                                    poNode = itNode.OwnerDocument.CreateElement("Doc");
                                    itNode.ParentNode.AppendChild(poNode);

                                    XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                                    attr.InnerText = "PURCHASE ORDER";
                                    poNode.Attributes.SetNamedItem(attr);
                                }
                            }
                            else if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                            {
                                poNode = qoNode.OwnerDocument.CreateElement("Doc");
                                qoNode.ParentNode.AppendChild(poNode);

                                XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                                attr.InnerText = "PURCHASE ORDER";
                                poNode.Attributes.SetNamedItem(attr);
                            }
                        }
                    }
                }
                else if (integType == IntegrationType.CloudIntegration)
                {
                    // For a cloud integration, PURCHASE ORDER is added only for the two named
                    // integrations, and for the first of them only when the sales-order flag is
                    // set.
                    if (integratedBspName == QuickBooksWebConnectorIntegrationName)
                    {
                        if (ExportPurchaseOrderAsSalesOrder == true)
                        {//only add purchase orders if our doc types do not already include one
                            if ((poNode = rootNode.SelectSingleNode("Docs/Doc[@Name='PURCHASE ORDER']")) != null)
                            {
                                return;
                            }

                            if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                            {
                                poNode = qoNode.OwnerDocument.CreateElement("Doc");
                                qoNode.ParentNode.AppendChild(poNode);

                                XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                                attr.InnerText = "PURCHASE ORDER";
                                poNode.Attributes.SetNamedItem(attr);
                            }
                        }
                    }
                    else if (integratedBspName == ComputerLinkIntegrationName)
                    {
                        if (ExportPOcreateQuote == true)
                        {//only add purchase orders if our doc types do not already include one
                            if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                            {
                                return;
                            }

                            if ((itNode = rootNode.SelectSingleNode("Docs/Doc[@Name='QUOTE']")) != null)
                            {
                                poNode = itNode.OwnerDocument.CreateElement("Doc");
                                itNode.ParentNode.AppendChild(poNode);

                                XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                                attr.InnerText = "PURCHASE ORDER";
                                poNode.Attributes.SetNamedItem(attr);
                            }
                        }
                        else if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                        {
                            poNode = qoNode.OwnerDocument.CreateElement("Doc");
                            qoNode.ParentNode.AppendChild(poNode);

                            XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                            attr.InnerText = "PURCHASE ORDER";
                            poNode.Attributes.SetNamedItem(attr);
                        }
                    }
                }
            }

            // The element name is passed to Add, which does not use it; the new Format becomes
            // oFormat.
            oFormat = this.Add((rootNode == null) ? string.Empty : rootNode.Name);

            this.AddSlimFormatData();
        }

        public virtual bool AddFormat(string FormatData)
		{
            // Null sequencing is handed on to the new format's SetSequencing.
            return AddFormat(FormatData, null);
		}

        /// <summary>
        /// Loads one format definition: header settings when the list is empty, the PURCHASE ORDER
        /// rules, a new Format with event handlers, lookups, the subclass data from the hook and
        /// the link settings. Returns false without adding anything when a rule returns early,
        /// otherwise the hook's result.
        /// </summary>
        public virtual bool AddFormat(string FormatData, bool? EnableSequencing)
		{
            const string ComputerLinkIntegrationName = "Sage_X3";
            const string QuickBooksWebConnectorIntegrationName = "QuickBooks_WebConnector";
            const string IntegrationNameSearch = "//{0}/{1}";
            const string BSP = "BSP";

            oFormatDoc = new XmlDocument();
            XmlNode rootNode, qoNode, itNode, poNode;
			FieldConversion oF;
            // Defaults used when the version is older than FrameworkIntegrations or the format
            // element is missing.
            IntegrationType integType = IntegrationType.FileSystem;
            IntegrationFormat integFormat = IntegrationFormat.Raw;

			oFormatDoc.InnerXml = FormatData;
			XmlElement oE;
			oE = (XmlElement)((oFormatDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration) ? oFormatDoc.FirstChild.NextSibling : oFormatDoc.FirstChild);
			// Header values come only from the first document while the list is empty, so one
			// header governs every format loaded after it; a required element missing here makes
			// InnerText throw NullReferenceException.
			if(this.Count == 0)
			{
				this.BSPFileFormatVersion = (BspVersion)(Convert.ToInt32(oE["BSPFileFormatVersion"].InnerText));
				this.AccountingSystemName = oE["AccountingSystemName"].InnerText;
				this.AccountingSystemId = Convert.ToInt32(oE["AccountingSystemID"].InnerText);
				this.PluginVersion = oE["PlugInVersion"].InnerText;
				// The version checks rely on the BspVersion values growing with each file format
				// revision, so comparisons order them.
				if(this.BSPFileFormatVersion > BspVersion.UseUpdatedLoopKeyLogic)
				{
					this.AppLevel = Convert.ToInt32(oE["AppLevel"].InnerText);
					this.UseEDIListValues = Convert.ToBoolean(oE["UseEDIListValues"].InnerText);
				}
				else
				{
					this.AppLevel = -1;
					this.UseEDIListValues = false;
				}

                // Uses the same threshold as ReadFile, which tests readings of the file from
                // version 17 on.
                if ((int)this.BSPFileFormatVersion > 16) // Version 17
                {
                    // Dali support for Integrated headers
                    this.Integrated = Convert.ToBoolean(oE["Integrated"].InnerText);
                }
                else
                {
                    this.Integrated = true;
                }

                this.PluginNote = oE["PlugInNote"].InnerText;
				if(this.BSPFileFormatVersion > BspVersion.Urgency)
				{
					this.SystemType = (SystemType)Convert.ToInt32(oE["SystemType"].InnerText);
				}
				else
				{
					this.SystemType = SystemType.Windows;
				}

				// Reset first so a header that omits the optional AutoRun elements leaves them
				// empty instead of holding values from an earlier load.
				AutoRunExport = "";
                AutoRunParamsExport = "";
				AutoRunImport = "";
                AutoRunParamsImport = "";
				if(this.BSPFileFormatVersion >= BspVersion.TranslatorSession)
				{
                    this.BSPType = (BspType)Convert.ToInt32(oE["BSPType"].InnerText);
					if(oE["AutoRunExport"] != null)
					{
						AutoRunExport = oE["AutoRunExport"].InnerText;
					}
                    if (oE["AutoRunParamsExport"] != null)
                    {
                        AutoRunParamsExport = oE["AutoRunParamsExport"].InnerText;
                    }
					if(oE["AutoRunImport"] != null)
					{
						AutoRunImport = oE["AutoRunImport"].InnerText;
					}
                    if (oE["AutoRunParamsImport"] != null)
                    {
                        AutoRunParamsImport = oE["AutoRunParamsImport"].InnerText;
                    }
				}
                else
                {
                    this.BSPType = BspType.Accounting;
                }
				if (this.BSPFileFormatVersion >= BspVersion.CommonSecondFormat)
				{
					this.SKU = oE["SKU"].InnerText;
				}
                
                if (this.BSPFileFormatVersion >= BspVersion.FrameworkIntegrations)
                {
                    this.AssemblyName = oE["AssemblyName"].InnerText;
                    this.ClassName = oE["ClassName"].InnerText;
                }
            }

            // Same format element lookup as in AddSlimFormat; a null result skips the integration
            // rules and the link settings.
            rootNode = oFormatDoc.SelectSingleNode("/*/*[@FormatType][@FormatFileSep][@FormatFileExt]/*[@Name]");

            // Same PURCHASE ORDER rules as AddSlimFormat, except that each early exit returns
            // false and no Format is added.
            if (this.BSPFileFormatVersion >= BspVersion.FrameworkIntegrations && rootNode != null)
            {
                integType = (IntegrationType)(Convert.ToInt32(rootNode["IntegrationType"].InnerText));
                integFormat = (IntegrationFormat)(Convert.ToInt32(rootNode["IntegrationFormat"].InnerText));
                string integratedBspName = string.Empty;
                if(oFormatDoc[BSP] != null)
                {
                    integratedBspName = oFormatDoc.SelectSingleNode(string.Format(IntegrationNameSearch, BSP, "IntegratedBSPName")).InnerText;
                }

                // For the framework integration type, the sales-order flag takes precedence; only
                // without it does the quote option of the first named integration apply.
                if(integType == IntegrationType.BspFramework)
                {
                    if (ExportPurchaseOrderAsSalesOrder == true)
                    {//only add purchase orders if our doc types do not already include one
                        if ((poNode = rootNode.SelectSingleNode("Docs/Doc[@Name='PURCHASE ORDER']")) != null)
                        {
                            return false;
                        }

                        if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                        {
                            poNode = qoNode.OwnerDocument.CreateElement("Doc");
                            qoNode.ParentNode.AppendChild(poNode);

                            XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                            attr.InnerText = "PURCHASE ORDER";
                            poNode.Attributes.SetNamedItem(attr);
                        }
                    }
                    else
                    {
                        //Sage X3 export allows POs to be converted to Quotes in Sage X3
                        if(integratedBspName == ComputerLinkIntegrationName)
                        {
                            if (ExportPOcreateQuote == true)
                            {//only add purchase orders if our doc types do not already include one
                                if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                                {
                                    return false;
                                }

                                if ((itNode = rootNode.SelectSingleNode("Docs/Doc[@Name='QUOTE']")) != null)
                                {
                                    poNode = itNode.OwnerDocument.CreateElement("Doc");
                                    itNode.ParentNode.AppendChild(poNode);

                                    XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                                    attr.InnerText = "PURCHASE ORDER";
                                    poNode.Attributes.SetNamedItem(attr);
                                }
                            }
                            else if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                            {
                                poNode = qoNode.OwnerDocument.CreateElement("Doc");
                                qoNode.ParentNode.AppendChild(poNode);

                                XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                                attr.InnerText = "PURCHASE ORDER";
                                poNode.Attributes.SetNamedItem(attr);
                            }
                        }
                    }
                }
                else if(integType == IntegrationType.CloudIntegration)
                {
                    // For cloud integrations only the two named integrations get a PURCHASE ORDER
                    // entry.
                    if (integratedBspName == QuickBooksWebConnectorIntegrationName)
                    {
                        if (ExportPurchaseOrderAsSalesOrder == true)
                        {//only add purchase orders if our doc types do not already include one
                            if ((poNode = rootNode.SelectSingleNode("Docs/Doc[@Name='PURCHASE ORDER']")) != null)
                            {
                                return false;
                            }

                            if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                            {
                                poNode = qoNode.OwnerDocument.CreateElement("Doc");
                                qoNode.ParentNode.AppendChild(poNode);

                                XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                                attr.InnerText = "PURCHASE ORDER";
                                poNode.Attributes.SetNamedItem(attr);
                            }
                        }
                    }
                    else if (integratedBspName == ComputerLinkIntegrationName)
                    {
                        if (ExportPOcreateQuote == true)
                        {//only add purchase orders if our doc types do not already include one
                            if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                            {
                                return false;
                            }

                            if ((itNode = rootNode.SelectSingleNode("Docs/Doc[@Name='QUOTE']")) != null)
                            {
                                poNode = itNode.OwnerDocument.CreateElement("Doc");
                                itNode.ParentNode.AppendChild(poNode);

                                XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                                attr.InnerText = "PURCHASE ORDER";
                                poNode.Attributes.SetNamedItem(attr);
                            }
                        }
                        else if ((qoNode = rootNode.SelectSingleNode("Docs/Doc[@Name='SALES ORDER']")) != null)
                        {
                            poNode = qoNode.OwnerDocument.CreateElement("Doc");
                            qoNode.ParentNode.AppendChild(poNode);

                            XmlAttribute attr = poNode.OwnerDocument.CreateAttribute("Name");
                            attr.InnerText = "PURCHASE ORDER";
                            poNode.Attributes.SetNamedItem(attr);
                        }
                    }
                }
            }

			oFormat = this.Add((rootNode == null) ? string.Empty : rootNode.Name);

            // Null leaves the sequencing choice to the format.
            oFormat.SetSequencing(EnableSequencing);

			// The parser writes converted calculations into the new format's parameter, address
			// and conversion collections and returns their indexes, so everything converted below
			// belongs to this format.
			ParameterParser paramParser = new ParameterParser(oFormat.Owner.BSPFileFormatVersion, oFormat.Params, oFormat.Addresses, oFormat.FieldConversions);
			// Errors for addresses, field conversions and special parameters are ignored during
			// conversion.
			paramParser.IgnoreAddressErrors = true;
			paramParser.IgnoreFieldConversionErrors = true;
			paramParser.IgnoreSpecialParameterErrors = true;
			
			// Inside this class these names read the current delegate fields, so the new format
			// gets only the handlers attached to this object at this moment; subscribe to the
			// Formats events before calling AddFormat, since later subscriptions do not reach
			// formats already loaded.
			oFormat.OnRequestInvoiceNumber += OnRequestInvoiceNumber;
			oFormat.OnRequestGlAccount += OnRequestGlAccount;
			oFormat.OnRequestAccountId += OnRequestAccountId;
            oFormat.OnRequestLinkBackDocument += OnRequestLinkBackDocument;
			oFormat.OnRequestUcc128 += OnRequestUcc128;
			oFormat.OnRequestCompanyName += OnRequestCompanyName;
			oFormat.OnRequestCustomerId += OnRequestCustomerId;
			oFormat.OnRequestTradingPartnerId += OnRequestTradingPartnerId;
            oFormat.OnRequestUniqueDocumentId += OnRequestUniqueDocumentId;
			oFormat.OnRequestIntegratedTxnId += OnRequestIntegratedTxnId;
			oFormat.OnRequestInternalCompanyId += OnRequestInternalCompanyId;
			oFormat.OnProcessError += OnProcessError;
			oFormat.OnDebug += OnDebug;

            // Integration type and format stay at the format's own defaults for older versions.
            if (this.BSPFileFormatVersion >= BspVersion.FrameworkIntegrations)
            {
                this.oFormat.IntegrationType = integType;
                this.oFormat.IntegrationFormat = integFormat;
            }

			// The element is required at DalisMigration4 and later; a missing one makes InnerText
			// throw.
			if(rootNode != null && this.BSPFileFormatVersion >= BspVersion.DalisMigration4)
			{
				this.oFormat.IncludeEmptyColumnValues = Convert.ToBoolean(rootNode["IncludeEmptyColumnValues"].InnerText);
			}

			// Every Lookup element anywhere in the document becomes a field conversion; Title,
			// TableType, ExtData, IntData and Note are required attributes.
			this.oFormat.FieldConversions.Clear();
			foreach(XmlNode oN in oFormatDoc.SelectNodes("//Lookups/Lookup"))
			{
				oF = oFormat.FieldConversions.Add();
				oF.Title = oN.Attributes["Title"].InnerText;
				oF.TableType = Convert.ToInt32(oN.Attributes["TableType"].InnerText);
				oF.ExtData = oN.Attributes["ExtData"].InnerText;
				oF.IntData = oN.Attributes["IntData"].InnerText;
				oF.Note = oN.Attributes["Note"].InnerText;
                // A Type attribute marks a default entry only when its text is "Default"; without
                // it an entry with an empty ExtData or IntData is a default, e.g. ExtData "A" with
                // IntData "" gives Default true.
                if(oN.Attributes["Type"] != null)
                {
					oF.Default = oN.Attributes["Type"].InnerText == "Default";
				}
				else
				{
					oF.Default = oF.ExtData == "" || oF.IntData == "";
				}
            }
            #region Create inherited objects from the text file
            // Runs after the lookups so the subclass can rely on the parser and the conversions
            // being in place.
            bool success = AddSpecificFormatData(paramParser);
            #endregion

            if(rootNode != null)
            {
                XmlNode node;
                // Older versions store the link column as a number, newer ones as a calculation
                // string that the parser turns into a parameter index.
                if (this.BSPFileFormatVersion >= BspVersion.XmlChildRecords)
                {
                    node = rootNode["LinkTransIDColStr"];
                    if(node != null)
                    {
                        oFormat.LinkTransIDColStr = node.InnerText;
                    }
                    if (this.BSPFileFormatVersion < BspVersion.UpdatedLinkTransIDColRef)
                    {
                        node = rootNode["LinkTransIDCol"];
                        if(node != null)
                        {
                            oFormat.LinkTransIDCol = Convert.ToInt32(node.InnerText);
                        }
                    }
                    else
                    {
                        oFormat.LinkTransIDCol = paramParser.ConvertCalculationToParams(oFormat.LinkTransIDColStr);
                    }
                }

                if (this.BSPFileFormatVersion >= BspVersion.MultipleStoreLinkbacks)
                {
                    node = rootNode["LinkStoreNumColStr"];
                    if(node != null)
                    {
                        oFormat.LinkStoreNumColStr = node.InnerText;
                    }
                    if (this.BSPFileFormatVersion < BspVersion.UpdatedLinkTransIDColRef)
                    {
                        node = rootNode["LinkStoreNumCol"];
                        if(node != null)
                        {
                            oFormat.LinkStoreNumCol = Convert.ToInt32(node.InnerText);
                        }
                    }
                    else
                    {
                        oFormat.LinkStoreNumCol = paramParser.ConvertCalculationToParams(oFormat.LinkStoreNumColStr);
                    }

                    // Each RowLink pairs a numeric link value with a partner name and is added to
                    // the format's RowLinks.
                    foreach (XmlNode child in rootNode.SelectNodes("RowLinks/RowLink"))
                    {
                        oFormat.RowLinks.Add(Convert.ToInt32(child.Attributes["Link"].InnerText), child.Attributes["PartnerName"].InnerText);
                    }
                }
                if (this.BSPFileFormatVersion >= BspVersion.LinkPartnerIDToParameter)
                {
                    node = rootNode["LinkPartnerColStr"];
                    if(node != null)
                    {
                        oFormat.LinkPartnerColStr = node.InnerText;
                    }
                    // Converted at this version even without the element, using whatever
                    // LinkPartnerColStr already held.
                    oFormat.LinkPartnerID = paramParser.ConvertCalculationToParams(oFormat.LinkPartnerColStr);
                    // A LinkTransIDType that is not a number falls back to DocumentNumber; a
                    // missing element leaves the format's own value.
                    try
                    {
                        node = rootNode["LinkTransIDType"];
                        if(node != null)
                        {
                            oFormat.LinkTransIDType = (LinkbackTxnIDType)Convert.ToInt32(node.InnerText);
                        }
                    }
                    catch
                    {
                        oFormat.LinkTransIDType = LinkbackTxnIDType.DocumentNumber;
                    }
                }

                // Read for every version, unlike the other link settings.
                node = rootNode["LinkTransName"];
                if(node != null)
                {    
                    oFormat.LinkTransNameStr = node.InnerText;
                }

                oFormat.LinkTransName = paramParser.ConvertCalculationToParams(oFormat.LinkTransNameStr);

                if(this.BSPFileFormatVersion >= BspVersion.IntegratedTxnID)
                {
                    node = rootNode["IntegratedTxnIDStr"];
                    if(node != null)
                    {
                        oFormat.IntegratedTxnIDStr = node.InnerText;
                    }

                    oFormat.IntegratedTxnIDParamIndex = paramParser.ConvertCalculationToParams(oFormat.IntegratedTxnIDStr);

                    node = rootNode["InternalCompanyIDStr"];
                    if(node != null)
                    {
                        oFormat.InternalCompanyIDStr = node.InnerText;
                    }

                    oFormat.InternalCompanyIDParamIndex = paramParser.ConvertCalculationToParams(oFormat.InternalCompanyIDStr);
                }

                // Only converted when the element is present; otherwise the consolidation key
                // keeps the format's defaults.
                node = rootNode["ConsolidationKey"];
                if(node != null)
                {    
                    oFormat.ConsolidationKeyStr = node.InnerText;
                    oFormat.ConsolidationKeyParamIndex = paramParser.ConvertCalculationToParams(oFormat.ConsolidationKeyStr);
                }

                node = rootNode["AllowRaggedLines"];
                if(node != null)
                {    
                    oFormat.AllowRaggedLines = Convert.ToBoolean(node.InnerText);
                }
            }
            // The hook's result, so a subclass can report a partial load with false while the
            // format stays in the list.
            return success;
        }

		/// <summary>
		/// For each row of the latest format, builds the list of rows sharing its RowIDString,
		/// starting with the row itself; e.g. rows A "H", B "D", C "H" give A [A, C], B [B], C [C,
		/// A]. The lists are appended to, so a second call adds the same rows again.
		/// </summary>
		internal void FindRowsWithDuplicateRowIdentifiers()
		{
			for (int i = 0; i < oFormat.Rows.Count; i++)
			{
				oFormat.Rows[i].RowsWithDuplicateIdentifiers.Add(oFormat.Rows[i]);

				for (int j = 0; j < oFormat.Rows.Count; j++)
				{
					if (i != j)
					{
						if (oFormat.Rows[j].RowIDString == oFormat.Rows[i].RowIDString)  
						{
							oFormat.Rows[i].RowsWithDuplicateIdentifiers.Add(oFormat.Rows[j]);
						}
					}
				}
			}
		}
		#endregion
		#region EventHandlers
		/// <summary>
		/// These events are passed to each Format in AddFormat and are raised by the formats.
		/// </summary>
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestInvoiceNumber;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestGlAccount;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestAccountId;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestLinkBackDocument;
		/// <summary>
		/// Raised here by RequestFormat and RequestConfiguration.
		/// </summary>
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestFormat;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestConfiguration;
		public event IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler  OnRequestNextDocumentNumber;
		public event IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler  OnRequestSessionID;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestTransactionConfiguration;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnUpdateTransactionConfiguration;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestUcc128;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestCompanyName;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestCustomerId;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestTradingPartnerId;
        public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestUniqueDocumentId;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestIntegratedTxnId;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnRequestInternalCompanyId;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnProcessError;
		public event FormatMapperEventArgs.FormatMapperEvtHandler  OnDebug;
        /// <summary>
        /// Asks the handler for a format document and loads it with AddFormat when the response is
        /// non-empty; AddFormat's result is not returned, and nothing happens without a subscriber.
        /// </summary>
        public virtual void RequestFormat()
		{
			if(OnRequestFormat != null)
			{
				FormatMapperEventArgs e = new FormatMapperEventArgs();
				OnRequestFormat(this, e);
                if (e.Response.Length > 0)
                {
				    AddFormat(e.Response);
                }
			}
		}

		/// <summary>
		/// Assigns the handler's response to Configuration, which derives the export flags, then
		/// returns the stored configuration; without a subscriber the previous value is returned
		/// unchanged.
		/// </summary>
		public virtual string RequestConfiguration()
		{
			if(OnRequestConfiguration != null)
			{
				FormatMapperEventArgs e = new FormatMapperEventArgs();
				OnRequestConfiguration(this, e);
				Configuration = e.Response;
			}
            return Configuration;
		}

        #endregion
        #region Methods for Parsing Framework Data
        /// <summary>
        /// Takes framework data according to its Mode attribute: Xml (or no Mode) and Raw replace
        /// oFile with a new File and return null, Native returns the Mode attribute's first child
        /// and leaves oFile alone, and any other mode throws.
        /// </summary>
        public virtual XmlNode ParseFrameworkData(XmlNode Data)
        {
            XmlNode modeNode = Data.Attributes["Mode"];

            // The XML is kept as the file's DataNode, which IsXmlFormat later navigates.
            if (modeNode == null || modeNode.InnerText == "Xml")
            {
                this.oFile = new File();
                this.oFile.DataNode = Data;
                return null;
            }
            else if (modeNode.InnerText == "Raw")
            {
                this.oFile = new File();
                // Raw data is deserialized from the element's text and stored as UTF-8 bytes in
                // the file's output buffer.
                this.oFile.BufferOut = Encoding.UTF8.GetBytes(TcXml.DeserializeElement(Data.InnerText));
                return null;
            }
            else if (modeNode.InnerText == "Native")
            {
                return modeNode.FirstChild;
            }
            else
            {
                // The message includes the mode text, e.g. Mode="Csv".
                throw new FormatMapperException(string.Format("Invalid response mode.\nMode=\"{0}\"", modeNode.InnerText));
            }
        }
        #endregion
		#region Get Data Value
        /// <summary>
        /// Reads a value of the current transaction from the format chosen for the loaded file;
        /// oFile must be set and its FormatIndex valid, or the lookup throws.
        /// </summary>
        public string GetTransactionValue(string sTitle)
        {
            return this[this.oFile.FormatIndex].GetTransactionValue(sTitle);
        }
        /// <summary>
        /// Same as the title overload but addresses the value by parameter index.
        /// </summary>
        public string GetTransactionValue(int iParam)
        {
            return this[this.oFile.FormatIndex].GetTransactionValue(iParam);
        }

        #endregion
	}
}
