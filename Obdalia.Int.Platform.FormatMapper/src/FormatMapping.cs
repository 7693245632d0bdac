namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Element, attribute and parameter names of the request and response XML exchanged with the
    /// accounting-system plug-ins (TcBspFrameworkRequest / TcBspFrameworkResponse).
    /// </summary>
    public static class FormatMapping
    {
        public const string ResponseXMLElement = "TcBspFrameworkResponse";
        public const string ResponseStatusXMLElement = "ResponseStatus";
        public const string StatusElement = "Status";
        public const string StatusCodeAttribute = "Status";
        public const string StatusSeverityAttribute = "StatusSeverity";
        public const string StatusMessageAttribute = "StatusMessage";
        public const string TransactionTypeAttribute = "TransactionType";
        public const string TransactionKeyAttribute = "TransactionKey";
        public const string TransactionIDAttribute = "TransactionID";
        public const string StatusSeverity_Success = "Success";
        public const string StatusSeverity_Error = "Error";

        public const string AccountIDElement = "AccountID";
        public const string PartnerNameElement = "PartnerName";
        public const string TransactionIDElement = "TransactionID";
        public const string FormatNameElement = "FormatName";
        public const string ConfigurationElement = "Configuration";

        /// <summary>Names of request parameters.</summary>
        public enum Parameter
        {
            TradingPartners
        }

        /// <summary>Type attribute of parameters sent when asking for response data.</summary>
        public enum ParameterTypeResponse
        {
            Transactions
        }

        /// <summary>Type attribute of parameters sent with request data.</summary>
        public enum ParameterTypeRequest
        {
            Transactions,
            Configuration
        }
    }

    /// <summary>
    /// Names of the parameter elements in plug-in requests:
    /// &lt;Parameters&gt;&lt;Parameter Type="" Name=""&gt;&lt;Value/&gt;&lt;/Parameter&gt;&lt;/Parameters&gt;.
    /// </summary>
    public static class EngineConstants
    {
        public const string PARAMETERSELEMENT = "Parameters";
        public const string PARAMETERELEMENT = "Parameter";
        public const string TYPEATTRIBUTE = "Type";
        public const string NAMEATTRIBUTE = "Name";
        public const string VALUEELEMENT = "Value";
        public const string PARAMETER_TransactionKey = "TransactionKey";
        public const string PARAMETER_EXPORTDATA = "ExportData";
        public const string TRANSACTIONELEMENT = "Transaction";
    }
}
