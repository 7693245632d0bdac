/*
 * Reads an item import format definition from XML into Format objects, maps an input file through
 * the matching format, and emits the resulting item records as XML.
 * ItemImportFormatMapReader.AddFormatData fills one Format's file settings, columns, rows,
 * parameters and values, and reads each version-dependent attribute only when the owning Formats'
 * BSPFileFormatVersion is high enough. ItemImportFormats calls it from AddSpecificFormatData. At
 * run time, ReadFile loads the file using the first format's separator settings, picks the
 * matching format and maps it, after which GetItemValue reads calculated values;
 * ParseFrameworkData instead maps every format and writes each transaction that has data. Address
 * converts between free-form address lines and named fields, Addresses keeps a list of them with
 * display names, and FieldConversions is a title-searchable list of FieldConversion entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Obdalia.Int.Platform.FormatMapper
{
	// ItemImportFormatMapReader
	public static class ItemImportFormatMapReader
	{
		/// <summary>
		/// Copies one format definition from oFormatRoot into oFormat and sets the file-kind flag
		/// on oFormats. A null root returns true and changes nothing. Otherwise the method returns
		/// true only after every step succeeds. A required element or attribute that is missing
		/// throws a null reference error on InnerText, and text that will not convert makes Convert
		/// throw; neither is caught here, so the caller sees the raw exception. Attributes are
		/// gated by version, so with version 20, for example, columns read IsAttribute but not
		/// HasAttributes, AttributeName, AttributeValue or XPathQuery.
		/// </summary>
		public static bool AddFormatData(Formats oFormats, Format oFormat, XmlNode oFormatRoot, ParameterParser paramParser)
		{
			// The version is read once so that every gate below tests the same value for the whole
			// format.
			int BSPFileFormatVersion = (int)oFormats.BSPFileFormatVersion;
			if (oFormatRoot == null)
				return true;

			bool result = false;
			XmlAttribute xaXPathQuery;
			Column oColumn;
			Columns oOverrideColumns;
			Param oParam;
			Value oValue;
			// Each of the three file settings prefers an Override element under the format node
			// and falls back to the matching attribute on the parent node, so one format can
			// differ from the shared defaults of its group.
			XmlNode oNode = oFormatRoot["OverrideFormatType"];
			if (oNode == null)
				oNode = oFormatRoot.ParentNode.Attributes["FormatType"];
			oFormat.FormatType = (FormatType)Convert.ToInt32(oNode.InnerText);
			oNode = oFormatRoot["OverrideFileSep"];
			if (oNode == null)
				oNode = oFormatRoot.ParentNode.Attributes["FormatFileSep"];
			oFormat.FileSep = (FileType)Convert.ToInt32(oNode.InnerText);
			oNode = oFormatRoot["OverrideFileExt"];
			if (oNode == null)
				oNode = oFormatRoot.ParentNode.Attributes["FormatFileExt"];
			oFormat.FileExt = oNode.InnerText;
			// The delimiter element is read only for user-delimited files, and in that case it
			// must be present.
			if (oFormat.FileSep == FileType.UserDelimited)
				oFormat.FieldDelimiter = oFormatRoot["OverrideFieldDelim"].InnerText;
			// These flags accumulate on the shared Formats across every format added. Nothing here
			// clears them, and a FileSep value outside these cases sets no flag.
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
			oFormat.FormatName = oFormatRoot.Attributes["Name"].InnerText;
			oFormat.TPName = oFormatRoot["TPName"].InnerText;
			// The identifier row, cell and string (matched exactly or not) are stored for the
			// format matching that FindFormat performs when a file is read.
			oFormat.FormatIdentifierRow = Convert.ToInt32(oFormatRoot["FormatIdentifierRow"].InnerText);
			oFormat.FormatIdentifierCell = Convert.ToInt32(oFormatRoot["FormatIdentifierCell"].InnerText);
			oFormat.FormatIdentifierStr = oFormatRoot["FormatIdentifierStr"].InnerText;
			oFormat.FormatIdentifierExactMatch = Convert.ToBoolean(oFormatRoot["FormatIdentifierExactMatch"].InnerText);
			oFormat.IgnoreRow = Convert.ToInt32(oFormatRoot["IgnoreRow"].InnerText);
			oFormat.HeaderIncluded = Convert.ToBoolean(oFormatRoot["HeaderIncluded"].InnerText);
			XmlNodeList oNodes = oFormatRoot.SelectNodes("Columns/Column");
			foreach (XmlNode oColumnNode in oNodes)
			{
				// Columns.Add creates and appends the column, so each Column node yields exactly
				// one column, kept in document order.
				oColumn = oFormat.Columns.Add();
				oColumn.Title = oColumnNode.Attributes["Title"].InnerText;
				oColumn.DataType = Convert.ToInt32(oColumnNode.Attributes["DataType"].InnerText);
				oColumn.SubType = Convert.ToInt32(oColumnNode.Attributes["SubType"].InnerText);
				oColumn.Size = Convert.ToInt32(oColumnNode.Attributes["Size"].InnerText);
				oColumn.ItemLevel = Convert.ToBoolean(oColumnNode.Attributes["ItemLevel"].InnerText);
				if (BSPFileFormatVersion >= 19)
					oColumn.IsAttribute = Convert.ToBoolean(oColumnNode.Attributes["IsAttribute"].InnerText);
				if (BSPFileFormatVersion >= 21)
				{
					oColumn.HasAttributes = Convert.ToBoolean(oColumnNode.Attributes["HasAttributes"].InnerText);
					oColumn.AttributeName = oColumnNode.Attributes["AttributeName"].InnerText;
					oColumn.AttributeValue = oColumnNode.Attributes["AttributeValue"].InnerText;
					// XPathQuery is optional even at version 21 and above; when it is absent the
					// column's XPathQuery is left untouched.
					xaXPathQuery = oColumnNode.Attributes["XPathQuery"];
					if (xaXPathQuery != null)
						oColumn.XPathQuery = xaXPathQuery.InnerText;
				}
			}
			oNodes = oFormatRoot.SelectNodes("Rows/Row");
			foreach (XmlNode oRowNode in oNodes)
			{
				// Each Row node becomes its own Columns set with a name, a row type and loop
				// links. DefaultLoopID keeps the loop id as read, so it is still available if
				// LoopID is later changed.
				oOverrideColumns = oFormat.Rows.Add();
				oOverrideColumns.Name = oRowNode.Attributes["Name"].InnerText;
				oOverrideColumns.RowType = (RowTypes)Convert.ToInt32(oRowNode.Attributes["RowType"].InnerText);
				oOverrideColumns.LoopID = Convert.ToInt32(oRowNode.Attributes["LoopID"].InnerText);
				oOverrideColumns.DefaultLoopID = oOverrideColumns.LoopID;
				oOverrideColumns.ParentLoopID = Convert.ToInt32(oRowNode.Attributes["ParentLoopID"].InnerText);
				if (BSPFileFormatVersion >= 13)
				{
					oOverrideColumns.LoopIDToken = Convert.ToInt32(oRowNode.Attributes["LoopIDToken"].InnerText);
					oOverrideColumns.ParentLoopIDToken = Convert.ToInt32(oRowNode.Attributes["ParentLoopIDToken"].InnerText);
				}
				if (BSPFileFormatVersion >= 19)
					oOverrideColumns.ChildOf = Convert.ToInt32(oRowNode.Attributes["ChildOf"].InnerText);
				// Row-level columns are read like the format-level ones, except that ItemLevel is
				// not read here.
				XmlNodeList oColumnsNodes = oRowNode.SelectNodes("Columns/Column");
				foreach (XmlNode oColumnsNode in oColumnsNodes)
				{
					oColumn = oOverrideColumns.Add();
					oColumn.Title = oColumnsNode.Attributes["Title"].InnerText;
					oColumn.DataType = Convert.ToInt32(oColumnsNode.Attributes["DataType"].InnerText);
					oColumn.SubType = Convert.ToInt32(oColumnsNode.Attributes["SubType"].InnerText);
					oColumn.Size = Convert.ToInt32(oColumnsNode.Attributes["Size"].InnerText);
					if (BSPFileFormatVersion >= 19)
						oColumn.IsAttribute = Convert.ToBoolean(oColumnsNode.Attributes["IsAttribute"].InnerText);
					if (BSPFileFormatVersion >= 21)
					{
						oColumn.HasAttributes = Convert.ToBoolean(oColumnsNode.Attributes["HasAttributes"].InnerText);
						oColumn.AttributeName = oColumnsNode.Attributes["AttributeName"].InnerText;
						oColumn.AttributeValue = oColumnsNode.Attributes["AttributeValue"].InnerText;
						xaXPathQuery = oColumnsNode.Attributes["XPathQuery"];
						if (xaXPathQuery != null)
							oColumn.XPathQuery = xaXPathQuery.InnerText;
					}
				}
				if (BSPFileFormatVersion > 3)
				{
					// Row identifiers exist only after version 3. They are sorted before
					// BuildRowIDString, so the built string depends on the sorted order rather
					// than on document order.
					XmlNodeList oRowIDNodes = oRowNode.SelectNodes("RowIDs/RowID");
					foreach (XmlNode oRowIDNode in oRowIDNodes)
					{
						RowID oRowID = oOverrideColumns.RowIDList.Add();
						oRowID.Position = Convert.ToInt32(oRowIDNode.Attributes["Position"].InnerText);
						oRowID.Value = oRowIDNode.Attributes["Value"].InnerText;
					}
					oOverrideColumns.RowIDList.Sort();
					oOverrideColumns.BuildRowIDString();
				}
			}
			// This runs after the rows of this format are loaded, on the whole Formats collection,
			// so formats added earlier take part in the duplicate check as well.
			oFormats.FindRowsWithDuplicateRowIdentifiers();
			if (BSPFileFormatVersion < 32)
			{
				// Explicit Parameter nodes are read only before version 32. From 32 on, the
				// parameters come from the value calculation strings through paramParser further
				// down.
				oNodes = oFormatRoot.SelectNodes("Parameters/Parameter");
				foreach (XmlNode oParamNode in oNodes)
				{
					oParam = oFormat.Params.Add();
					oParam.StrValue = oParamNode.Attributes["StrValue"].InnerText;
					oParam.NumValue = Convert.ToDouble(oParamNode.Attributes["NumValue"].InnerText);
					// The attribute named FunctionType supplies ParamType, and the attribute named
					// ParamType supplies ParamSubType.
					oParam.ParamType = (ParameterTypes)Convert.ToInt32(oParamNode.Attributes["FunctionType"].InnerText);
					oParam.ParamSubType = Convert.ToInt32(oParamNode.Attributes["ParamType"].InnerText);
					// Before version 23, a parameter holds numeric indexes. Versions older than 10
					// carry only three of them, so the fourth and fifth are set to -1. From 23 on,
					// a single index string replaces all five.
					if (BSPFileFormatVersion < 23)
					{
						oParam.ParamIndex1 = Convert.ToInt32(oParamNode.Attributes["ParamIndex1"].InnerText);
						oParam.ParamIndex2 = Convert.ToInt32(oParamNode.Attributes["ParamIndex2"].InnerText);
						oParam.ParamIndex3 = Convert.ToInt32(oParamNode.Attributes["ParamIndex3"].InnerText);
						if (BSPFileFormatVersion >= 10)
						{
							oParam.ParamIndex4 = Convert.ToInt32(oParamNode.Attributes["ParamIndex4"].InnerText);
							oParam.ParamIndex5 = Convert.ToInt32(oParamNode.Attributes["ParamIndex5"].InnerText);
						}
						else
						{
							oParam.ParamIndex4 = -1;
							oParam.ParamIndex5 = -1;
						}
					}
					else
						oParam.ParamIndexString = oParamNode.Attributes["ParamIndexStr"].InnerText;
				}
			}
			oNodes = oFormatRoot.SelectNodes("Values/Value");
			foreach (XmlNode oValueNode in oNodes)
			{
				oValue = oFormat.Values.Add();
				oValue.CalcStr = oValueNode.Attributes["CalcStr"].InnerText;
				oValue.IDName = oValueNode.Attributes["IDName"].InnerText;
				oValue.ID = Convert.ToInt32(oValueNode.Attributes["ID"].InnerText);

				// Before version 32 the value points at a stored parameter index. From 32 on, the
				// index is whatever paramParser returns after turning CalcStr into parameters.
				if (BSPFileFormatVersion < 32)
					oValue.ParamIndex = Convert.ToInt32(oValueNode.Attributes["ParamIndex"].InnerText);
				else
					oValue.ParamIndex = paramParser.ConvertCalculationToParams(oValue.CalcStr);
			}

			result = true;
			return result;
		}
	}

	//ItemImportFormat
	public class ItemImportFormat : Format
	{
		/// <summary>
		/// Only passes the owning collection to Format; this type exists so that ItemImportFormats
		/// can create and cast its own formats.
		/// </summary>
		public ItemImportFormat(Formats Owner) : base(Owner)
		{
		}
	}

	// ItemImportFormats
	public class ItemImportFormats : Formats
	{
		/// <summary>
		/// IDName values that ParseFrameworkData maps to fixed output element names. Description is
		/// not among the mapped cases, so it takes the TokenPrefix path.
		/// </summary>
		public const string ITEM_USER_ITEM_ID_STR = "User Item ID";
		public const string ITEM_INCOME_GL_ACCOUNT_STR = "Income GL Account";
		public const string ITEM_EXPENSES_GL_ACCOUNT_STR = "Expenses GL Account";
		public const string ITEM_COS_GL_ACCOUNT_STR = "Cost of Sales GL Account";
		public const string ITEM_DESCRIPTION_STR = "Description";

		public ItemImportFormats() { }

		public ItemImportFormats(TcFrameworkInterface Owner) : base(Owner) { }

		/// <summary>
		/// Always creates an ItemImportFormat owned by this collection and appends it, whatever
		/// FormatType text is passed.
		/// </summary>
		public override Format Add(string FormatType)
		{
			ItemImportFormat oFormat = new ItemImportFormat(this);
			this.oFormats.Add(oFormat);
			return oFormat;
		}

		/// <summary>
		/// Returns -1 when no format matches the file. Otherwise it records the matching index on
		/// the file and returns the result of mapping with that format, which ParseFrameworkData
		/// uses as the number of transactions. At least one format must already be loaded, because
		/// the separator and delimiter are taken from Format[0] before the match is known.
		/// </summary>
		public int ReadFile(string sFileName)
		{
			this.oFile = new File();
			this.oFile.FileType = this.Format[0].FileSep;
			this.oFile.FieldDelimiter = this.Format[0].FieldDelimiter;
			this.oFile.FileName = sFileName;
			this.oFile.ReadFile();
			// FormatIndex is reset to -1 before matching, so a failed match leaves no earlier
			// index behind for GetItemValue to use.
			this.oFile.FormatIndex = -1;

			int iFormatIndex = this.FindFormat();
			if (iFormatIndex == -1)
				return iFormatIndex;
			else
				this.oFile.FormatIndex = iFormatIndex;

			ItemImportFormat oFormat = (ItemImportFormat)this.Format[iFormatIndex];
			return oFormat.MapFile();
		}

		/// <summary>
		/// Reads the calculated value whose title is sTitle from the format chosen by ReadFile, for
		/// whichever transaction is current (see SetItemIndex). A FormatMapperException is
		/// rewrapped with the method name and title while keeping the original as the inner
		/// exception. Any other error is rewrapped with its message only.
		/// </summary>
		public string GetItemValue(string sTitle)
		{
			try
			{
				ItemImportFormat oFormat = (ItemImportFormat)this.Format[oFile.FormatIndex];
				return oFormat.GetStrCalcResults(oFormat.GetValueParamIndex(sTitle));
			}
			catch (FormatMapperException excep)
			{
				throw new FormatMapperException(String.Format("{0}, ItemValue {1}: {2}", "GetItemValue", sTitle, excep.Message), excep);
			}
			catch (Exception excep)
			{
				throw new FormatMapperException(String.Format("{0}, ItemValue {1}: {2}", "GetItemValue", sTitle, excep.Message));
			}
		}

		/// <summary>
		/// Selects which mapped transaction GetItemValue reads from.
		/// </summary>
		public void SetItemIndex(int iIndex)
		{
			this.SetTransactionIndex(iIndex);
		}

		public override bool AddSpecificFormatData(ParameterParser paramParser)
		{
			// The XPath picks the first ItemFormat under an ItemFormats element anywhere in the
			// document. If none exists, AddFormatData receives null and returns true without
			// adding anything.
			XmlNode oFormatRoot = this.oFormatDoc.SelectSingleNode("//ItemFormats/ItemFormat");
			return ItemImportFormatMapReader.AddFormatData(this, oFormat, oFormatRoot, paramParser);
		}

		/// <summary>
		/// Uses the base result whenever it returns a node. Otherwise it maps every loaded format
		/// in turn and writes, for each transaction that has data, an inner Items element holding
		/// one child element per value whose calculated text is not empty. The whole result sits
		/// under an outer Items root. Value errors are rewrapped with the value's ID and CalcStr;
		/// any other failure is rewrapped with the method name.
		/// </summary>
		public override XmlNode ParseFrameworkData(XmlNode Data)
		{
			try
			{
				XmlNode oNode;
				oNode = base.ParseFrameworkData(Data);
				if (oNode != null)
					return oNode;

				System.IO.MemoryStream oStream = new System.IO.MemoryStream();
				XmlTextWriter oTxOut = new XmlTextWriter(oStream, Encoding.UTF8);
				int iCount;
				int i;
				int j;
				Value oValue;
				string sStringValue;
				string sAttributeName;

				// Write the root element
				oTxOut.WriteStartElement("Items");
	
	          	for (iCount = 0; iCount < this.Count; iCount++)
				{
					// The file's FormatIndex is switched before MapFile, so the mapping and the
					// calculations that follow use this format.
					oFile.FormatIndex = iCount;
					ItemImportFormat olFormat;
					olFormat = (ItemImportFormat)this.Format[iCount];
					// j is the number of transactions this format produced; each index from 0 to
					// j-1 is then tested for data.
					j = olFormat.MapFile();
		            for (i = 0; i < j; i++)
		            {
						if (TransactionHasData(i))
			            {
							oTxOut.WriteStartElement("Items");
							for (int k = 0; k < olFormat.Values.Count; k++)
							{
								oValue = olFormat.Values[k];
								try
								{
									sStringValue = olFormat.GetStrCalcResults(oValue.ParamIndex);
								}
								catch (FormatMapperException excep)
								{
									throw new FormatMapperException(String.Format("{0}, Token {1}, CalcStr {2}: {3}", "ParseFrameworkData", olFormat.Values[k].ID, olFormat.Values[k].CalcStr, excep.Message), excep);
								}
								catch (Exception excep)
								{
									throw new FormatMapperException(String.Format("{0}, Token {1}, CalcStr {2}: {3}", "ParseFrameworkData", olFormat.Values[k].ID, olFormat.Values[k].CalcStr, excep.Message));
								}

								// A value whose result is empty or null writes no element, so an
								// output record can lack elements that another record has.
								if (string.IsNullOrEmpty(sStringValue) == false)
								{
									// The four fixed IDNames become fixed element names. Any other
									// IDName is prefixed with TokenPrefix, so for example "Price"
									// becomes TokenPrefix followed by "Price".
									switch (oValue.IDName)
									{
										case ITEM_USER_ITEM_ID_STR:
											sAttributeName = "UserItemID";
											break;
										case ITEM_INCOME_GL_ACCOUNT_STR:
											sAttributeName = "IncomeGLAccount";
											break;
										case ITEM_EXPENSES_GL_ACCOUNT_STR:
											sAttributeName = "ExpensesGLAccount";
											break;
										case ITEM_COS_GL_ACCOUNT_STR:
											sAttributeName = "CostOfSalesGLAccount";
											break;
										default:
											sAttributeName = TokenPrefix + oValue.IDName;
											break;
									}
									oTxOut.WriteElementString(sAttributeName, sStringValue);
								}
							}
							oTxOut.WriteEndElement();
						}
					}
				}
				oTxOut.WriteEndElement();

				// Return the xml data
				oTxOut.Flush();
				// The stream is rewound so the XmlDocument parses from the start. No XML
				// declaration is written, so FirstChild is the outer Items element.
				oStream.Position = 0;
				XmlDocument xmldoc = new XmlDocument();
				xmldoc.Load(oStream);
				oStream = null;
				oTxOut = null;
				return xmldoc.FirstChild;
			}
			catch (FormatMapperException)
			{
				throw;
			}

			catch (Exception excep)
			{
				throw new FormatMapperException(String.Format("{0}: {1}", "ParseFrameworkData", excep.Message));
			}
		}
	}

	// Address
	public class Address
	{
		/// <summary>
		/// Slot numbers into the four parallel arrays below. ADDR_PARAM_COUNT (19) is one past the
		/// highest slot and sizes every array.
		/// </summary>
		public const int ADDR_CODE = 0;
		public const int ADDR_CODE_QUAL = 1;
		public const int ADDR_NAME = 2;
		public const int ADDR_ADDRESS1 = 3;
		public const int ADDR_ADDRESS2 = 4;
		public const int ADDR_CITY = 5;
		public const int ADDR_STATE = 6;
		public const int ADDR_ZIP = 7;
		public const int ADDR_COUNTRY = 8;
		public const int ADDR_LINE1 = 9;
		public const int ADDR_LINE2 = 10;
		public const int ADDR_LINE3 = 11;
		public const int ADDR_LINE4 = 12;
		public const int ADDR_LINE5 = 13;
		public const int ADDR_ACCOUNT_CODE = 14;
		public const int ADDR_ADDRESS3 = 15;
		public const int ADDR_ADDRESS4 = 16;
		public const int ADDR_LINE6 = 17;
		public const int ADDR_LINE7 = 18;
		public const int ADDR_PARAM_COUNT = 19;

		/// <summary>
		/// Bit values tested by Addresses.GetAddressParams to decide which name groups to list.
		/// </summary>
		public const int ADDR_TYPE_PARAM = 0;
		public const int ADDR_TYPE_LINES = 1;

		protected bool obUseFormat = false;
		protected int[] oRowIndex = new int[ADDR_PARAM_COUNT];
		public string AddressType = "";
		/// <summary>
		/// ParamIndex, ColName and Value are parallel arrays indexed by the ADDR_ constants. The
		/// named properties below read and write ColName, not Value.
		/// </summary>
		public int[] ParamIndex = new int[ADDR_PARAM_COUNT];
		public string[] ColName = new string[ADDR_PARAM_COUNT];
		public string[] Value = new string[ADDR_PARAM_COUNT];
		public bool ConvertLines;
		public bool UseMultiStore;

		/// <summary>
		/// Every parameter index starts at -1; nothing in this class reads or changes ParamIndex
		/// after that.
		/// </summary>
		public Address() {
			for (int i = 0; i < ADDR_PARAM_COUNT; ++i) {
				ParamIndex[i] = -1;
			}
		}

		public string Code
		{
			get
			{
				return ColName[ADDR_CODE];
			}

			set
			{
				ColName[ADDR_CODE] = value;
			}
		}

		public string CodeQual
		{
			get
			{
				return ColName[ADDR_CODE_QUAL];
			}

			set
			{
				ColName[ADDR_CODE_QUAL] = value;
			}
		}

		public string Name
		{
			get
			{
				return ColName[ADDR_NAME];
			}

			set
			{
				ColName[ADDR_NAME] = value;
			}
		}

		public string Address1
		{
			get
			{
				return ColName[ADDR_ADDRESS1];
			}

			set
			{
				ColName[ADDR_ADDRESS1] = value;
			}
		}

		public string Address2
		{
			get
			{
				return ColName[ADDR_ADDRESS2];
			}

			set
			{
				ColName[ADDR_ADDRESS2] = value;
			}
		}

		public string Address3
		{
			get
			{
				return ColName[ADDR_ADDRESS3];
			}

			set
			{
				ColName[ADDR_ADDRESS3] = value;
			}
		}

		public string Address4
		{
			get
			{
				return ColName[ADDR_ADDRESS4];
			}

			set
			{
				ColName[ADDR_ADDRESS4] = value;
			}
		}

		public string City
		{
			get
			{
				return ColName[ADDR_CITY];
			}

			set
			{
				ColName[ADDR_CITY] = value;
			}
		}

		public string State
		{
			get
			{
				return ColName[ADDR_STATE];
			}

			set
			{
				ColName[ADDR_STATE] = value;
			}
		}

		public string Zip
		{
			get
			{
				return ColName[ADDR_ZIP];
			}

			set
			{
				ColName[ADDR_ZIP] = value;
			}
		}

		public string Line1
		{
			get
			{
				return ColName[ADDR_LINE1];
			}

			set
			{
				ColName[ADDR_LINE1] = value;
			}
		}

		public string Line2
		{
			get
			{
				return ColName[ADDR_LINE2];
			}

			set
			{
				ColName[ADDR_LINE2] = value;
			}
		}

		public string Line3
		{
			get
			{
				return ColName[ADDR_LINE3];
			}

			set
			{
				ColName[ADDR_LINE3] = value;
			}
		}

		public string Line4
		{
			get
			{
				return ColName[ADDR_LINE4];
			}

			set
			{
				ColName[ADDR_LINE4] = value;
			}
		}

		public string Line5
		{
			get
			{
				return ColName[ADDR_LINE5];
			}

			set
			{
				ColName[ADDR_LINE5] = value;
			}
		}

		public string Line6
		{
			get
			{
				return ColName[ADDR_LINE6];
			}

			set
			{
				ColName[ADDR_LINE6] = value;
			}
		}

		public string Line7
		{
			get
			{
				return ColName[ADDR_LINE7];
			}

			set
			{
				ColName[ADDR_LINE7] = value;
			}
		}

		/// <summary>
		/// Splits the free-form lines Line1 to Line7 in Value into name, address lines, city,
		/// state, zip and country. For example, with lines "Acme", "1 Main St", "Austin, TX 78750",
		/// "USA" and three empty lines, the result is name Acme, Address1 "1 Main St", city Austin,
		/// state TX, zip 78750 and country USA. Every line must be a non-null string before the
		/// call. Any failure, such as fewer than two characters where the state is expected, is
		/// rethrown as a FormatMapperException.
		/// </summary>
		public void ConvertToParameters()
		{
			try
			{
				// The named fields are cleared first, so nothing from an earlier call survives;
				// the line values themselves are left alone.
				Value[ADDR_CODE] = "";
				Value[ADDR_CODE_QUAL] = "";
				Value[ADDR_NAME] = "";
				Value[ADDR_ADDRESS1] = "";
				Value[ADDR_ADDRESS2] = "";
				Value[ADDR_ADDRESS3] = "";
				Value[ADDR_ADDRESS4] = "";
				Value[ADDR_CITY] = "";
				Value[ADDR_STATE] = "";
				Value[ADDR_ZIP] = "";
				Value[ADDR_COUNTRY] = "";

				int iMax;
				int iComma;
				int iLength;
				int i, j;
				string sLine;
				string[] sTemp = new string[7];
				sTemp[0] = Value[ADDR_LINE1];
				sTemp[1] = Value[ADDR_LINE2];
				sTemp[2] = Value[ADDR_LINE3];
				sTemp[3] = Value[ADDR_LINE4];
				sTemp[4] = Value[ADDR_LINE5];
				sTemp[5] = Value[ADDR_LINE6];
				sTemp[6] = Value[ADDR_LINE7];
				// Scans from the last line back to find the last line containing a comma, and
				// treats it as the city-state-zip line. If no line has a comma, the scan stops at
				// index 0 and the first line is used.
				for (iMax = sTemp.Count() - 1; sTemp[iMax].IndexOf(",") == -1 && iMax > 0; iMax--) ;
				// A non-empty line right after the city line is taken as the country. In the
				// example above, "USA" follows the line at index 2.
				if (iMax + 1 < sTemp.Count())
				{
					if (sTemp[iMax + 1] != "")
						Value[ADDR_COUNTRY] = sTemp[iMax + 1];
				}
				sLine = sTemp[iMax];
				if (string.IsNullOrEmpty(sLine))
					return;
				iLength = sLine.Length;
				iComma = sLine.IndexOf(",");
				// Without a comma no city is set, and parsing of the state starts at the first
				// character.
				if (iComma == -1)
					iComma = 0;
				else
					Value[ADDR_CITY] = sLine.Substring(0, iComma);
				// Skip any spaces, commas
				for (j = iComma; j < iLength && (sLine[j] == ' ' || sLine[j] == ','); ++j) ;
				// Exactly two characters are taken as the state.
				Value[ADDR_STATE] = sLine.Substring(j, 2);
				// Move position past the state
				j += 2;
				// Skip any spaces, commas
				for (; j < iLength && (sLine[j] == ' ' || sLine[j] == ','); ++j) ;

				// Here is where we try to determine the zip, following the standard it should be 5 chars only
				// This should also work if Party sends us something like '78750-123'
				int iZipLength = 0;
				// Zip length is chosen by where the next space or comma, or the end of the line,
				// falls: 5 characters, 7 characters for a form like "K1A 0B1" whose fourth
				// character is a space, then 6, then 10. For example, in "78750-1234 USA" the
				// characters at offsets 5, 3 and 6 are not separators, but offset 10 is a space,
				// so the zip is "78750-1234". If none of these fit, the zip stays empty.
				bool bZipFound = false;
				if (j + 5 >= iLength)
				{
					iZipLength = iLength - j;
				}
				else
				{
					// The end of the line is tested first, so no index past it is read.
					if (j + 5 >= iLength || sLine.Substring(j + 5, 1) == " " || sLine.Substring(j + 5, 1) == ",")
					{
						// If a separator follows five characters, or the line ends there, the zip
						// is five characters long.
						iZipLength = 5;
					}
					else
					{
						// The 7-character form is accepted only when the fourth character is a
						// space; otherwise the 6-character test runs.
						if (sLine.Substring(j + 3, 1) == " ")
						{
							if ((j + 7 >= iLength || sLine.Substring(j + 7, 1) == " " || sLine.Substring(j + 7, 1) == ","))
							{
								iZipLength = 7;
								bZipFound = true;
							}
						}
						if (!bZipFound)
						{
							if (j + 6 >= iLength || sLine.Substring(j + 6, 1) == " " || sLine.Substring(j + 6, 1) == ",")
							{
								iZipLength = 6;
							}
							else
							{
								// Ten characters covers a five-digit zip with a hyphen and four
								// more digits.
								if (j + 10 >= iLength || sLine.Substring(j + 10, 1) == " " || sLine.Substring(j + 10, 1) == ",")
								{
									iZipLength = 10;
								}
							}
						}

					}
				}

				// When the zip runs to the end of the line, iZipLength is the remaining length, so
				// Substring does not go past the end.
				Value[ADDR_ZIP] = sLine.Substring(j, iZipLength).Trim();
				j += iZipLength;
				// Trailing text after the zip is taken as the country only when at least four
				// characters remain and no country came from the following line.
				if (j + 4 <= iLength)
				{
					for (; j < iLength && (sLine[j] == ' ' || sLine[j] == ','); ++j) ;
					if (Value[ADDR_COUNTRY] == "")
						Value[ADDR_COUNTRY] = sLine.Substring(j, iLength - j).Trim();
				}

				// iMax is the number of lines before the city line. Those lines fill name and then
				// Address1 to Address4 in order. With 0 or 6 such lines no name or address line is
				// set.
				switch (iMax)
				{
					case 1:
						Value[ADDR_LINE1] = sTemp[0];
						break;

					case 2:
						Value[ADDR_NAME] = sTemp[0];
						Value[ADDR_ADDRESS1] = sTemp[1];
						break;

					case 3:
						Value[ADDR_NAME] = sTemp[0];
						Value[ADDR_ADDRESS1] = sTemp[1];
						Value[ADDR_ADDRESS2] = sTemp[2];
						break;

					case 4:
						Value[ADDR_NAME] = sTemp[0];
						Value[ADDR_ADDRESS1] = sTemp[1];
						Value[ADDR_ADDRESS2] = sTemp[2];
						Value[ADDR_ADDRESS3] = sTemp[3];
						break;

					case 5:
						Value[ADDR_NAME] = sTemp[0];
						Value[ADDR_ADDRESS1] = sTemp[1];
						Value[ADDR_ADDRESS2] = sTemp[2];
						Value[ADDR_ADDRESS3] = sTemp[3];
						Value[ADDR_ADDRESS4] = sTemp[4];
						break;
				}
			}
			catch (FormatMapperException)
			{
				throw;
			}
			catch (Exception excep)
			{
				throw new FormatMapperException(String.Format("{0}: {1}", "ConvertToParameters", excep.Message));
			}
		}

		/// <summary>
		/// Writes sValue into line slot iAddressCount. Counts outside 1 to 7 are ignored.
		/// </summary>
		private void AddAddressLine(int iAddressCount, string sValue)
		{
			switch (iAddressCount)
			{
				case 1:
					Value[ADDR_LINE1] = sValue;
					break;

				case 2:
					Value[ADDR_LINE2] = sValue;
					break;

				case 3:
					Value[ADDR_LINE3] = sValue;
					break;

				case 4:
					Value[ADDR_LINE4] = sValue;
					break;

				case 5:
					Value[ADDR_LINE5] = sValue;
					break;

				case 6:
					Value[ADDR_LINE6] = sValue;
					break;

				case 7:
					Value[ADDR_LINE7] = sValue;
					break;

				default:
					break;
			}
		}

		// sets the address to lines or parameters, used to convert between the two modes
		public void ConvertToLines()
		{
			int iAddressCount = 0;

			// Each non-empty field takes the next free line, so empty fields leave no gaps. With
			// name, Address1, city Austin, state TX and zip 78750, Line1 is the name, Line2 is
			// Address1, Line3 is "Austin, TX 78750" and Line4 is the country.
			if (Value[ADDR_NAME] != "")
			{
				iAddressCount++;
				AddAddressLine(iAddressCount, Value[ADDR_NAME]);
			}
			if (Value[ADDR_ADDRESS1] != "")
			{
				iAddressCount++;
				AddAddressLine(iAddressCount, Value[ADDR_ADDRESS1]);
			}
			if (Value[ADDR_ADDRESS2] != "")
			{
				iAddressCount++;
				AddAddressLine(iAddressCount, Value[ADDR_ADDRESS2]);
			}
			if (Value[ADDR_ADDRESS3] != "")
			{
				iAddressCount++;
				AddAddressLine(iAddressCount, Value[ADDR_ADDRESS3]);
			}
			if (Value[ADDR_ADDRESS4] != "")
			{
				iAddressCount++;
				AddAddressLine(iAddressCount, Value[ADDR_ADDRESS4]);
			}
			if (Value[ADDR_CITY] != "" || Value[ADDR_STATE] != "" || Value[ADDR_ZIP] != "")		// in case of Canada or Mexico
			{
				iAddressCount++;
				AddAddressLine(iAddressCount, Value[ADDR_CITY] + ", " + Value[ADDR_STATE] + " " + Value[ADDR_ZIP]);
			}
			// The country always takes the line after the last one filled, even when it is empty.
			// With at most five name and address lines plus the city line, it reaches Line7 at
			// most.
			iAddressCount++;
			AddAddressLine(iAddressCount, Value[ADDR_COUNTRY]);
		}
	}

	//Addresses
	public class Addresses
	{
		/// <summary>
		/// Addresses in insertion order; indexes passed to the indexer, Insert and Remove refer to
		/// this list.
		/// </summary>
		protected List<Address> oAddress = new List<Address>();

		/// <summary>
		/// Maps each ADDR_ slot number to the display name used in GetAddressParams. Adding a key
		/// twice would throw, and every constant added in the constructor is distinct.
		/// </summary>
		private Dictionary<int?, string> oValueName = new Dictionary<int?, string>();

		public Addresses()
		{
			ValueName.Add(FormatMapper.Address.ADDR_ACCOUNT_CODE, "Account Addr Code");
			ValueName.Add(FormatMapper.Address.ADDR_CODE, "Code");
			ValueName.Add(FormatMapper.Address.ADDR_CODE_QUAL, "Code Qualifier");
			ValueName.Add(FormatMapper.Address.ADDR_NAME, "Name");
			ValueName.Add(FormatMapper.Address.ADDR_ADDRESS1, "Address 1");
			ValueName.Add(FormatMapper.Address.ADDR_ADDRESS2, "Address 2");
			ValueName.Add(FormatMapper.Address.ADDR_ADDRESS3, "Address 3");
			ValueName.Add(FormatMapper.Address.ADDR_ADDRESS4, "Address 4");
			ValueName.Add(FormatMapper.Address.ADDR_CITY, "City");
			ValueName.Add(FormatMapper.Address.ADDR_STATE, "State");
			ValueName.Add(FormatMapper.Address.ADDR_ZIP, "Zip");
			ValueName.Add(FormatMapper.Address.ADDR_COUNTRY, "Country");
			ValueName.Add(FormatMapper.Address.ADDR_LINE1, "Line 1");
			ValueName.Add(FormatMapper.Address.ADDR_LINE2, "Line 2");
			ValueName.Add(FormatMapper.Address.ADDR_LINE3, "Line 3");
			ValueName.Add(FormatMapper.Address.ADDR_LINE4, "Line 4");
			ValueName.Add(FormatMapper.Address.ADDR_LINE5, "Line 5");
			ValueName.Add(FormatMapper.Address.ADDR_LINE6, "Line 6");
			ValueName.Add(FormatMapper.Address.ADDR_LINE7, "Line 7");
		}

		public Address this[int index]
		{
			get
			{
				return oAddress[index];
			}
			set
			{
				oAddress[index] = value;
			}
		}

		public List<Address> Address
		{
			get
			{
				return oAddress;
			}
		}

		public void Clear()
		{
			oAddress.Clear();
		}

		public Address Add()
		{
			Address obHeader = new Address();
			oAddress.Add(obHeader);
			return obHeader;
		}

		public Address Add(Address value)
		{
			oAddress.Add(value);
			return value;
		}

		public Address Insert(Address value, int index)
		{
			oAddress.Insert(index, value);
			return value;
		}

		/// <summary>
		/// Removes the instance found at index. List.Remove deletes the first occurrence of that
		/// reference, so if the same Address appears twice, the earlier copy is removed.
		/// </summary>
		public void Remove(int index)
		{
			oAddress.Remove(oAddress[index]);
		}

		public int Count
		{
			get
			{
				return oAddress.Count;
			}
		}

		public Dictionary<int?, string> ValueName
		{
			get
			{
				return oValueName;
			}
		}

		/// <summary>
		/// Returns the index of the first address whose AddressType equals sAddrName under ordinal,
		/// case-sensitive comparison, or -1 when none matches.
		/// </summary>
		public int FindAddressByName(string sAddrName)
		{
			for (int i = 0; i < oAddress.Count; i++)
			{
				if (oAddress[i].AddressType == sAddrName)
				{
					return i;
				}
			}
			return -1;
		}

		public void GetAddressParams(int iType, List<string> StrControl)
		{
			if (StrControl != null)
			{
				StrControl.Clear();
				for (int iAddress = 0; iAddress < oAddress.Count; iAddress++)
				{
					if ((iType & FormatMapper.Address.ADDR_TYPE_PARAM) == FormatMapper.Address.ADDR_TYPE_PARAM)
					{
						// Code
						for (int iAttribute = FormatMapper.Address.ADDR_CODE; iAttribute <= FormatMapper.Address.ADDR_COUNTRY; iAttribute++)
						{
							StrControl.Add(oAddress[iAddress].AddressType + "." + ValueName[iAttribute]);
						}
						// Account Code
						StrControl.Add(oAddress[iAddress].AddressType + "." + ValueName[FormatMapper.Address.ADDR_ACCOUNT_CODE]);
					}
					// iType is treated as bit flags, so a value with both bits set lists both
					// groups for each address.
					if ((iType & FormatMapper.Address.ADDR_TYPE_LINES) == FormatMapper.Address.ADDR_TYPE_LINES)
					{
						for (int iAttribute = FormatMapper.Address.ADDR_LINE1; iAttribute <= FormatMapper.Address.ADDR_LINE5; iAttribute++)
						{
							StrControl.Add(oAddress[iAddress].AddressType + "." + ValueName[iAttribute]);
						}
					}
				}
			}
		}
	}

	// FieldConversions
	public class FieldConversion
	{
		/// <summary>
		/// FC_TYPE_ constants distinguish user and partner tables. FC_EXT/FC_INT and their field
		/// names identify the external and internal data fields.
		/// </summary>
		public const int FC_TYPE_USER = 0;
		public const int FC_TYPE_PARTNER = 1;
		public const int FC_EXT_FIELD = 0;
		public const int FC_INT_FIELD = 1;
		public const string FC_EXT_FIELDNAME = "ExtData";
		public const string FC_INT_FIELDNAME = "IntData";

		public string Title;
		public int TableType;
		public string ExtData;
		public string IntData;
		public string Note;
		public string CalcStr;
		public int ParamIndex;
		public bool Default;
		public bool Exporting = true;

		/// <summary>
		/// Resets only the title, table type, data and note. CalcStr, ParamIndex, Default and
		/// Exporting keep their values.
		/// </summary>
		public void Clear()
		{
			Title = "";
			TableType = 0;
			ExtData = "";
			IntData = "";
			Note = "";
		}
	}

	//FieldConversions
	public class FieldConversions
	{
		public FieldConversion this[int index]
		{
			get
			{
				return oFieldConversions[index];
			}
			set
			{
				oFieldConversions[index] = value;
			}
		}

		public List<FieldConversion> FieldConversion
		{
			get
			{
				return oFieldConversions;
			}
		}

		public void Clear()
		{
			oFieldConversions.Clear();
		}

		public FieldConversion Add()
		{
			FieldConversion oFieldConversion = new FieldConversion();
			oFieldConversions.Add(oFieldConversion);
			return oFieldConversion;
		}

		public FieldConversion Add(FieldConversion value)
		{
			oFieldConversions.Add(value);
			return value;
		}

		public FieldConversion Insert(FieldConversion value, int index)
		{
			oFieldConversions.Insert(index, value);
			return value;
		}

		/// <summary>
		/// Removes by reference, so if the same FieldConversion appears twice, the earlier copy is
		/// removed rather than necessarily the one at index.
		/// </summary>
		public void Remove(int index)
		{
			oFieldConversions.Remove(oFieldConversions[index]);
		}

		public int Count
		{
			get
			{
				return oFieldConversions.Count;
			}
		}

		/// <summary>
		/// Returns the index of the first entry whose Title equals sTitle exactly, or -1 when none
		/// matches.
		/// </summary>
		public int FindIndexByTitle(string sTitle)
		{
			for (int i = 0; i < oFieldConversions.Count; i++)
			{
				if (oFieldConversions[i].Title == sTitle)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Created with the instance even though it is declared last, so every member above can use
		/// it right after construction.
		/// </summary>
		private List<FieldConversion> oFieldConversions = new List<FieldConversion>();
	}
}
