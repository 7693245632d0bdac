using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Obdalia.Pub.Map
{
    // The section readers of the SPJ map parser. Each transaction section of an SPJ file holds
    // these sub-sections, read through LegacyIO:
    //   SPJMapHeader   "Key:=:Value" lines, set as elements of the Transaction node.
    //   SPJSegTable    count, then per segment: SegID, Name, LoopID (strings), LoopLevel (int),
    //                  LoopFlag (bool), MaxUse (int), Required (bool).
    //   SPJMapData     count, then per token: ID (int), Caption (string), DataType, SplitType,
    //                  MinLen, MaxLen, segment index (-1 for none), ElementPos, SubElementPos (ints),
    //                  ItemTranslation, Manditory (bools), DefaultValue (string).
    //   SPJMapTree     count, then per loop: LoopID, Name, HL (strings), SectionType (int),
    //                  Required (bool), token count and token IDs (ints), then its child loops the
    //                  same way.
    //   SPJEleConds    count, then per qualifier: token ID (int), Type (int), value (string).
    //   SPJGlobalConds count, then per condition: token ID (int), Type (int), value (string).
    //   SPJPrintInfo   report items up to the end (see SPJReadReportItem).
    //   SPJDynaForm    "DF2.0", two arrays, a flag, then controls (see SPJReadControl), each
    //                  later one preceded by a true flag, and a false flag at the end. A property is
    //                  its name (string), its DelphiPropertyTypes code (int) and its value; a class
    //                  property's value starts with its length, counted from that length integer.
    public partial class SpjParser
    {
        // Token ID and the NextGen type given to it: the parts of the EDIFACT message identifier
        // (146 message type, 147 version, 148 release, 149 controlling agency).
        private static readonly int[,] iNextGenTypes = new int[,]
        {
            { 1960, 146 },
            { 1961, 147 },
            { 1962, 148 },
            { 1963, 149 }
        };

        // Control class ("All" for every class) and a form property that has no place in the xaml.
        // Properties that SPJReadProperty blanks out arrive with an empty name.
        private static readonly string[,] sPropertiesToIgnore = new string[,]
        {
            { "All", "" },
            { "All", "ParentFont" },
            { "All", "ParentColor" },
            { "All", "ParentShowHint" },
            { "All", "ParentCtl3D" },
            { "All", "Ctl3D" },
            { "All", "HelpContext" },
            { "All", "ImeName" },
            { sDynamicPanelClass, "OldCreateOrder" },
            { sDynamicPanelClass, "PixelsPerInch" },
            { sDynamicPanelClass, "TextHeight" },
            { sUltraGridClass, "Columns" },
            { sUltraGridClass, "ColOptions" }
        };

        // The anchor set (left 1, top 2, right 4, bottom 8) as the form's Anchor value.
        private static readonly string[] sAnchorValues = new string[]
        {
            "None", "Left", "Top", "Top, Left", "Right", "Left, Right", "Top, Right", "Top, Left, Right",
            "Bottom", "Bottom, Left", "Top, Bottom", "Top, Bottom, Left", "Bottom, Right", "Bottom, Left, Right",
            "Top, Bottom, Right", "Top, Bottom, Left, Right"
        };

        // Form control class: the xaml class it becomes and the binding written for its Token.
        private static readonly Dictionary<string, string[]> ControlClasses = new Dictionary<string, string[]>
        {
            { "TForm", new string[] { sDynamicPanelClass, null } },
            { "TPanel", new string[] { sDynamicPanelClass, null } },
            { "TLabel", new string[] { sLabelClass, sLabelBindingFormat } },
            { "TEdit", new string[] { sTextBoxClass, sTextBoxBindingFormat } },
            { "TUcc128Edit", new string[] { sTextBoxClass, sUcc128TextBoxBindingFormat } },
            { "TComboBox", new string[] { sComboBoxClass, sComboBoxBindingFormat } },
            { "TDateTimePicker", new string[] { sDateTimePickerClass, sDateTimePickerBindingFormat } },
            { "TTimePicker", new string[] { sTimePickerClass, sTimePickerBindingFormat } },
            { "TMemo", new string[] { sRichTextBoxClass, sRichTextBoxBindingFormat } },
            { "TRichEdit", new string[] { sRichTextBoxClass, sRichTextBoxBindingFormat } },
            { "TGroupBox", new string[] { sGroupBoxClass, null } },
            { "TPageControl", new string[] { sTabControlClass, null } },
            { "TTabSheet", new string[] { sTabPageClass, null } },
            { "TButton", new string[] { sButtonClass, null } },
            { "TGrid", new string[] { sUltraGridClass, sUltraGridBindingFormat } }
        };

        private const string sReportWidth = "7.875in";

        // One loop of the map tree.
        private class MapTreeLoop
        {
            public string LoopID;
            public string Name;
            public string HL;
            public int SectionType;
            public bool Required;
            public string Path;
            public List<int> Tokens = new List<int>();
        }

        #region Map sections
        private XmlNode SetChildElement(XmlNode parent, string sName, string sValue)
        {
            XmlNode node = parent[sName];
            if (node == null)
            {
                node = parent.OwnerDocument.CreateElement(sName);
                parent.AppendChild(node);
            }
            if (sValue != null)
            {
                node.InnerText = sValue;
            }
            return node;
        }

        private void SetAttribute(XmlNode node, string sName, string sValue)
        {
            XmlAttribute attribute = node.OwnerDocument.CreateAttribute(sName);
            attribute.InnerText = sValue;
            node.Attributes.SetNamedItem(attribute);
        }

        private void ParseSPJMapHeader(Stream stream)
        {
            string sLine;
            int iIdx;
            try
            {
                if (stream != null)
                {
                    stream.Position = 0;
                    // Same "Key:=:Value" lines as the project header; a key already set there is
                    // overwritten.
                    while ((sLine = LegacyIO.SPJReadDelimString(stream)) != "")
                    {
                        iIdx = sLine.IndexOf(":=:");
                        if (iIdx != -1)
                        {
                            SetChildElement(xmlCurrentTxn, sLine.Substring(0, iIdx).Replace(" ", ""), sLine.Substring(iIdx + 3));
                        }
                    }
                }

                // The header elements that InitializeEdifactProperties rewrites must exist.
                foreach (string sName in new string[] { EppConst.XML_MAP_NODE_TXN_DESC, EppConst.XML_MAP_NODE_TRANS_NUM,
                    EppConst.XML_MAP_NODE_TXN_ID, EppConst.XML_MAP_NODE_TRANS_NAME, EppConst.XML_MAP_NODE_X12_VERSION,
                    EppConst.XML_MAP_NODE_STD_VERSION, EppConst.XML_MAP_NODE_STANDARD, EppConst.XML_MAP_NODE_TRANS_PLUGIN_NAME,
                    EppConst.XML_MAP_NODE_EDF_SUFFIX })
                {
                    SetChildElement(xmlCurrentTxn, sName, null);
                }
                SetAttribute(xmlCurrentTxn, "Name", xmlCurrentTxn[EppConst.XML_MAP_NODE_TXN_DESC].InnerText);
            }
            catch (Exception exc)
            {
                throw new Exception(AssembleErrorMessage(exc, "ParseSPJMapHeader", ""));
            }
        }

        private void ParseSPJSegTable(Stream stream)
        {
            try
            {
                Array.Clear(sSegments, 0, sSegments.Length);
                if (stream == null)
                {
                    return;
                }
                stream.Position = 0;
                XmlNode segmentsNode = SetChildElement(xmlCurrentTxn, EppConst.XML_MAP_NODE_SEGMENTS, null);
                int iCount = LegacyIO.SPJReadInteger(stream);
                if (iCount < 0 || iCount > sSegments.Length)
                {
                    throw new Exception("Invalid segment count " + iCount);
                }
                for (int i = 0; i < iCount; i++)
                {
                    SegmentData segment = new SegmentData();
                    segment.SegID = LegacyIO.SPJReadString(stream);
                    segment.Name = LegacyIO.SPJReadString(stream);
                    segment.LoopID = LegacyIO.SPJReadString(stream);
                    segment.LoopLevel = LegacyIO.SPJReadInteger(stream);
                    segment.LoopFlag = LegacyIO.SPJReadBoolean(stream);
                    segment.MaxUse = LegacyIO.SPJReadInteger(stream);
                    segment.Required = LegacyIO.SPJReadBoolean(stream);
                    sSegments[i] = segment;

                    XmlNode node = xmlSpjDocument.CreateElement(EppConst.XML_MAP_NODE_SEGMENT);
                    SetAttribute(node, EppConst.XML_MAP_SEG_ATR_SEGID, segment.SegID);
                    SetAttribute(node, EppConst.XML_MAP_SEG_ATR_NAME, segment.Name);
                    SetAttribute(node, EppConst.XML_MAP_SEG_ATR_LOOP_ID, segment.LoopID);
                    SetAttribute(node, EppConst.XML_MAP_SEG_ATR_LOOP_LEVEL, segment.LoopLevel.ToString());
                    SetAttribute(node, EppConst.XML_MAP_SEG_ATR_LOOP_FLAG, segment.LoopFlag.ToString().ToLower());
                    SetAttribute(node, EppConst.XML_MAP_SEG_ATR_MAX_USE, segment.MaxUse.ToString());
                    SetAttribute(node, EppConst.XML_MAP_SEG_ATR_REQUIRED, segment.Required.ToString().ToLower());
                    SetAttribute(node, EppConst.XML_MAP_SEG_ATR_SEGPATH, segment.LoopID == "" ? segment.SegID : segment.LoopID + "/" + segment.SegID);
                    segmentsNode.AppendChild(node);
                }
            }
            catch (Exception exc)
            {
                throw new Exception(AssembleErrorMessage(exc, "ParseSPJSegTable", ""));
            }
        }

        /// <summary>
        /// Reads the tokens (SPJMapData) into TokenIDs/Token nodes and TokenNodeList.
        /// </summary>
        private void CreateTokenProperties(Stream stream)
        {
            TokenNodeList.Clear();
            TokenLoopList.Clear();
            try
            {
                XmlNode tokensNode = SetChildElement(xmlCurrentTxn, EppConst.XML_MAP_NODE_TOKEN_IDS, null);
                if (stream == null)
                {
                    return;
                }
                stream.Position = 0;
                int iCount = LegacyIO.SPJReadInteger(stream);
                for (int i = 0; i < iCount; i++)
                {
                    XmlNode node = xmlSpjDocument.CreateElement("Token");
                    string sID = LegacyIO.SPJReadInteger(stream).ToString();
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_ID, sID);
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_CAPTION, LegacyIO.SPJReadString(stream));
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_DATATYPE, LegacyIO.SPJReadInteger(stream).ToString());
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_SPLITTYPE, LegacyIO.SPJReadInteger(stream).ToString());
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_MINLEN, LegacyIO.SPJReadInteger(stream).ToString());
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_MAXLEN, LegacyIO.SPJReadInteger(stream).ToString());
                    int iSegment = LegacyIO.SPJReadInteger(stream);
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_SEGMENT,
                        (iSegment >= 0 && iSegment < sSegments.Length && sSegments[iSegment] != null) ? sSegments[iSegment].SegID : "");
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_ELEMENT, LegacyIO.SPJReadInteger(stream).ToString());
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_SUBELEMENT, LegacyIO.SPJReadInteger(stream).ToString());
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_ITEM, LegacyIO.SPJReadBoolean(stream).ToString().ToLower());
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_MANDITORY, LegacyIO.SPJReadBoolean(stream).ToString().ToLower());
                    string sDefault = LegacyIO.SPJReadString(stream);
                    if (sDefault != "")
                    {
                        SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_DEFAULT, sDefault);
                    }
                    tokensNode.AppendChild(node);
                    TokenNodeList[sID] = node;
                }
                TransactionValidation();
            }
            catch (Exception exc)
            {
                throw new Exception(AssembleErrorMessage(exc, "CreateTokenProperties", ""));
            }
        }

        private void SPJReadMapTreeLoops(Stream stream, string sParentPath, List<MapTreeLoop> loops)
        {
            int iCount = LegacyIO.SPJReadInteger(stream);
            for (int i = 0; i < iCount; i++)
            {
                MapTreeLoop loop = new MapTreeLoop();
                loop.LoopID = LegacyIO.SPJReadString(stream);
                loop.Name = LegacyIO.SPJReadString(stream);
                loop.HL = LegacyIO.SPJReadString(stream);
                loop.SectionType = LegacyIO.SPJReadInteger(stream);
                loop.Required = LegacyIO.SPJReadBoolean(stream);
                loop.Path = sParentPath + "/" + loop.LoopID;
                int iTokens = LegacyIO.SPJReadInteger(stream);
                for (int t = 0; t < iTokens; t++)
                {
                    loop.Tokens.Add(LegacyIO.SPJReadInteger(stream));
                }
                loops.Add(loop);
                SPJReadMapTreeLoops(stream, loop.Path, loops);
            }
        }

        private List<MapTreeLoop> SPJReadMapTree(Stream stream)
        {
            List<MapTreeLoop> loops = new List<MapTreeLoop>();
            if (stream != null)
            {
                stream.Position = 0;
                SPJReadMapTreeLoops(stream, "", loops);
            }
            return loops;
        }

        /// <summary>
        /// Reads the loops (SPJMapTree) into Loops/Loop nodes and gives each token its LoopID.
        /// </summary>
        private void ParseSPJMapTree(Stream stream)
        {
            try
            {
                XmlNode loopsNode = SetChildElement(xmlCurrentTxn, EppConst.XML_MAP_NODE_LOOPS, null);
                foreach (MapTreeLoop loop in SPJReadMapTree(stream))
                {
                    XmlNode node = xmlSpjDocument.CreateElement("Loop");
                    SetAttribute(node, EppConst.XML_MAP_LOOP_ATR_ID, loop.LoopID);
                    SetAttribute(node, EppConst.XML_MAP_LOOP_ATR_NAME, loop.Name);
                    SetAttribute(node, EppConst.XML_MAP_LOOP_ATR_PATH, loop.Path);
                    SetAttribute(node, EppConst.XML_MAP_LOOP_ATR_HL, loop.HL);
                    SetAttribute(node, EppConst.XML_MAP_TREE_SECTION_TYPE, loop.SectionType.ToString());
                    SetAttribute(node, EppConst.XML_MAP_LOOP_ATR_REQUIRED, loop.Required.ToString().ToLower());
                    loopsNode.AppendChild(node);
                    foreach (int iToken in loop.Tokens)
                    {
                        TokenLoopList[iToken.ToString()] = loop.LoopID;
                        XmlNode tokenNode = FindTokenNode(iToken.ToString());
                        if (tokenNode != null)
                        {
                            SetAttribute(tokenNode, EppConst.XML_MAP_TREE_LOOP_ID, loop.LoopID);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                throw new Exception(AssembleErrorMessage(exc, "ParseSPJMapTree", ""));
            }
        }

        /// <summary>
        /// Reads the element conditions: each one is a qualifier value of a token.
        /// </summary>
        private void ParseSPJEleConds(Stream stream)
        {
            try
            {
                if (stream == null)
                {
                    return;
                }
                stream.Position = 0;
                int iCount = LegacyIO.SPJReadInteger(stream);
                for (int i = 0; i < iCount; i++)
                {
                    string sID = LegacyIO.SPJReadInteger(stream).ToString();
                    string sType = LegacyIO.SPJReadInteger(stream).ToString();
                    string sValue = LegacyIO.SPJReadString(stream);
                    XmlNode tokenNode = FindTokenNode(sID);
                    if (tokenNode == null)
                    {
                        _iWarnings++;
                        OnNotify(new SpjParserEventArgs("\rElement condition on variable " + sID + " which is not defined in this transaction"));
                        continue;
                    }
                    XmlNode qualifier = xmlSpjDocument.CreateElement(EppConst.XML_MAP_TOKEN_ATR_QUALIFIER);
                    SetAttribute(qualifier, EppConst.XML_MAP_TOKEN_ATR_QUALIFIER_TYPE, sType);
                    qualifier.InnerText = sValue;
                    SetChildElement(tokenNode, EppConst.XML_MAP_TOKEN_ATR_QUALIFIERS, null).AppendChild(qualifier);
                }
            }
            catch (Exception exc)
            {
                throw new Exception(AssembleErrorMessage(exc, "ParseSPJEleConds", ""));
            }
        }

        /// <summary>
        /// Reads the conditions that apply to the whole transaction into GlobalConditions.
        /// </summary>
        private void ParseSPJGlobalConds(Stream stream)
        {
            try
            {
                if (stream == null)
                {
                    return;
                }
                stream.Position = 0;
                XmlNode conditionsNode = SetChildElement(xmlCurrentTxn, "GlobalConditions", null);
                int iCount = LegacyIO.SPJReadInteger(stream);
                for (int i = 0; i < iCount; i++)
                {
                    XmlNode node = xmlSpjDocument.CreateElement("Condition");
                    SetAttribute(node, "Token", LegacyIO.SPJReadInteger(stream).ToString());
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_QUALIFIER_TYPE, LegacyIO.SPJReadInteger(stream).ToString());
                    node.InnerText = LegacyIO.SPJReadString(stream);
                    conditionsNode.AppendChild(node);
                }
            }
            catch (Exception exc)
            {
                throw new Exception(AssembleErrorMessage(exc, "ParseSPJGlobalConds", ""));
            }
        }

        /// <summary>
        /// A token mapped to the same segment element as an earlier token becomes its alias.
        /// </summary>
        private void CreateTokenAliases()
        {
            Dictionary<string, string> elements = new Dictionary<string, string>();
            foreach (XmlNode node in xmlCurrentTxn.SelectNodes("TokenIDs/Token"))
            {
                XmlAttribute elementPos = node.Attributes[EppConst.XML_MAP_TOKEN_ATR_ELEMENT];
                if (elementPos == null || elementPos.Value == "0" || node.Attributes[EppConst.XML_MAP_TOKEN_ATR_ALIAS] != null)
                {
                    continue;
                }
                string sKey = node.Attributes[EppConst.XML_MAP_TOKEN_ATR_SEGMENT].Value + "/" + elementPos.Value + "/" +
                    node.Attributes[EppConst.XML_MAP_TOKEN_ATR_SUBELEMENT].Value;
                string sOriginal;
                if (elements.TryGetValue(sKey, out sOriginal))
                {
                    SetAttribute(node, EppConst.XML_MAP_TOKEN_ATR_ALIAS, sOriginal);
                }
                else
                {
                    elements[sKey] = node.Attributes[EppConst.XML_MAP_TOKEN_ATR_ID].Value;
                }
            }
        }

        /// <summary>
        /// Builds the dataset schema of the transaction: a Header table with the tokens outside
        /// any loop and one table per loop, each token a column named T{ID}. It is kept in
        /// xmlCurrentDataSetSchema and added to the transaction as DataSetSchema.
        /// </summary>
        private void CreateDatasetSchema(Stream stream)
        {
            const string xs = "http://www.w3.org/2001/XMLSchema";
            try
            {
                List<MapTreeLoop> loops = SPJReadMapTree(stream);
                XmlDocument schema = new XmlDocument();
                XmlElement root = schema.CreateElement("xs", "schema", xs);
                root.SetAttribute("id", "TokenData");
                schema.AppendChild(root);
                XmlElement dataSet = schema.CreateElement("xs", "element", xs);
                dataSet.SetAttribute("name", "TokenData");
                root.AppendChild(dataSet);
                XmlElement choice = schema.CreateElement("xs", "choice", xs);
                choice.SetAttribute("minOccurs", "0");
                choice.SetAttribute("maxOccurs", "unbounded");
                dataSet.AppendChild(schema.CreateElement("xs", "complexType", xs)).AppendChild(choice);

                List<KeyValuePair<string, List<string>>> tables = new List<KeyValuePair<string, List<string>>>();
                tables.Add(new KeyValuePair<string, List<string>>("Header", new List<string>()));
                foreach (MapTreeLoop loop in loops)
                {
                    tables.Add(new KeyValuePair<string, List<string>>("L" + loop.LoopID, new List<string>()));
                }
                foreach (XmlNode token in xmlCurrentTxn.SelectNodes("TokenIDs/Token"))
                {
                    string sID = token.Attributes[EppConst.XML_MAP_TOKEN_ATR_ID].Value;
                    string sLoop;
                    int iTable = TokenLoopList.TryGetValue(sID, out sLoop) ? loops.FindIndex(l => l.LoopID == sLoop) + 1 : 0;
                    tables[iTable].Value.Add("T" + sID);
                }

                foreach (KeyValuePair<string, List<string>> table in tables)
                {
                    XmlElement tableNode = schema.CreateElement("xs", "element", xs);
                    tableNode.SetAttribute("name", table.Key);
                    XmlNode sequence = tableNode.AppendChild(schema.CreateElement("xs", "complexType", xs)).AppendChild(schema.CreateElement("xs", "sequence", xs));
                    foreach (string sColumn in table.Value)
                    {
                        XmlElement column = schema.CreateElement("xs", "element", xs);
                        column.SetAttribute("name", sColumn);
                        column.SetAttribute("type", "xs:string");
                        column.SetAttribute("minOccurs", "0");
                        sequence.AppendChild(column);
                    }
                    choice.AppendChild(tableNode);
                }
                xmlCurrentDataSetSchema = schema;
                SetChildElement(xmlCurrentTxn, "DataSetSchema", null).InnerXml = schema.DocumentElement.OuterXml;
            }
            catch (Exception exc)
            {
                throw new Exception(AssembleErrorMessage(exc, "CreateDatasetSchema", ""));
            }
        }
        #endregion

        #region Print preview
        /// <summary>
        /// Reads one report item, or returns null at the end of the stream. An item is CellType,
        /// ItemType, Value (strings), Left, Width, Height (doubles, inches), Bold (bool) and LoopID
        /// (string). ItemType "Row" starts a row whose cells ("Text", "Token", "Param") follow;
        /// "LoopStart" and "LoopEnd" enclose the rows repeated for the loop LoopID. A cell read for
        /// a row with an empty CellType takes the row's.
        /// </summary>
        private ReportItem SPJReadReportItem(Stream stream, ReportItem rowItem)
        {
            if (stream.Position >= stream.Length)
            {
                return null;
            }
            ReportItem item = new ReportItem();
            item.CellType = LegacyIO.SPJReadString(stream);
            item.ItemType = LegacyIO.SPJReadString(stream);
            item.Value = LegacyIO.SPJReadString(stream);
            item.Left = LegacyIO.SPJReadFloat(stream);
            item.Width = LegacyIO.SPJReadFloat(stream);
            item.Height = LegacyIO.SPJReadFloat(stream);
            item.Bold = LegacyIO.SPJReadBoolean(stream);
            item.LoopID = LegacyIO.SPJReadString(stream);
            if (rowItem != null && item.CellType == "")
            {
                item.CellType = rowItem.CellType;
            }
            return item;
        }

        private static bool IsReportCell(ReportItem item)
        {
            return item != null && item.ItemType != "Row" && item.ItemType != "LoopStart" && item.ItemType != "LoopEnd";
        }

        /// <summary>
        /// Writes one row, or one loop with its rows as a List, at lastHeight + yPos and adds its
        /// height to lastHeight. Tokens are fields in the body; in the page header and footer,
        /// where fields can't be used, they are report parameters.
        /// </summary>
        private void SPJReadReportRow(Stream stream, XmlTextWriter xmlWriter, string sListName, ref double yPos,
            ref double lastHeight, ReportItem loopItem, bool bInList)
        {
            ReportItem rowItem = SPJReadReportItem(stream, loopItem);
            if (rowItem == null)
            {
                return;
            }
            double dTop = Math.Round(lastHeight + yPos, 3);

            if (rowItem.ItemType == "LoopStart")
            {
                string sName = "list" + _iListCount++;
                _osReportListStack.Push(sName);
                _osReportIdStack.Push(rowItem.LoopID);
                _iLoopLevel++;
                xmlWriter.WriteStartElement("List");
                xmlWriter.WriteAttributeString("Name", sName);
                xmlWriter.WriteElementString("DataSetName", "TokenData");
                xmlWriter.WriteElementString("Top", string.Format("{0}in", dTop));
                xmlWriter.WriteElementString("Left", "0in");
                xmlWriter.WriteElementString("Width", sReportWidth);
                xmlWriter.WriteStartElement("ReportItems");
                double dListHeight = 0;
                while (true)
                {
                    long lPosition = stream.Position;
                    ReportItem next = SPJReadReportItem(stream, null);
                    if (next == null || next.ItemType == "LoopEnd")
                    {
                        break;
                    }
                    stream.Position = lPosition;
                    double dRowY = 0;
                    SPJReadReportRow(stream, xmlWriter, sName, ref dRowY, ref dListHeight, rowItem, true);
                }
                xmlWriter.WriteEndElement();
                xmlWriter.WriteElementString("Height", string.Format("{0}in", Math.Round(dListHeight, 3)));
                xmlWriter.WriteEndElement();
                _iLoopLevel--;
                _osReportIdStack.Pop();
                _osReportListStack.Pop();
                lastHeight = Math.Round(dTop + dListHeight, 3);
                return;
            }
            if (rowItem.ItemType != "Row")
            {
                // A LoopEnd without its LoopStart, or a cell outside a row.
                return;
            }

            while (true)
            {
                long lPosition = stream.Position;
                ReportItem cell = SPJReadReportItem(stream, rowItem);
                if (!IsReportCell(cell))
                {
                    stream.Position = lPosition;
                    break;
                }
                string sValue = cell.Value;
                if (cell.ItemType == "Token")
                {
                    string sField = "T" + cell.Value;
                    if (cell.CellType == "Normal")
                    {
                        sValue = "=Fields!" + sField + ".Value";
                        if (!ReportTokens.Contains(sField))
                        {
                            ReportTokens.Add(sField);
                        }
                    }
                    else
                    {
                        sValue = "=Parameters!" + sField + ".Value";
                        if (!HeaderItems.Contains(sField))
                        {
                            HeaderItems.Add(sField);
                            ReportParameters.Add(sValue);
                        }
                    }
                }
                else if (cell.ItemType == "Param")
                {
                    sValue = "=Parameters!" + cell.Value + ".Value";
                    if (!ReportParameters.Contains(sValue))
                    {
                        ReportParameters.Add(sValue);
                    }
                }
                xmlWriter.WriteStartElement("Textbox");
                xmlWriter.WriteAttributeString("Name", "textbox" + _iTextBoxCount++);
                xmlWriter.WriteElementString("Top", string.Format("{0}in", dTop));
                xmlWriter.WriteElementString("Left", string.Format("{0}in", cell.Left));
                xmlWriter.WriteElementString("Width", string.Format("{0}in", cell.Width));
                xmlWriter.WriteElementString("Height", string.Format("{0}in", cell.Height > 0 ? cell.Height : rowItem.Height));
                xmlWriter.WriteElementString("Value", sValue);
                xmlWriter.WriteElementString("CanGrow", "true");
                if (cell.Bold)
                {
                    xmlWriter.WriteStartElement("Style");
                    xmlWriter.WriteElementString("FontWeight", "700");
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }
            lastHeight = Math.Round(dTop + rowItem.Height, 3);
        }

        private double InchStrToDouble(string value)
        {
            string sValue = value.Trim();
            if (sValue.EndsWith("in"))
            {
                sValue = sValue.Substring(0, sValue.Length - 2);
            }
            return double.Parse(sValue, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The height a row of this cell height takes in the layout.
        /// </summary>
        private double CalculateCellHeight(double height)
        {
            return Math.Round(height, 3);
        }

        private static bool IsBoldTextbox(XmlNode node)
        {
            return node.Name == "Textbox" && node["Style"] != null && node["Style"]["FontWeight"] != null &&
                node["Style"]["FontWeight"].InnerText == "700";
        }

        /// <summary>
        /// The item that starts the group after groupNode: the first later item that is a bold
        /// heading, the table, or any item other than a textbox; null when there is none.
        /// </summary>
        private XmlNode FindNextGroup(XmlNodeList Textboxes, XmlNode groupNode, XmlNode tableNode)
        {
            for (XmlNode node = groupNode.NextSibling; node != null; node = node.NextSibling)
            {
                if (node == tableNode || node.Name != "Textbox" || IsBoldTextbox(node))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// The bottom edge of the lowest item before node among its siblings.
        /// </summary>
        private double FindPreviousGroupEnd(XmlNode node)
        {
            double dEnd = 0;
            for (XmlNode sibling = node.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
            {
                if (sibling["Top"] != null && sibling["Height"] != null)
                {
                    dEnd = Math.Max(dEnd, InchStrToDouble(sibling["Top"].InnerText) + InchStrToDouble(sibling["Height"].InnerText));
                }
            }
            return Math.Round(dEnd, 3);
        }
        #endregion

        #region Dynamic form
        /// <summary>
        /// The first element named sName at or below node, or null.
        /// </summary>
        private XmlNode FindNodeByName(XmlNode node, string sName)
        {
            if (node == null)
            {
                return null;
            }
            if (node.Name == sName)
            {
                return node;
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                XmlNode found = FindNodeByName(child, sName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private void AddFormCode(XmlNode node, string sCode)
        {
            XmlNode codeTag = FindNodeByName(node.OwnerDocument.DocumentElement, "def:Code");
            codeTag.InnerXml = codeTag.InnerXml.Replace(sDataBindingFooter, sCode + sDataBindingFooter);
        }

        private static string FormBool(XmlNode node, string sAttribute)
        {
            return (node.Attributes[sAttribute] != null && node.Attributes[sAttribute].Value == "True") ? "true" : "false";
        }

        /// <summary>
        /// Reads one control: class and name (strings), a property count and the properties, a
        /// child count and the children. A form or panel read at the document root fills the
        /// template's dynamic panel. A control with a Token gets its data binding; one of an
        /// unknown class is read and dropped.
        /// </summary>
        private void SPJReadControl(Stream stream, XmlNode parent)
        {
            string sClass = "";
            string sName = "";
            try
            {
                sClass = LegacyIO.SPJReadString(stream);
                sName = LegacyIO.SPJReadString(stream);
                string[] xamlClass;
                if (!ControlClasses.TryGetValue(sClass, out xamlClass))
                {
                    xamlClass = new string[] { "Control", null };
                    ControlsToRemove.Add(sName);
                }

                XmlNode node = null;
                if (xamlClass[0] == sDynamicPanelClass && parent == parent.OwnerDocument.DocumentElement)
                {
                    node = FindNodeByName(parent, sDynamicPanelClass);
                }
                if (node == null)
                {
                    string sPrefix = xamlClass[0].Contains(":") ? xamlClass[0].Substring(0, xamlClass[0].IndexOf(':')) : "";
                    node = parent.OwnerDocument.CreateElement(xamlClass[0], parent.GetNamespaceOfPrefix(sPrefix));
                    parent.AppendChild(node);
                    SetAttribute(node, "Name", sName);
                }

                int iCount = LegacyIO.SPJReadInteger(stream);
                for (int i = 0; i < iCount; i++)
                {
                    SPJReadProperty(stream, node);
                }
                iCount = LegacyIO.SPJReadInteger(stream);
                for (int i = 0; i < iCount; i++)
                {
                    SPJReadControl(stream, node);
                }

                if (ControlsToRemove.Contains(sName))
                {
                    parent.RemoveChild(node);
                    return;
                }
                XmlAttribute token = node.Attributes["Token"];
                if (token != null && xamlClass[1] != null)
                {
                    AddFormCode(node, string.Format(xamlClass[1], LegacyIO.FormatForCSharp(node.Attributes["Name"].Value),
                        LegacyIO.FormatForCSharp(token.Value), FormBool(node, "Required")));
                    node.Attributes.Remove(token);
                }
            }
            catch (Exception exc)
            {
                throw new Exception(AssembleErrorMessage(exc, "SPJReadControl", "Control=" + sClass + " " + sName));
            }
        }

        /// <summary>
        /// Reads a grid's HL view (its Columns property): a count, then per HL loop the LoopID,
        /// HL code and caption. Each becomes a band of the grid, shown in the HL view.
        /// </summary>
        private void SPJReadHLColumnList(Stream stream, XmlNode node, string sPropertyName)
        {
            string sGrid = node.Attributes["Name"] != null ? LegacyIO.FormatForCSharp(node.Attributes["Name"].Value) : "";
            int iCount = LegacyIO.SPJReadInteger(stream);
            for (int i = 0; i < iCount; i++)
            {
                HlEntry entry = new HlEntry();
                entry.LoopID = LegacyIO.SPJReadString(stream);
                entry.HLCode = LegacyIO.SPJReadString(stream);
                entry.Caption = LegacyIO.SPJReadString(stream);
                _HlEntryList.Add(entry);
                AddFormCode(node, string.Format(sUltraGridInitBandFormat, sGrid, LegacyIO.FormatForCSharp(entry.LoopID),
                    LegacyIO.FormatForCSharp(entry.Caption)));
            }
            if (iCount > 0)
            {
                AddFormCode(node, string.Format(sUltraGridInitHLViewFormat, sGrid));
            }
        }

        /// <summary>
        /// Reads a grid's column options: a count, then per column the band (LoopID), the token,
        /// the caption (strings), the width (int), hidden, read-only, required (bools), the format
        /// (string), the position (int) and the list of values (array).
        /// </summary>
        private void SPJReadGridColumnOptions(Stream stream, XmlNode node, string sPropertyName)
        {
            string sGrid = node.Attributes["Name"] != null ? LegacyIO.FormatForCSharp(node.Attributes["Name"].Value) : "";
            int iCount = LegacyIO.SPJReadInteger(stream);
            for (int i = 0; i < iCount; i++)
            {
                string sBand = LegacyIO.FormatForCSharp(LegacyIO.SPJReadString(stream));
                string sToken = LegacyIO.FormatForCSharp(LegacyIO.SPJReadString(stream));
                string sCaption = LegacyIO.FormatForCSharp(LegacyIO.SPJReadString(stream));
                int iWidth = LegacyIO.SPJReadInteger(stream);
                bool bHidden = LegacyIO.SPJReadBoolean(stream);
                bool bReadOnly = LegacyIO.SPJReadBoolean(stream);
                bool bRequired = LegacyIO.SPJReadBoolean(stream);
                string sFormat = LegacyIO.FormatForCSharp(LegacyIO.SPJReadString(stream));
                int iPosition = LegacyIO.SPJReadInteger(stream);
                string[] values = LegacyIO.SPJReadArray(stream);
                AddFormCode(node, string.Format(sUltraGridInitColumnFormat, sGrid, sBand, sToken, iWidth, sCaption,
                    bHidden.ToString().ToLower(), bReadOnly.ToString().ToLower(), bRequired.ToString().ToLower(), sFormat, iPosition));
                if (values.Length > 0)
                {
                    AddFormCode(node, string.Format(sUltraGridInitListFormat, sGrid, sBand, sToken,
                        "new string[] { \"" + string.Join("\", \"", Array.ConvertAll(values, LegacyIO.FormatForCSharp)) + "\" }"));
                }
            }
        }
        #endregion
    }
}
