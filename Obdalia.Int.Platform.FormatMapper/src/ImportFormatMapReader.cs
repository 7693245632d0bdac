/*
 * Fills one import format from its XML definition node, reading settings, child collections and
 * formulas in a fixed order, and records what it finds on the shared Formats container. Nearly
 * every branch depends on oFormats.BSPFileFormatVersion, which decides which elements must exist
 * and whether each parameter index is read as stored or rebuilt from its formula string through
 * paramParser.ConvertCalculationToParams. Type, separator and extension come from an override
 * element on the format node or else from attributes of its parent node. The container gains
 * separator flags, formula exceptions and partner formulas, and it is scanned for duplicate row
 * identifiers once this format is loaded. The version must therefore be set on oFormats before
 * this method is called.
 */
#region

using System;
using System.Xml;

#endregion

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Holds no state of its own; everything read is written into the Formats, Format and parser
    /// objects passed in.
    /// </summary>
    public static class ImportFormatMapReader
    {
        #region AddFormatData ******************************************************

        /// <summary>
        /// Returns true on every path that returns. A required element or attribute that is missing
        /// makes its indexer return null, so reading InnerText throws NullReferenceException. Bad
        /// numeric or boolean text throws from Convert. The casts to ImportFormat throw
        /// InvalidCastException unless oFormat is an ImportFormat.
        /// </summary>
        public static bool AddFormatData(Formats oFormats, Format oFormat, XmlNode oFormatRoot, ParameterParser paramParser)
        {
			// A null root returns true without touching oFormat, so the caller cannot tell a
			// skipped format from a loaded one by the result.
			if (oFormatRoot == null) { return true; }
			// The cast to XmlNode gives the override element (an XmlElement) and the parent's
			// attribute (an XmlAttribute) a common type so that ?? can choose between them. The
			// override wins when present; if both are absent this line throws.
			oFormat.FormatType = (FormatType)Convert.ToInt32(((XmlNode)oFormatRoot["OverrideFormatType"] ?? oFormatRoot.ParentNode.Attributes["FormatType"]).InnerText);

            // FileSep must be set before the delimiter check and the switch below, since both
            // branch on it.
            oFormat.FileSep = (FileType)Convert.ToInt32(((XmlNode)oFormatRoot["OverrideFileSep"] ?? oFormatRoot.ParentNode.Attributes["FormatFileSep"]).InnerText);
                    
            oFormat.FileExt = ((XmlNode)oFormatRoot["OverrideFileExt"] ?? oFormatRoot.ParentNode.Attributes["FormatFileExt"]).InnerText;

            // The field delimiter is read only for user-delimited files, where OverrideFieldDelim
            // is then required; other separators leave FieldDelimiter unchanged.
            if (oFormat.FileSep == FileType.UserDelimited) { oFormat.FieldDelimiter = oFormatRoot["OverrideFieldDelim"].InnerText; }

            // The flags are only ever set here, never cleared, so they record every separator kind
            // across all formats loaded into the same container. A FileType not listed sets no
            // flag.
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

            // The name is an attribute of the format node, while TPName and the identifier
            // settings below are child elements.
            oFormat.FormatName = oFormatRoot.Attributes["Name"].InnerText;
            oFormat.TPName = oFormatRoot["TPName"].InnerText;
            // BSPFormatID is optional; when present, text that is not a valid GUID makes the Guid
            // constructor throw FormatException.
            if (oFormatRoot.Attributes["BSPFormatID"] != null)
            {
                oFormat.BSPFormatID = new Guid(oFormatRoot.Attributes["BSPFormatID"].InnerText);
            }

            // Convert.ToBoolean on a string accepts only "True" or "False" in any case, so "1" in
            // these elements throws, unlike the RemoveItem check further down.
            oFormat.FormatIdentifierRow = Convert.ToInt32(oFormatRoot["FormatIdentifierRow"].InnerText);
            oFormat.FormatIdentifierCell = Convert.ToInt32(oFormatRoot["FormatIdentifierCell"].InnerText);
            oFormat.FormatIdentifierStr = oFormatRoot["FormatIdentifierStr"].InnerText;
            oFormat.FormatIdentifierExactMatch = Convert.ToBoolean(oFormatRoot["FormatIdentifierExactMatch"].InnerText);

            // Split-file settings exist from version 7; older files get explicit false and zeros
            // so that earlier values on oFormat are not kept.
            if ((int)oFormats.BSPFileFormatVersion >= 7)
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

            oFormat.HeaderIncluded = Convert.ToBoolean(oFormatRoot["HeaderIncluded"].InnerText);
            oFormat.HeaderMustBeInOrder = Convert.ToBoolean(oFormatRoot["HeaderMustBeInOrder"].InnerText);

            // From version 33 the company and transaction-type formulas are stored and parsed into
            // parameter indices; for older versions these four properties are left as they were.
            if ((int)oFormats.BSPFileFormatVersion >= 33)
            {
                ((ImportFormat)oFormat).CompanyIDColStr = oFormatRoot["CompanyIDColStr"].InnerText;
                ((ImportFormat)oFormat).CompanyIDParamIndex = paramParser.ConvertCalculationToParams(((ImportFormat)oFormat).CompanyIDColStr);

                ((ImportFormat)oFormat).TransTypeIDStr = oFormatRoot["TransTypeIDStr"].InnerText;
                ((ImportFormat)oFormat).TransTypeIDParamIndex = paramParser.ConvertCalculationToParams(((ImportFormat)oFormat).TransTypeIDStr);
            }
            // IgnoreRow, DocIDCol, AuxFormatOnly and the account column are required in every
            // version.
            oFormat.IgnoreRow = Convert.ToInt32(oFormatRoot["IgnoreRow"].InnerText);

            oFormat.DocIDCol = Convert.ToInt32(oFormatRoot["DocIDCol"].InnerText);
            oFormat.AuxFormatOnly = Convert.ToBoolean(oFormatRoot["AuxFormatOnly"].InnerText);

            ((ImportFormat)oFormat).AccountIDCol = Convert.ToInt32(oFormatRoot["AccountIDCol"].InnerText);
            ((ImportFormat)oFormat).AccountIDColStr = oFormatRoot["AccountIDColStr"].InnerText;

            // From version 32 these elements are optional and each is applied only when present;
            // absent ones keep their existing values. The element RowID sets RowIDCol and StoreID
            // sets StoreIDCol.
            if ((int)oFormats.BSPFileFormatVersion >= 32)
            {
                XmlNode node;
                if ((node = oFormatRoot["DocIDRow"]) != null) { oFormat.DocIDRow = Convert.ToInt32(node.InnerText); }
                if ((node = oFormatRoot["DocIDToken"]) != null) { oFormat.DocIDToken = Convert.ToInt32(node.InnerText); }
                if ((node = oFormatRoot["RowID"]) != null) { oFormat.RowIDCol = Convert.ToInt32(node.InnerText); }
                if ((node = oFormatRoot["RowIDRow"]) != null) { oFormat.RowIDRow = Convert.ToInt32(node.InnerText); }
                if ((node = oFormatRoot["RowIDToken"]) != null) { oFormat.RowIDToken = Convert.ToInt32(node.InnerText); }
                if ((node = oFormatRoot["StoreID"]) != null) { oFormat.StoreIDCol = Convert.ToInt32(node.InnerText); }
                if ((node = oFormatRoot["StoreIDRow"]) != null) { oFormat.StoreIDRow = Convert.ToInt32(node.InnerText); }
                if ((node = oFormatRoot["EnableDuplicateRowIdentifiers"]) != null) { oFormat.EnableDuplicateRowIdentifiers = Convert.ToBoolean(node.InnerText); }
                // This flag is the only thing that enables FixInvalidChildOfProperties at the end,
                // and it can only be read for version 32 or later.
                if ((node = oFormatRoot["UseUpdatedLoopKeyLogic"]) != null) { oFormat.UseUpdatedLoopKeyLogic = Convert.ToBoolean(node.InnerText); }
            }

            // Same pattern as the other parameter indices below. For example, a version 31 file
            // supplies the index directly in AccountIDParamIndex, while a version 32 file has that
            // element ignored and the index rebuilt by parsing AccountIDColStr.
            if ((int)oFormats.BSPFileFormatVersion < 32)
            {
                ((ImportFormat)oFormat).AccountIDParamIndex = Convert.ToInt32(oFormatRoot["AccountIDParamIndex"].InnerText);
            }
            else
            {
                ((ImportFormat)oFormat).AccountIDParamIndex = paramParser.ConvertCalculationToParams(((ImportFormat)oFormat).AccountIDColStr);
            }

            oFormat.ItemIDCol = Convert.ToInt32(oFormatRoot["ItemIDCol"].InnerText);
            oFormat.ItemIDRow = Convert.ToInt32(oFormatRoot["ItemIDRow"].InnerText);

            if ((int)oFormats.BSPFileFormatVersion < 32)
            {
                oFormat.ItemIDParamIndex = Convert.ToInt32(oFormatRoot["ItemIDParamIndex"].InnerText);
            }
            else
            {
                // The ItemIDColStr formula is parsed straight from the XML and is not stored on
                // the format.
                oFormat.ItemIDParamIndex = paramParser.ConvertCalculationToParams(oFormatRoot["ItemIDColStr"].InnerText);
            }

            // Sequential and the item-count settings are read from version 3 on; version 1 or 2
            // files leave them unchanged.
            if ((int)oFormats.BSPFileFormatVersion > 2)
            {
                oFormat.Sequential = Convert.ToBoolean(oFormatRoot["Sequential"].InnerText);
                oFormat.ItemCountRow = Convert.ToInt32(oFormatRoot["ItemCountRow"].InnerText);
                oFormat.ItemCountPosition = Convert.ToInt32(oFormatRoot["ItemCountPosition"].InnerText);
            }

            // The terms column names are stored as read. From version 32 they also serve as the
            // formulas parsed into the terms parameter indices below.
            oFormat.Terms.ColName[Term.TERMS_DESCRIPTION] = oFormatRoot["TermsDescriptionColName"].InnerText;
            oFormat.Terms.ColName[Term.TERMS_START_DATE] = oFormatRoot["TermsStartDateColName"].InnerText;

            if ((int)oFormats.BSPFileFormatVersion < 32)
            {
                oFormat.Terms.ParamIndex[Term.TERMS_DESCRIPTION] = Convert.ToInt32(oFormatRoot["TermsDescriptionParamIndex"].InnerText);
                oFormat.Terms.ParamIndex[Term.TERMS_START_DATE] = Convert.ToInt32(oFormatRoot["TermsStartDateParamIndex"].InnerText);
            }
            else
            {
                oFormat.Terms.ParamIndex[Term.TERMS_DESCRIPTION] = paramParser.ConvertCalculationToParams(oFormat.Terms.ColName[Term.TERMS_DESCRIPTION]);
                oFormat.Terms.ParamIndex[Term.TERMS_START_DATE] = paramParser.ConvertCalculationToParams(oFormat.Terms.ColName[Term.TERMS_START_DATE]);
            }

            ((ImportFormat)oFormat).UserChargeAmountCalcStr = oFormatRoot["UserChargeAmountCalcStr"].InnerText;

            if ((int)oFormats.BSPFileFormatVersion < 32)
            {
                ((ImportFormat) oFormat).UserChargeAmountParam = Convert.ToInt32(oFormatRoot["UserChargeAmountParam"].InnerText);
            }
            else
            {
                ((ImportFormat) oFormat).UserChargeAmountParam = paramParser.ConvertCalculationToParams(((ImportFormat) oFormat).UserChargeAmountCalcStr);
            }

            // SelectNodes uses paths relative to the format node; when a section is absent the
            // loop simply does not run.
            foreach (XmlNode node in oFormatRoot.SelectNodes("Docs/Doc"))
            {
                oFormat.Docs.Add(node.Attributes["Name"].InnerText);
            }

            foreach (XmlNode node in oFormatRoot.SelectNodes("Addresses/Address"))
            {
                // Each address is added to the collection first and then filled, so a throw
                // partway through leaves a partly filled entry in Addresses.
                var oAddress = oFormat.Addresses.Add();
                oAddress.AddressType = node.Attributes["AddressType"].InnerText;
                oAddress.ConvertLines = Convert.ToBoolean(node.Attributes["ConvertLines"].InnerText);
                oAddress.UseMultiStore = Convert.ToBoolean(node.Attributes["UseMultiStore"].InnerText);

                // Address parameters are matched by their Index attribute, so their order in the
                // XML does not matter. An index with no matching element leaves that slot
                // unchanged, and indices at or above ADDR_PARAM_COUNT are never read.
                for (var parameterIndex = 0; parameterIndex < Address.ADDR_PARAM_COUNT; parameterIndex++)
                {
                    // For parameterIndex 2 the query becomes
                    // AddressParameters/AddressParameter[@Index='2'].
                    var addressParam = node.SelectSingleNode($"{"AddressParameters/AddressParameter"}[@Index='{parameterIndex}']");
                    if (addressParam != null)
                    {
                        oAddress.ColName[parameterIndex] = addressParam.Attributes["ColName"].InnerText;
                        if ((int)oFormats.BSPFileFormatVersion < 32)
                        {
                            oAddress.ParamIndex[parameterIndex] = Convert.ToInt32(addressParam.Attributes["ParamIndex"].InnerText);
                        }
                        else
                        {
                            oAddress.ParamIndex[parameterIndex] = paramParser.ConvertCalculationToParams(oAddress.ColName[parameterIndex]);
                        }
                    }
                }
            }

            // Format-level columns: Title, DataType, SubType, Size and ItemLevel are required in
            // every version, and later attributes are gated by version.
            foreach (XmlNode node in oFormatRoot.SelectNodes("Columns/Column"))
            {
                XmlAttribute attribute;
                var oColumn = oFormat.Columns.Add();
                oColumn.Title = node.Attributes["Title"].InnerText;
                oColumn.DataType = Convert.ToInt32(node.Attributes["DataType"].InnerText);
                oColumn.SubType = Convert.ToInt32(node.Attributes["SubType"].InnerText);
                oColumn.Size = Convert.ToInt32(node.Attributes["Size"].InnerText);
                oColumn.ItemLevel = Convert.ToBoolean(node.Attributes["ItemLevel"].InnerText);

                if ((int)oFormats.BSPFileFormatVersion >= 19)
                {
                    oColumn.IsAttribute = Convert.ToBoolean(node.Attributes["IsAttribute"].InnerText);
                }

                if ((int)oFormats.BSPFileFormatVersion >= 21)
                {
                    oColumn.HasAttributes = Convert.ToBoolean(node.Attributes["HasAttributes"].InnerText);
                    oColumn.AttributeName = node.Attributes["AttributeName"].InnerText;
                    oColumn.AttributeValue = node.Attributes["AttributeValue"].InnerText;

                    // XPathQuery is optional even from version 21.
                    if ((attribute = node.Attributes["XPathQuery"]) != null)
                    {
                        oColumn.XPathQuery = attribute.InnerText;
                    }
                }

                // From version 32 LoopIdToken and LoopKey are optional attributes. Before that
                // they are derived: an item-level column gets LoopIdTokens.Item, a header column
                // gets LoopIdTokens.Header, and LoopKey is false.
                if ((int)oFormats.BSPFileFormatVersion >= 32)
                {
                    if ((attribute = node.Attributes["LoopIDToken"]) != null)
                    {
                        oColumn.LoopIdToken = (LoopIdTokens)Convert.ToInt32(attribute.InnerText);
                    }
                    if ((attribute = node.Attributes["LoopKey"]) != null)
                    {
                        oColumn.LoopKey = Convert.ToBoolean(attribute.InnerText);
                    }
                }
                else
                {
                    oColumn.LoopIdToken = oColumn.ItemLevel ? LoopIdTokens.Item : LoopIdTokens.Header;
                    oColumn.LoopKey = false;
                }
            }
            
            foreach (XmlNode node in oFormatRoot.SelectNodes("Rows/Row"))
            {
                XmlAttribute attribute;
                var oRow = oFormat.Rows.Add();
                oRow.Name = node.Attributes["Name"].InnerText;
                oRow.RowType = (RowTypes)Convert.ToInt32(node.Attributes["RowType"].InnerText);
                oRow.LoopID = Convert.ToInt32(node.Attributes["LoopID"].InnerText);
                // DefaultLoopID keeps the loop ID as loaded from the XML.
                oRow.DefaultLoopID = oRow.LoopID;
                oRow.ParentLoopID = Convert.ToInt32(node.Attributes["ParentLoopID"].InnerText);
                // The loop ID tokens exist from version 13 and ChildOf from version 19; older rows
                // keep the defaults of the new row.
                if ((int)oFormats.BSPFileFormatVersion >= 13)
                {
                    oRow.LoopIDToken = Convert.ToInt32(node.Attributes["LoopIDToken"].InnerText);
                    oRow.ParentLoopIDToken = Convert.ToInt32(node.Attributes["ParentLoopIDToken"].InnerText);
                }

                if ((int)oFormats.BSPFileFormatVersion >= 19)
                {
                    oRow.ChildOf = Convert.ToInt32(node.Attributes["ChildOf"].InnerText);
                }

                // Row columns repeat the format-level column rules, except that ItemLevel is not
                // read from the XML here.
                foreach (XmlNode node2 in node.SelectNodes("Columns/Column"))
                {
                    var oColumn = oRow.Add();
                    oColumn.Title = node2.Attributes["Title"].InnerText;
                    oColumn.DataType = Convert.ToInt32(node2.Attributes["DataType"].InnerText);
                    oColumn.SubType = Convert.ToInt32(node2.Attributes["SubType"].InnerText);
                    oColumn.Size = Convert.ToInt32(node2.Attributes["Size"].InnerText);

                    if ((int)oFormats.BSPFileFormatVersion >= 19)
                    {
                        oColumn.IsAttribute = Convert.ToBoolean(node2.Attributes["IsAttribute"].InnerText);
                    }

                    if ((int)oFormats.BSPFileFormatVersion >= 21)
                    {
                        oColumn.HasAttributes = Convert.ToBoolean(node2.Attributes["HasAttributes"].InnerText);
                        oColumn.AttributeName = node2.Attributes["AttributeName"].InnerText;
                        oColumn.AttributeValue = node2.Attributes["AttributeValue"].InnerText;

                        if ((attribute = node2.Attributes["XPathQuery"]) != null)
                        {
                            oColumn.XPathQuery = attribute.InnerText;
                        }
                    }

                    if ((int)oFormats.BSPFileFormatVersion >= 32)
                    {
                        if ((attribute = node2.Attributes["LoopIDToken"]) != null)
                        {
                            oColumn.LoopIdToken = (LoopIdTokens)Convert.ToInt32(attribute.InnerText);
                        }

                        if ((attribute = node2.Attributes["LoopKey"]) != null)
                        {
                            oColumn.LoopKey = Convert.ToBoolean(attribute.InnerText);
                        }
                    }
                    else
                    {
                        oColumn.LoopIdToken = oColumn.ItemLevel ? LoopIdTokens.Item : LoopIdTokens.Header;
                        oColumn.LoopKey = false;
                    }
                }

                // Row identifiers are read from version 4 on. BuildRowIDString is called after
                // Sort, so it works from the sorted list.
                if ((int)oFormats.BSPFileFormatVersion > 3)
                {
                    foreach (XmlNode node3 in node.SelectNodes("RowIDs/RowID"))
                    {
                        var value = oRow.RowIDList.Add();
                        value.Position = Convert.ToInt32(node3.Attributes["Position"].InnerText);
                        value.Value = node3.Attributes["Value"].InnerText;
                    }

                    oRow.RowIDList.Sort();
                    oRow.BuildRowIDString();
                }
            }

            // Explicit parameter lists exist only before version 32; from 32 the parameters come
            // from the ConvertCalculationToParams calls, and any Parameters section is ignored.
            // The FunctionType attribute feeds ParamType and the ParamType attribute feeds
            // ParamSubType.
            if ((int)oFormats.BSPFileFormatVersion < 32)
            {
                foreach (XmlNode node in oFormatRoot.SelectNodes("Parameters/Parameter"))
                {
                    var oParam = oFormat.Params.Add();
                    oParam.StrValue = node.Attributes["StrValue"].InnerText;
                    oParam.NumValue = Convert.ToDouble(node.Attributes["NumValue"].InnerText);
                    oParam.ParamType = (ParameterTypes)Convert.ToInt32(node.Attributes["FunctionType"].InnerText);
                    oParam.ParamSubType = Convert.ToInt32(node.Attributes["ParamType"].InnerText);

                    // Before version 23 each parameter carries numbered indices, with indices 4
                    // and 5 present from version 10 and otherwise set to -1; versions 23 to 31
                    // store the indices as one string in ParamIndexStr.
                    if ((int)oFormats.BSPFileFormatVersion < 23)
                    {
                        oParam.ParamIndex1 = Convert.ToInt32(node.Attributes["ParamIndex1"].InnerText);
                        oParam.ParamIndex2 = Convert.ToInt32(node.Attributes["ParamIndex2"].InnerText);
                        oParam.ParamIndex3 = Convert.ToInt32(node.Attributes["ParamIndex3"].InnerText);

                        if ((int)oFormats.BSPFileFormatVersion >= 10)
                        {
                            oParam.ParamIndex4 = Convert.ToInt32(node.Attributes["ParamIndex4"].InnerText);
                            oParam.ParamIndex5 = Convert.ToInt32(node.Attributes["ParamIndex5"].InnerText);
                        }
                        else
                        {
                            oParam.ParamIndex4 = -1;
                            oParam.ParamIndex5 = -1;
                        }
                    }
                    else
                    {
                        oParam.ParamIndexString = node.Attributes["ParamIndexStr"].InnerText;
                    }
                }
            }

            foreach (XmlNode node in oFormatRoot.SelectNodes("Values/Value"))
            {
                var oParam = oFormat.Values.Add();
                oParam.CalcStr = node.Attributes["CalcStr"].InnerText;
                oParam.ID = Convert.ToInt32(node.Attributes["ID"].InnerText);
                if ((int)oFormats.BSPFileFormatVersion < 32)
                {
                    oParam.ParamIndex = Convert.ToInt32(node.Attributes["ParamIndex"].InnerText);
                }
                else
                {
                    // This is the only parse failure that is caught. The exception is tagged with
                    // its formula and an empty Global entry and collected on oFormats, so loading
                    // goes on. continue skips AddPartnerFormulas, but the value entry already
                    // added stays in Values without a parsed index.
                    try
                    {
                        oParam.ParamIndex = paramParser.ConvertCalculationToParams(oParam.CalcStr);
                    }
                    catch (Exception e)
                    {
                        e.Data.Add("Formula", oParam.CalcStr);
                        e.Data.Add("Global", "");
                        oFormats.FormulaExceptions.Add(e);
                        continue;
                    }
                }

                // Reached for every value before version 32 and for each value that parsed from
                // version 32.
                oFormats.AddPartnerFormulas(paramParser, node, oParam);
            }

            foreach (XmlNode node in oFormatRoot.SelectNodes("ConvertItems/ConvertItem"))
            {
                var oConvertItem = ((ImportFormat)oFormat).ConvertItems.Add();
                oConvertItem.ID = Convert.ToInt32(node.Attributes["ID"].InnerText);
                oConvertItem.CalcStr = node.Attributes["CalcStr"].InnerText;
                if ((int)oFormats.BSPFileFormatVersion < 32)
                {
                    oConvertItem.ParamIndex = Convert.ToInt32(node.Attributes["ParamIndex"].InnerText);
                }
                else
                {
                    oConvertItem.ParamIndex = paramParser.ConvertCalculationToParams(oConvertItem.CalcStr);
                }

                // From version 18 SubLoopIndex defaults to -1. An empty attribute keeps -1, "3"
                // gives 3, and a missing attribute or non-numeric text is caught and also gives
                // -1.
                if ((int)oFormats.BSPFileFormatVersion >= 18)
                {
                    try
                    {
                        oConvertItem.SubLoopIndex = -1;
                        if (node.Attributes["SubLoop"].InnerText != string.Empty)
                        {
                            oConvertItem.SubLoopIndex = Convert.ToInt32(node.Attributes["SubLoop"].InnerText);
                        }
                    }
                    catch
                    {
                        oConvertItem.SubLoopIndex = -1;
                    }
                }

                // Version 1 files have no ItemLevel or AddResult attributes, and both default to
                // true.
                if ((int)oFormats.BSPFileFormatVersion > 1)
                {
                    oConvertItem.ItemLevel = Convert.ToBoolean(node.Attributes["ItemLevel"].InnerText);
                    oConvertItem.AddResult = Convert.ToBoolean(node.Attributes["AddResult"].InnerText);
                }
                else
                {
                    oConvertItem.ItemLevel = true;
                    oConvertItem.AddResult = true;
                }

                // Only the exact text "1" sets RemoveItem; "True" or "0" both give false.
                oConvertItem.RemoveItem = node.Attributes["RemoveItem"].InnerText == "1";

                // Each convert item has two conditions, each made of two formula strings and a
                // numeric condition code; the strings are always stored, and the indices are taken
                // as stored or parsed by version below.
                oConvertItem.Cond1.CalcStr1 = node.Attributes["Cond1CalcStr1"].InnerText;
                oConvertItem.Cond1.CalcStr2 = node.Attributes["Cond1CalcStr2"].InnerText;
                oConvertItem.Cond1.Condition = Convert.ToInt32(node.Attributes["Cond1Condition"].InnerText);
                oConvertItem.Cond2.CalcStr1 = node.Attributes["Cond2CalcStr1"].InnerText;
                oConvertItem.Cond2.CalcStr2 = node.Attributes["Cond2CalcStr2"].InnerText;
                oConvertItem.Cond2.Condition = Convert.ToInt32(node.Attributes["Cond2Condition"].InnerText);

                if ((int)oFormats.BSPFileFormatVersion < 32)
                {
                    oConvertItem.Cond1.ParamIndex1 = Convert.ToInt32(node.Attributes["Cond1ParamIndex1"].InnerText);
                    oConvertItem.Cond1.ParamIndex2 = Convert.ToInt32(node.Attributes["Cond1ParamIndex2"].InnerText);
                    oConvertItem.Cond2.ParamIndex1 = Convert.ToInt32(node.Attributes["Cond2ParamIndex1"].InnerText);
                    oConvertItem.Cond2.ParamIndex2 = Convert.ToInt32(node.Attributes["Cond2ParamIndex2"].InnerText);
                }
                else
                {
                    oConvertItem.Cond1.ParamIndex1 = paramParser.ConvertCalculationToParams(oConvertItem.Cond1.CalcStr1);
                    oConvertItem.Cond1.ParamIndex2 = paramParser.ConvertCalculationToParams(oConvertItem.Cond1.CalcStr2);
                    oConvertItem.Cond2.ParamIndex1 = paramParser.ConvertCalculationToParams(oConvertItem.Cond2.CalcStr1);
                    oConvertItem.Cond2.ParamIndex2 = paramParser.ConvertCalculationToParams(oConvertItem.Cond2.CalcStr2);
                }

                // LoopIDToken is optional in every version and defaults to -1 when absent.
                oConvertItem.LoopIDToken = -1;
                if (node.Attributes["LoopIDToken"] != null)
                {
                    oConvertItem.LoopIDToken = Convert.ToInt32(node.Attributes["LoopIDToken"].InnerText);
                }
            }

            // Alternative documents keep both the index and the name of the target format and use
            // the same two-condition layout as convert items.
            foreach (XmlNode node in oFormatRoot.SelectNodes("AltDocs/AltDoc"))
            {
                var oAltDoc = ((ImportFormat)oFormat).AltDocs.Add();
                oAltDoc.FormatIndex = Convert.ToInt32(node.Attributes["FormatIndex"].InnerText);
                oAltDoc.FormatName = node.Attributes["FormatName"].InnerText;

                oAltDoc.Cond1.CalcStr1 = node.Attributes["Cond1CalcStr1"].InnerText;
                oAltDoc.Cond1.CalcStr2 = node.Attributes["Cond1CalcStr2"].InnerText;
                oAltDoc.Cond1.Condition = Convert.ToInt32(node.Attributes["Cond1Condition"].InnerText);
                oAltDoc.Cond2.CalcStr1 = node.Attributes["Cond2CalcStr1"].InnerText;
                oAltDoc.Cond2.CalcStr2 = node.Attributes["Cond2CalcStr2"].InnerText;
                oAltDoc.Cond2.Condition = Convert.ToInt32(node.Attributes["Cond2Condition"].InnerText);
                if ((int)oFormats.BSPFileFormatVersion < 32)
                {
                    oAltDoc.Cond1.ParamIndex1 = Convert.ToInt32(node.Attributes["Cond1ParamIndex1"].InnerText);
                    oAltDoc.Cond1.ParamIndex2 = Convert.ToInt32(node.Attributes["Cond1ParamIndex2"].InnerText);
                    oAltDoc.Cond2.ParamIndex1 = Convert.ToInt32(node.Attributes["Cond2ParamIndex1"].InnerText);
                    oAltDoc.Cond2.ParamIndex2 = Convert.ToInt32(node.Attributes["Cond2ParamIndex2"].InnerText);
                }
                else
                {
                    oAltDoc.Cond1.ParamIndex1 = paramParser.ConvertCalculationToParams(oAltDoc.Cond1.CalcStr1);
                    oAltDoc.Cond1.ParamIndex2 = paramParser.ConvertCalculationToParams(oAltDoc.Cond1.CalcStr2);
                    oAltDoc.Cond2.ParamIndex1 = paramParser.ConvertCalculationToParams(oAltDoc.Cond2.CalcStr1);
                    oAltDoc.Cond2.ParamIndex2 = paramParser.ConvertCalculationToParams(oAltDoc.Cond2.CalcStr2);
                }
            }

            foreach (XmlNode node in oFormatRoot.SelectNodes("FieldConversions/FieldConversion"))
            {
                // Field conversions only update entries already present in FieldConversions,
                // matched by title. A title that is not found returns -1 and is skipped, so no
                // entries are created here.
                var fieldConversionIndex = oFormat.FieldConversions.FindIndexByTitle(node.Attributes["Title"].InnerText);
                if (fieldConversionIndex != -1)
                {
                    oFormat.FieldConversions.FieldConversion[fieldConversionIndex].CalcStr = node.Attributes["CalcStr"].InnerText;
                    if ((int)oFormats.BSPFileFormatVersion < 32)
                    {
                        oFormat.FieldConversions.FieldConversion[fieldConversionIndex].ParamIndex = Convert.ToInt32(node.Attributes["ParamIndex"].InnerText);
                    }
                    else
                    {
                        oFormat.FieldConversions.FieldConversion[fieldConversionIndex].ParamIndex = paramParser.ConvertCalculationToParams(oFormat.FieldConversions.FieldConversion[fieldConversionIndex].CalcStr);
                    }
                }
            }

            // Runs only after all rows are loaded, since it works on their ChildOf values.
            if (oFormat.UseUpdatedLoopKeyLogic)
            {
                oFormat.FixInvalidChildOfProperties();
            }

            // This is called on the whole container rather than on this format, so the scan runs
            // again each time a format is loaded.
            oFormats.FindRowsWithDuplicateRowIdentifiers();

            return true;
        }
        #endregion
    }
}
