/*
 * Reads one export format definition from an XML element into a Format that must be an
 * ExportFormat, and updates the shared Formats with file-kind flags and collected formula errors.
 * AddFormatData walks the element in a fixed order: format and file settings, documents, partners,
 * addresses, top-level columns, rows with their columns and row IDs, then parameters, extra rows,
 * header conversions, item translation titles and field conversions. Formats.BSPFileFormatVersion
 * decides which attributes are read: below 32 parameter indexes come straight from the XML, while
 * from 32 they are computed from each calc string by ParameterParser. Every column is passed once
 * to AddDestCalcColumn, which files it under the destination calculation lists, and
 * LinkLoopedAndNonLoopedRows marks loop siblings last. RowIDList and PartnerFormulas are thin list
 * wrappers that the reader fills.
 */
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Has no fields of its own; all state lives in the Formats and Format passed in, so calls for
    /// different formats share only the Formats object.
    /// </summary>
    public static class ExportFormatMapReader
    {
        /// <summary>
        /// Fills oFormat from oFormatRoot, whose parent node must carry FormatType, FormatFileSep
        /// and FormatFileExt attributes unless the matching override elements are present. The
        /// result is always true; a missing required element or attribute throws instead, usually a
        /// NullReferenceException when InnerText is read from a node that is not there. A Format
        /// that is not an ExportFormat fails at the RepeatHeaderInfo cast, after earlier settings
        /// are already written. oFormats.BSPFileFormatVersion must be set before the call because
        /// almost every section branches on it.
        /// </summary>
        public static bool AddFormatData(Formats oFormats, Format oFormat, XmlNode oFormatRoot, ParameterParser paramParser)
        {
            // A null root loads nothing and still reports success, leaving oFormat as the caller
            // passed it.
            if (oFormatRoot == null)
            {
                return true;
            }

            // The working variables are declared once and reused by each loop; i serves both the
            // address parameter loop and the field conversion lookup.
            XmlNode formatSettingsNode;

            XmlAttribute xml_attr;
            Column oCol;
            Param oParam;
            ColumnList oRws;
            Columns oRw;
            List<string> oDocs;
            Addresses oAddresses;
            Columns oCols;
            PartnerFormula ptnrFormula;
            Address oAdr;
            ValuesList oExt;
            ValuesList oConv;
            Values oVals;
            Values oVals2;
            Value oVal;
            Value oVal2;
            int i;
            XmlNode xmlnode;
            XmlNode formulasNode;

            // Read the format type
            formatSettingsNode = oFormatRoot["OverrideFormatType"];
            // formatSettingsNode is an XmlNode so it can hold either a child element or an
            // XmlAttribute of the parent; an OverrideFormatType element takes precedence over the
            // parent's FormatType attribute, and if neither exists the InnerText read below
            // throws.
            if (formatSettingsNode == null)
            {
                formatSettingsNode = oFormatRoot.ParentNode.Attributes["FormatType"];
            }
            // The integer is cast to the enum without a range check, so a number with no named
            // FormatType value is kept as it is.
            oFormat.FormatType = (FormatType)Convert.ToInt32(formatSettingsNode.InnerText);

            // Read the settings for the primary output file
            formatSettingsNode = oFormatRoot["OverrideFileSep"];
            if (formatSettingsNode == null)
            {
                formatSettingsNode = oFormatRoot.ParentNode.Attributes["FormatFileSep"];
            }
            // Same override-then-parent lookup as the format type, here for the separator kind.
            oFormat.FileSep = (FileType)Convert.ToInt32(formatSettingsNode.InnerText);

            formatSettingsNode = oFormatRoot["OverrideFileExt"];
            if (formatSettingsNode == null)
            {
                formatSettingsNode = oFormatRoot.ParentNode.Attributes["FormatFileExt"];
            }
            // The file extension is stored exactly as written in the XML.
            oFormat.FileExt = formatSettingsNode.InnerText;

            // Only user-delimited files read a delimiter, and for them the OverrideFieldDelim
            // element is required; other separator kinds leave FieldDelimiter untouched.
            if (oFormat.FileSep == FileType.UserDelimited)
            {
                oFormat.FieldDelimiter = oFormatRoot["OverrideFieldDelim"].InnerText;
            }

            // These flags live on the shared Formats and are only set here, never cleared, so
            // after several formats are loaded each flag says whether any of them uses that file
            // kind; a FileSep value outside these six cases sets none.
            switch (oFormat.FileSep)
            {
                case FileType.CommaSeparated:
                    oFormats.HasCommaDel = true;
                    break;
                case FileType.TabSeparated:
                    oFormats.HasTabDel = true;
                    break;
                case FileType.FixedLength:
                    oFormats.HasFixedLength = true;
                    break;
                case FileType.Xml:
                    oFormats.HasXml = true;
                    break;
                case FileType.UserDelimited:
                    oFormats.HasUserDel = true;
                    break;
                case FileType.JSON:
                    oFormats.HasJson = true;
                    break;
            }

            // Name is an attribute of the format element while TPName is a child element; both are
            // required.
            oFormat.FormatName = oFormatRoot.Attributes["Name"].InnerText;
            oFormat.TPName = oFormatRoot["TPName"].InnerText;
            // BSPFormatID is optional; when present it must parse as a GUID or Guid.Parse throws
            // and loading stops.
            if (oFormatRoot.Attributes["BSPFormatID"] != null)
                oFormat.BSPFormatID = Guid.Parse(oFormatRoot.Attributes["BSPFormatID"].InnerText);
            // Boolean settings must read True or False in any letter case; any other text makes
            // Convert.ToBoolean throw a FormatException.
            oFormat.HeaderIncluded = Convert.ToBoolean(oFormatRoot["HeaderIncluded"].InnerText);
            ((ExportFormat)oFormat).RepeatHeaderInfo = Convert.ToBoolean(oFormatRoot["RepeatHeaderInfo"].InnerText);
            // DocIDCol, ItemIDCol, ItemIDRow and ItemIDColStr are required in every version.
            oFormat.DocIDCol = Convert.ToInt32(oFormatRoot["DocIDCol"].InnerText);
            oFormat.ItemIDCol = Convert.ToInt32(oFormatRoot["ItemIDCol"].InnerText);
            oFormat.ItemIDRow = Convert.ToInt32(oFormatRoot["ItemIDRow"].InnerText);
            oFormat.ItemIDColStr = oFormatRoot["ItemIDColStr"].InnerText;
            // Before version 32 the item ID parameter index is stored in the file; from 32 it is
            // derived after the columns and rows are loaded, so a version 32 file leaves it unset
            // here.
            if ((int)oFormats.BSPFileFormatVersion < 32)
            {
                oFormat.ItemIDParamIndex = Convert.ToInt32(oFormatRoot["ItemIDParamIndex"].InnerText);
            }
            // Link partner settings exist only from version 33, one version later than computed
            // parameter indexes, so a version 32 file reads neither LinkPartnerColStr nor
            // LinkPartnerID.
            if ((int)oFormats.BSPFileFormatVersion >= 33)
            {
                oFormat.LinkPartnerColStr = oFormatRoot["LinkPartnerColStr"].InnerText;
                oFormat.LinkPartnerID = paramParser.ConvertCalculationToParams(oFormat.LinkPartnerColStr);
            }
            // Optional flags keep the Format's existing value when their element is absent.
            if (oFormatRoot["DisableCrossRowLooping"] != null)
            {
                ((ExportFormat)oFormat).DisableCrossRowLooping = Convert.ToBoolean(oFormatRoot["DisableCrossRowLooping"].InnerText);
            }
            if (oFormatRoot["SingleTransactionDocument"] != null)
            {
                oFormat.SingleTransactionDocument = Convert.ToBoolean(oFormatRoot["SingleTransactionDocument"].InnerText);
            }
            // Unlike the other numeric settings, a StandaloneTag that cannot be converted falls
            // back to None instead of aborting the load.
            if (oFormatRoot["StandaloneTag"] != null)
            {
                try
                {
                    oFormat.StandaloneTag = (StandaloneTag)Convert.ToInt32(oFormatRoot["StandaloneTag"].InnerText);
                }
                catch (Exception)
                {
                    oFormat.StandaloneTag = StandaloneTag.None;
                }
            }
            // Split-file settings appear from version 9; older files are forced to a single file
            // with all four split column values at zero.
            if ((int)oFormats.BSPFileFormatVersion >= 9)
            {
                oFormat.SplitFile = Convert.ToBoolean(oFormatRoot["SplitFile"].InnerText);
                oFormat.HeaderFile_IDCol = Convert.ToInt32(oFormatRoot["HeaderFileIDCol"].InnerText);
                oFormat.HeaderFile_ColCount = Convert.ToInt32(oFormatRoot["HeaderFileColCount"].InnerText);
                oFormat.ItemFile_IDCol = Convert.ToInt32(oFormatRoot["ItemFileIDCol"].InnerText);
                oFormat.ItemFile_ColCount = Convert.ToInt32(oFormatRoot["ItemFileColCount"].InnerText);
            }
            else
            {
                oFormat.SplitFile = false;
                oFormat.HeaderFile_IDCol = 0;
                oFormat.HeaderFile_ColCount = 0;
                oFormat.ItemFile_IDCol = 0;
                oFormat.ItemFile_ColCount = 0;
            }

            // Load the list of documents that this format imports or exports
            oDocs = oFormat.Docs;
            // Each Doc element contributes its Name attribute; names are appended in file order
            // and duplicates are kept.
            foreach (XmlNode docNode in oFormatRoot.SelectNodes("Docs/Doc"))
            {
                oDocs.Add(docNode.Attributes["Name"].InnerText);
            }

            // Load the list of TradingPartners that use this format.
            foreach (XmlNode ptnrNode in oFormatRoot.SelectNodes("FormatPartners/FormatPartner"))
            {
                // Partner names are appended in file order; an empty FormatPartners section leaves
                // TradingPartners as it was.
                oFormat.TradingPartners.Add(ptnrNode.Attributes["PartnerName"].InnerText);
            }

            // Load the list of addresses defined for this format.
            oAddresses = oFormat.Addresses;
            // Each Address element creates a new Address through Addresses.Add and fills it from
            // three required attributes.
            foreach (XmlNode addrNode in oFormatRoot.SelectNodes("Addresses/Address"))
            {
                oAdr = oAddresses.Add();
                oAdr.AddressType = addrNode.Attributes["AddressType"].InnerText;
                oAdr.ConvertLines = Convert.ToBoolean(addrNode.Attributes["ConvertLines"].InnerText);
                oAdr.UseMultiStore = Convert.ToBoolean(addrNode.Attributes["UseMultiStore"].InnerText);
                // Parameters are looked up by their Index attribute, not their position, so they
                // may appear in any order; indexes from 0 to ADDR_PARAM_COUNT - 1 without a
                // matching element keep the Address's existing values, and parameters with any
                // other Index are never read. Example: with only an AddressParameter at Index 2,
                // only ColName[2] and ParamIndex[2] are set.
                for (i = 0; i < Address.ADDR_PARAM_COUNT; i++)
                {
                    if ((xmlnode = addrNode.SelectSingleNode($"AddressParameters/AddressParameter[@Index='{i}']")) != null)
                    {
                        oAdr.ColName[i] = xmlnode.Attributes["ColName"].InnerText;
                        // Version 32 and later compute the index from the column name text instead
                        // of reading a ParamIndex attribute.
                        if ((int)oFormats.BSPFileFormatVersion < 32)
                        {
                            oAdr.ParamIndex[i] = Convert.ToInt32(xmlnode.Attributes["ParamIndex"].InnerText);
                        }
                        else
                        {
                            oAdr.ParamIndex[i] = paramParser.ConvertCalculationToParams(oAdr.ColName[i]);
                        }
                    }
                }
            }
            oCols = oFormat.Columns;
            // These are the format's top-level columns, as opposed to the columns nested inside
            // each Row read further down.
            foreach (XmlNode colNode1 in oFormatRoot.SelectNodes("Columns/Column"))
            {
                oCol = oCols.Add();
                oCol.Title = colNode1.Attributes["Title"].InnerText;
                oCol.DataType = Convert.ToInt32(colNode1.Attributes["DataType"].InnerText);
                oCol.SubType = Convert.ToInt32(colNode1.Attributes["SubType"].InnerText);
                oCol.Size = Convert.ToInt32(colNode1.Attributes["Size"].InnerText);
                oCol.ItemLevel = Convert.ToBoolean(colNode1.Attributes["ItemLevel"].InnerText);
#pragma warning disable CS0162
                if ((int)oFormats.BSPFileFormatVersion >= 18) // This was added in file format 18.
#pragma warning restore CS0162
                {
                    // Read only from version 18. A SubLoop attribute that is absent leaves
                    // SubLoopIndex unchanged; one that is present but not an integer sets it to
                    // -1.
                    try
                    {
                        if (colNode1.Attributes["SubLoop"] != null)
                        {
                            oCol.SubLoopIndex = Convert.ToInt32(colNode1.Attributes["SubLoop"].InnerText);
                        }
                    }
                    catch (Exception)
                    {
                        oCol.SubLoopIndex = -1;
                    }
#pragma warning disable CS0162
                    if ((int)oFormats.BSPFileFormatVersion >= 19) // This was added in file format 19.
#pragma warning restore CS0162
                    {
                        // From version 19 IsAttribute is required, and from 21 HasAttributes is
                        // too; both sit inside the version 18 block, which those versions always
                        // satisfy.
                        oCol.IsAttribute = Convert.ToBoolean(colNode1.Attributes["IsAttribute"].InnerText);
                    }
                    if ((int)oFormats.BSPFileFormatVersion >= 21) // This was needed for backward compatibility in 21.
                    {
                        oCol.HasAttributes = Convert.ToBoolean(colNode1.Attributes["HasAttributes"].InnerText);
                    }
                }
                // These six attributes are optional; when one is missing, the Column keeps its
                // existing value.
                xml_attr = colNode1.Attributes["AttributeName"];
                if (xml_attr != null)
                {
                    oCol.AttributeName = xml_attr.InnerText;
                }
                xml_attr = colNode1.Attributes["AttributeValue"];
                if (xml_attr != null)
                {
                    oCol.AttributeValue = xml_attr.InnerText;
                }
                xml_attr = colNode1.Attributes["Quoted"];
                if (xml_attr != null)
                {
                    oCol.Quoted = Convert.ToBoolean(xml_attr.InnerText);
                }
                xml_attr = colNode1.Attributes["NullIfEmpty"];
                if (xml_attr != null)
                {
                    oCol.NullIfEmpty = Convert.ToBoolean(xml_attr.InnerText);
                }
                xml_attr = colNode1.Attributes["IncludeEmptyValues"];
                if (xml_attr != null)
                {
                    oCol.IncludeEmptyValues = Convert.ToBoolean(xml_attr.InnerText);
                }
                xml_attr = colNode1.Attributes["AllowTextFormattingCharacters"];
                if (xml_attr != null)
                {
                    oCol.AllowTextFormattingCharacters = Convert.ToBoolean(xml_attr.InnerText);
                }
                // CalcStr is required for every column; it feeds the parameter index below and the
                // row-count checks at the end of this loop.
                oCol.CalcStr = colNode1.Attributes["CalcStr"].InnerText;

                // Versions before 32 store the parameter index; later ones derive it by parsing
                // CalcStr.
                if ((int)oFormats.BSPFileFormatVersion < 32)
                {
                    oCol.ParamIndex = Convert.ToInt32(colNode1.Attributes["ParamIndex"].InnerText);
                }
                else
                {
                    oCol.ParamIndex = paramParser.ConvertCalculationToParams(oCol.CalcStr);
                }

                // Now, we will add the partner formulas.
                oFormats.AddPartnerFormulas(paramParser, colNode1, oCol);

                // AddDestCalcColumn inspects the column's partner formulas as well as its own
                // parameter, so it must run after AddPartnerFormulas has filled them; older files
                // defer this step until the parameter list has been read.
                if ((int)oFormats.BSPFileFormatVersion >= 32)
                {
                    AddDestCalcColumn(oFormat, oCol);
                    if ((xml_attr = colNode1.Attributes["LoopIDToken"]) != null)
                    {
                        oCol.LoopIdToken = (LoopIdTokens)Convert.ToInt32(xml_attr.InnerText);
                    }
                    if ((xml_attr = colNode1.Attributes["LoopKey"]) != null)
                    {
                        oCol.LoopKey = Convert.ToBoolean(xml_attr.InnerText);
                    }
                }
                else
                {
                    // Older files have no per-column loop token, so it is derived from ItemLevel:
                    // item-level columns get Item, all others Header, and none is a loop key.
                    oCol.LoopIdToken = (oCol.ItemLevel ? LoopIdTokens.Item : LoopIdTokens.Header);
                    oCol.LoopKey = false;
                }
                // The calc string is searched for the two row-count markers as case-sensitive
                // substrings; the |= keeps a flag already set on the column, and the results are
                // ORed upward so one matching column marks the whole format. Example: a CalcStr
                // containing "I:Row Count - Transaction" sets HasTransactionRowCount on both the
                // column and oFormat.
                oCol.HasFileRowCount |= (oCol.CalcStr.IndexOf("I:Row Count - File") != -1);
                oCol.HasTransactionRowCount |= (oCol.CalcStr.IndexOf("I:Row Count - Transaction") != -1);
                oFormat.HasFileRowCount |= oCol.HasFileRowCount;
                oFormat.HasTransactionRowCount |= oCol.HasTransactionRowCount;
            }

            // From version 32 the item ID parameter is the ParamIndex of the top-level column at
            // position ItemIDCol, and if that lookup throws it becomes -1. With no top-level
            // columns it is resolved from the rows once they are loaded.
            if ((int)oFormats.BSPFileFormatVersion >= 32)
            {
                try
                {
                    if (oFormat.Columns.Count > 0)
                    {
                        oFormat.ItemIDParamIndex = oFormat.Columns[oFormat.ItemIDCol].ParamIndex;
                    }
                }
                catch (Exception)
                {
                    oFormat.ItemIDParamIndex = -1;
                }
            }
            oRws = oFormat.Rows;
            foreach (XmlNode formatNode1 in oFormatRoot.SelectNodes("Rows/Row"))
            {
                // Each Row element creates a new row through Rows.Add; its name, type, loop ID and
                // parent loop ID are required.
                oRw = oRws.Add();
                oRw.Name = formatNode1.Attributes["Name"].InnerText;
                oRw.RowType = (RowTypes)Convert.ToInt32(formatNode1.Attributes["RowType"].InnerText);
                oRw.LoopID = Convert.ToInt32(formatNode1.Attributes["LoopID"].InnerText);
                // DefaultLoopID keeps a second copy of the loaded loop ID, separate from LoopID.
                oRw.DefaultLoopID = oRw.LoopID;
                oRw.ParentLoopID = Convert.ToInt32(formatNode1.Attributes["ParentLoopID"].InnerText);
                // Loop ID tokens exist from version 13 and ChildOf from version 19; in older files
                // these keep the row's existing values.
                if ((int)oFormats.BSPFileFormatVersion >= 13) // This was added in file format 13.
                {
                    oRw.LoopIDToken = Convert.ToInt32(formatNode1.Attributes["LoopIDToken"].InnerText);
                    oRw.ParentLoopIDToken = Convert.ToInt32(formatNode1.Attributes["ParentLoopIDToken"].InnerText);
                }
                if ((int)oFormats.BSPFileFormatVersion >= 19) // This attribute was added in file format 19.
                {
                    oRw.ChildOf = Convert.ToInt32(formatNode1.Attributes["ChildOf"].InnerText);
                }
                // Optional row flags keep their existing values when the attribute is absent.
                if (formatNode1.Attributes["AlwaysProcessChildren"] != null)
                {
                    oRw.AlwaysProcessChildren = Convert.ToBoolean(formatNode1.Attributes["AlwaysProcessChildren"].InnerText);
                }
                if (formatNode1.Attributes["NodePosition"] != null)
                {
                    oRw.NodePosition = Convert.ToInt32(formatNode1.Attributes["NodePosition"].InnerText);
                }
                // This runs after AlwaysProcessChildren is read, so a start-of-transaction row
                // processes its children even if the file says false.
                if (oRw.RowType == RowTypes.StartOfTransaction)
                {
                    oRw.AlwaysProcessChildren = true;
                }
                if (formatNode1.Attributes["ProcessAllLoopEntries"] != null)
                {
                    oRw.ProcessAllLoopEntries = Convert.ToBoolean(formatNode1.Attributes["ProcessAllLoopEntries"].InnerText);
                }
                if (formatNode1.Attributes["IncludeUnmappedLoop"] != null)
                {
                    oRw.IncludeUnmappedLoop = Convert.ToBoolean(formatNode1.Attributes["IncludeUnmappedLoop"].InnerText);
                }

                if (formatNode1.Attributes["IncludeEmptyValues"] != null)
                {
                    oRw.IncludeEmptyValues = Convert.ToBoolean(formatNode1.Attributes["IncludeEmptyValues"].InnerText);
                }
                // Each row carries two conditions, each comparing two calc strings under a numeric
                // condition code; all six attributes are required in every version.
                oRw.Cond1.CalcStr1 = formatNode1.Attributes["Cond1CalcStr1"].InnerText;
                oRw.Cond1.CalcStr2 = formatNode1.Attributes["Cond1CalcStr2"].InnerText;
                oRw.Cond1.Condition = Convert.ToInt32(formatNode1.Attributes["Cond1Condition"].InnerText);
                oRw.Cond2.CalcStr1 = formatNode1.Attributes["Cond2CalcStr1"].InnerText;
                oRw.Cond2.CalcStr2 = formatNode1.Attributes["Cond2CalcStr2"].InnerText;
                oRw.Cond2.Condition = Convert.ToInt32(formatNode1.Attributes["Cond2Condition"].InnerText);
                // As with columns, older files store the four condition parameter indexes and
                // newer ones compute them from the four calc strings.
                if ((int)oFormats.BSPFileFormatVersion < 32)
                {
                    oRw.Cond1.ParamIndex1 = Convert.ToInt32(formatNode1.Attributes["Cond1ParamIndex1"].InnerText);
                    oRw.Cond1.ParamIndex2 = Convert.ToInt32(formatNode1.Attributes["Cond1ParamIndex2"].InnerText);
                    oRw.Cond2.ParamIndex1 = Convert.ToInt32(formatNode1.Attributes["Cond2ParamIndex1"].InnerText);
                    oRw.Cond2.ParamIndex2 = Convert.ToInt32(formatNode1.Attributes["Cond2ParamIndex2"].InnerText);
                }
                else
                {
                    oRw.Cond1.ParamIndex1 = paramParser.ConvertCalculationToParams(oRw.Cond1.CalcStr1);
                    oRw.Cond1.ParamIndex2 = paramParser.ConvertCalculationToParams(oRw.Cond1.CalcStr2);
                    oRw.Cond2.ParamIndex1 = paramParser.ConvertCalculationToParams(oRw.Cond2.CalcStr1);
                    oRw.Cond2.ParamIndex2 = paramParser.ConvertCalculationToParams(oRw.Cond2.CalcStr2);
                }
                // Store the details of the Columns now.
                foreach (XmlNode colNode2 in formatNode1.SelectNodes("Columns/Column"))
                {
                    // Row columns read fewer attributes than top-level columns: SubLoop is not
                    // read here, and partner formulas are parsed inline rather than through
                    // Formats.AddPartnerFormulas.
                    oCol = oRw.Add();
                    oCol.Title = colNode2.Attributes["Title"].InnerText;
                    oCol.DataType = Convert.ToInt32(colNode2.Attributes["DataType"].InnerText);
                    oCol.SubType = Convert.ToInt32(colNode2.Attributes["SubType"].InnerText);
                    oCol.Size = Convert.ToInt32(colNode2.Attributes["Size"].InnerText);
                    oCol.CalcStr = colNode2.Attributes["CalcStr"].InnerText;
                    if ((int)oFormats.BSPFileFormatVersion < 32)
                    {
                        oCol.ParamIndex = Convert.ToInt32(colNode2.Attributes["ParamIndex"].InnerText);
                    }
                    else
                    {
                        oCol.ParamIndex = paramParser.ConvertCalculationToParams(oCol.CalcStr);
                    }
#pragma warning disable CS0162
                    // IsAttribute from version 19 and HasAttributes from 21 are required, as for
                    // top-level columns, but without the surrounding version 18 check.
                    if ((int)oFormats.BSPFileFormatVersion >= 19) // This attribute was added in file format 19.
#pragma warning restore CS0162
                    {
                        oCol.IsAttribute = Convert.ToBoolean(colNode2.Attributes["IsAttribute"].InnerText);
                    }
                    if ((int)oFormats.BSPFileFormatVersion >= 21) // This was needed for backward compatibility in 21.
                    {
                        oCol.HasAttributes = Convert.ToBoolean(colNode2.Attributes["HasAttributes"].InnerText);
                    }
                    xml_attr = colNode2.Attributes["AttributeName"];
                    if (xml_attr != null)
                    {
                        oCol.AttributeName = xml_attr.InnerText;
                    }
                    xml_attr = colNode2.Attributes["AttributeValue"];
                    if (xml_attr != null)
                    {
                        oCol.AttributeValue = xml_attr.InnerText;
                    }
                    xml_attr = colNode2.Attributes["Quoted"];
                    if (xml_attr != null)
                    {
                        oCol.Quoted = Convert.ToBoolean(xml_attr.InnerText);
                    }
                    xml_attr = colNode2.Attributes["NullIfEmpty"];
                    if (xml_attr != null)
                    {
                        oCol.NullIfEmpty = Convert.ToBoolean(xml_attr.InnerText);
                    }
                    xml_attr = colNode2.Attributes["IncludeEmptyValues"];
                    if (xml_attr != null)
                    {
                        oCol.IncludeEmptyValues = Convert.ToBoolean(xml_attr.InnerText);
                    }
                    xml_attr = colNode2.Attributes["AllowTextFormattingCharacters"];
                    if (xml_attr != null)
                    {
                        oCol.AllowTextFormattingCharacters = Convert.ToBoolean(xml_attr.InnerText);
                    }
                    // From version 32 loop token and loop key are optional attributes; older files
                    // derive the token from ItemLevel and never mark a loop key.
                    if ((int)oFormats.BSPFileFormatVersion >= 32)
                    {
                        if ((xml_attr = colNode2.Attributes["LoopIDToken"]) != null)
                        {
                            oCol.LoopIdToken = (LoopIdTokens)Convert.ToInt32(xml_attr.InnerText);
                        }
                        if ((xml_attr = colNode2.Attributes["LoopKey"]) != null)
                        {
                            oCol.LoopKey = Convert.ToBoolean(xml_attr.InnerText);
                        }
                    }
                    else
                    {
                        oCol.LoopIdToken = (oCol.ItemLevel ? LoopIdTokens.Item : LoopIdTokens.Header);
                        oCol.LoopKey = false;
                    }
                    // Row-count markers are ORed into the column and then the row; the row's flags
                    // are folded into the format after all its columns are read.
                    oCol.HasFileRowCount |= (oCol.CalcStr.IndexOf("I:Row Count - File") != -1);
                    oCol.HasTransactionRowCount |= (oCol.CalcStr.IndexOf("I:Row Count - Transaction") != -1);
                    oRw.HasFileRowCount |= oCol.HasFileRowCount;
                    oRw.HasTransactionRowCount |= oCol.HasTransactionRowCount;
                    // Read partner formulas if any.
                    formulasNode = colNode2.SelectSingleNode("PartnerFormulas");
                    // A PartnerFormulas element is optional; each child is one partner's formula
                    // for this column.
                    if (formulasNode != null)
                    {
                        foreach (XmlNode ptnrFormulaNode in formulasNode.ChildNodes)
                        {
                            // partnerName and calcStr start empty so the exception data below
                            // always has a value, even when the failure happens while reading the
                            // attributes.
                            string partnerName = "";
                            string calcStr = "";
                            int paramIndex;
                            // A formula whose attributes are missing or whose calc string makes
                            // ConvertCalculationToParams throw is not added; the exception, tagged
                            // with the formula text and partner name under the keys Formula and
                            // TradingPartner, is collected in Formats.FormulaExceptions and
                            // loading continues with the next formula.
                            try
                            {
                                partnerName = ptnrFormulaNode.Attributes["PartnerName"].InnerText;
                                calcStr = ptnrFormulaNode.Attributes["CalcStr"].InnerText;
                                paramIndex = paramParser.ConvertCalculationToParams(calcStr);
                            }
                            catch (Exception exc)
                            {
                                exc.Data.Add("Formula", calcStr);
                                exc.Data.Add("TradingPartner", partnerName);
                                oFormats.FormulaExceptions.Add(exc);
                                continue;
                            }

                            // Only formulas that parsed reach this point, so every PartnerFormula
                            // added here has a computed ParamIndex.
                            ptnrFormula = oCol.PrtnrFormulas.Add();
                            ptnrFormula.PartnerName = partnerName;
                            ptnrFormula.CalcStr = calcStr;
                            ptnrFormula.ParamIndex = paramIndex;
                        }
                    }

                    // Runs after the partner formulas above so that their parameters are checked
                    // too.
                    if ((int)oFormats.BSPFileFormatVersion >= 32)
                    {
                        AddDestCalcColumn(oFormat, oCol);
                    }
                }

                // Row results are ORed into the format; ContainsProcessAllLoopsRow is set by any
                // row with ProcessAllLoopEntries, StartTranProcessAllLoops only when that row is
                // also the start of transaction.
                oFormat.HasFileRowCount |= oRw.HasFileRowCount;
                oFormat.HasTransactionRowCount |= oRw.HasTransactionRowCount;
                oFormat.ContainsProcessAllLoopsRow |= oRw.ProcessAllLoopEntries;
                oFormat.StartTranProcessAllLoops |= (oRw.ProcessAllLoopEntries && oRw.RowType == RowTypes.StartOfTransaction);

                // Row identifiers exist from version 4. They are sorted by Position before
                // BuildRowIDString runs; for example RowIDs read at positions 7 and 2 are stored
                // as 2 then 7.
                if ((int)oFormats.BSPFileFormatVersion > 3) // This attribute was added in file format 4.
                {
                    // Store the details of the RowIDs now.
                    foreach (XmlNode rowIDNode in formatNode1.SelectNodes("RowIDs/RowID"))
                    {
                        RowID oRwID = oRw.RowIDList.Add();
                        oRwID.Position = Convert.ToInt32(rowIDNode.Attributes["Position"].InnerText);
                        oRwID.Value = rowIDNode.Attributes["Value"].InnerText;
                    }
                    oRw.RowIDList.Sort();
                    oRw.BuildRowIDString();
                }
            }
            // After all rows are loaded, look for rows with duplicate row identifiers.
            oFormats.FindRowsWithDuplicateRowIdentifiers();

            // From version 32, when the format has no top-level columns, the item ID parameter
            // comes from column ItemIDCol of row ItemIDRow; for example ItemIDRow 1 and ItemIDCol
            // 3 read Rows[1].Col[3]. A negative index on either side, or any exception from the
            // lookup, gives -1.
            if ((int)oFormats.BSPFileFormatVersion >= 32)
            {
                try
                {
                    if (oFormat.Columns.Count == 0)
                    {
                        if (oFormat.ItemIDCol < 0 || oFormat.ItemIDRow < 0)
                        {
                            oFormat.ItemIDParamIndex = -1;
                        }
                        else
                        {
                            oFormat.ItemIDParamIndex = oFormat.Rows[oFormat.ItemIDRow].Col[oFormat.ItemIDCol].ParamIndex;
                        }
                    }
                }
                catch (Exception)
                {
                    oFormat.ItemIDParamIndex = -1;
                }
            }

            // Only files before version 32 store a parameter list; in later files no Parameter
            // elements are read.
            if ((int)oFormats.BSPFileFormatVersion < 32)
            {
                // Add the parameters.
                foreach (XmlNode paramNode in oFormatRoot.SelectNodes("Parameters/Parameter"))
                {
                    // Attribute names and properties cross over here: FunctionType fills
                    // ParamType, and ParamType fills ParamSubType.
                    oParam = oFormat.Params.Add();
                    oParam.StrValue = paramNode.Attributes["StrValue"].InnerText;
                    oParam.NumValue = Convert.ToDouble(paramNode.Attributes["NumValue"].InnerText);
                    oParam.ParamType = (ParameterTypes)Convert.ToInt32(paramNode.Attributes["FunctionType"].InnerText);
                    oParam.ParamSubType = Convert.ToInt32(paramNode.Attributes["ParamType"].InnerText);
                    // Before version 23 a parameter's operands are numbered indexes, the fourth
                    // and fifth only from version 10 and -1 before it; from 23 they are a single
                    // ParamIndexStr string.
                    if ((int)oFormats.BSPFileFormatVersion < 23)
                    {
                        oParam.ParamIndex1 = Convert.ToInt32(paramNode.Attributes["ParamIndex1"].InnerText);
                        oParam.ParamIndex2 = Convert.ToInt32(paramNode.Attributes["ParamIndex2"].InnerText);
                        oParam.ParamIndex3 = Convert.ToInt32(paramNode.Attributes["ParamIndex3"].InnerText);
#pragma warning disable CS0162
                        if ((int)oFormats.BSPFileFormatVersion >= 10) // The index param for perp was added in 10.
#pragma warning restore CS0162
                        {
                            oParam.ParamIndex4 = Convert.ToInt32(paramNode.Attributes["ParamIndex4"].InnerText);
                            oParam.ParamIndex5 = Convert.ToInt32(paramNode.Attributes["ParamIndex5"].InnerText);
                        }
                        else
                        {
                            oParam.ParamIndex4 = -1;
                            oParam.ParamIndex5 = -1;
                        }
                    }
                    else
                    {
                        oParam.ParamIndexString = paramNode.Attributes["ParamIndexStr"].InnerText;
                    }
                }

                // Add destination calculations (if required)
                for (int iColIndex = 0; iColIndex < oFormat.Columns.Count; iColIndex++)
                {
                    // For older files the destination calculation checks run here, after the
                    // parameter list, all columns and their partner formulas exist; top-level
                    // columns are checked first, then each row's columns in row order.
                    AddDestCalcColumn(oFormat, oFormat.Columns[iColIndex]);
                }
                for (int iRowIndex = 0; iRowIndex < oFormat.Rows.Count; iRowIndex++)
                {
                    foreach (Column col in oFormat.Rows[iRowIndex].Col)
                    {
                        AddDestCalcColumn(oFormat, col);
                    }
                }
            }

            // Store extra lines, if any, that should appear before or after the main header section.
            oExt = ((ExportFormat)oFormat).ExtraRows;
            // Each ExtraRow has a numeric Placement and any number of values, each with a calc
            // string, a numeric ID and a parameter index read or computed by version.
            foreach (XmlNode extraNode in oFormatRoot.SelectNodes("ExtraRows/ExtraRow"))
            {
                oVals = oExt.Add();
                oVals.Placement = (ExtraRowType)Convert.ToInt32(extraNode.Attributes["Placement"].InnerText);
                foreach (XmlNode valNode in extraNode.SelectNodes("Values/Value"))
                {
                    oVal = oVals.Add();
                    oVal.CalcStr = valNode.Attributes["CalcStr"].InnerText;
                    oVal.ID = Convert.ToInt32(valNode.Attributes["ID"].InnerText);
                    if ((int)oFormats.BSPFileFormatVersion < 32)
                    {
                        oVal.ParamIndex = Convert.ToInt32(valNode.Attributes["ParamIndex"].InnerText);
                    }
                    else
                    {
                        oVal.ParamIndex = paramParser.ConvertCalculationToParams(oVal.CalcStr);
                    }
                }
            }

            // Store Header Conversion lines, if any.
            oConv = ((ExportFormat)oFormat).ConvertHeaders;
            // Each ConvertHeader holds one condition, read like a row condition but from
            // attributes without the Cond1 prefix, followed by a list of values shaped like an
            // extra row's.
            foreach (XmlNode convertHeaderNode in oFormatRoot.SelectNodes("ConvertHeaders/ConvertHeader"))
            {
                oVals2 = oConv.Add();
                oVals2.Cond1.CalcStr1 = convertHeaderNode.Attributes["CalcStr1"].InnerText;
                oVals2.Cond1.CalcStr2 = convertHeaderNode.Attributes["CalcStr2"].InnerText;
                oVals2.Cond1.Condition = Convert.ToInt32(convertHeaderNode.Attributes["Condition"].InnerText);
                if ((int)oFormats.BSPFileFormatVersion < 32)
                {
                    oVals2.Cond1.ParamIndex1 = Convert.ToInt32(convertHeaderNode.Attributes["ParamIndex1"].InnerText);
                    oVals2.Cond1.ParamIndex2 = Convert.ToInt32(convertHeaderNode.Attributes["ParamIndex2"].InnerText);
                }
                else
                {
                    oVals2.Cond1.ParamIndex1 = paramParser.ConvertCalculationToParams(oVals2.Cond1.CalcStr1);
                    oVals2.Cond1.ParamIndex2 = paramParser.ConvertCalculationToParams(oVals2.Cond1.CalcStr2);
                }

                foreach (XmlNode convertValNode in convertHeaderNode.SelectNodes("Values/Value"))
                {
                    oVal2 = oVals2.Add();
                    oVal2.CalcStr = convertValNode.Attributes["CalcStr"].InnerText;
                    oVal2.ID = Convert.ToInt32(convertValNode.Attributes["ID"].InnerText);
                    if ((int)oFormats.BSPFileFormatVersion < 32)
                    {
                        oVal2.ParamIndex = Convert.ToInt32(convertValNode.Attributes["ParamIndex"].InnerText);
                    }
                    else
                    {
                        oVal2.ParamIndex = paramParser.ConvertCalculationToParams(oVal2.CalcStr);
                    }
                }
            }

            // Finally, load all of the item translation titles, if any.
            foreach (XmlNode transTitleNode in oFormatRoot.SelectNodes("ItemTransTitles/ItemTransTitle"))
            {
                // Item translation titles are appended as found; Col and Row are stored as given,
                // without checking them against the loaded columns or rows.
                ItemTranslation oTitle = oFormat.ItemTranslationTitles.Add();
                oTitle.IDName = transTitleNode.Attributes["IDName"].InnerText;
                oTitle.Col = Convert.ToInt32(transTitleNode.Attributes["Col"].InnerText);
                oTitle.Row = Convert.ToInt32(transTitleNode.Attributes["Row"].InnerText);
            }

            // Add Field Conversions (if any)
            foreach (XmlNode convNode in oFormatRoot.SelectNodes("FieldConversions/FieldConversion"))
            {
                // Only conversions whose Title already exists in FieldConversions are updated; a
                // title that is not found (index -1) is skipped, so the XML cannot add new
                // conversions here.
                if ((i = oFormat.FieldConversions.FindIndexByTitle(convNode.Attributes["Title"].InnerText)) != -1)
                {
                    oFormat.FieldConversions.FieldConversion[i].CalcStr = convNode.Attributes["CalcStr"].InnerText;
                    if ((int)oFormats.BSPFileFormatVersion < 32)
                    {
                        oFormat.FieldConversions.FieldConversion[i].ParamIndex = Convert.ToInt32(convNode.Attributes["ParamIndex"].InnerText);
                    }
                    else
                    {
                        oFormat.FieldConversions.FieldConversion[i].ParamIndex = paramParser.ConvertCalculationToParams(oFormat.FieldConversions.FieldConversion[i].CalcStr);
                    }
                }
            }

            // FixInvalidChildOfProperties runs before LinkLoopedAndNonLoopedRows, which compares
            // the rows' ChildOf values.
            oFormat.FixInvalidChildOfProperties();
            LinkLoopedAndNonLoopedRows(oFormat);
            return true;
        }

        /// <summary>
        /// Decides whether a column belongs in DestTxnCalcCols, DestFileCalcCols, both or neither.
        /// It tests the column's own ParamIndex and then each partner formula's ParamIndex,
        /// stopping the scan once both kinds are found; each call adds the column at most once to
        /// each list, and the reader calls it once per column.
        /// </summary>
        private static void AddDestCalcColumn(Format oFormat, Column oCol)
        {
            bool found = oFormat.IsDestTxnParam(oCol.ParamIndex);
            bool found2 = oFormat.IsDestFileParam(oCol.ParamIndex);
            foreach (PartnerFormula pf in oCol.PrtnrFormulas.Formulas)
            {
                if (!found)
                {
                    found = oFormat.IsDestTxnParam(pf.ParamIndex);
                }
                if (!found2)
                {
                    found2 = oFormat.IsDestFileParam(pf.ParamIndex);
                }
                if (found2 && found)
                {
                    break;
                }
            }
            if (found)
            {
                ((ExportFormat)oFormat).DestTxnCalcCols.Add(oCol);
            }
            if (found2)
            {
                ((ExportFormat)oFormat).DestFileCalcCols.Add(oCol);
            }
        }

        /// <summary>
        /// Marks SiblingOfLoop on every pair of rows that share both Name and ChildOf, and on every
        /// start-of-transaction or loop row. Flags are only set, never cleared, and the cost grows
        /// with the square of the row count. Example: if rows 2 and 5 are both named "N1" with
        /// ChildOf 1, both are marked.
        /// </summary>
        private static void LinkLoopedAndNonLoopedRows(Format oFormat)
        {
            // Now we need to do a linking between rows that are both, is a child of a loop, with normal, non-looped rows.
            for (int i = 0; i < oFormat.Rows.Count; i++)
            {
                // j starts after i so each pair is compared once; both rows of a match are marked,
                // so row j is marked during row i's pass, before its own.
                for (int j = i + 1; j < oFormat.Rows.Count; j++)
                {
                    if (oFormat.Rows[j].Name == oFormat.Rows[i].Name && oFormat.Rows[j].ChildOf == oFormat.Rows[i].ChildOf)
                    {
                        oFormat.Rows[i].SiblingOfLoop = true;
                        oFormat.Rows[j].SiblingOfLoop = true;
                    }
                }
                if (oFormat.Rows[i].RowType == RowTypes.StartOfTransaction || oFormat.Rows[i].RowType == RowTypes.Loop)
                {
                    oFormat.Rows[i].SiblingOfLoop = true;
                }
            }
        }
    }

    /// <summary>
    /// A RowID, detailing the column that a row identifier should be picked from.
    /// </summary>    
    public class RowID
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public RowID()
        {
            // A new RowID starts at position 0 with an empty value until the reader sets both from
            // the RowID element.
            Position = 0;
            Value = "";
        }
        /// <summary>
        /// The column index that this identifer resides in.
        /// </summary>
        public int Position;
        /// <summary>
        /// The value that this row ID identifies.
        /// </summary>
        public string Value;
    }
    /// <summary>
    /// The RowIDList class is a list of RowIDs, allowing lookups and counts easily.
    /// </summary>
    public class RowIDList
    {
        /// <summary>
        /// Access a RowID by its index.
        /// </summary>
        public RowID this[int index]
        {
            // Indexing passes straight to the internal List, so an index outside 0 to Count - 1
            // throws ArgumentOutOfRangeException.
            get
            {
                return oRowID[index];
            }
            set
            {
                oRowID[index] = value;
            }
        }

        /// <summary>
        /// Retrieves a reference to the RowIDList
        /// </summary>
        public List<RowID> RowID => oRowID;

        /// <summary>
        /// Clears the RowIDList
        /// </summary>
        public void Clear()
        {
            oRowID.Clear();
        }

        /// <summary>
        /// Adds a new RowID to the end of the RowIDList
        /// </summary>
        public RowID Add()
        {
            // Creates, appends and returns the new RowID, so the caller fills the stored instance
            // directly.
            RowID oRowID = new RowID();
            this.oRowID.Add(oRowID);
            return oRowID;
        }

        /// <summary>
        /// Adds an existing RowID object to the end of the RowIDList
        /// </summary>
        /// <param name="value"></param>        
        public RowID Add(RowID value)
        {
            // The same instance is stored and returned, so later changes through either reference
            // show in the list.
            oRowID.Add(value);
            return value;
        }

        /// <summary>
        /// Inserts an existing RowID object at the specified index
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        public RowID Insert(RowID value, int index)
        {
            // Index may run from 0 to Count, where Count appends; the value argument comes before
            // the index, the reverse of List.Insert.
            oRowID.Insert(index, value);
            return value;
        }

        /// <summary>
        /// Sorts the RowIDList by RowID position.
        /// </summary>
        public void Sort()
        {
            // OrderBy is a stable sort, so RowIDs with equal Position keep their insertion order;
            // the field is replaced by a new list, so a list obtained earlier from the RowID
            // property keeps the old order and no longer receives additions.
            oRowID = oRowID.OrderBy(rid => rid.Position).ToList();
        }

        /// <summary>
        /// Removes a particular RowID identified by index.
        /// </summary>
        /// <param name="index"></param>
        public void Remove(int index)
        {
            // Removal is by reference: the item at index is looked up and the first occurrence of
            // that same instance is removed, which is an earlier position if the instance was
            // added more than once.
            oRowID.Remove(oRowID[index]);
        }

        /// <summary>
        /// Get the number of RowIDs in the RowIDList
        /// </summary>
        public int Count => oRowID.Count;

        /// <summary>
        /// The internal List of RowIDs
        /// </summary>
        protected List<RowID> oRowID = new List<RowID>();
    }
    /// <summary>
    /// A holder object for a Partner Formula for a particular column. Used to then attach a Formula to a particular partner.
    /// </summary>
    public class PartnerFormula
    {
        /// <summary>
        /// The name of the partner that this formula should be applied to.
        /// </summary>
        public string PartnerName;

        /// <summary>
        /// The calc string that should be applied to the column for the specified partner.
        /// </summary>
        public string CalcStr;

        /// <summary>
        /// Calculation parameter index into Format.Params
        /// </summary>
        public int ParamIndex = -1;
    }
    /// <summary>
    /// A container for the Partner Formulas for a column. A column can have multiple formulas, one for each partner.
    /// </summary>
    public class PartnerFormulas
    {
        /// <summary>
        /// Returns an existing PartnerFormula identified by index.
        /// </summary>
        public PartnerFormula this[int index]
        {
            // Same indexing rules as RowIDList: an out-of-range index throws from the underlying
            // List.
            get
            {
                return oPartnerFormulas[index];
            }
            set
            {
                oPartnerFormulas[index] = value;
            }
        }

        /// <summary>
        /// Access the internal list of PartnerFormulas.
        /// </summary>
        public List<PartnerFormula> Formulas => oPartnerFormulas;

        /// <summary>
        /// Clears the internal list of PartnerFormulas.
        /// </summary>
        public void Clear()
        {
            // Clear empties the live list, so a list obtained earlier from Formulas becomes empty
            // too.
            oPartnerFormulas.Clear();
        }

        /// <summary>
        /// Creates a new PartnerFormula and adds it to the list of PartnerFormulas.
        /// </summary>
        /// <returns>The newly added PartnerFormula.</returns>
        public PartnerFormula Add()
        {
            // Each call appends a new PartnerFormula whose ParamIndex starts at -1 until the
            // caller sets it.
            PartnerFormula oPF = new PartnerFormula();
            oPartnerFormulas.Add(oPF);
            return oPF;
        }

        /// <summary>
        /// Contains the PartnerFormulas for this column.
        /// </summary>
        protected List<PartnerFormula> oPartnerFormulas = new List<PartnerFormula>();
    }
}
