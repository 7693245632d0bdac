/*
 * Converts a binary SPJ project stream into an XmlDocument rooted at an EPP element, raising
 * events as it goes. Parse reads a run of named, size-prefixed sections. The SPJPrjHeader section
 * becomes EPP child elements plus empty Transaction elements. Each later section whose name
 * matches a transaction's MFID goes to ParseSPJTransaction, which splits it into sub-sections and
 * runs the map parsers in a fixed order. AddNextGenData and InitializeEdifactProperties then
 * rewrite token attributes and the transaction header. Option flags decide whether schemas, forms,
 * print data, global validation and the saved .xepp file are produced. Per-parse state (current
 * transaction, NextGen flags, first error, warning count) lives in fields, so one instance parses
 * one stream at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Obdalia.Pub.Map
{
    public partial class SpjParser
    {
        /// <summary>
        /// SpjParser Event that gets fired to report progress and warnings
        /// This event can be returned to the caller
        /// </summary>
        public event SpjParserEventArgs.SpjParserEvtHandler Notify;
        /// <summary>
        /// Raises Notify only when a handler is attached. Every progress line and every validation
        /// warning passes through here, so a subclass that overrides this sees all messages.
        /// </summary>
        protected virtual void OnNotify(SpjParserEventArgs e)
        {
            if (Notify != null)
            {
                Notify(this, e);
            }
        }
        /// <summary>
        /// SpjParser Event that gets fired after each Transaction has been completely Parsed
        /// This event can be returned to the caller
        /// </summary>
        public event SpjParserEventArgs.SpjParserEvtHandler AfterTransaction;
        /// <summary>
        /// Parse calls this once per transaction section whose MFID was found, after
        /// ParseSPJTransaction finishes and before xmlCurrentDataSetSchema is cleared. An override
        /// in a subclass can therefore still read that transaction's schema.
        /// </summary>
        protected virtual void OnAfterTransaction(SpjParserEventArgs e)
        {
            if (AfterTransaction != null)
            {
                AfterTransaction(this,e);
            }
        }

        /// <summary>
        /// SpjParser Event that gets fired after the Project Header has been completely Parsed
        /// This event can be returned to the caller
        /// </summary>
        public event SpjParserEventArgs.SpjParserEvtHandler AfterHeader;
        /// <summary>
        /// Raised after the SPJPrjHeader lines have become EPP child elements and the TokenVersion
        /// check has set the NextGen token flag. The event args carry the EPP node.
        /// </summary>
        protected virtual void OnAfterHeader(SpjParserEventArgs e)
        {
            if (AfterHeader != null)
            {
                AfterHeader(this,e);
            }
        }

        /// <summary>
        /// SpjParser Event that gets fired after the entire Spj file has been completely Parsed
        /// This event can be returned to the caller
        /// </summary>
        public event SpjParserEventArgs.SpjParserEvtHandler AfterCompletion;
        /// <summary>
        /// Raised after every section and the optional global validation, but before the document
        /// is saved. Handlers can still change what gets written to disk.
        /// </summary>
        protected virtual void OnAfterCompletion(SpjParserEventArgs e)
        {
            if (AfterCompletion != null)
            {
                AfterCompletion(this,e);
            }
        }

        // Dynamic Panel Class - controls
        private const string sDynamicPanelClass = "tiuwcc:TcDynamicPanel";
        private const string sLabelClass = "Label";
        private const string sTextBoxClass = "TextBox";
        private const string sComboBoxClass = "tiuwcc:TcComboBox";
        private const string sDateTimePickerClass = "iwuws:UltraCalendarCombo";
        private const string sGroupBoxClass = "GroupBox";
        private const string sTabPageClass = "TabPage";
        private const string sTabControlClass = "TabControl";

        // Buttons on the form
        private const string sButtonClass = "Button";
        private const string sRichTextBoxClass = "RichTextBox";

        // Grid
        private const string sUltraGridClass = "iwuwg:UltraGrid";

		// NextGen Editor
		private const string sTimePickerClass = "iwuwe:UltraDateTimeEditor";
        private const string sDataBindingHeader = "/* beginning of data bindings */";
        private const string sDataBindingFooter = "/* end of data bindings */";
        /// <summary>
        /// These binding templates are filled with string.Format. {0} and {1} are wrapped in double
        /// quotes, while {2} is inserted unquoted, so it must already be valid code text. Each ends
        /// with CRLF and indentation so that successive generated statements line up in one block.
        /// </summary>
        private const string sLabelBindingFormat= "dynamicPanel.BindToLabel(\"{0}\", \"{1}\",{2});\r\n            ";
		private const string sTextBoxBindingFormat = "dynamicPanel.BindToTextBox(\"{0}\", \"{1}\",{2});\r\n            ";
		private const string sUcc128TextBoxBindingFormat = "dynamicPanel.BindToUcc128TextBox(\"{0}\", \"{1}\",{2});\r\n            ";
		private const string sComboBoxBindingFormat = "dynamicPanel.BindToComboBox(\"{0}\", \"{1}\",{2});\r\n            ";
        private const string sRichTextBoxBindingFormat = "dynamicPanel.BindToRichTextBox(\"{0}\", \"{1}\",{2});\r\n            ";
        private const string sDateTimePickerBindingFormat = "dynamicPanel.BindToDateTimePicker(\"{0}\", \"{1}\",{2});\r\n            ";
		private const string sTimePickerBindingFormat = "dynamicPanel.BindToTimePicker(\"{0}\", \"{1}\",{2});\r\n            ";
		private const string sUltraGridBindingFormat = "dynamicPanel.BindToGrid(\"{0}\", \"{1}\", {2});\r\n            ";
        /// <summary>
        /// Ten placeholders. Indices 0, 1, 2, 4 and 8 are quoted; 3, 5, 6, 7 and 9 are inserted
        /// raw, so those arguments must already be formatted as code literals.
        /// </summary>
        private const string sUltraGridInitColumnFormat = "dynamicPanel.InitializeGridColumn(\"{0}\",\"{1}\",\"{2}\",{3},\"{4}\",{5},{6},{7},\"{8}\",{9});\r\n            ";
        private const string sUltraGridInitBandFormat = "dynamicPanel.InitializeGridBand(\"{0}\",\"{1}\",\"{2}\");\r\n            ";
        private const string sUltraGridInitListFormat = "dynamicPanel.InitializeGridList(\"{0}\",\"{1}\",\"{2}\",{3});\r\n            ";
        private const string sUltraGridInitHLViewFormat = "dynamicPanel.InitializeGridHLView(\"{0}\");\r\n            ";
        /// <summary>
        /// The calculation or condition text is placed between double quotes exactly as given.
        /// </summary>
        private const string sAddCalculation = "dynamicPanel.AddCalculation(\"{0}\");\r\n            ";
        private const string sAddCondition = "dynamicPanel.AddCondition(\"{0}\");\r\n            ";

        private const string sHeaderNode = "TokenEdi";
        /// <summary>
        /// Element name given to each Transaction node that a [[Transaction marker line opens in
        /// the header section.
        /// </summary>
        private const string sTransactionNode = "Transaction";

        private List<HlEntry> _HlEntryList = new List<HlEntry>();

        // Error Handling
        protected string sLastErrorMessage;
        protected bool _bOpenBody;
        protected bool _bCloseBody;
        protected bool _bOpenHeader;
        protected bool _bCloseHeader;
        protected bool _bOpenFooter;
        protected bool _bCloseFooter;
        protected bool _bCloseRectangle;


        // Parse Output Options
        private bool _bNextGenTokens = false;
        /// <summary>
        /// Recomputed for every transaction section in Parse from that transaction's FileVersion.
        /// When true, AddNextGenData does nothing for that transaction.
        /// </summary>
        private bool _bNextGenFormat = false;
        private int _iListCount = 0;
        private int _iTableCount = 0;
        private int _iTextBoxCount = 0;
        private int _iRectangleCount = 0;
        private int _iLoopLevel = 0;
        private double _dRectangleYPos = 0;
        /// <summary>
        /// Reset at the start of each stream parse and incremented once per warning sent through
        /// OnNotify.
        /// </summary>
        private int _iWarnings = 0;
        /// <summary>
        /// Written into the ProfileID element of the EPP root. It stays zero unless a constructor
        /// or Parse overload supplies it, and it is kept across later parses on the same instance.
        /// </summary>
        private int _iProfileID = 0;

        /// <summary>
        /// Every option check ANDs a single flag against this value. Left at its default of zero,
        /// no flag is set: no schema, form, print data, validation or saved file is produced.
        /// </summary>
        protected SpjParserOptions eSpjOptions;

        //The source/destination folders and file names
        protected string sSourceFolder = "";
        /// <summary>
        /// Path that Parse() opens. An empty value also makes BuildDestinationFileName leave the
        /// destination blank.
        /// </summary>
        protected string sSpjFileName = "";
        protected bool bUseSourceFolder = true;
        protected string sDestinationFolder = "";
        protected string sDestinationFileName = "";

        /// <summary>
        /// Replaced by a new document at the start of every stream parse. A reference obtained
        /// through Xml before a reparse keeps pointing at the old tree.
        /// </summary>
        protected XmlDocument xmlSpjDocument;

        //Map Data structure
        protected SegmentData[] sSegments = new SegmentData[1024];

        //The current values used while parsing (current Transaction Node and current DataSet Schema)
        protected XmlNode xmlCurrentTxn;
        /// <summary>
        /// Cleared when a transaction starts and again after AfterTransaction fires, so it only
        /// ever holds the schema of the transaction being processed.
        /// </summary>
        protected XmlDocument xmlCurrentDataSetSchema;

        //The stacks used for formatting the Dataset Schema and Dynamic Form
        protected Stack<string> _osReportListStack = new Stack<string>();
        protected Stack<string> _osReportIdStack = new Stack<string>();

        List<string> ReportParameters = new List<string>();
        List<string> HeaderItems = new List<string>();
        List<string> ReportTokens = new List<string>();
        List<string> ControlsToRemove = new List<string>();

        /// <summary>
        /// FindTokenNode looks entries up by token ID string. SortedList orders string keys
        /// textually, not numerically: "1000" comes before "150". ParseSPJTransaction detaches some
        /// of these nodes from the XML tree but leaves them in this list.
        /// </summary>
        SortedList<string, XmlNode> TokenNodeList = new SortedList<string, XmlNode>();
        SortedList<string, string> TokenLoopList = new SortedList<string, string>();

        #region Constructors
        /// <summary>
        /// Leaves everything unset. The caller must set SourceFileName or pass a stream, and set
        /// Options, before calling Parse.
        /// </summary>
        public SpjParser()
        {
        }

        /// <summary>
        /// Parses at once with Options still zero. No optional output is built, and a parse failure
        /// surfaces as an exception from the constructor.
        /// </summary>
        public SpjParser(string SourceFileName)
        {
            this.SourceFileName = SourceFileName;
            this.Parse();
        }

        public SpjParser(Stream SpjStream)
        {
            this.Parse(SpjStream);
        }

        /// <summary>
        /// Options is assigned before Parse because every output step tests these flags during the
        /// parse.
        /// </summary>
        public SpjParser(string SourceFileName, SpjParserOptions Options)
        {
            this.SourceFileName = SourceFileName;
            this.Options = Options;
            this.Parse();
        }

        public SpjParser(Stream SpjStream, SpjParserOptions Options)
        {
            this.Options = Options;
            this.Parse(SpjStream);
        }

        #region Constructors with ProfileID
        /// <summary>
        /// The profile ID is stored first so the ProfileID element written during this parse
        /// carries it.
        /// </summary>
        public SpjParser(string SourceFileName, int ProfileID)
        {
            _iProfileID = ProfileID;
            this.SourceFileName = SourceFileName;
            this.Parse();
        }

        public SpjParser(Stream SpjStream, int ProfileID)
        {
            _iProfileID = ProfileID;
            this.Parse(SpjStream);
        }

        public SpjParser(string SourceFileName, SpjParserOptions Options, int ProfileID)
        {
            _iProfileID = ProfileID;
            this.SourceFileName = SourceFileName;
            this.Options = Options;
            this.Parse();
        }

        public SpjParser(Stream SpjStream, SpjParserOptions Options, int ProfileID)
        {
            _iProfileID = ProfileID;
            this.Options = Options;
            this.Parse(SpjStream);
        }
        #endregion
        #endregion

        #region Properties
        /// <summary>
        /// Count from the most recent parse only.
        /// </summary>
        public int Warnings
        {
            get { return _iWarnings; }
        }

        public SpjParserOptions Options
        {
            get { return eSpjOptions; }
            set { eSpjOptions = value; }
        }

        public string SourceFileName
        {
            get { return sSpjFileName; }
            set
            {
                sSpjFileName = value;
                // Rebuilds the destination name so that it follows the new source path.
                BuildDestinationFileName();
            }
        }

        /// <summary>
        /// Setting this to false while no destination folder is set leaves the current destination
        /// name unchanged.
        /// </summary>
        public bool UseSourceFolder
        {
            get { return bUseSourceFolder; }
            set
            {
                bUseSourceFolder = value;
                if (bUseSourceFolder || sDestinationFolder != "")
                {
                    BuildDestinationFileName();
                }
            }
        }

        public string DestinationFolder
        {
            get { return sDestinationFolder; }
            set
            {
                sDestinationFolder = value;
                // An empty folder switches back to writing beside the source file; any other value
                // sends output into that folder.
                bUseSourceFolder = (sDestinationFolder == "");
                BuildDestinationFileName();
            }
        }

        /// <summary>
        /// Holds the first error message recorded by the last parse, or is empty if none was
        /// recorded.
        /// </summary>
        public string Status
        {
            get { return sLastErrorMessage; }
        }

        public XmlDocument Xml
        {
            get { return xmlSpjDocument; }
        }

        public string DestinationFileName
        {
            get { return sDestinationFileName; }
            set
            {
                sDestinationFileName = value;
                // An explicit name turns off source-folder placement. Setting SourceFileName
                // afterwards rebuilds the name and overwrites this value.
                bUseSourceFolder = false;
            }
        }
        #endregion

        private void BuildDestinationFileName()
        {
            // Keeps the source folder, or swaps in DestinationFolder and keeps only the text after
            // the last backslash. It then replaces the last three characters with xepp. Example:
            // C:\In\a.spj with DestinationFolder C:\Out becomes C:\Out\a.xepp.
            sDestinationFileName = "";
            if (sSpjFileName == "")
            {
                return;
            }
            if (bUseSourceFolder)
            {
                sDestinationFileName = sSpjFileName;
            }
            else
            {
                sDestinationFileName = sDestinationFolder;
                string[] arrFolders;
                arrFolders = sSpjFileName.Split('\\');
                sDestinationFileName = sDestinationFileName + "\\" + arrFolders[arrFolders.Length - 1];
            }
            sDestinationFileName = sDestinationFileName.Substring(0, sDestinationFileName.Length - 3) + "xepp";
        }

        // Helper function to build error message
        private string AssembleErrorMessage(System.Exception err, string ProcedureName, string AdditionalData)
        {
            // Only the first error is recorded. Once sLastErrorMessage is set, later calls return
            // it unchanged. So when ParseSPJTransaction rethrows and Parse catches again, the
            // message keeps the inner procedure name and transaction description. Parts are
            // separated by carriage returns.
            if (sLastErrorMessage == "")
            {
                sLastErrorMessage = err.Message + "\rProcedure=" + ProcedureName + "\rFileName=" + this.SourceFileName;
                if (xmlCurrentTxn != null)
                {
                    if (xmlCurrentTxn["TransDesc"] != null)
                    {
                        sLastErrorMessage += "\rTransaction=" + xmlCurrentTxn["TransDesc"].InnerText;
                    }
                }

                if (AdditionalData != "")
                {
                    sLastErrorMessage += "\r" + AdditionalData;
                }
            }
            return sLastErrorMessage;
        }

        // Primary Item Token
        // If the variable is used across multiple transactions it MUST have the same title

        private void GlobalValidation()
        {
            // Runs only when the GlobalValidation option is set, after all sections are parsed, so
            // it can compare tokens across transactions. Each mismatch found adds one warning and
            // one Notify message.
            XmlNodeList xmlNodes;

            // Check for Primary Item Token
            XmlNode PrimaryItemToken = this.xmlSpjDocument.SelectSingleNode("EPP/PrimaryItemToken");
            // A PrimaryItemToken element that is absent raises no warning here; only one that
            // exists with empty text does.
            if (PrimaryItemToken != null && PrimaryItemToken.InnerText.Length == 0)
            {
                _iWarnings++;
                OnNotify(new SpjParserEventArgs("\rThe Primary Item Token has not been defined for this plug-in\r\n\r\nThis is a required field for NextGen Integrator"));
            }

            // Get item translation tokens
            xmlNodes = this.xmlSpjDocument.SelectNodes("EPP/Transaction/TokenIDs/Token[@ItemTranslation='true']");
            // Every pair of distinct item-translation nodes sharing an ID is compared on Caption
            // and MaxLen. Each node must carry ID, Caption and MaxLen attributes, and its
            // grandparent must have a TransDesc child.
            if (xmlNodes != null && xmlNodes.Count > 0)
            {
                // look for token conflicts
                foreach (XmlNode Node1 in xmlNodes)
                {
                    foreach (XmlNode Node2 in xmlNodes)
                    {
                        if (Node1 != Node2 && Node1.Attributes["ID"].InnerText == Node2.Attributes["ID"].InnerText)
                        {
                            if (Node1.Attributes["Caption"].InnerText != Node2.Attributes["Caption"].InnerText)
                            {
                                _iWarnings++;
                                OnNotify(new SpjParserEventArgs("\rToken " + Node1.Attributes["ID"].InnerText +
                                      " contains different titles in transactions '" + Node1.ParentNode.ParentNode["TransDesc"].InnerText + "' and '" +
                                      Node2.ParentNode.ParentNode["TransDesc"].InnerText + "'.\rAll tokens that are shared across transactions and are used for Item Translation should have the same titles."));
                            }
                            if (Node1.Attributes["MaxLen"].InnerText != Node2.Attributes["MaxLen"].InnerText)
                            {
                                _iWarnings++;
                                OnNotify(new SpjParserEventArgs("\rToken " + Node1.Attributes["ID"].InnerText +
                                    " contains different maximum lengths in transactions '" + Node1.ParentNode.ParentNode["TransDesc"].InnerText + "' and '" +
                                    Node2.ParentNode.ParentNode["TransDesc"].InnerText + "'.\rAll tokens that are shared across transactions and are used for Item Translation should have the same maximum length."));
                            }
                        }
                    }
                }
            }
        }

        private void TransactionValidation()
        {
            int iTokenNumber;
            // Check for tokens that are tied to mapping when using NextGen
            foreach (XmlNode currentNode in TokenNodeList.Values)
            {
                // IDs must parse as integers or Convert throws. The range tested is the legacy or
                // the NextGen mapper range, chosen by _bNextGenTokens. A token in that range with
                // ElementPos other than "0" produces a warning.
                iTokenNumber = Convert.ToInt32(currentNode.Attributes["ID"].InnerText);
                if (((!_bNextGenTokens && iTokenNumber >= EppConst.MAPPER_LEGACY_VAR_RANGE_MIN) && (iTokenNumber <= EppConst.MAPPER_LEGACY_VAR_RANGE_MAX)) || ((_bNextGenTokens && iTokenNumber >= EppConst.MAPPER_NEXTGEN_VAR_RANGE_MIN) && (iTokenNumber <= EppConst.MAPPER_NEXTGEN_VAR_RANGE_MAX)))
                {
                    if (currentNode.Attributes["ElementPos"].InnerText != "0")
                    {
                        _iWarnings++;
                        OnNotify(new SpjParserEventArgs("\rVariable " + currentNode.Attributes["ID"].InnerText + " is mapped to an EDI Segment/Element Position" + 
                            "\r" + "PlugIns used with NextGen Obdalia.Net or NextGen Integrator cannot map variables to EDI data"));
                    }
                }
            }
        }

        /// <summary>
        /// Create NextGen data for a touchpoint
        /// </summary>
        /// <param name="xmlTxn"></param>
        public void AddNextGenData(XmlNode xmlTxn)
        {
            // Skip NextGen data generation if the Token Version is 1 (NextGen) or the Profile is in the format
            // for NextGen (Version 3.1)
            if (_bNextGenTokens || _bNextGenFormat)
            {
                return;
            }

            // Legacy profiles only, since the early return above covers both NextGen cases. Each
            // step below changes token attributes in the shared document rather than copies.
            XmlNode node;

            // Mark standard pricing variables as being ignored
            foreach (XmlNode currentNode in xmlTxn.SelectNodes("TokenIDs/Token"))
            {
                // IDs below 1800 and outside 1000-1050 get IgnoreOnTurnaround set to "true", added
                // or overwritten. For example, 999 and 1051 are marked; 1025 and 1800 are not.
                int iTokenNumber = Convert.ToInt32(currentNode.Attributes["ID"].InnerText);
                if (((iTokenNumber < 1800) && ((iTokenNumber < 1000) || (iTokenNumber > 1050))))
                {
                    if (currentNode.Attributes["IgnoreOnTurnaround"] != null)
                    {
                        // true.ToString().ToLower() yields "true" rather than "True", matching the
                        // lowercase attribute values compared elsewhere.
                        currentNode.Attributes["IgnoreOnTurnaround"].InnerText = true.ToString().ToLower();
                    }
                    else
                    {
                        XmlAttribute attribute = currentNode.OwnerDocument.CreateAttribute("IgnoreOnTurnaround");
                        attribute.InnerText = true.ToString().ToLower();
                        currentNode.Attributes.SetNamedItem(attribute);
                    }
                }
            }

            // set the NextGen type for variables
            for (int i = 0; i < iNextGenTypes.GetLength(0); i++)
            {
                // iNextGenTypes is read as pairs: column 0 holds a token ID and column 1 its type.
                // An existing NextGenType attribute is never replaced, so a type already present
                // in the file wins.
                XmlNodeList nodes = xmlTxn.SelectNodes(string.Format("TokenIDs/Token[@ID='{0}']", iNextGenTypes[i, 0]));
                if (nodes != null && nodes.Count > 0)
                {
                    foreach (XmlNode currentNode in nodes)
                    {
                        if (currentNode.Attributes["NextGenType"] == null)
                        {
                            XmlAttribute attribute = this.xmlSpjDocument.CreateAttribute("NextGenType");
                            attribute.InnerText = iNextGenTypes[i, 1].ToString();
                            currentNode.Attributes.SetNamedItem(attribute);
                        }
                    }
                }
            }

            // NextGen Integrator requires variables 2037-2046 to have a group of 1
            for (int i = 2037; i < 2047; i++)
            {
                XmlNodeList nodes = xmlTxn.SelectNodes(string.Format("TokenIDs/Token[@ID='{0}']", i));
                if (nodes != null && nodes.Count > 0)
                {
                    foreach (XmlNode currentNode in nodes)
                    {
                        // SetNamedItem replaces any existing Group attribute, so these tokens
                        // always end with Group 1 whatever value was parsed.
                        XmlAttribute attribute = this.xmlSpjDocument.CreateAttribute("Group");
                        attribute.InnerText = "1";
                        currentNode.Attributes.SetNamedItem(attribute);
                    }
                }
            }

            // Create the <PrimaryItemToken> if it hasn't been created
            if (xmlTxn.ParentNode["PrimaryItemToken"] == null)
            {
                // Candidates are tried in array order and the first one found wins: if both 3000
                // and 3051 qualify, 3000 is used. The // path searches the whole document, so a
                // token in an earlier transaction counts. The new element goes after the EPP
                // root's first child, which Parse creates as ProfileID.
                int[] arrPIT = new int[] { 3006, 3000, 3007, 3964, 3051 };
                foreach (int iPIT in arrPIT)
                {
                    node = xmlTxn.ParentNode.SelectSingleNode(string.Format("//Token[@ID='{0}' and @ItemTranslation='true']", iPIT));
                    if (node != null)
                    {
                        node = xmlTxn.OwnerDocument.CreateElement("PrimaryItemToken");
                        node.InnerText = iPIT.ToString();
                        xmlTxn.ParentNode.InsertAfter(node, xmlTxn.ParentNode.FirstChild);
                        break;
                    }
                }
            }

            // Mark the customer translation variable
            XmlNodeList xmlNodes = xmlTxn.SelectNodes(string.Format("TokenIDs/Token[@CustTranslation]"));
            if (xmlNodes == null || xmlNodes.Count == 0)
            {
                // There is no break in this loop: every listed ID that is found gets
                // CustTranslation="true". Because // starts at the document root, the first match
                // for an ID may belong to another transaction.
                int[] arrCust = new int[] { 2037, 2750, 2108, 2312 };
                foreach (int iCustTokenID in arrCust)
                {
                    node = xmlTxn.ParentNode.SelectSingleNode(string.Format("//Token[@ID='{0}']", iCustTokenID));
                    if (node != null)
                    {
                        XmlAttribute Att = xmlTxn.OwnerDocument.CreateAttribute("CustTranslation");
                        Att.InnerText = true.ToString().ToLower();
                        node.Attributes.SetNamedItem(Att);
                    }
                }
            }
        }

        private XmlNode FindTokenNode(string TokenID)
        {
            int iIndex;
            // IndexOfKey returns -1 for a missing key. This avoids the exception the indexer would
            // throw, and the method returns null instead.
            if ((iIndex = TokenNodeList.IndexOfKey(TokenID)) != -1)
            {
                return TokenNodeList.Values[iIndex];
            }
            return null;
        }

        public void InitializeEdifactProperties(XmlNode xmlTxn)
        {
            // Each property comes from the token with a given NextGenType: its DefaultValue
            // attribute if present, otherwise the text of its first Qualifiers/Qualifier child.
            // 146 fills sTransNum, 147 and 148 are joined into sStndVersion, and 149 fills
            // sStndStandard.
            XmlNode tokenNode;
            string sTransNum = null;
            string sStndVersion = null;
            string sStndStandard = null;
            tokenNode = xmlTxn.SelectSingleNode("TokenIDs/Token[@NextGenType='146']");
            if (tokenNode != null)
            {
                XmlNode defValue = tokenNode.Attributes["DefaultValue"];
                if (defValue != null)
                {
                    sTransNum = defValue.InnerText;
                } 
                else if ((defValue = tokenNode.SelectSingleNode("Qualifiers/Qualifier")) != null)
                {
                    sTransNum = defValue.InnerText;
                }
            }

            tokenNode = xmlTxn.SelectSingleNode("TokenIDs/Token[@NextGenType='147']");
            if (tokenNode != null)
            {
                XmlNode defValue = tokenNode.Attributes["DefaultValue"];
                if (defValue != null)
                {
                    sStndVersion = defValue.InnerText;
                }
                else if ((defValue = tokenNode.SelectSingleNode("Qualifiers/Qualifier")) != null)
                {
                    sStndVersion = defValue.InnerText;
                }

                // 148 is read only when a 147 token exists and gave text. For example, 147 "04"
                // and 148 "010" give "04010". A 148 value without a 147 token leaves the version
                // empty and the header untouched.
                if (!String.IsNullOrEmpty(sStndVersion))
                {
                    tokenNode = xmlTxn.SelectSingleNode("TokenIDs/Token[@NextGenType='148']");
                    if (tokenNode != null)
                    {
                        defValue = tokenNode.Attributes["DefaultValue"];
                        if (defValue != null)
                        {
                            sStndVersion += defValue.InnerText;
                        }
                        else if ((defValue = tokenNode.SelectSingleNode("Qualifiers/Qualifier")) != null)
                        {
                            sStndVersion += defValue.InnerText;
                        }
                    }
                }
            }

            tokenNode = xmlTxn.SelectSingleNode("TokenIDs/Token[@NextGenType='149']");
            if (tokenNode != null)
            {
                XmlNode defValue = tokenNode.Attributes["DefaultValue"];
                if (defValue != null)
                {
                    sStndStandard = defValue.InnerText;
                }
                else if ((defValue = tokenNode.SelectSingleNode("Qualifiers/Qualifier")) != null)
                {
                    sStndStandard = defValue.InnerText;
                }
            }

            // If we have all required property values then update the Obdalia.Net Map Header
            if (!String.IsNullOrEmpty(sTransNum) &&
                !String.IsNullOrEmpty(sStndVersion) &&
                !String.IsNullOrEmpty(sStndStandard))
            {
                //<TransNum>810</TransNum> and <TransactionID>810</TransactionID>
                xmlTxn["TransNum"].InnerText = sTransNum;
                // This block runs only when all three values are non-empty; otherwise the header
                // stays as parsed. The TransNum, TransactionID, X12Version, StandardVersion,
                // Standard, TransName, TransDesc, TransPlugInName and EDFSuffix children, the Name
                // attribute and the parent's EDFPrefix must all exist, because the indexers return
                // null for absent nodes.
                xmlTxn["TransactionID"].InnerText = sTransNum;
                //<X12Version>004010</X12Version> and <StandardVersion>004010</StandardVersion>
                xmlTxn["X12Version"].InnerText = sStndVersion;
                xmlTxn["StandardVersion"].InnerText = sStndVersion;
                //<Standard>X12</Standard>
                xmlTxn["Standard"].InnerText = sStndStandard;
                //<TransDesc>004010 - 810 - Customer Invoice</TransDesc>
                xmlTxn["TransDesc"].InnerText = string.Format("{0} - {1} - {2}", new string[]{xmlTxn["X12Version"].InnerText, 
                                                              xmlTxn["TransNum"].InnerText, xmlTxn["TransName"].InnerText});

                //Name="004010 - 810 - Customer Invoice">
                xmlTxn.Attributes["Name"].InnerText = xmlTxn["TransDesc"].InnerText;
                //<TransPlugInName>CSVOut_X12_004010_810_6</TransPlugInName>
                xmlTxn["TransPlugInName"].InnerText = string.Format("{0}_{1}_{2}_{3}", new string[] { xmlTxn.ParentNode["EDFPrefix"].InnerText,
                                                        xmlTxn["Standard"].InnerText, xmlTxn["X12Version"].InnerText, 
                                                        xmlTxn["TransNum"].InnerText});
                // TransDesc is built from X12Version and TransNum after they are overwritten, and
                // Name copies TransDesc, so these assignments must keep their order. The suffix is
                // joined with one more underscore only when EDFSuffix has text.
                if (xmlTxn["EDFSuffix"].InnerText != "")
                {
                    xmlTxn["TransPlugInName"].InnerText = string.Format("{0}_{1}", xmlTxn["TransPlugInName"].InnerText, xmlTxn["EDFSuffix"].InnerText);
                } 
            }
        }

        #region Parse Functions
		public bool Parse(int ProfileID)
		{
			this._iProfileID = ProfileID;
			// Parses the file named by SourceFileName with this profile ID.
			return this.Parse();
		}

        public bool Parse()
        {
            FileStream SPJFile = null;
            OnNotify(new SpjParserEventArgs("Reading " + this.SourceFileName));
            // FileShare.None locks other readers and writers out of the file while it is being
            // parsed.
            SPJFile = new FileStream(this.sSpjFileName, FileMode.Open, FileAccess.Read, FileShare.None);
            bool ParseResult = this.Parse(SPJFile);
            SPJFile.Close();
            SPJFile = null;
            return ParseResult;
        }

		public bool Parse(string SourceFileName, int ProfileID)
		{
			this._iProfileID = ProfileID;
			return this.Parse(SourceFileName);
		}

        public bool Parse(string SourceFileName)
        {
            // Setting SourceFileName also rebuilds DestinationFileName before the parse begins.
            this.SourceFileName = SourceFileName;
            return this.Parse();
        }

		public bool Parse(Stream SPJDataFile, int ProfileID)
		{
			this._iProfileID = ProfileID;
			return this.Parse(SPJDataFile);
		}

        public bool Parse(Stream SPJDataFile)
        {
			// The stream must be seekable: Position is reset to 0, and Length is used to check
			// each section size. The result is true only when no error text was recorded during
			// this call.
			int iNumber;
			int iSize;
			int iIdx;

			string sSection;
			string sLine;
			string sKey;
			string sValue;

			byte[] bytes;
			MemoryStream SPJ;

			//This is the xml node for the current map
			XmlNode eppNode = null;
			// Root node
			XmlNode transactionNode = null;
			// New element
			XmlNode elementNode = null;

            //Initialize everything
            _iWarnings = 0;
			this._bNextGenTokens = false;
			this._bNextGenFormat = false;
            if (this.xmlSpjDocument != null)
            {
                this.xmlSpjDocument = null;
            }
			this.sLastErrorMessage = "";

            //XML document that will be returned
            this.xmlSpjDocument = new XmlDocument();
            this.xmlSpjDocument.AppendChild(this.xmlSpjDocument.CreateXmlDeclaration("1.0", null,null));

            //Set the seek position
            SPJDataFile.Position = 0;

            try
            {
                //Verify file header - TESP Header
                if (LegacyIO.SPJReadInteger(SPJDataFile) == 1330202189 && LegacyIO.SPJReadInteger(SPJDataFile) == 1)
                {
                    // Both header integers must match, and && stops at the first one that does
                    // not. The next integer is the section count. Each section is a name, a byte
                    // size and two more integers, followed by that many bytes.
                    iNumber = LegacyIO.SPJReadInteger(SPJDataFile);
                    //iNumber is the number of sections
                    for (int i = 0; i < iNumber; i++)
                    {
                        sSection = LegacyIO.SPJReadString(SPJDataFile);
                        iSize = LegacyIO.SPJReadInteger(SPJDataFile);
                        // These two integers are read only to move past them; their values are not
                        // kept.
                        LegacyIO.SPJReadInteger(SPJDataFile);
                        LegacyIO.SPJReadInteger(SPJDataFile);

                        //read the section into a memory stream so we can parse it more easily
                        if (iSize < 0 || iSize > SPJDataFile.Length - SPJDataFile.Position)
                        {
                            throw new Exception("Section " + sSection + " in " + this.SourceFileName + " has an invalid size");
                        }
                        // The size check above rejects negative sizes and sizes past the end of
                        // the stream: 500 bytes when only 300 remain throws.
                        bytes = new byte[iSize];
                        SPJDataFile.Read(bytes, 0, bytes.Length);
                        SPJ = new MemoryStream(bytes);
                        bytes = null;

                        //On to the parsing...
                        if (sSection == "SPJPrjHeader")
                        {
                            // This section must come before any transaction section. Later
                            // sections are matched against MFID elements that exist only once this
                            // header has been parsed.
                            OnNotify(new SpjParserEventArgs("Processing " + sSection));
                            //Create the Edi Header
                            this.xmlSpjDocument.PreserveWhitespace = false;
                            eppNode = this.xmlSpjDocument.CreateElement("EPP");
                            this.xmlSpjDocument.AppendChild(eppNode);

							//ProfileID
							elementNode = this.xmlSpjDocument.CreateElement("ProfileID");
							elementNode.InnerText = _iProfileID.ToString();
							eppNode.AppendChild(elementNode);

							// Lines are read until SPJReadDelimString returns an empty string. The
							// three marker lines are skipped. A [[Transaction line opens a new
							// Transaction element that receives every following key until the next
							// such line; keys before the first one go directly under EPP.
							while ((sLine = LegacyIO.SPJReadDelimString(SPJ)) != "")
                            {
                                //Only collect what you need - Profile Name, Version, comment, extra info, Shipments?, and many [[Transaction]]s
                                if (sLine != "[[Prj Info]]" && sLine != "[[EDI Info]]" && sLine != "[[Extra]]")
                                {
                                    if (sLine.StartsWith("[[Transaction"))
                                    {
                                        transactionNode = this.xmlSpjDocument.CreateElement(sTransactionNode);
                                        eppNode.AppendChild(transactionNode);
                                    }
                                    else
                                    {
                                        // Splits at the first :=:, so a value may itself contain
                                        // :=:. Lines without it are dropped. "Trans Desc:=:X"
                                        // becomes <TransDesc>X</TransDesc>. Spaces are removed
                                        // because CreateElement rejects names containing them;
                                        // other characters not allowed in XML names still make it
                                        // throw.
                                        iIdx = sLine.IndexOf(":=:");
                                        if (iIdx != -1)
                                        {
                                            sKey = sLine.Substring(0, iIdx);
                                            sValue = sLine.Substring(iIdx + 3);
                                            //Clean up index, remove any spaces to be xml complient
											while ((iIdx = sKey.IndexOf(" ")) != -1)
											{
												sKey = sKey.Remove(iIdx, 1);
											}

                                            elementNode = this.xmlSpjDocument.CreateElement(sKey);
                                            if (transactionNode != null)
                                            {
                                                transactionNode.AppendChild(elementNode);
                                            }
                                            else
                                            {
                                                eppNode.AppendChild(elementNode);
                                            }
                                            elementNode.InnerText = sValue;
                                        }
                                    }
                                }
                            }
                            //We need to know if we are parsing a NextGen Profile, we will validate ALL transactions against this setting
                            if (eppNode["TokenVersion"] != null)
                            {
                                // A non-numeric TokenVersion makes Convert throw, and the parse
                                // fails. This flag then applies to every transaction that follows.
                                if (Convert.ToInt32(eppNode["TokenVersion"].InnerText) > 0)
                                {
                                    this._bNextGenTokens = true;
                                }
                            }

                            OnAfterHeader(new SpjParserEventArgs(eppNode));
                        }
                        else
                        {
                            //Make sure that this data is valid by finding the MFID
                            XmlNode MfidNode = this.xmlSpjDocument.SelectSingleNode("//MFID[.='" + sSection + "']");
                            //Check file version
                            if (MfidNode != null && MfidNode.ParentNode["FileVersion"] != null &&
                                string.Compare(MfidNode.ParentNode["FileVersion"].InnerText, "03.01.00.00") > 0)
                            {
                                _bNextGenFormat = true;
                            }
                            else
                            {
                                _bNextGenFormat = false;
                            }
                            // A section whose name matches no MFID has already been read past and
                            // is simply ignored.
                            if (MfidNode != null)
                            {
                                //get the transaction node
                                transactionNode = MfidNode.ParentNode;
                                ParseSPJTransaction(transactionNode, SPJ);
                                OnAfterTransaction(new SpjParserEventArgs(transactionNode));
                                // Cleared after AfterTransaction so the next transaction starts
                                // without the previous schema.
                                this.xmlCurrentDataSetSchema = null;
                            }
                        }

                        //Close the memory stream containing the section
                        SPJ = null;
                    }
                    //Validate the transactions
                    if ((SpjParserOptions.GlobalValidation & Options) != 0)
                    {
                        GlobalValidation();
                    }

                    //When Processing is complete
                    OnAfterCompletion(new SpjParserEventArgs(eppNode));

                    //Write out the data file
                    if ((SpjParserOptions.SaveToDisk & Options) != 0)
                    {
                        // DestinationFileName is filled in automatically only when a source file
                        // name was set. A null encoding makes the writer use UTF-8 and omit the
                        // encoding attribute.
                        XmlTextWriter w = new XmlTextWriter(this.DestinationFileName, null);
                        w.Indentation = 0;
                        this.xmlSpjDocument.Save(w);
                        w.Close();
                    }
                }
                else
                {
                    //Error Checking - not TESP
                    throw new Exception(this.SourceFileName + " is not a valid SPJ file");
                }
            }
            catch (Exception err)
            {
                if ((SpjParserOptions.ThrowUp & Options) == 0)
                {
                    if (SPJDataFile != null)
                    {
                        SPJDataFile.Close();
                        SPJDataFile = null;
                    }
                    throw new Exception(AssembleErrorMessage(err, "Parse", ""));
                }
                else
                {
                    AssembleErrorMessage(err, "Parse", "");
                }
            }
            // sLastErrorMessage was cleared at the start of this call, so any text now comes from
            // this parse.
            return (this.sLastErrorMessage == "");
        }

// What we are doing is, grabbing the data from each MFID and then creating the MapInfo.

        private void ParseSPJTransaction(XmlNode xmlTxn, Stream SPJTransaction)
        {
            int iNumber;
            int iSize;
            string sSection;
            byte[] bytes;
            MemoryStream SPJ = null;
            MemoryStream SPJMapHeader = null;
            MemoryStream SPJMapData = null;
            MemoryStream SPJMapTree = null;
            MemoryStream SPJEleConds = null;
            MemoryStream SPJGlobalConds = null;
            MemoryStream SPJPLExtras = null;
            MemoryStream SPJSegTable = null;
            MemoryStream SPJDynaForm = null;
            MemoryStream SPJPrintInfo = null;
            XmlNode TransDesc;

            try
            {
                // The transaction section repeats the outer file's header and section layout, so
                // it is read again from position 0.
                SPJTransaction.Position = 0;
                // Setting the current transaction first lets AssembleErrorMessage name it if any
                // later step fails.
                xmlCurrentTxn = xmlTxn;
                xmlCurrentDataSetSchema = null;

                // TransDesc must exist, because every progress message below reads it.
                TransDesc = xmlCurrentTxn["TransDesc"];
                //Verify file header - TESP Header
                if (LegacyIO.SPJReadInteger(SPJTransaction) == 1330202189 && LegacyIO.SPJReadInteger(SPJTransaction) == 1)
                {
                    iNumber = LegacyIO.SPJReadInteger(SPJTransaction);
                    for (int i = 0; i < iNumber; i++)
                    {
                        sSection = LegacyIO.SPJReadString(SPJTransaction);
                        iSize = LegacyIO.SPJReadInteger(SPJTransaction);
                        LegacyIO.SPJReadInteger(SPJTransaction);
                        LegacyIO.SPJReadInteger(SPJTransaction);
                        if (iSize < 0 || iSize > SPJTransaction.Length - SPJTransaction.Position)
                        {
                            throw new Exception("Section " + sSection + " has an invalid size");
                        }
                        bytes = new byte[iSize];
                        SPJTransaction.Read(bytes, 0, bytes.Length);
                        SPJ = new MemoryStream(bytes);
                        bytes = null;
                        // Sub-sections are only collected here, so they are processed below in a
                        // fixed order whatever order the file stores them in. A repeated name
                        // keeps its last copy, unknown names are ignored, and a sub-section absent
                        // from the stream is passed on as null.
                        switch (sSection)
                        {
                            case "SPJWebForm":
                                //We currently don't use this in the Map
                                break;
                            case "SPJMapHeader":
                                SPJMapHeader = SPJ;
                                break;
                            case "SPJMapData":
                                SPJMapData = SPJ;
                                break;
                            case "SPJMapTree":
                                SPJMapTree = SPJ;
                                break;
                            case "SPJEleConds":
                                SPJEleConds = SPJ;
                                break;
                            case "SPJGlobalConds":
                                SPJGlobalConds = SPJ;
                                break;
                            case "SPJPLExtras":           // Plug-in Extras
                                SPJPLExtras = SPJ;
                                break;
                            case "SPJSegTable":
                                SPJSegTable = SPJ;
                                break;
                            case "SPJDynaForm":           // Dynamic Forms (this contains address/WH list info)
                                SPJDynaForm = SPJ;
                                break;
                            case "SPJPrintInfo":
                                // Print and Preview Data 
                                //the names of all the reports defined in this profile
                                SPJPrintInfo = SPJ;
                                break;
                            default:
                                break;
                        }
                    }

                    OnNotify(new SpjParserEventArgs("Processing SPJMapHeader data for " + TransDesc.InnerText));
                    //Map Header
                    ParseSPJMapHeader(SPJMapHeader);
                    OnNotify(new SpjParserEventArgs("Processing SPJSegTable data for " + TransDesc.InnerText));
                    //EDI Sections - has to be parsed before MapData
                    ParseSPJSegTable(SPJSegTable);
                    OnNotify(new SpjParserEventArgs("Processing SPJMapData data for " + TransDesc.InnerText));
                    //Primary Element Records (tokens)
                    CreateTokenProperties(SPJMapData);
                    OnNotify(new SpjParserEventArgs("Processing SPJMapTree data for " + TransDesc.InnerText));
                    //Map Tree - 810 document
                    ParseSPJMapTree(SPJMapTree);
                    OnNotify(new SpjParserEventArgs("Processing SPJEleConds data for " + TransDesc.InnerText));
                    //Element conditions
                    ParseSPJEleConds(SPJEleConds);
                    // After the map sections, AddNextGenData runs before
                    // InitializeEdifactProperties. In legacy profiles it adds the NextGenType
                    // attributes that the EDIFACT step searches for.
                    OnNotify(new SpjParserEventArgs("Processing SPJGlobalConds data for " + TransDesc.InnerText));
                    //Global Conditions
                    ParseSPJGlobalConds(SPJGlobalConds);
                    //Add NextGen data to the variables
                    AddNextGenData(xmlTxn);
                    // Update the transaction header from the EDIFACT properties
                    InitializeEdifactProperties(xmlTxn);
                    // Add aliases to all the tokens
                    CreateTokenAliases();

                    // The schema is built when either CreateDatasetSchema or
                    // CreateDynaFormControls is set. Form and print data are considered only
                    // inside this block, so asking for them without one of these two flags
                    // produces neither.
                    if ((SpjParserOptions.CreateDatasetSchema & Options) != 0 ||
                        (SpjParserOptions.CreateDynaFormControls & Options) != 0)
                    {
                        OnNotify(new SpjParserEventArgs("Creating DataSet schema for " + TransDesc.InnerText));
                        //Build the XSD to be returned in the structure for the template parser
                        CreateDatasetSchema(SPJMapTree);

                        //Check to make sure we should deliver the dynamic form
                        if ((SpjParserOptions.CreateDynamicFormLayout & Options) != 0 ||
                            (SpjParserOptions.CreateDynaFormControls & Options) != 0)
                        {
                            OnNotify(new SpjParserEventArgs("Creating Dynamic Form data for " + TransDesc.InnerText));
                            CreateDynamicForm(SPJDynaForm);
                        }

                        //Predeliver printing data
                        if ((SpjParserOptions.CreatePrintInformation & Options) != 0 ||
                            (SpjParserOptions.CreatePreviewInformation & Options) != 0)
                        {
                            OnNotify(new SpjParserEventArgs("Creating Print/Preview data for " + TransDesc.InnerText));
                            CreatePrintPreview(SPJPrintInfo, SPJPLExtras);
                        }
                    }

                    // This runs after the schema, form and print steps, so those can still use
                    // these tokens. Removal only detaches nodes from the XML tree, and the list
                    // entries remain, so the loop is not disturbed. The range depends on
                    // _bNextGenTokens: ID 3500 is dropped from a NextGen profile but kept in a
                    // legacy one.
                    foreach (XmlNode thisNode in TokenNodeList.Values)
                    {
                        // Remove the Head/Level tokens
                        if (_bNextGenTokens)
                        {
                            if (Convert.ToInt32(thisNode.Attributes["ID"].InnerText) >= 3000 &&
                                Convert.ToInt32(thisNode.Attributes["ID"].InnerText) < 4000)
                            {
                                thisNode.ParentNode.RemoveChild(thisNode);
                            }
                        }
                        else
                        {
                            if (Convert.ToInt32(thisNode.Attributes["ID"].InnerText) >= 150 &&
                                Convert.ToInt32(thisNode.Attributes["ID"].InnerText) < 300)
                            {
                                thisNode.ParentNode.RemoveChild(thisNode);
                            }
                        }
                    }

                    SPJMapHeader = null;
                    SPJMapData = null;
                    SPJMapTree = null;
                    SPJEleConds = null;
                    SPJGlobalConds = null;
                    SPJPLExtras = null;
                    SPJSegTable = null;
                    SPJDynaForm = null;
                    SPJPrintInfo = null;
                }
            }
            catch (Exception err)
            {
                // Wraps the error with this procedure's name. Because AssembleErrorMessage keeps
                // the first message, the outer catch in Parse reuses this text unchanged.
                throw new Exception(AssembleErrorMessage(err, "ParseSPJTransaction", ""));
            }
        }

        #endregion
    }
}
