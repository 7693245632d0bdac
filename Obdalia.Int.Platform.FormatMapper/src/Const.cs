/*
 * Holds the shared text values of the format mapper as public constants on one class, read
 * elsewhere by name, such as Const.MSG_BRACKET_ERROR. They fall into a few groups: error message
 * templates with composite-format placeholders, element and attribute names for framework request
 * and response XML, names for the nodes of format definition documents, and XPath expressions
 * built from those names. Nothing here runs or keeps state, so call order does not matter. Because
 * each member is const, C# embeds its value in every compiled caller, so a changed value reaches
 * other assemblies only once they are rebuilt. Many constants share one string, and some XPath
 * literals repeat the values of other constants, so editing one value never updates its twins.
 */
using System;
using System.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Global constant values for the Trading Partner Import / Export tool box.
    /// </summary>
    public class Const
    {
        // Error Message Strings
        // *****
        // Import and Export Voyager BSP needs to be updated if any of these messages are changed.
        public const string MSG_IMPORT_DOCTYPE_ERROR = "Unable to Import transactions for {0}.  Please ensure the Transaction is active, and the Import Document Type is set for the Transaction, in the Transactions section under the Trading Partner screen.";
        /// <summary>
        /// Has no placeholder, so it can be shown as written. The messages around it that carry {0}
        /// or {1} have to go through composite formatting such as string.Format, or the braces show
        /// up literally in the text the user sees.
        /// </summary>
        public const string MSG_ACCOUNT_ID_ERROR = "Accounting ID not found";
        /// <summary>
        /// {0} takes the accounting ID. Formatting with ACC1 gives "Trading Partner is not defined.
        /// Accounting ID: ACC1", and the two spaces after the period are kept exactly as written.
        /// </summary>
        public const string MSG_TRADING_PARTNER_ERROR = "Trading Partner is not defined.  Accounting ID: {0}";
        /// <summary>
        /// {0} is the transaction number. Formatting with 7 gives "Transaction # 7 Skipped", with a
        /// space on each side of the hash sign.
        /// </summary>
        public const string MSG_TRANSACTON_SKIPPED = "Transaction # {0} Skipped";
        /// <summary>
        /// Takes two placeholders, filled by position: {0} follows "for" and {1} follows "from". If
        /// only one argument is supplied, string.Format throws FormatException, because {1} has
        /// nothing to refer to.
        /// </summary>
        public const string MSG_TRANSACTION_CREATION_ERROR = "Mapper file could not be created for {0} from {1}";
        public const string MSG_INVALID_FIELD_CONVERSION_ERROR = "Invalid index, could not locate Field Conversion in BSP";
        public const string MSG_DOCUMENT_ID_ERROR = "Document ID Column not set.  Please contact AllaDex to have this BSP format fixed";
        /// <summary>
        /// {0} is the value whose syntax was rejected. The placeholder is not quoted here, unlike
        /// the bracket and parentheses messages further down, which wrap their value in double
        /// quotes.
        /// </summary>
        public const string MSG_INVALID_VALUE_SYNTAX_ERROR = "Invalid syntax in Value {0}";
        /// <summary>
        /// {0} is inserted before the words "Partner Setup". For example, formatting with Import
        /// gives "Partner missing from Import Partner Setup".
        /// </summary>
        public const string MSG_PARTNER_ACCOUNT_ID_ERROR = "Partner missing from {0} Partner Setup";
        public const string MSG_INVALID_FORMAT_TYPE_ERROR = "Invalid Format Type";
        public const string MSG_INVALID_TRANSACTION_INDEX_ERROR = "Invalid Transaction Index";
        public const string MSG_NO_IMPORT_FORMAT_ERROR = "Data file could not be mapped to an Import format";
        /// <summary>
        /// The escaped \" sequences put literal double quotes around the inserted value. Formatting
        /// with abc gives: Brackets not set correctly in value: "abc".
        /// </summary>
        public const string MSG_BRACKET_ERROR = "Brackets not set correctly in value: \"{0}\"";
        /// <summary>
        /// Paired with the next constant. This one covers closing parentheses that outnumber
        /// opening ones, and the next covers closing parentheses that fall short. Both quote the
        /// whole value through {0}.
        /// </summary>
        public const string MSG_EXCESS_PARENTHESES_ERROR = "Too many ending parentheses in value: \"{0}\"";
        public const string MSG_MISSING_PARENTHESES_ERROR = "Not enough ending parentheses in value: \"{0}\"";
        /// <summary>
        /// Holds exactly the same text as MSG_INVALID_FORMAT_TYPE_ERROR above. The two are separate
        /// constants, so editing one leaves the other unchanged, and the shown text alone cannot
        /// tell which of them produced a message.
        /// </summary>
        public const string MSG_INVALID_FORMAT_TYPE = "Invalid Format Type";
        // *****

        public const string MSG_PARAM_PARSER_INVALID_COLUMN_ERROR = "Invalid column position: \"{0}\"";
        /// <summary>
        /// The previous line reports a bad column position alone, while this one covers a combined
        /// row and column position. Both quote the offending text through {0}.
        /// </summary>
        public const string MSG_PARAM_PARSER_INVALID_ROW_ERROR = "Invalid row/column position: \"{0}\"";
        public const string MSG_PARAM_PARSER_INVALID_ADDRESS_ERROR = "Invalid address information: \"{0}\"";
        public const string MSG_PARAM_PARSER_INVALID_TOKEN_ERROR = "Invalid token name: \"{0}\"";
        public const string MSG_PARAM_PARSER_INVALID_LINK_TOKEN = "Invalid token name for link: \"{0}\"";
        /// <summary>
        /// {0} is the lookup or default name that could not be resolved. The text is quoted the
        /// same way as the other parser messages in this block.
        /// </summary>
        public const string MSG_PARAM_PARSER_INVALID_FIELD_CONVERSION = "Invalid lookup or default name: \"{0}\"";
        public const string MSG_PARAM_PARSER_INVALID_TERMS_ERROR = "Invalid terms information: \"{0}\"";
        public const string MSG_PARAM_PARSER_INVALID_ACCOUNT_ERROR = "Invalid account information: \"{0}\"";
        /// <summary>
        /// The eight accepted prefixes are written into the text itself: A:, C:, D:, F:, I:, L:, R:
        /// and T:. If that set changes, this string has to be edited by hand to match. Formatting
        /// with X: gives Invalid parameter prefix "X:", followed by the list. The I: prefix is the
        /// one that begins the row-count validation strings further down.
        /// </summary>
        public const string MSG_PARAM_PARSER_INVALID_PARAMETER_PREFIX = "Invalid parameter prefix \"{0}\".  Prefix must be A:, C:, D:, F:, I:, L:, R: or T:";
        /// <summary>
        /// This and the next two constants cover three separate bracket faults, each quoting the
        /// value through {0}: a second opening bracket before the first one closes, a closing
        /// bracket with no opening bracket, and an opening bracket that never closes.
        /// </summary>
        public const string MSG_PARAM_PARSER_MISMATCHED_BRACKET_ERROR = "Second open bracket found before closing bracket: \"{0}\"";
        public const string MSG_PARAM_PARSER_OPEN_BRACKET_ERROR = "Close bracket without corresponding open bracket: \"{0}\"";
        public const string MSG_PARAM_PARSER_CLOSING_BRACKET_ERROR = "Open bracket never closed: \"{0}\"";
        /// <summary>
        /// This message flags a misplaced operator, while the next one flags an operator symbol
        /// that is not recognised at all. Both show the offending text in quotes.
        /// </summary>
        public const string MSG_PARAM_PARSER_MATH_SYNTAX_ERROR = "Math operator syntax error \"{0}\"";
        public const string MSG_PARAM_PARSER_MATH_OPERATOR_ERROR = "Unknown math operator \"{0}\"";
        /// <summary>
        /// This is the only parser message in this block without a placeholder. It is the catch-all
        /// when no more specific equation error fits.
        /// </summary>
        public const string MSG_PARAM_PARSER_EQUATION_ERROR = "Unknown equation syntax error";
        /// <summary>
        /// Reading the neighbouring texts together, an equation may not start with an operator, a
        /// number must be followed by an operator, and an operator must be followed by a number or
        /// a function. Each message quotes the point where the rule failed.
        /// </summary>
        public const string MSG_PARAM_PARSER_INVALID_EQUATION_START_ERROR = "Equation starts with math symbol: \"{0}\"";
        public const string MSG_PARAM_PARSER_OPERATOR_EXPECTED_ERROR = "Number not followed by math operator: \"{0}\"";
        public const string MSG_PARAM_PARSER_VALUE_EXPECTED_ERROR = "Math operator not followed by number or function: \"{0}\"";
        /// <summary>
        /// Raised for a character that does not belong in a numeric equation. The next constant
        /// covers input that ends while an equation is still expected to continue.
        /// </summary>
        public const string MSG_PARAM_PARSER_INVALID_EXPRESSION_CHARACTER_ERROR = "Unknown character found in numeric equation: \"{0}\"";
        public const string MSG_PARAM_PARSER_END_OF_EXPRESSION_ERROR = "End of equation encountered: \"{0}\"";
        /// <summary>
        /// {0} is the function name that could not be found. The related message for a function
        /// missing its closing parenthesis sits two lines below.
        /// </summary>
        public const string MSG_PARAM_PARSER_UNKNOWN_FUNCTION_ERROR = "Unknown function: \"{0}\"";
        /// <summary>
        /// Takes three placeholders. Formatting with ("&lt;&gt;", "Cmp", "a,b") gives: Invalid
        /// logical operator: "&lt;&gt;" in comparision Cmp(a,b). {1} and {2} together rebuild the
        /// call, so {2} should be the argument list without its surrounding parentheses.
        /// </summary>
        public const string MSG_PARAM_PARSER_INVALID_LOGICAL_OPERATOR_ERROR = "Invalid logical operator: \"{0}\" in comparision {1}({2})";
        public const string MSG_PARAM_PARSER_CLOSING_PARENTHESES_ERROR = "Function not closed: \"{0}\"";
        /// <summary>
        /// {0} and {1} form name(arguments) inside the quotes. For example, ("Cmp", "a") gives:
        /// Invalid condition, incorrect number of parameters in comparison: "Cmp(a)".
        /// </summary>
        public const string MSG_PARAM_PARSER_INVALID_CONDITION = "Invalid condition, incorrect number of parameters in comparison: \"{0}({1})\"";

        // XSLT Transform XML Labels
        public const string XML_NODE_FLD_ITEMCAT_ITEMFIELD = "ItemField";
        /// <summary>
        /// Element names for the item category XML that goes through the XSLT transform. ItemField
        /// and ItemFieldDesc are distinct names, so a transform that matches one of them will not
        /// pick up the other.
        /// </summary>
        public const string XML_NODE_FLD_ITEMCAT_ITEMDESC = "ItemFieldDesc";
        public const string XML_NODE_FLD_ITEMCAT_ITEMTRANSLATION = "ItemTranslation";
        /// <summary>
        /// Income, Expense and CostOfSales here are the same strings as
        /// XML_NODE_RESPONSE_ACCOUNTS_INCOME, _EXPENSE and _COST further down. They are separate
        /// constants, so they must be kept equal by hand wherever they are meant to match.
        /// </summary>
        public const string XML_NODE_FLD_ITEMCAT_INCOME = "Income";
        public const string XML_NODE_FLD_ITEMCAT_EXPENSE = "Expense";
        public const string XML_NODE_FLD_ITEMCAT_COSTOFSALES = "CostOfSales";
        public const string XML_NODE_FLD_ITEMCAT_FIELD_ID = "ItemFieldID";
        /// <summary>
        /// Ends in an underscore. A suffix appended to it stays part of the same element name, so
        /// Field_ followed by 3 becomes Field_3.
        /// </summary>
        public const string XML_NODE_FLD_ITEMCAT_FIELD_PREFIX = "Field_";
        public const string XML_NODE_FLD_ITEMCAT_XML = "ItemCatXML";
        /// <summary>
        /// Request element names for account lookups. The general RequestAccounts sits alongside
        /// separate receivable, payable, income, expense and cost-of-sales variants, and GlAccount
        /// names the value node.
        /// </summary>
        public const string XML_NODE_REQUEST_ACCOUNTS = "RequestAccounts";
        public const string XML_NODE_REQUEST_ACCOUNT_VALUE = "GlAccount";
        public const string XML_NODE_REQUEST_ACCOUNTS_RECEIVABLE = "RequestAccountsReceivable";
        public const string XML_NODE_REQUEST_ACCOUNTS_PAYABLE = "RequestAccountsPayable";
        public const string XML_NODE_REQUEST_ACCOUNTS_INCOME_ACCOUNT = "RequestIncomeAccount";
        public const string XML_NODE_REQUEST_ACCOUNTS_EXPENSE_ACCOUNT = "RequestExpenseAccount";
        public const string XML_NODE_REQUEST_ACCOUNTS_COST_ACCOUNT = "RequestCostOfSalesAccount";
        /// <summary>
        /// Holds the value Partner, the same as XML_NODE_REQUEST_PARAM_LINKBACK_PARTNER below. The
        /// two keep separate identifiers, but they produce and match the same element.
        /// </summary>
        public const string XML_NODE_REQUEST_PARAM_PARTNER = "Partner";
        public const string XML_NODE_REQUEST_PARAM_COMPANY = "Company";
        public const string XML_NODE_REQUEST_PARAM_ITEM = "Item";
        public const string XML_NODE_RESPONSE_ACCOUNTS_RECEIVABLE = "Receivable";
        public const string XML_NODE_RESPONSE_ACCOUNTS_PAYABLE = "Payable";
        public const string XML_NODE_RESPONSE_ACCOUNTS_INCOME = "Income";
        public const string XML_NODE_RESPONSE_ACCOUNTS_EXPENSE = "Expense";
        public const string XML_NODE_RESPONSE_ACCOUNTS_COST = "CostOfSales";
        public const string XML_NODE_REQUEST_ITEM = "RequestItem";
        /// <summary>
        /// Uses the mixed-case Id. XML names are case-sensitive, so Id and ID, as used by
        /// XML_BSP_ATR_VALUE_ID, are different names.
        /// </summary>
        public const string XML_NODE_REQUEST_PARAM_ID = "Id";
        /// <summary>
        /// RequestLinkBack takes the parameter names that follow: partner, document number, store
        /// number, partner ID, transaction name, document ID type and an InitializeMapper flag.
        /// </summary>
        public const string XML_NODE_REQUEST_LINKBACK_DOC = "RequestLinkBack";
        public const string XML_NODE_REQUEST_PARAM_LINKBACK_PARTNER = "Partner";
        public const string XML_NODE_REQUEST_PARAM_LINKBACK_DOCNUM = "DocNum";
        public const string XML_NODE_REQUEST_PARAM_LINKBACK_STORENUM = "StoreNum";
        public const string XML_NODE_REQUEST_PARAM_LINKBACK_PARTNER_ID = "PartnerID";
        public const string XML_NODE_REQUEST_PARAM_LINKBACK_TXNNAME = "TransactionName";
        public const string XML_NODE_REQUEST_PARAM_LINKBACK_DOC_ID_TYPE = "DocIDType";
        public const string XML_NODE_REQUEST_PARAM_LINKBACK_INIT_MAPPER = "InitializeMapper";
        /// <summary>
        /// The default and lookup requests share a layout: a name, a level, and value elements. The
        /// lookup request carries both an internal and an external value.
        /// </summary>
        public const string XML_NODE_REQUEST_DEFAULT = "RequestDefault";
        public const string XML_NODE_REQUEST_PARAM_DEFAULT_NAME = "DefaultName";
        public const string XML_NODE_REQUEST_PARAM_DEFAULT_VALUE = "DefaultValue";
        public const string XML_NODE_REQUEST_PARAM_DEFAULT_LEVEL = "DefaultLevel";
        public const string XML_NODE_REQUEST_LOOKUP = "RequestLookup";
        public const string XML_NODE_REQUEST_PARAM_LOOKUP_NAME = "LookupName";
        public const string XML_NODE_REQUEST_PARAM_LOOKUP_LEVEL = "LookupLevel";
        public const string XML_NODE_REQUEST_PARAM_INTERNAL_VALUE = "InternalValue";
        public const string XML_NODE_REQUEST_PARAM_EXTERNAL_VALUE = "ExternalValue";
        /// <summary>
        /// RequestConfiguration identifies its target by TradingPartnerName and FormatName.
        /// UpdateConfiguration is a separate element name.
        /// </summary>
        public const string XML_NODE_REQUEST_CONFIGURATION = "RequestConfiguration";
        public const string XML_NODE_REQUEST_PARAM_PARTNER_NAME = "TradingPartnerName";
        public const string XML_NODE_REQUEST_PARAM_FORMAT_NAME = "FormatName";
        public const string XML_NODE_REQUEST_UPDATE_CONFIGURATION = "UpdateConfiguration";
        /// <summary>
        /// SaveTransaction also appears as XML_RESPONSE_NODE_SAVE_TRANSACTION, so the same element
        /// name is used on both the request and the response side.
        /// </summary>
        public const string XML_NODE_REQUEST_SAVE_TRANSACTION = "SaveTransaction";
        public const string XML_NODE_REQUEST_ACCOUNT_ID = "RequestAccountID";
        public const string XML_NODE_REQUEST_DOC_TYPE = "DocType";
        public const string XML_NODE_REQUEST_TRADING_PARTNER = "RequestTradingPartner";
        public const string XML_NODE_REQUEST_PARAM_ACCOUNT_ID = "AccountingID";
        public const string XML_NODE_REQUEST_PARAM_COMPANY_NAME = "CompanyName";
        /// <summary>
        /// InternalCompanyID is also the value of XML_NODE_REQUEST_INTERNAL_COMPANY_ID a few lines
        /// below, so both identifiers produce and match the same element.
        /// </summary>
        public const string XML_NODE_REQUEST_PARAM_INTERNAL_COMPANY_ID = "InternalCompanyID";
        /// <summary>
        /// RequestAddress parameters cover a type, a name, four address lines, city, state, zip,
        /// country, and three code fields. The response side further down uses different element
        /// names, such as AddressLine1 and ZipCode.
        /// </summary>
        public const string XML_NODE_REQUEST_ADDRESS = "RequestAddress";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_TYPE = "Type";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_NAME = "Name";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_ADDRESS1 = "Address1";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_ADDRESS2 = "Address2";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_ADDRESS3 = "Address3";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_ADDRESS4 = "Address4";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_CITY = "City";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_STATE = "State";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_ZIPCODE = "Zip";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_COUNTRY = "Country";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_ACCOUNT_CODE = "AccountAddrCode";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_CODE = "Code";
        public const string XML_NODE_REQUEST_PARAM_ADDRESS_CODE_QUALIFIER = "CodeQualifier";
        public const string XML_NODE_REQUEST_UCC_128 = "RequestUcc128";
        public const string XML_NODE_REQUEST_COMPANY_NAME = "RequestCompanyName";
        public const string XML_NODE_REQUEST_CUSTOMER_ID = "RequestCustomerID";
        public const string XML_NODE_REQUEST_TRADING_PARTNER_ID = "RequestTradingPartnerID";
        public const string XML_NODE_REQUEST_UNIQUE_DOCUMENT_ID = "RequestUniqueDocumentID";
        public const string XML_NODE_REQUEST_INTERNAL_COMPANY_ID = "InternalCompanyID";
        public const string XML_NODE_REQUEST_INTEGRATED_TXN_ID = "IntegratedTxnID";

        /// <summary>
        /// These address type values contain spaces, as in Ship To and Bill To. XML element names
        /// cannot contain spaces, so these strings can only serve as text or attribute values, not
        /// as element names.
        /// </summary>
        public const string XML_REQUEST_ADDRESS_TYPE_STORE = "Store";
        public const string XML_REQUEST_ADDRESS_TYPE_SHIPTO = "Ship To";
        public const string XML_REQUEST_ADDRESS_TYPE_DIST_CENTER = "Distribution Center";
        public const string XML_REQUEST_ADDRESS_TYPE_BILLTO = "Bill To";
        /// <summary>
        /// Mode and its values Raw, Xml and Native match XML_FRAMEWORK_DATAMODE_ATR and the
        /// XML_FRAMEWORK_DATAMODE_* constants string for string. A change has to be made in both
        /// groups to keep them comparable.
        /// </summary>
        public const string XML_RESPONSE_ATR_MODE = "Mode";
        public const string XML_RESPONSE_MODE_RAW = "Raw";
        public const string XML_RESPONSE_MODE_XML = "Xml";
        public const string XML_RESPONSE_MODE_NATIVE = "Native";
        /// <summary>
        /// Response element names for item results. They include the user item ID, three GL account
        /// nodes and a description.
        /// </summary>
        public const string XML_RESPONSE_NODE_ITEMS = "Items";
        public const string XML_RESPONSE_NODE_ITEM_USER_ITEM_ID = "UserItemID";
        public const string XML_RESPONSE_NODE_ITEM_INCOME_GL_ACCOUNT = "IncomeGLAccount";
        public const string XML_RESPONSE_NODE_ITEM_EXPENSES_GL_ACCOUNT = "ExpensesGLAccount";
        public const string XML_RESPONSE_NODE_ITEM_COS_GL_ACCOUNT = "CostOfSalesGLAccount";
        public const string XML_RESPONSE_NODE_ITEM_DESCRIPTION = "Description";
        /// <summary>
        /// The response address nodes use AddressLine1 to AddressLine4 and ZipCode, while the
        /// request side uses Address1 to Address4 and Zip. Code that maps between the two must
        /// translate these names and cannot copy them across.
        /// </summary>
        public const string XML_RESPONSE_NODE_ADDRESSES = "Addresses";
        public const string XML_RESPONSE_NODE_ADDRESS_CODE = "AddressCode";
        public const string XML_RESPONSE_NODE_ADDRESS_NAME = "Name";
        public const string XML_RESPONSE_NODE_ADDRESS_LINE1 = "AddressLine1";
        public const string XML_RESPONSE_NODE_ADDRESS_LINE2 = "AddressLine2";
        public const string XML_RESPONSE_NODE_ADDRESS_LINE3 = "AddressLine3";
        public const string XML_RESPONSE_NODE_ADDRESS_LINE4 = "AddressLine4";
        public const string XML_RESPONSE_NODE_ADDRESS_CITY = "City";
        public const string XML_RESPONSE_NODE_ADDRESS_STATE = "State";
        public const string XML_RESPONSE_NODE_ADDRESS_ZIP = "ZipCode";
        public const string XML_RESPONSE_NODE_ADDRESS_COUNTRY = "Country";

        // Trading Partner Lookup Response XML Elements 
        public const string XML_RESPONSE_NODE_PARTNERS = "Partners";
        /// <summary>
        /// The element name is AccountID, the same text as XML_FRAMEWORK_STATUS_ACCOUNTID_ATR and
        /// XML_REQUEST_CFG_ACCOUNTID, whatever the identifier here suggests.
        /// </summary>
        public const string XML_RESPONSE_NODE_PARTNER_CODE = "AccountID";
        public const string XML_RESPONSE_NODE_DISPLAY_NAME = "DisplayName";
        public const string XML_RESPONSE_NODE_PARTNER_NAME = "Name";
        /// <summary>
        /// Transactions and Transaction form the list node and the entry node of the transaction
        /// list in the lookup response. Each entry's fields are named by the constants that follow.
        /// </summary>
        public const string XML_RESPONSE_NODE_TRANSACTIONS = "Transactions";
        public const string XML_RESPONSE_NODE_TRANSACTION = "Transaction";
        public const string XML_RESPONSE_NODE_TXNID = "TransactionID";
        public const string XML_RESPONSE_NODE_TXNKEY = "TransactionKey";
        public const string XML_RESPONSE_NODE_TXNTYPE = "TransactionType";
        public const string XML_RESPONSE_NODE_TXNDATE = "TransactionDate";
        public const string XML_RESPONSE_NODE_TXNAMOUNT = "TransactionAmount";
        public const string XML_RESPONSE_NODE_TXNSTATUS = "TransactionStatus";
        public const string XML_RESPONSE_NODE_CUSTNAME = "CustomerName";
        public const string XML_RESPONSE_NODE_CONSOLIDATIONKEY = "ConsolidationKey";
        /// <summary>
        /// ConsolidatedTransactions has the same value as
        /// XML_FRAMEWORK_RESPONSE_CONSOLIDATED_TXNS_NODE, so either identifier matches that
        /// element.
        /// </summary>
        public const string XML_RESPONSE_NODE_CONSOLIDATED_TXNS = "ConsolidatedTransactions";
        public const string XML_RESPONSE_NODE_SAVE_TRANSACTION = "SaveTransaction";
        /// <summary>
        /// These two are the status values that appear in TransactionStatus. Comparisons against
        /// them are case-sensitive in plain string equality.
        /// </summary>
        public const string XML_RESPONSE_TXNSTATUS_PROCESSED = "Processed";
        public const string XML_RESPONSE_TXNSTATUS_UNPROCESSED = "Unprocessed";

        // TC BSP Framework XML Labels
        public const string XML_FRAMEWORK_REQUEST_NODE = "TcBspFrameworkRequest";
        /// <summary>
        /// Names for the framework request and response envelope, with separate schema and data
        /// nodes for each side. ResponseStatus is the node that holds the status.
        /// </summary>
        public const string XML_FRAMEWORK_RESPONSE_NODE = "TcBspFrameworkResponse";
        public const string XML_FRAMEWORK_REQUEST_SCHEMA_NODE = "RequestSchema";
        public const string XML_FRAMEWORK_RESPONSE_SCHEMA_NODE = "ResponseSchema";
        public const string XML_FRAMEWORK_REQUEST_DATA_NODE = "RequestData";
        public const string XML_FRAMEWORK_RESPONSE_DATA_NODE = "ResponseData";
        public const string XML_FRAMEWORK_RESPONSE_STATUS_NODE = "ResponseStatus";
        public const string XML_FRAMEWORK_RESPONSE_CONSOLIDATED_TXNS_NODE = "ConsolidatedTransactions";
        public const string XML_FRAMEWORK_RESPONSE_CONSOLIDATED_TXN_NODE = "ConsolidatedTransaction";
        public const string XML_FRAMEWORK_DATAMODE_ATR = "Mode";
        /// <summary>
        /// Parameters and Parameter, together with the Type and Name attributes, are the same names
        /// that appear literally inside the XML_QUERY_PARAMETER expressions. Renaming any of them
        /// here does not change those query strings.
        /// </summary>
        public const string XML_FRAMEWORK_PARAMETERS_NODE = "Parameters";
        public const string XML_FRAMEWORK_VALUE_NODE = "Value";
        public const string XML_FRAMEWORK_PARAMETER_NODE = "Parameter";
        public const string XML_FRAMEWORK_PARAMTYPE_ATR = "Type";
        public const string XML_FRAMEWORK_PARAMNAME_ATR = "Name";
        /// <summary>
        /// The Status node carries its code, severity, message, account ID and transaction type as
        /// attributes, not as child elements.
        /// </summary>
        public const string XML_FRAMEWORK_STATUS_NODE = "Status";
        public const string XML_FRAMEWORK_STATUS_CODE_ATR = "StatusCode";
        public const string XML_FRAMEWORK_STATUS_SEVERITY_ATR = "StatusSeverity";
        public const string XML_FRAMEWORK_STATUS_MESSAGE_ATR = "StatusMessage";
        public const string XML_FRAMEWORK_STATUS_ACCOUNTID_ATR = "AccountID";
        public const string XML_FRAMEWORK_STATUS_TXNTYPE_ATR = "TransactionType";
        public const string FRAMEWORK_SKIP_UPDATECONFIGURATION_NODE = "SkipUpdateConfiguration";

        public const string XML_FRAMEWORK_DATAMODE_XML = "Xml";
        public const string XML_FRAMEWORK_DATAMODE_RAW = "Raw";
        public const string XML_FRAMEWORK_DATAMODE_NATIVE = "Native";
        /// <summary>
        /// The informational severity is written as Info, not Information, so it must be compared
        /// against this exact value.
        /// </summary>
        public const string XML_FRAMEWORK_STATUS_SEVERITY_SUCCESS = "Success";
        public const string XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION = "Info";
        public const string XML_FRAMEWORK_STATUS_SEVERITY_ERROR = "Error";
        public const string XML_FRAMEWORK_STATUS_SEVERITY_WARNING = "Warning";
        /// <summary>
        /// Fixed summary texts for the status message, one for failure and one for success. Neither
        /// takes a placeholder.
        /// </summary>
        public const string XML_FRAMEWORK_STATUS_IMPORT_FAILURE = "Transactions failed to import.";
        public const string XML_FRAMEWORK_STATUS_IMPORT_SUCCESS = "Transactions successfully imported.";
        /// <summary>
        /// Parameter Type values. Configuration is also spelled out inside the XML_QUERY_PARAMETER
        /// XPath strings, so the two have to stay equal.
        /// </summary>
        public const string XML_FRAMEWORK_PARAMTYPE_ITEM = "Items";
        public const string XML_FRAMEWORK_PARAMTYPE_ADDRESS = "Addresses";
        public const string XML_FRAMEWORK_PARAMTYPE_CONFIG = "Configuration";
        public const string XML_FRAMEWORK_PARAMTYPE_TXN = "Transactions";
        public const string XML_FRAMEWORK_PARAM_TXNKEY = "TransactionKey";
        public const string XML_FRAMEWORK_PARAM_TXNID = "TransactionID";
        public const string XML_FRAMEWORK_PARAM_CUSTNAME = "CustomerName";
        public const string XML_FRAMEWORK_TXN_NODE = "Transaction";
        public const string XML_FRAMEWORK_TXNTYPE_ATR = "TransactionType";

        // Native Request Database Parameters
        public const string XML_REQUEST_MAP = "RequestMap";
        /// <summary>
        /// The map, configuration-read and configuration-update groups repeat PartnerName and
        /// FormatName as separate constants. Each group keeps its own identifiers, but they produce
        /// the same text.
        /// </summary>
        public const string XML_REQUEST_MAP_PARTNERNAME = "PartnerName";
        public const string XML_REQUEST_MAP_FORMATNAME = "FormatName";
        public const string XML_REQUEST_MAP_MAPINDEX = "MapIndex";
        public const string XML_REQUEST_MAP_CONSOLIDATIONKEY = "ConsolidationKey";
        public const string XML_REQUEST_CFG_PARTNERNAME = "PartnerName";
        public const string XML_REQUEST_CFG_FORMATNAME = "FormatName";
        public const string XML_REQUEST_CFG_TXNID = "TransactionID";
        public const string XML_REQUEST_CFG_ACCOUNTID = "AccountID";
        public const string XML_UPDATE_CFG_PARTNERNAME = "PartnerName";
        public const string XML_UPDATE_CFG_FORMATNAME = "FormatName";
        public const string XML_UPDATE_CFG_TXNID = "TransactionID";
        public const string XML_UPDATE_CFG_ACCOUNTID = "AccountID";
        /// <summary>
        /// Only the update group has a Configuration entry. The read group carries just the four
        /// identifying fields.
        /// </summary>
        public const string XML_UPDATE_CFG_CONFIGURATION = "Configuration";

        // Parameter Parser Validation Types. This string is specifically used for Item Field Conversion
        // so a failure only returns a warning and not an error message. This string should only be used
        // during validation and not actual parameter mapping.
        public const string EP_SP_FILE_ROW_COUNT_STR = "I:Row Count - File";
        /// <summary>
        /// Both strings begin with I:, one of the prefixes listed in
        /// MSG_PARAM_PARSER_INVALID_PARAMETER_PREFIX. They differ only after the dash, File versus
        /// Transaction, so a comparison has to match the whole string.
        /// </summary>
        public const string EP_SP_TXN_ROW_COUNT_STR = "I:Row Count - Transaction";

        // XPath Queries
        public const string XML_QUERY_PARAMETERS = "Parameters/Parameter";
        /// <summary>
        /// {0} is placed inside a single-quoted XPath literal, so the name must not contain an
        /// apostrophe. Formatting with SOCreationOnExport yields exactly the expression stored in
        /// XML_QUERY_SALES_ORDER_CREATION on the next line.
        /// </summary>
        public const string XML_QUERY_PARAMETER = "Parameters/Parameter[@Type='Configuration'][@Name='{0}']";
        public const string XML_QUERY_SALES_ORDER_CREATION = "Parameters/Parameter[@Type='Configuration'][@Name='SOCreationOnExport']";
        /// <summary>
        /// Like its neighbours, this is a fixed form of XML_QUERY_PARAMETER with the name already
        /// filled in, selecting the Configuration parameter whose Name is UsePartnerLevelSettings.
        /// </summary>
        public const string XML_QUERY_PARTNER_LEVEL_SETTINGS = "Parameters/Parameter[@Type='Configuration'][@Name='UsePartnerLevelSettings']";
        public const string XML_QUERY_QUOTE_CREATION = "Parameters/Parameter[@Type='Configuration'][@Name='ExportPOcreateQuote']";
        public const string XML_QUERY_BSP_PURCHASE_ORDER = "Docs/Doc[@Name='PURCHASE ORDER']";
        public const string XML_QUERY_BSP_SALES_ORDER = "Docs/Doc[@Name='SALES ORDER']";
        public const string XML_QUERY_BSP_QUOTE = "Docs/Doc[@Name='QUOTE']";

        /// <summary>
        /// The names include spaces and are upper case, and XPath string equality is
        /// case-sensitive. A Doc named Purchase Order would therefore not be matched by the queries
        /// above.
        /// </summary>
        public const string FORMAT_DOC_TYPE_PURCHASE_ORDER = "PURCHASE ORDER";
        public const string FORMAT_DOC_TYPE_SALES_ORDER = "SALES ORDER";
        public const string FORMAT_DOC_TYPE_QUOTE = "QUOTE";

        //Exception Severity Types; used for error versus warning loggin
        public const string EXCEPTION_DATA_GLOBAL = "Global";
        /// <summary>
        /// Category labels for exceptions, with the values Global, TradingPartner and Formula.
        /// </summary>
        public const string EXCEPTION_DATA_TRADING_PARTNER = "TradingPartner";
        public const string EXCEPTION_DATA_FORMULA = "Formula";

        /// <summary>
        /// The only integer constant in the class. Like the strings, its value is embedded at
        /// compile time in each caller that uses it.
        /// </summary>
        public const int TOKEN_SHIPPING_CONTAINER_CODE = 2237;

        // BSP Format XML Labels
        public const string XML_BSP_IMPORT_FORMATS = "//ImportFormats/ImportFormat";
        /// <summary>
        /// These four expressions begin with //, so they match elements anywhere in the document,
        /// starting from the root, regardless of which node they are evaluated against.
        /// </summary>
        public const string XML_BSP_EXPORT_FORMATS = "//ExportFormats/ExportFormat";
        public const string XML_BSP_FORMAT_PARTNERS = "//PartnerFormats/PartnerFormat";
        public const string XML_BSP_FORMAT_ITEMS = "//ItemFormats/ItemFormat";

        /// <summary>
        /// Bare element names matching the path segments used just above. Use these when creating
        /// or naming nodes, and the // paths when searching for them.
        /// </summary>
        public const string XML_BSP_NODE_EXPORT_FORMATS = "ExportFormats";
        public const string XML_BSP_NODE_IMPORT_FORMATS = "ImportFormats";
        public const string XML_BSP_NODE_PARTNER_FORMATS = "PartnerFormats";
        public const string XML_BSP_NODE_ITEM_FORMATS = "ItemFormats";
        /// <summary>
        /// ATR constants name attributes and NODE constants name child elements. Both Name and
        /// BSPFormatID are attributes, while Type and TPName are child nodes.
        /// </summary>
        public const string XML_BSP_ATR_FORMAT_TYPE = "FormatType";
        public const string XML_BSP_ATR_FORMAT_FILE_SEP = "FormatFileSep";
        public const string XML_BSP_ATR_FORMAT_FILE_EXT = "FormatFileExt";
        public const string XML_BSP_ATR_FORMAT_NAME = "Name";
        public const string XML_BSP_ATR_FORMAT_ID = "BSPFormatID";
        public const string XML_BSP_NODE_FORMAT_TYPE = "Type";
        public const string XML_BSP_NODE_FORMAT_PARTNER_NAME = "TPName";
        /// <summary>
        /// The format identifier settings: a row, a cell, the string to look for, and an
        /// exact-match flag.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_IDENTIFIER_ROW = "FormatIdentifierRow";
        public const string XML_BSP_NODE_FORMAT_IDENTIFIER_CELL = "FormatIdentifierCell";
        public const string XML_BSP_NODE_FORMAT_IDENTIFIER_STR = "FormatIdentifierStr";
        public const string XML_BSP_NODE_FORMAT_IDENTIFIER_EXACT_MATCH = "FormatIdentifierExactMatch";
        public const string XML_BSP_NODE_FORMAT_IGNORE_ROW = "IgnoreRow";
        public const string XML_BSP_NODE_FORMAT_IGNORE_VALUE = "IgnoreValue";
        public const string XML_BSP_NODE_FORMAT_HEADER_INCLUDED = "HeaderIncluded";
        public const string XML_BSP_NODE_FORMAT_HEADER_SPLIT = "HeaderSplit";
        public const string XML_BSP_NODE_FORMAT_REPEAT_HEADER_INFO = "RepeatHeaderInfo";
        public const string XML_BSP_NODE_FORMAT_DOC_ID_COL = "DocIDCol";
        public const string XML_BSP_NODE_FORMAT_DOC_ID_ROW = "DocIDRow";
        public const string XML_BSP_NODE_FORMAT_ITEM_ID_COL = "ItemIDCol";
        public const string XML_BSP_NODE_FORMAT_ITEM_ID_ROW = "ItemIDRow";
        public const string XML_BSP_NODE_FORMAT_ITEM_ID_COL_STR = "ItemIDColStr";
        public const string XML_BSP_NODE_FORMAT_ITEM_ID_PARAM_INDEX = "ItemIDParamIndex";
        public const string XML_BSP_NODE_FORMAT_LINK_TRANS_NAME = "LinkTransName";
        public const string XML_BSP_NODE_FORMAT_LINK_PARTNER_ID = "LinkPartnerID";
        public const string XML_BSP_NODE_FORMAT_LINK_PARTNER_COL_STR = "LinkPartnerColStr";
        /// <summary>
        /// There are two sets of link transaction ID column settings. The second set is marked by a
        /// trailing 2 in both the value and the identifier.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_LINK_TRANS_ID_COL = "LinkTransIDCol";
        public const string XML_BSP_NODE_FORMAT_LINK_TRANS_ID_COL_STR = "LinkTransIDColStr";
        public const string XML_BSP_NODE_FORMAT_LINK_TRANS_ID_COL2 = "LinkTransIDCol2";
        public const string XML_BSP_NODE_FORMAT_LINK_TRANS_ID_COL_STR2 = "LinkTransIDColStr2";
        public const string XML_BSP_NODE_FORMAT_LINK_TRANS_ID_TYPE = "LinkTransIDType";
        public const string XML_BSP_NODE_FORMAT_SPLIT_FILE = "SplitFile";
        /// <summary>
        /// The split-file settings give an ID column and a column count separately for the header
        /// file and the item file.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_HEADER_FILE_ID_COL = "HeaderFileIDCol";
        public const string XML_BSP_NODE_FORMAT_HEADER_FILE_COL_COUNT = "HeaderFileColCount";
        public const string XML_BSP_NODE_FORMAT_ITEM_FILE_ID_COL = "ItemFileIDCol";
        public const string XML_BSP_NODE_FORMAT_ITEM_FILE_COL_COUNT = "ItemFileColCount";
        public const string XML_BSP_NODE_FORMAT_HEADER_MUST_BE_IN_ORDER = "HeaderMustBeInOrder";
        public const string XML_BSP_NODE_FORMAT_LINK_STORE_NUM_COL = "LinkStoreNumCol";
        public const string XML_BSP_NODE_FORMAT_LINK_STORE_NUM_COL_STR = "LinkStoreNumColStr";
        public const string XML_BSP_NODE_FORMAT_UNIQUE_COL = "UniqueCol";
        public const string XML_BSP_NODE_FORMAT_AUX_FORMAT_ONLY = "AuxFormatOnly";
        public const string XML_BSP_NODE_FORMAT_ACCOUNT_ID_COL = "AccountIDCol";
        public const string XML_BSP_NODE_FORMAT_ACCOUNT_ID_COL_STR = "AccountIDColStr";
        public const string XML_BSP_NODE_FORMAT_ACCOUNT_ID_PARAM_INDEX = "AccountIDParamIndex";
        public const string XML_BSP_NODE_FORMAT_SEQUENTIAL = "Sequential";
        public const string XML_BSP_NODE_FORMAT_ITEM_COUNT_ROW = "ItemCountRow";
        public const string XML_BSP_NODE_FORMAT_ITEM_COUNT_POSITION = "ItemCountPosition";
        public const string XML_BSP_NODE_FORMAT_TERMS_DESC_COL_NAME = "TermsDescriptionColName";
        public const string XML_BSP_NODE_FORMAT_TERMS_START_DATE_COL_NAME = "TermsStartDateColName";
        public const string XML_BSP_NODE_FORMAT_TERMS_DESC_PARAM_INDEX = "TermsDescriptionParamIndex";
        public const string XML_BSP_NODE_FORMAT_TERMS_START_DATE_PARAM_INDEX = "TermsStartDateParamIndex";
        public const string XML_BSP_NODE_FORMAT_USER_CHARGE_AMT_CALC_STR = "UserChargeAmountCalcStr";
        public const string XML_BSP_NODE_FORMAT_USER_CHARGE_AMT_PARAM = "UserChargeAmountParam";
        public const string XML_BSP_NODE_FORMAT_OVERRIDE_FILE_SEP = "OverrideFileSep";
        public const string XML_BSP_NODE_FORMAT_OVERRIDE_FORMAT_TYPE = "OverrideFormatType";
        public const string XML_BSP_NODE_FORMAT_OVERRIDE_FILE_EXT = "OverrideFileExt";
        public const string XML_BSP_NODE_FORMAT_OVERRIDE_FIELD_DELIM = "OverrideFieldDelim";
        public const string XML_BSP_NODE_FORMAT_INTEGRATION_TYPE = "IntegrationType";
        public const string XML_BSP_NODE_FORMAT_INTEGRATION_FORMAT = "IntegrationFormat";
        public const string XML_BSP_NODE_FORMAT_INCLUDE_EMPTY_VALUES = "IncludeEmptyColumnValues";
        public const string XML_BSP_NODE_FORMAT_DOC_ID_TOKEN = "DocIDToken";
        /// <summary>
        /// The value is RowID, with no Col, the same text as XML_BSP_NODE_ROWID, so the two
        /// identifiers produce the same element name. StoreID below likewise has no Col.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_ROW_ID_COL = "RowID";
        public const string XML_BSP_NODE_FORMAT_ROW_ID_ROW = "RowIDRow";
        public const string XML_BSP_NODE_FORMAT_ROW_ID_TOKEN = "RowIDToken";
        public const string XML_BSP_NODE_FORMAT_STORE_ID_COL = "StoreID";
        public const string XML_BSP_NODE_FORMAT_STORE_ID_ROW = "StoreIDRow";
        public const string XML_BSP_NODE_FORMAT_DISABLE_CROSS_ROW_LOOPING = "DisableCrossRowLooping";
        public const string XML_BSP_NODE_FORMAT_SINGLE_TXN_DOC = "SingleTransactionDocument";
        public const string XML_BSP_NODE_FORMAT_STANDALONE_TAG = "StandaloneTag";
        public const string XML_BSP_NODE_FORMAT_ENABLE_DUPLICATE_ROW_IDENTIFIERS = "EnableDuplicateRowIdentifiers";
        public const string XML_BSP_NODE_FORMAT_USE_UPDATED_LOOPKEY_LOGIC = "UseUpdatedLoopKeyLogic";
        public const string XML_BSP_NODE_FORMAT_COMPANY_ID_COL_STR = "CompanyIDColStr";
        public const string XML_BSP_NODE_FORMAT_COMPANY_ID_PARAM_INDEX = "CompanyIDParamIndex";
        public const string XML_BSP_NODE_FORMAT_TRANS_TYPE_ID_STR = "TransTypeIDStr";
        public const string XML_BSP_NODE_FORMAT_TRANS_TYPE_ID_PARAM_INDEX = "TransTypeIDParamIndex";
        public const string XML_BSP_NODE_FORMAT_INTEGRATED_TXN_ID_STR = "IntegratedTxnIDStr";
        public const string XML_BSP_NODE_FORMAT_INTERNAL_COMPANY_ID_STR = "InternalCompanyIDStr";
        /// <summary>
        /// ConsolidationKey is also the value of XML_REQUEST_MAP_CONSOLIDATIONKEY and
        /// XML_RESPONSE_NODE_CONSOLIDATIONKEY, so the same element name appears in the format, the
        /// map request and the response.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_CONSOLIDATION_KEY = "ConsolidationKey";
        public const string XML_BSP_NODE_FORMAT_ALLOW_RAGGED_LINES = "AllowRaggedLines";
        public const string XML_BSP_NODE_FORMAT_SKU = "SKU";
        /// <summary>
        /// AssemblyName and ClassName are stored as separate child nodes of the format.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_ASSEMBLY_NAME = "AssemblyName";
        public const string XML_BSP_NODE_FORMAT_CLASS_NAME = "ClassName";
        /// <summary>
        /// Descriptive metadata nodes for the format. The names in this group are read and written
        /// as plain element names.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_FILE_FORMAT_VERSION = "BSPFileFormatVersion";
        public const string XML_BSP_NODE_FORMAT_ACCOUNTING_SYSTEM_NAME = "AccountingSystemName";
        public const string XML_BSP_NODE_FORMAT_ACCOUNTING_SYSTEM_ID = "AccountingSystemID";
        public const string XML_BSP_NODE_FORMAT_PLUGIN_VERSION = "PlugInVersion";
        public const string XML_BSP_NODE_FORMAT_COMPILED = "Compiled";
        public const string XML_BSP_NODE_FORMAT_AUTHOR = "Author";
        public const string XML_BSP_NODE_FORMAT_APP_LEVEL = "AppLevel";

        // EDI Order Import/Export related tags
        public const string XML_BSP_NODE_FORMAT_USE_EDI_LIST_VALUES = "UseEDIListValues";

        // Integrated BSP Tags
        public const string XML_BSP_NODE_FORMAT_INTEGRATED = "Integrated";
        /// <summary>
        /// Integrated and IntegratedBSPName are separate child nodes of the format.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_BSPNAME = "IntegratedBSPName";

        // BSP Note
        public const string XML_BSP_NODE_FORMAT_NOTES = "PlugInNote";

        // BSP Metadata Fields
        public const string XML_BSP_NODE_FORMAT_SYSTEM_TYPE = "SystemType";
        /// <summary>
        /// SystemType and BSPType are separate child nodes of the format.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_BSP_TYPE = "BSPType";

        // BSP Auto Run Commands
        public const string XML_BSP_NODE_FORMAT_AUTORUN_EXPORT_CMD = "AutoRunExport";
        /// <summary>
        /// The command and parameter names do not follow one pattern. The commands are
        /// AutoRunExport and AutoRunImport, while the parameters are AutoRunParamsExport and
        /// AutoRunParamsImport.
        /// </summary>
        public const string XML_BSP_NODE_FORMAT_AUTO_RUN_EXPORT_PARAMS = "AutoRunParamsExport";
        public const string XML_BSP_NODE_FORMAT_AUTORUN_IMPORT_CMD = "AutoRunImport";
        public const string XML_BSP_NODE_FORMAT_AUTO_RUN_IMPORT_PARAMS = "AutoRunParamsImport";

        // BSP Parameters
        public const string XML_BSP_NODE_FRAMEWORK_PARAMS = "FrameworkParameters";
        /// <summary>
        /// Items, Addresses, Transactions and Configuration repeat the XML_FRAMEWORK_PARAMTYPE_*
        /// values, and Partners repeats XML_RESPONSE_NODE_PARTNERS. Each pair must be kept equal by
        /// hand.
        /// </summary>
        public const string XML_BSP_NODE_FRAMEWORK_ITEMS = "Items";
        public const string XML_BSP_NODE_FRAMEWORK_ADDRESSES = "Addresses";
        public const string XML_BSP_NODE_FRAMEWORK_TXNS = "Transactions";
        public const string XML_BSP_NODE_FRAMEWORK_CONFIG = "Configuration";
        public const string XML_BSP_NODE_FRAMEWORK_PARTNERS = "Partners";
        public const string XML_BSP_NODE_FRAMEWORK_PARAM = "Parameter";
        public const string XML_BSP_NODE_FRAMEWORK_OPTIONS = "FrameworkOptions";
        /// <summary>
        /// The enable flags are spelled unevenly: ItemEnabled and AddressEnabled are singular,
        /// PartnersEnabled is plural, and TransactionEnabled is singular.
        /// </summary>
        public const string XML_BSP_NODE_FRAMEWORK_ITEM_ENABLED = "ItemEnabled";
        public const string XML_BSP_NODE_FRAMEWORK_ADDRESS_ENABLED = "AddressEnabled";
        public const string XML_BSP_NODE_FRAMEWORK_TXN_ENABLED = "TransactionEnabled";
        public const string XML_BSP_NODE_FRAMEWORK_PARTNER_ENABLED = "PartnersEnabled";
        /// <summary>
        /// Attributes on each framework parameter node: name, description, control type and values.
        /// </summary>
        public const string XML_BSP_ATR_FRAMEWORK_NAME = "Name";
        public const string XML_BSP_ATR_FRAMEWORK_DESC = "Description";
        public const string XML_BSP_ATR_FRAMEWORK_CTRLTYPE = "ControlType";
        public const string XML_BSP_ATR_FRAMEWORK_VALUES = "Values";

        /// <summary>
        /// This path has no leading slash, so it is relative and only finds Column children under
        /// the node it is evaluated against. It equals XML_BSP_NODE_COLUMNS, a slash, and
        /// XML_BSP_NODE_COLUMN, and the same pattern repeats for rows, parameters, values and the
        /// later lists.
        /// </summary>
        public const string XML_BSP_FORMAT_COLUMNS = "Columns/Column";
        public const string XML_BSP_NODE_COLUMNS = "Columns";
        public const string XML_BSP_NODE_COLUMN = "Column";
        
        /// <summary>
        /// Attributes read from each Column element. Several of these values, such as CalcStr,
        /// ParamIndex, SubLoop and LoopIDToken, are reused under the same spelling by other element
        /// types further down.
        /// </summary>
        public const string XML_BSP_ATR_COLUMN_TITLE = "Title";
        public const string XML_BSP_ATR_COLUMN_DATA_TYPE = "DataType";
        public const string XML_BSP_ATR_COLUMN_SUB_TYPE = "SubType";
        public const string XML_BSP_ATR_COLUMN_SIZE = "Size";
        public const string XML_BSP_ATR_COLUMN_ITEM_LEVEL = "ItemLevel";
        public const string XML_BSP_ATR_COLUMN_CALC_STR = "CalcStr";
        public const string XML_BSP_ATR_COLUMN_PARAM_INDEX = "ParamIndex";
        public const string XML_BSP_ATR_COLUMN_SUB_LOOP = "SubLoop";
        public const string XML_BSP_ATR_COLUMN_IS_ATTRIBUTE = "IsAttribute";
        public const string XML_BSP_ATR_COLUMN_HAS_ATTRIBUTES = "HasAttributes";
        public const string XML_BSP_ATR_COLUMN_ATTRIBUTE_NAME = "AttributeName";
        public const string XML_BSP_ATR_COLUMN_ATTRIBUTE_VALUE = "AttributeValue";
        public const string XML_BSP_ATR_COLUMN_LOOP_ID_TOKEN = "LoopIDToken";
        public const string XML_BSP_ATR_COLUMN_LOOP_KEY = "LoopKey";
        public const string XML_BSP_ATR_COLUMN_XPATH_QUERY = "XPathQuery";
        public const string XML_BSP_ATR_COLUMN_QUOTED = "Quoted";
        public const string XML_BSP_ATR_COLUMN_NULL_IF_EMPTY = "NullIfEmpty";
        public const string XML_BSP_ATR_COLUMN_INCLUDE_EMPTY_VALUES = "IncludeEmptyValues";
        public const string XML_BSP_ATR_COLUMN_ALLOW_TEXT_FORMATTING_CHARACTERS = "AllowTextFormattingCharacters";

        /// <summary>
        /// Rows/Row follows the same relative pattern as Columns/Column, built from the two node
        /// names that follow it.
        /// </summary>
        public const string XML_BSP_FORMAT_ROWS = "Rows/Row";
        public const string XML_BSP_NODE_ROWS = "Rows";
        public const string XML_BSP_NODE_ROW = "Row";
        public const string XML_BSP_ATR_ROW_NAME = "Name";
        public const string XML_BSP_ATR_ROW_TYPE = "RowType";
        public const string XML_BSP_ATR_ROW_DESC = "Description";
        public const string XML_BSP_ATR_ROW_IDENTIFIER_CELL = "IdentifierCell";
        public const string XML_BSP_ATR_ROW_IDENTIFIER_STR = "IdentifierStr";
        public const string XML_BSP_ATR_ROW_CURRENT_FILE_ROW = "CurrentFileRow";
        public const string XML_BSP_ATR_ROW_LOOP_ID = "LoopID";
        public const string XML_BSP_ATR_ROW_PARENT_LOOP_ID = "ParentLoopID";
        public const string XML_BSP_ATR_ROW_CHILD_OF = "ChildOf";
        public const string XML_BSP_ATR_ROW_ALWAYS_PROCESS_CHILDREN = "AlwaysProcessChildren";
        /// <summary>
        /// LoopIDToken and ParentLoopIDToken are named by NODE constants, while LoopID and
        /// ParentLoopID above are named by ATR constants. LoopIDToken is also the value of
        /// XML_BSP_ATR_COLUMN_LOOP_ID_TOKEN.
        /// </summary>
        public const string XML_BSP_NODE_ROW_LOOP_ID_TOKEN = "LoopIDToken";
        public const string XML_BSP_NODE_ROW_PARENT_LOOP_ID_TOKEN = "ParentLoopIDToken";
        /// <summary>
        /// Each condition uses five attributes: CalcStr1, ParamIndex1, CalcStr2, ParamIndex2 and
        /// Condition, prefixed with Cond1 or Cond2. The identifiers vary between CALCSTR1 and
        /// CALC_STR2, but the values follow one pattern. ConvertItem and AltDoc repeat the same ten
        /// strings.
        /// </summary>
        public const string XML_BSP_ATR_ROW_COND1_CALCSTR1 = "Cond1CalcStr1";
        public const string XML_BSP_ATR_ROW_COND1_PARAM_INDEX1 = "Cond1ParamIndex1";
        public const string XML_BSP_ATR_ROW_COND1_CALC_STR2 = "Cond1CalcStr2";
        public const string XML_BSP_ATR_ROW_COND1_PARAM_INDEX2 = "Cond1ParamIndex2";
        public const string XML_BSP_ATR_ROW_COND1_CONDITION = "Cond1Condition";
        public const string XML_BSP_ATR_ROW_COND2_CALCSTR1 = "Cond2CalcStr1";
        public const string XML_BSP_ATR_ROW_COND2_PARAM_INDEX1 = "Cond2ParamIndex1";
        public const string XML_BSP_ATR_ROW_COND2_CALC_STR2 = "Cond2CalcStr2";
        public const string XML_BSP_ATR_ROW_COND2_PARAM_INDEX2 = "Cond2ParamIndex2";
        public const string XML_BSP_ATR_ROW_COND2_CONDITION = "Cond2Condition";
        public const string XML_BSP_ATR_ROW_PROCESS_ALL_LOOPS = "ProcessAllLoopEntries";
        public const string XML_BSP_ATR_ROW_INCLUDE_UNMAPPED_LOOP = "IncludeUnmappedLoop";
        public const string XML_BSP_ATR_ROW_INCLUDE_EMPTY_VALUES = "IncludeEmptyValues";
        public const string XML_BSP_ATR_ROW_NODE_POSITION = "NodePosition";

        /// <summary>
        /// RowIDs/RowID is relative, and each RowID carries RowIndex, Position and Value
        /// attributes.
        /// </summary>
        public const string XML_BSP_ROWIDS = "RowIDs/RowID";
        public const string XML_BSP_NODE_ROWIDS = "RowIDs";
        public const string XML_BSP_NODE_ROWID = "RowID";
        public const string XML_BSP_ATR_ROWID_ROW_INDEX = "RowIndex";
        public const string XML_BSP_ATR_ROWID_POSITION = "Position";
        public const string XML_BSP_ATR_ROWID_VALUE = "Value";

        /// <summary>
        /// Has the same value as XML_QUERY_PARAMETERS, Parameters/Parameter. Both select the same
        /// nodes from any context.
        /// </summary>
        public const string XML_BSP_FORMAT_PARAMETERS = "Parameters/Parameter";
        public const string XML_BSP_NODE_PARAMETERS = "Parameters";
        public const string XML_BSP_NODE_PARAMETER = "Parameter";
        /// <summary>
        /// A parameter carries both a string value and a numeric value, plus a function type and a
        /// parameter type.
        /// </summary>
        public const string XML_BSP_ATR_PARAMETER_STR_VALUE = "StrValue";
        public const string XML_BSP_ATR_PARAMETER_NUM_VALUE = "NumValue";
        public const string XML_BSP_ATR_PARAMETER_FUNCTION_TYPE = "FunctionType";
        public const string XML_BSP_ATR_PARAMETER_PARAM_TYPE = "ParamType";
        /// <summary>
        /// Five numbered index attributes, ParamIndex1 to ParamIndex5, plus a string form,
        /// ParamIndexStr.
        /// </summary>
        public const string XML_BSP_ATR_PARAMETER_PARAM_INDEX1 = "ParamIndex1";
        public const string XML_BSP_ATR_PARAMETER_PARAM_INDEX2 = "ParamIndex2";
        public const string XML_BSP_ATR_PARAMETER_PARAM_INDEX3 = "ParamIndex3";
        public const string XML_BSP_ATR_PARAMETER_PARAM_INDEX4 = "ParamIndex4";
        public const string XML_BSP_ATR_PARAMETER_PARAM_INDEX5 = "ParamIndex5";
        public const string XML_BSP_ATR_PARAMETER_PARAM_INDEX_STR = "ParamIndexStr";

        /// <summary>
        /// Each Value element carries CalcStr, ID, IDName, Level and ParamIndex. ID is upper case,
        /// unlike the Id request parameter.
        /// </summary>
        public const string XML_BSP_FORMAT_VALUES = "Values/Value";
        public const string XML_BSP_NODE_VALUES = "Values";
        public const string XML_BSP_NODE_VALUE = "Value";
        public const string XML_BSP_ATR_VALUE_CALC_STR = "CalcStr";
        public const string XML_BSP_ATR_VALUE_ID = "ID";
        public const string XML_BSP_ATR_VALUE_ID_NAME = "IDName";
        public const string XML_BSP_ATR_VALUE_LEVEL = "Level";
        public const string XML_BSP_ATR_VALUE_PARAM_INDEX = "ParamIndex";

        /// <summary>
        /// An Address holds its own relative list, AddressParameters/AddressParameter. Selecting it
        /// takes two steps: first Addresses/Address, then this path under each address found.
        /// </summary>
        public const string XML_BSP_FORMAT_ADDRESSES = "Addresses/Address";
        public const string XML_BSP_NODE_ADDRESSES = "Addresses";
        public const string XML_BSP_NODE_ADDRESS = "Address";
        public const string XML_BSP_ATR_ADDRESS_TYPE = "AddressType";
        public const string XML_BSP_ATR_ADDRESS_CONVERT_LINES = "ConvertLines";
        public const string XML_BSP_ATR_ADDRESS_USE_MULTI_STORE = "UseMultiStore";
        public const string XML_BSP_FORMAT_ADDRESS_PARAMETERS = "AddressParameters/AddressParameter";
        public const string XML_BSP_NODE_ADDRESS_PARAMETERS = "AddressParameters";
        public const string XML_BSP_NODE_ADDRESS_PARAMETER = "AddressParameter";
        public const string XML_BSP_ATR_ADDRESS_PARAMETERS_PARAM_INDEX = "ParamIndex";
        public const string XML_BSP_ATR_ADDRESS_PARAMETERS_COL_NAME = "ColName";
        public const string XML_BSP_ATR_ADDRESS_PARAMETERS_INDEX = "Index";

        /// <summary>
        /// FormatPartners/FormatPartner is relative, and PartnerName is an attribute on each entry.
        /// </summary>
        public const string XML_BSP_EXPORT_FORMAT_PARTNERS = "FormatPartners/FormatPartner";
        public const string XML_BSP_ATR_PARTNER_NAME = "PartnerName";

        /// <summary>
        /// Docs/Doc and Name also appear literally inside the XML_QUERY_BSP_* expressions above.
        /// </summary>
        public const string XML_BSP_FORMAT_DOCS = "Docs/Doc";
        public const string XML_BSP_NODE_DOCS = "Docs";
        public const string XML_BSP_NODE_DOC = "Doc";
        public const string XML_BSP_ATR_DOC_NAME = "Name";

        /// <summary>
        /// ExtraRow elements carry a Placement attribute.
        /// </summary>
        public const string XML_BSP_FORMAT_EXTRA_ROWS = "ExtraRows/ExtraRow";
        public const string XML_BSP_NODE_EXTRA_ROWS = "ExtraRows";
        public const string XML_BSP_NODE_EXTRA_ROW = "ExtraRow";
        public const string XML_BSP_ATR_EXTRA_ROW_PLACEMENT = "Placement";

        /// <summary>
        /// A ConvertHeader compares two calc string and param index pairs using a single Condition
        /// attribute. Unlike rows, it does not use the Cond1 or Cond2 prefix.
        /// </summary>
        public const string XML_BSP_FORMAT_CONVERT_HEADERS = "ConvertHeaders/ConvertHeader";
        public const string XML_BSP_NODE_CONVERT_HEADERS = "ConvertHeaders";
        public const string XML_BSP_NODE_CONVERT_HEADER = "ConvertHeader";
        public const string XML_BSP_ATR_CONVERT_HEADERS_CALC_STR1 = "CalcStr1";
        public const string XML_BSP_ATR_CONVERT_HEADERS_PARAM_INDEX1 = "ParamIndex1";
        public const string XML_BSP_ATR_CONVERT_HEADERS_CALC_STR2 = "CalcStr2";
        public const string XML_BSP_ATR_CONVERT_HEADERS_PARAM_INDEX2 = "ParamIndex2";
        public const string XML_BSP_ATR_CONVERT_HEADERS_CONDITION = "Condition";

        /// <summary>
        /// ItemTransTitle uses IDName, Col and Row. Note the short forms Col and Row here.
        /// </summary>
        public const string XML_BSP_FORMAT_ITEM_TRANS_TITLES = "ItemTransTitles/ItemTransTitle";
        public const string XML_BSP_NODE_ITEM_TRANS_TITLES = "ItemTransTitles";
        public const string XML_BSP_NODE_ITEM_TRANS_TITLE = "ItemTransTitle";
        public const string XML_BSP_ATR_ITEM_TRANS_TITLE_ID_NAME = "IDName";
        public const string XML_BSP_ATR_ITEM_TRANS_TITLE_ID_COL = "Col";
        public const string XML_BSP_ATR_ITEM_TRANS_TITLE_ID_ROW = "Row";

        /// <summary>
        /// A FieldConversion carries Title, CalcStr and ParamIndex.
        /// </summary>
        public const string XML_BSP_FORMAT_FIELD_CONVERSIONS = "FieldConversions/FieldConversion";
        public const string XML_BSP_NODE_FIELD_CONVERSIONS = "FieldConversions";
        public const string XML_BSP_NODE_FIELD_CONVERSION = "FieldConversion";
        public const string XML_BSP_ATR_FIELD_CONVERSION_TITLE = "Title";
        public const string XML_BSP_ATR_FIELD_CONVERSION_CALC_STR = "CalcStr";
        public const string XML_BSP_ATR_FIELD_CONVERSION_PARAM_INDEX = "ParamIndex";

        /// <summary>
        /// A ConvertItem carries both a single-condition form, CondParamIndex and CondCalcStr, and
        /// the two-condition Cond1 and Cond2 attribute sets.
        /// </summary>
        public const string XML_BSP_FORMAT_CONVERT_ITEMS = "ConvertItems/ConvertItem";
        public const string XML_BSP_NODE_CONVERT_ITEMS = "ConvertItems";
        public const string XML_BSP_NODE_CONVERT_ITEM = "ConvertItem";
        public const string XML_BSP_ATR_CONVERT_ITEM_ID = "ID";
        public const string XML_BSP_ATR_CONVERT_ITEM_PARAM_INDEX = "ParamIndex";
        public const string XML_BSP_ATR_CONVERT_ITEM_CALC_STR = "CalcStr";
        public const string XML_BSP_ATR_CONVERT_ITEM_LEVEL = "Level";
        public const string XML_BSP_ATR_CONVERT_ITEM_ITEM_LEVEL = "ItemLevel";
        /// <summary>
        /// AddResult and RemoveItem are attributes on the same ConvertItem element, alongside Level
        /// and ItemLevel.
        /// </summary>
        public const string XML_BSP_ATR_CONVERT_ITEM_ADD_RESULT = "AddResult";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND_PARAM_INDEX = "CondParamIndex";
        public const string XML_BSP_ATR_CONVERT_ITEM_REMOVE_ITEM = "RemoveItem";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND_CALC_STR = "CondCalcStr";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND1_CALCSTR1 = "Cond1CalcStr1";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND1_PARAM_INDEX1 = "Cond1ParamIndex1";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND1_CALC_STR2 = "Cond1CalcStr2";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND1_PARAM_INDEX2 = "Cond1ParamIndex2";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND1_CONDITION = "Cond1Condition";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND2_CALCSTR1 = "Cond2CalcStr1";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND2_PARAM_INDEX1 = "Cond2ParamIndex1";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND2_CALC_STR2 = "Cond2CalcStr2";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND2_PARAM_INDEX2 = "Cond2ParamIndex2";
        public const string XML_BSP_ATR_CONVERT_ITEM_COND2_CONDITION = "Cond2Condition";
        public const string XML_BSP_ATR_CONVERT_ITEM_SUB_LOOP = "SubLoop";
        public const string XML_BSP_ATR_CONVERT_ITEM_LOOP_ID_TOKEN = "LoopIDToken";


        /// <summary>
        /// An AltDoc points to another format by FormatName and FormatIndex. Like ConvertItem, it
        /// has both the single CondParamIndex and CondCalcStr pair and the Cond1 and Cond2 sets.
        /// </summary>
        public const string XML_BSP_FORMAT_ALT_DOCS = "AltDocs/AltDoc";
        public const string XML_BSP_NODE_ALT_DOCS = "AltDocs";
        public const string XML_BSP_NODE_ALT_DOC = "AltDoc";
        public const string XML_BSP_ATR_ALT_DOC_COND_PARAM_INDEX = "CondParamIndex";
        public const string XML_BSP_ATR_ALT_DOC_COND_CALC_STR = "CondCalcStr";
        public const string XML_BSP_ATR_ALT_DOC_FORMAT_NAME = "FormatName";
        public const string XML_BSP_ATR_ALT_DOC_FORMAT_INDEX = "FormatIndex";
        public const string XML_BSP_ATR_ALT_DOC_COND1_CALCSTR1 = "Cond1CalcStr1";
        public const string XML_BSP_ATR_ALT_DOC_COND1_PARAM_INDEX1 = "Cond1ParamIndex1";
        public const string XML_BSP_ATR_ALT_DOC_COND1_CALC_STR2 = "Cond1CalcStr2";
        public const string XML_BSP_ATR_ALT_DOC_COND1_PARAM_INDEX2 = "Cond1ParamIndex2";
        public const string XML_BSP_ATR_ALT_DOC_COND1_CONDITION = "Cond1Condition";
        public const string XML_BSP_ATR_ALT_DOC_COND2_CALCSTR1 = "Cond2CalcStr1";
        public const string XML_BSP_ATR_ALT_DOC_COND2_PARAM_INDEX1 = "Cond2ParamIndex1";
        public const string XML_BSP_ATR_ALT_DOC_COND2_CALC_STR2 = "Cond2CalcStr2";
        public const string XML_BSP_ATR_ALT_DOC_COND2_PARAM_INDEX2 = "Cond2ParamIndex2";
        public const string XML_BSP_ATR_ALT_DOC_COND2_CONDITION = "Cond2Condition";

        /// <summary>
        /// A RowLink carries Row and Link, plus PartnerName, SrcPartnerName and DstPartnerName.
        /// </summary>
        public const string XML_BSP_FORMAT_ROW_LINKS = "RowLinks/RowLink";
        public const string XML_BSP_NODE_ROW_LINKS = "RowLinks";
        public const string XML_BSP_NODE_ROW_LINK = "RowLink";
        public const string XML_BSP_ATR_ROW_LINK_ROW = "Row";
        public const string XML_BSP_ATR_ROW_LINK_LINK = "Link";
        public const string XML_BSP_ATR_ROW_LINK_PARTNER_NAME = "PartnerName";
        public const string XML_BSP_ATR_ROW_LINK_SRC_PARTNER_NAME = "SrcPartnerName";
        public const string XML_BSP_ATR_ROW_LINK_DST_PARTNER_NAME = "DstPartnerName";

        /// <summary>
        /// Starts with //, unlike the other list paths in this block. It therefore finds Lookup
        /// elements anywhere in the document, even when evaluated against a single format node.
        /// </summary>
        public const string XML_BSP_FORMAT_LOOKUPS = "//Lookups/Lookup";
        public const string XML_BSP_NODE_LOOKUPS = "Lookups";
        public const string XML_BSP_NODE_LOOKUP = "Lookup";
        public const string XML_BSP_ATR_LOOKUP_TITLE = "Title";
        /// <summary>
        /// The lookup attribute names are abbreviated: ExtData and IntData. The request side uses
        /// ExternalValue and InternalValue.
        /// </summary>
        public const string XML_BSP_ATR_LOOKUP_EXTERNAL_DATA = "ExtData";
        public const string XML_BSP_ATR_LOOKUP_INTERNAL_DATA = "IntData";
        public const string XML_BSP_ATR_LOOKUP_TABLE_TYPE = "TableType";
        public const string XML_BSP_ATR_LOOKUP_NOTE = "Note";
        public const string XML_BSP_ATR_LOOKUP_TYPE = "Type";

        /// <summary>
        /// Also starts with //, so it selects every PartnerFormula in the document, not only those
        /// under the current node.
        /// </summary>
        public const string XML_BSP_FORMAT_PARTNER_FORMULAS = "//PartnerFormulas/PartnerFormula";
        public const string XML_BSP_NODE_PARTNER_FORMULAS = "PartnerFormulas";
        public const string XML_BSP_NODE_PARTNER_FORMULA = "PartnerFormula";
        /// <summary>
        /// AttributeName and AttributeValue are the same strings as
        /// XML_BSP_ATR_COLUMN_ATTRIBUTE_NAME and XML_BSP_ATR_COLUMN_ATTRIBUTE_VALUE.
        /// </summary>
        public const string XML_BSP_ATTR_NAME = "AttributeName";
        public const string XML_BSP_ATTR_VALUE = "AttributeValue";
    }
}
