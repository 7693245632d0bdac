/*
 * Holds the constants shared by the Mapper and ProfileEditor code: map file and token version
 * labels, the variable number ranges for legacy and next-generation maps, and the node and
 * attribute names for map XML. The class has no state and no logic. Every member is a public
 * const, so callers read values through the type name and never need an instance. C# copies const
 * values into each assembly that uses them when it compiles, so a changed value here reaches other
 * assemblies only after they are rebuilt.
 */
namespace Obdalia.Pub.Map
{
  using System;

	#region EppConst - Constants used by Mapper and ProfileEditor
	public class EppConst
	{
		/// <summary>
		/// The constructor does nothing, since every member is a const reached through the type
		/// name and an instance adds nothing.
		/// </summary>
		public EppConst()
		{
		}

    // VERSION CONSTANTS
    // Map File Versions
    public const string MAPPER_FILE_VER_LEGACY = "03.00.00.01";
    public const string MAPPER_FILE_VER_NEXTGEN = "03.01.00.00";
    public const string MAPPER_FILE_VER_AUTOPOPULATE = "03.01.00.01";
    public const string MAPPER_FILE_VER_CONSOLIDATE = "03.01.00.02"; // added Consolidation and Transformation options to loads, and Group tokens

    // Token Versions
    public const string MAPPER_TOKEN_VER_LEGACY = "0";
    /// <summary>
    /// Token version labels are the one-character strings "0" and "1", not integers, so code that
    /// reads them works with text rather than numbers.
    /// </summary>
    public const string MAPPER_TOKEN_VER_NEXTGEN = "1";


		// Mapper Variable Range
    public const int MAPPER_LEGACY_VAR_RANGE_MIN = 500;
    /// <summary>
    /// The legacy range runs from 500 to 999, which is 500 numbers counting both ends, and ends one
    /// below the next-generation minimum of 1000, so there is no gap between the two ranges.
    /// </summary>
    public const int MAPPER_LEGACY_VAR_RANGE_MAX = 999;
    public const int MAPPER_NEXTGEN_VAR_RANGE_MIN = 1000;
    /// <summary>
    /// The next-generation range, 1000 to 1999, holds 1000 numbers counting both ends, twice the
    /// size of the legacy range.
    /// </summary>
    public const int MAPPER_NEXTGEN_VAR_RANGE_MAX = 1999;
		
		// MAP XML CONSTANTS
		
		public const string XML_MAP_NODE_PROFILE_ID = "ProfileID";
		/// <summary>
		/// Each node constant holds the exact element name as text; XML names are case-sensitive,
		/// so any change in spelling or case here changes which element is matched.
		/// </summary>
		public const string XML_MAP_NODE_FILE_VERSION = "FileVersion";
		// Partner Node Constants
		public const string XML_MAP_NODE_PARTNER_NAME = "FullName";
		public const string XML_MAP_NODE_EDF_PREFIX = "EDFPrefix";
		public const string XML_MAP_NODE_EDI_STANDARD = "EdiStandard";
		public const string XML_MAP_NODE_EDI_VERSION = "EdiVersion";
		public const string XML_MAP_NODE_X12_VERSION = "X12Version";
		public const string XML_MAP_NODE_STD_VERSION = "StandardVersion";
    public const string XML_MAP_NODE_STANDARD = "Standard";

		// Transaction Node Constants
		public const string XML_MAP_NODE_TXN_ID = "TransactionID";
		/// <summary>
		/// The TXN_ and TRANS_ constants hold different strings, for example "TxnNumber" against
		/// "TransNum", so despite their similar names they refer to different nodes.
		/// </summary>
		public const string XML_MAP_NODE_TXN_NUMBER = "TxnNumber";
		public const string XML_MAP_NODE_TXN_NAME = "TransactionName";
		public const string XML_MAP_NODE_TXN_DESC = "TransDesc";
		public const string XML_MAP_NODE_TXN_GROUP = "TransactionGroup";
		public const string XML_MAP_NODE_TRANS_NUM = "TransNum";
		public const string XML_MAP_NODE_TRANS_NAME = "TransName";
		public const string XML_MAP_NODE_TRANS_PLUGIN_NAME = "TransPlugInName";

    public const string XML_MAP_NODE_TOKEN_VERSION = "TokenVersion";
		public const string XML_MAP_NODE_MESSAGE_TYPE = "MessageType";
		public const string XML_MAP_NODE_MESSAGE_VERSION = "MessageVersion";
		public const string XML_MAP_NODE_MESSAGE_REVISION = "MessageRevision";
		public const string XML_MAP_NODE_MFID = "MFID";
		public const string XML_MAP_NODE_NOTES = "Notes";

		public const string XML_MAP_NODE_NATIVE_MAP = "NativeMap";
    public const string XML_MAP_NODE_NO_COMBINE_ON_SEND = "NoCombineOnSend";
    public const string XML_MAP_NODE_INCLUDE_HL_IDENTIFIER = "IncludeHLIdentifier";
		public const string XML_MAP_NODE_SEGMENT_DELIMITER = "SegmentDelimiter";
		public const string XML_MAP_NODE_ELEMENT_DELIMITER = "ElementDelimiter";
		public const string XML_MAP_NODE_SUBELEMENT_DELIMITER = "SubElementDelimiter";
		public const string XML_MAP_NODE_REPETITION_SEPARATOR = "RepetitionSeperator";
		public const string XML_MAP_NODE_RELEASE_CHARACTER = "ReleaseCharacter";
    public const string XML_MAP_NODE_DECIMAL_MARK = "DecimalMark";
    public const string XML_MAP_NODE_SYNCRONIZED = "Syncronized";

		public const string XML_MAP_NODE_TXN_CODE_NAME = "CodeName";
		public const string XML_MAP_NODE_TXN_FILE_TYPE = "FileType";
		public const string XML_MAP_NODE_TXN_DATE_CREATED = "DateCreated";
		/// <summary>
		/// "PlugInName" is a different string from the "TransPlugInName" held by
		/// XML_MAP_NODE_TRANS_PLUGIN_NAME, so the two constants cannot be swapped.
		/// </summary>
		public const string XML_MAP_NODE_TXN_PLUGIN_NAME = "PlugInName";
    public const string XML_MAP_NODE_TXN_INTERCHANGE_ID = "InterchangeID";
    public const string XML_MAP_NODE_TXN_PURPOSE = "PurposeCode";
    public const string XML_MAP_NODE_TXN_AUTHOR = "Author";
    public const string XML_MAP_NODE_TXN_STRIP_X12_VERSION = "StripX12Version";
    public const string XML_MAP_NODE_TXN_PRINT_TITLE = "PrintTitle";
    public const string XML_MAP_NODE_TXN_EXPORT_TYPE = "ExportType";

    /// <summary>
    /// The consolidation and transformation names form parallel sets for the Get, Turnaround and
    /// Import stages; the two "Txns" consolidation entries cover only Turnaround and Import and
    /// have no Get counterpart.
    /// </summary>
    public const string XML_MAP_NODE_TXN_CONSOLIDATE_ON_GET = "ConsolidateOnGet";
    public const string XML_MAP_NODE_TXN_CONSOLIDATE_ON_TURNAROUND = "ConsolidateOnTurnaround";
    public const string XML_MAP_NODE_TXN_CONSOLIDATE_ON_IMPORT = "ConsolidateOnImport";
    public const string XML_MAP_NODE_TXN_CONSOLIDATE_TXNS_ON_TURNAROUND = "ConsolidateTxnsOnTurnaround";
    public const string XML_MAP_NODE_TXN_CONSOLIDATE_TXNS_ON_IMPORT = "ConsolidateTxnsOnImport";
    public const string XML_MAP_NODE_TXN_TRANSFORM_ON_GET = "TransformOnGet";
    public const string XML_MAP_NODE_TXN_TRANSFORM_ON_TURNAROUND = "TransformOnTurnaround";
    public const string XML_MAP_NODE_TXN_TRANSFORM_ON_IMPORT = "TransformOnImport";

		public const string XML_MAP_NODE_DIRECTION = "Direction";
		public const string XML_MAP_NODE_GROUP_ID = "GroupID";
		public const string XML_MAP_NODE_EDF_SUFFIX = "EDFSuffix";
		public const string XML_MAP_NODE_PRJ_VERSION = "PrjVersion";

		/// <summary>
		/// Format and numbering names come in pairs for three levels: transmission, group and
		/// transaction.
		/// </summary>
		public const string XML_MAP_NODE_TRANS_FORMAT = "TransmissionFormat";
		public const string XML_MAP_NODE_TRANS_NUMBERING = "TransmissionNumbering";
		public const string XML_MAP_NODE_GROUP_FORMAT = "GroupFormat";
		public const string XML_MAP_NODE_GROUP_NUMBERING = "GroupNumbering";
		public const string XML_MAP_NODE_TXN_FORMAT = "TransactionFormat";
		public const string XML_MAP_NODE_TXN_NUMBERING = "TransactionNumbering";

		public const string XML_MAP_NODE_TOKEN_IDS = "TokenIDs";
		public const string XML_MAP_NODE_LOOPS = "Loops";
		public const string XML_MAP_NODE_SEGMENT = "Segment";
		public const string XML_MAP_NODE_SEGMENTS = "Segments";

		// Segment Node Attribute Constants
		public const string XML_MAP_SEG_ATR_LOOP_ID = "LoopID";
		public const string XML_MAP_SEG_ATR_LOOP_LEVEL = "LoopLevel";
		public const string XML_MAP_SEG_ATR_LOOP_FLAG = "LoopFlag";
		public const string XML_MAP_SEG_ATR_LOOP_NAME = "LoopName";
		public const string XML_MAP_SEG_ATR_SEGID = "SegID";
		public const string XML_MAP_SEG_ATR_SEGPATH = "SegPath";
		public const string XML_MAP_SEG_ATR_MAX_USE = "MaxUse";
		public const string XML_MAP_SEG_ATR_REQUIRED = "Required";
		public const string XML_MAP_SEG_ATR_NAME = "Name"; // obsolete > 03.18 = LoopName

		// Token Node Attribute Constants
		public const string XML_MAP_TOKEN_ATR_DATATYPE = "DataType";
    public const string XML_MAP_TOKEN_ATR_SPLITTYPE = "SplitType";
    /// <summary>
    /// This holds the same value, "SplitType", as XML_MAP_TOKEN_ATR_SPLITTYPE, so reading or
    /// writing through either constant uses the same attribute name.
    /// </summary>
    public const string XML_MAP_TOKEN_ATR_SUBTYPE = "SplitType"; // Old Value... To be Replaced: To be Obsolete>
		public const string XML_MAP_TOKEN_ATR_MINLEN = "MinLen";
		public const string XML_MAP_TOKEN_ATR_MAXLEN = "MaxLen";
		public const string XML_MAP_TOKEN_ATR_FIXEDLEN = "FixedLength";
		public const string XML_MAP_TOKEN_ATR_NEXTGEN = "NextGenType";
		public const string XML_MAP_TOKEN_ATR_ALIAS = "AliasOf";
		public const string XML_MAP_TOKEN_ATR_ELEMENT = "ElementPos";
		public const string XML_MAP_TOKEN_ATR_SUBELEMENT = "SubElementPos";
    public const string XML_MAP_TOKEN_ATR_ALT_ELEMENT = "AlternativeElementPos";
		public const string XML_MAP_TOKEN_ATR_SEGMENT = "ElementSegment";
		public const string XML_MAP_TOKEN_ATR_EDITTYPE = "EditorType";
		public const string XML_MAP_TOKEN_ATR_PRINTLOC = "PrintLocation";
		public const string XML_MAP_TOKEN_ATR_MANDITORY = "Manditory";
		public const string XML_MAP_TOKEN_ATR_ITEM = "ItemTranslation";
    public const string XML_MAP_TOKEN_ATR_AUTO_POPULATE = "AutoPopulate";
    public const string XML_MAP_TOKEN_ATR_TURNAROUND = "IgnoreOnTurnaround";
		public const string XML_MAP_TOKEN_ATR_DEFAULT = "DefaultValue";
		public const string XML_MAP_TOKEN_ATR_CAPTION = "Caption";
		public const string XML_MAP_TOKEN_ATR_ID = "ID";
    public const string XML_MAP_TOKEN_ATR_GROUP = "Group";
    public const string XML_MAP_TOKEN_ATR_CONSOLIDATION_TYPE = "ConsolidationType";
    public const string XML_MAP_TOKEN_ATR_TRANSFORMATION_TYPE = "TransformationType";
    public const string XML_MAP_TOKEN_ATR_TRANSFORMATION_DEST = "TransformationDest";
    public const string XML_MAP_TOKEN_ATR_CUSTOMER = "CustTranslation";
    public const string XML_MAP_TOKEN_ATR_PRIORITY = "Priority";
    public const string XML_MAP_TOKEN_ATR_QUALIFIER = "Qualifier";
    public const string XML_MAP_TOKEN_ATR_QUALIFIERS = "Qualifiers";
    /// <summary>
    /// The value "Type" is a general word and also appears as the end of names such as "DataType",
    /// so it must be matched as a whole attribute name.
    /// </summary>
    public const string XML_MAP_TOKEN_ATR_QUALIFIER_TYPE = "Type";
    public const string XML_MAP_TOKEN_ATR_HIDE = "Hide";

		// Mapper Tree Attribute Constants
    public const string XML_MAP_TREE_SECTION_TYPE = "SectionType";
		public const string XML_MAP_TREE_LOOP_ID = "LoopID";
		public const string XML_MAP_TREE_REQUIRE_ROW = "RequireRow";

    /// <summary>
    /// "Id" differs in case from the token attribute "ID" held by XML_MAP_TOKEN_ATR_ID; under
    /// case-sensitive matching, the two do not name the same attribute.
    /// </summary>
    public const string XML_MAP_LOOP_ATR_ID = "Id";
    public const string XML_MAP_LOOP_ATR_NODE = "Node";
    /// <summary>
    /// "Name" is also the value of XML_MAP_SEG_ATR_NAME, and "Required" below matches
    /// XML_MAP_SEG_ATR_REQUIRED, so loop and segment constants share these attribute strings.
    /// </summary>
    public const string XML_MAP_LOOP_ATR_NAME = "Name";
    public const string XML_MAP_LOOP_ATR_PATH = "Path";
    public const string XML_MAP_LOOP_ATR_HL = "HL";
    public const string XML_MAP_LOOP_ATR_TURNAROUND_COPIES = "TurnaroundCopies";
    public const string XML_MAP_LOOP_ATR_TURNAROUND_BLANKS = "TurnaroundBlankRows";
    public const string XML_MAP_LOOP_ATR_REQUIRED = "Required";

	}
	#endregion
}
