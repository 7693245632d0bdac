/*
 * Fills a Format from one format definition element in a format map XML document. File type,
 * separator and extension come from override child elements, or else from attributes on the parent
 * node, and the separator also sets a "has this kind" flag on the shared Formats owner. Header
 * fields, format columns, rows with their own columns and row IDs, parameters, values and address
 * lines follow in that order. Many attributes are read only from certain BSPFileFormatVersion
 * values onward. From version 32, parameter indexes are not read from XML but built by the
 * ParameterParser from calculation strings.
 */
using System;
namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    ///     Address Import FormatMap Reader
    /// </summary>
    public static class AddressImportFormatMapReader
    {
        /// <summary>
        ///     Adds the address import format data to the given format
        /// </summary>
        /// <param name="oFormats"></param>
        /// <param name="oFormat"></param>
        /// <param name="oFormatRoot"></param>
        /// <param name="paramParser"></param>
        /// <returns>True when the format data has been read</returns>
        public static bool AddFormatData(Formats oFormats, Format oFormat, System.Xml.XmlNode oFormatRoot, ParameterParser paramParser)
        {
            // A missing definition element counts as success, and the format is left unchanged.
            if (oFormatRoot == null)
            {
                return true;
            }

            // Overrides
            System.Xml.XmlNode xmlNode;
            // The ?? prefers the child element OverrideFormatType and falls back to the FormatType
            // attribute of the parent node, so one of the two must exist before InnerText is read.
            xmlNode = (System.Xml.XmlNode)oFormatRoot["OverrideFormatType"] ?? oFormatRoot.ParentNode.Attributes["FormatType"];
            // The text must be an integer, and it is cast straight to the enum, so "2" becomes
            // FormatType value 2 with no range check.
            oFormat.FormatType = (FormatType)Convert.ToInt32(xmlNode.InnerText);

            // Same override-or-parent lookup as for the format type, here for the separator kind.
            xmlNode = (System.Xml.XmlNode)oFormatRoot["OverrideFileSep"] ?? oFormatRoot.ParentNode.Attributes["FormatFileSep"];
            oFormat.FileSep = (FileType)Convert.ToInt32(xmlNode.InnerText);

            xmlNode = (System.Xml.XmlNode)oFormatRoot["OverrideFileExt"] ?? oFormatRoot.ParentNode.Attributes["FormatFileExt"];
            oFormat.FileExt = xmlNode.InnerText;

            // Only the user-delimited kind needs the OverrideFieldDelim element; for every other
            // kind FieldDelimiter is left as it was.
            if (oFormat.FileSep == FileType.UserDelimited)
                oFormat.FieldDelimiter = oFormatRoot["OverrideFieldDelim"].InnerText;

            // The flags are set on the shared Formats owner and never cleared here, so after
            // several definitions are read they record each separator kind used by any of them; a
            // kind not listed sets no flag.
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

            // Name is an attribute of the definition element, while the following fields are
            // required child elements.
            oFormat.FormatName = oFormatRoot.Attributes["Name"].InnerText;
            oFormat.TPName = oFormatRoot["TPName"].InnerText;
            oFormat.FormatIdentifierRow = Convert.ToInt32(oFormatRoot["FormatIdentifierRow"].InnerText);
            oFormat.FormatIdentifierCell = Convert.ToInt32(oFormatRoot["FormatIdentifierCell"].InnerText);
            oFormat.FormatIdentifierStr = oFormatRoot["FormatIdentifierStr"].InnerText;
            // Convert.ToBoolean on a string accepts only "True" or "False", ignoring case and
            // surrounding whitespace, so text such as "1" throws a FormatException.
            oFormat.FormatIdentifierExactMatch = Convert.ToBoolean(oFormatRoot["FormatIdentifierExactMatch"].InnerText);
            oFormat.IgnoreRow = Convert.ToInt32(oFormatRoot["IgnoreRow"].InnerText);
            oFormat.HeaderIncluded = Convert.ToBoolean(oFormatRoot["HeaderIncluded"].InnerText);

            // Format-level columns are read from the relative path Columns/Column; Title,
            // DataType, SubType, Size and ItemLevel are always required.
            foreach (System.Xml.XmlNode columnNode in oFormatRoot.SelectNodes("Columns/Column"))
            {
                Column newCol = oFormat.Columns.Add();
                newCol.Title = columnNode.Attributes["Title"].InnerText;
                newCol.DataType = Convert.ToInt32(columnNode.Attributes["DataType"].InnerText);
                newCol.SubType = Convert.ToInt32(columnNode.Attributes["SubType"].InnerText);
                newCol.Size = Convert.ToInt32(columnNode.Attributes["Size"].InnerText);
                newCol.ItemLevel = Convert.ToBoolean(columnNode.Attributes["ItemLevel"].InnerText);
                // The version is cast to int for comparison: IsAttribute is read from version 19,
                // and the attribute-related fields from version 21.
                if ((int)oFormats.BSPFileFormatVersion >= 19)
                {
                    newCol.IsAttribute = Convert.ToBoolean(columnNode.Attributes["IsAttribute"].InnerText);
                }
                if ((int)oFormats.BSPFileFormatVersion >= 21)
                {
                    newCol.HasAttributes = Convert.ToBoolean(columnNode.Attributes["HasAttributes"].InnerText);
                    newCol.AttributeName = columnNode.Attributes["AttributeName"].InnerText;
                    newCol.AttributeValue = columnNode.Attributes["AttributeValue"].InnerText;

                    // XPathQuery is the only optional column attribute; when it is absent, the
                    // column keeps its existing XPathQuery.
                    xmlNode = columnNode.Attributes["XPathQuery"];
                    if (xmlNode != null)
                        newCol.XPathQuery = xmlNode.InnerText;
                }
            }

            foreach (System.Xml.XmlNode rowNode in oFormatRoot.SelectNodes("Rows/Row"))
            {
                // Each row is itself a Columns collection, so the row's columns are added straight
                // to it.
                Columns newRow = oFormat.Rows.Add();
                newRow.Name = rowNode.Attributes["Name"].InnerText;
                newRow.RowType = (RowTypes)Convert.ToInt32(rowNode.Attributes["RowType"].InnerText);
                newRow.LoopID = Convert.ToInt32(rowNode.Attributes["LoopID"].InnerText);
                // DefaultLoopID keeps a copy of the LoopID read from the map, so the value as
                // loaded is still there if LoopID is changed later.
                newRow.DefaultLoopID = newRow.LoopID;
                newRow.ParentLoopID = Convert.ToInt32(rowNode.Attributes["ParentLoopID"].InnerText);
                // The loop ID tokens need version 13 or later, and ChildOf needs version 19 or
                // later.
                if ((int)oFormats.BSPFileFormatVersion >= 13)
                {
                    newRow.LoopIDToken = Convert.ToInt32(rowNode.Attributes["LoopIDToken"].InnerText);
                    newRow.ParentLoopIDToken = Convert.ToInt32(rowNode.Attributes["ParentLoopIDToken"].InnerText);
                }
                if ((int)oFormats.BSPFileFormatVersion >= 19)
                {
                    newRow.ChildOf = Convert.ToInt32(rowNode.Attributes["ChildOf"].InnerText);
                }

                // Row columns follow the same version rules as format-level columns but carry no
                // ItemLevel.
                foreach (System.Xml.XmlNode rowColumnNode in rowNode.SelectNodes("Columns/Column"))
                {
                    Column newCol = newRow.Add();
                    newCol.Title = rowColumnNode.Attributes["Title"].InnerText;
                    newCol.DataType = Convert.ToInt32(rowColumnNode.Attributes["DataType"].InnerText);
                    newCol.SubType = Convert.ToInt32(rowColumnNode.Attributes["SubType"].InnerText);
                    newCol.Size = Convert.ToInt32(rowColumnNode.Attributes["Size"].InnerText);
                    if ((int)oFormats.BSPFileFormatVersion >= 19)
                    {
                        newCol.IsAttribute = Convert.ToBoolean(rowColumnNode.Attributes["IsAttribute"].InnerText);
                    }
                    if ((int)oFormats.BSPFileFormatVersion >= 21)
                    {
                        newCol.HasAttributes = Convert.ToBoolean(rowColumnNode.Attributes["HasAttributes"].InnerText);
                        newCol.AttributeName = rowColumnNode.Attributes["AttributeName"].InnerText;
                        newCol.AttributeValue = rowColumnNode.Attributes["AttributeValue"].InnerText;

                        xmlNode = rowColumnNode.Attributes["XPathQuery"];
                        if (xmlNode != null)
                            newCol.XPathQuery = xmlNode.InnerText;
                    }
                }

                // Row IDs exist only in versions greater than 3; the list is sorted before
                // BuildRowIDString so the string is built from the sorted entries.
                if ((int)oFormats.BSPFileFormatVersion > 3)
                {
                    foreach (System.Xml.XmlNode rowIdNode in rowNode.SelectNodes("RowIDs/RowID"))
                    {
                        RowID newRowID = newRow.RowIDList.Add();
                        newRowID.Position = Convert.ToInt32(rowIdNode.Attributes["Position"].InnerText);
                        newRowID.Value = rowIdNode.Attributes["Value"].InnerText;
                    }
                    newRow.RowIDList.Sort();
                    newRow.BuildRowIDString();
                }
            }
            // Runs on the whole Formats owner after all rows of this format are added, so this
            // format's rows are part of the check.
            oFormats.FindRowsWithDuplicateRowIdentifiers();

            // Versions before 32 store the parameters explicitly; from 32 on no Parameter nodes
            // are read and the indexes for values and address lines come from the parser.
            if ((int)oFormats.BSPFileFormatVersion < 32)
            {
                foreach (System.Xml.XmlNode paramNode in oFormatRoot.SelectNodes("Parameters/Parameter"))
                {
                    Param newParam = oFormat.Params.Add();
                    newParam.StrValue = paramNode.Attributes["StrValue"].InnerText;
                    newParam.NumValue = Convert.ToDouble(paramNode.Attributes["NumValue"].InnerText);
                    // The XML attribute FunctionType fills ParamType, and the attribute ParamType
                    // fills ParamSubType.
                    newParam.ParamType = (ParameterTypes)Convert.ToInt32(paramNode.Attributes["FunctionType"].InnerText);
                    newParam.ParamSubType = Convert.ToInt32(paramNode.Attributes["ParamType"].InnerText);
                    // Before version 23 a parameter has numbered indexes, five from version 10 and
                    // three before that, with 4 and 5 set to -1; versions 23 to 31 store a single
                    // ParamIndexStr instead.
                    if ((int)oFormats.BSPFileFormatVersion < 23)
                    {
                        newParam.ParamIndex1 = Convert.ToInt32(paramNode.Attributes["ParamIndex1"].InnerText);
                        newParam.ParamIndex2 = Convert.ToInt32(paramNode.Attributes["ParamIndex2"].InnerText);
                        newParam.ParamIndex3 = Convert.ToInt32(paramNode.Attributes["ParamIndex3"].InnerText);
                        if ((int)oFormats.BSPFileFormatVersion >= 10)
                        {
                            newParam.ParamIndex4 = Convert.ToInt32(paramNode.Attributes["ParamIndex4"].InnerText);
                            newParam.ParamIndex5 = Convert.ToInt32(paramNode.Attributes["ParamIndex5"].InnerText);
                        }
                        else
                        {
                            newParam.ParamIndex4 = -1;
                            newParam.ParamIndex5 = -1;
                        }
                    } else
                    {
                        newParam.ParamIndexString = paramNode.Attributes["ParamIndexStr"].InnerText;
                    }
                }
            }

            // Each value's ParamIndex is read from XML before version 32; from 32 it is whatever
            // ConvertCalculationToParams returns for that value's CalcStr.
            foreach (System.Xml.XmlNode valueNode in oFormatRoot.SelectNodes("Values/Value"))
            {
                Value newValue = oFormat.Values.Add();
                newValue.CalcStr = valueNode.Attributes["CalcStr"].InnerText;
                newValue.ID = Convert.ToInt32(valueNode.Attributes["ID"].InnerText);
                if ((int)oFormats.BSPFileFormatVersion < 32)
                {
                    newValue.ParamIndex = Convert.ToInt32(valueNode.Attributes["ParamIndex"].InnerText);
                } else
                {
                    newValue.ParamIndex = paramParser.ConvertCalculationToParams(newValue.CalcStr);
                }
            }

            foreach (System.Xml.XmlNode addressNode in oFormatRoot.SelectNodes("Addresses/Address"))
            {
                Address newAddress = oFormat.Addresses.Add();
                newAddress.AddressType = addressNode.Attributes["AddressType"].InnerText;
                newAddress.ConvertLines = Convert.ToBoolean(addressNode.Attributes["ConvertLines"].InnerText);
                newAddress.UseMultiStore = Convert.ToBoolean(addressNode.Attributes["UseMultiStore"].InnerText);
                // iIndex counts the AddressParameter nodes from 1, so the third node fills
                // ADDR_LINE3; positions past seven give -1.
                int iIndex = 1;
                int paramIndex;
                int iAddressIndex;
                foreach (System.Xml.XmlNode addressParamNode in addressNode.SelectNodes("AddressParameters/AddressParameter"))
                {
                    paramIndex = Convert.ToInt32(addressParamNode.Attributes["ParamIndex"].InnerText);
                    switch (iIndex)
                    {
                        case 1:
                            iAddressIndex = Address.ADDR_LINE1;
                            break;
                        case 2:
                            iAddressIndex = Address.ADDR_LINE2;
                            break;
                        case 3:
                            iAddressIndex = Address.ADDR_LINE3;
                            break;
                        case 4:
                            iAddressIndex = Address.ADDR_LINE4;
                            break;
                        case 5:
                            iAddressIndex = Address.ADDR_LINE5;
                            break;
                        case 6:
                            iAddressIndex = Address.ADDR_LINE6;
                            break;
                        case 7:
                            iAddressIndex = Address.ADDR_LINE7;
                            break;
                        default:
                            iAddressIndex = -1;
                            break;
                    }
                    // At version 32 or later, this ColName text is also what the parser receives
                    // as the calculation string for the line's parameter index.
                    newAddress.ColName[iAddressIndex] = addressParamNode.Attributes["ColName"].InnerText;
                    if ((int)oFormats.BSPFileFormatVersion < 32)
                    {
                        newAddress.ParamIndex[iAddressIndex] = Convert.ToInt32(addressParamNode.Attributes["ParamIndex"].InnerText);
                    } else
                    {
                        newAddress.ParamIndex[iAddressIndex] = paramParser.ConvertCalculationToParams(newAddress.ColName[iAddressIndex]);
                    }
                    iIndex++;
                }
            }

            // Every path that finishes without an exception reports success.
            return true;
        }
    }
}
