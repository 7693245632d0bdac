/*
 * Declares typed data objects and their row types. Each dsoDataObject subclass exposes get-only
 * dsoTable properties, which the base constructor finds by reflection and adds to the DataSet
 * under the property's name. Each droRow subclass's properties become columns of the same name,
 * and their Get/Set calls pick the column through CallerMemberName, so a property's name, its
 * column and its JSON table key must stay alike. Non-nullable columns start at "", 0 or false;
 * int? columns start as DBNull and read back null. droSysIntActLogId is the one row type shared by
 * several data objects, each holding it in its own table instance.
 */
namespace Obdalia.Int.Pub.Common.DataObjects
{
    /// <summary>An integration activity-log entry that a run completes.</summary>
    public class droSysIntActLogId : droRow
    {
        /// <summary>
        /// The column defaults to 0, so a row added without setting this id reads 0, not null;
        /// dsoTransactionList, dsoExportData and dsoImportData each keep it in a separate table.
        /// </summary>
        public int SysIntActLogId { get { return Get<int>(); } set { Set(value); } }
    }
}

namespace Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkTransactions
{
    /// <summary>
    /// A scheduled framework import: the transactions to import, the company and its framework
    /// configuration, and the search that found them.
    /// </summary>
    public class dsoFrameworkTransactions : dsoDataObject
    {
        /// <summary>
        /// An initializer runs before dsoDataObject's constructor body, so the reflection loop
        /// there already sees this table and adds it as "Transactions"; a table assigned in this
        /// class's constructor instead would still be null at that point, and the base constructor
        /// would throw setting its TableName.
        /// </summary>
        public dsoTable<droTransactions> Transactions { get; } = new dsoTable<droTransactions>();
        public dsoTable<droBspCompany> BspCompany { get; } = new dsoTable<droBspCompany>();
        public dsoTable<droSearchData> SearchData { get; } = new dsoTable<droSearchData>();
    }

    /// <summary>
    /// Only properties declared on this class become columns, so droRow's own Modified never does;
    /// a new property must call Get and Set without a column argument so CallerMemberName supplies
    /// its name.
    /// </summary>
    public class droTransactions : droRow
    {
        /// <summary>
        /// Unset, this reads "" from the column default; setting null stores DBNull, which Get
        /// turns back into null rather than "".
        /// </summary>
        public string TransactionKey { get { return Get<string>(); } set { Set(value); } }
        public string TransactionType { get { return Get<string>(); } set { Set(value); } }
        public string TransactionID { get { return Get<string>(); } set { Set(value); } }
        public string TransactionStatus { get { return Get<string>(); } set { Set(value); } }
    }

    public class droBspCompany : droRow
    {
        public int BspCompanyID { get { return Get<int>(); } set { Set(value); } }
        public int FrameworkIntegrationConfigID { get { return Get<int>(); } set { Set(value); } }
        public string FrameworkConfig { get { return Get<string>(); } set { Set(value); } }
    }

    public class droSearchData : droRow
    {
        public string SearchValues { get { return Get<string>(); } set { Set(value); } }
    }
}

namespace Obdalia.Int.Pub.Common.DataObjects.dsoScheduler
{
    /// <summary>
    /// The scheduler's data: scheduled events, and the trading partners with their transactions.
    /// </summary>
    public class dsoScheduler : dsoDataObject
    {
        /// <summary>
        /// Three tables named ScheduledEvents, TradingPartners and TradingPartnerTransactions; the
        /// converter writes each as a JSON property of that name.
        /// </summary>
        public dsoTable<droScheduledEvents> ScheduledEvents { get; } = new dsoTable<droScheduledEvents>();
        public dsoTable<droTradingPartners> TradingPartners { get; } = new dsoTable<droTradingPartners>();
        public dsoTable<droTradingPartnerTransactions> TradingPartnerTransactions { get; } = new dsoTable<droTradingPartnerTransactions>();
    }

    public class droScheduledEvents : droRow
    {
        public string EventID { get { return Get<string>(); } set { Set(value); } }
        public string EventSettings { get { return Get<string>(); } set { Set(value); } }
        /// <summary>The computer the event runs on.</summary>
        public string ComputerName { get { return Get<string>(); } set { Set(value); } }
    }

    public class droTradingPartners : droRow
    {
        public int TradingPartnerID { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// The column is typed int with no default, so a new row holds DBNull and this reads null;
        /// assigning null stores DBNull again, while 7 reads back as 7.
        /// </summary>
        public int? BspCompanyID { get { return Get<int?>(); } set { Set(value); } }
    }

    public class droTradingPartnerTransactions : droRow
    {
        public int TradingPartnerID { get { return Get<int>(); } set { Set(value); } }
        public string TransactionCode { get { return Get<string>(); } set { Set(value); } }
        public string QueryIntSvcName { get { return Get<string>(); } set { Set(value); } }
        public string ImportIntSvcName { get { return Get<string>(); } set { Set(value); } }
    }
}

namespace Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList
{
    /// <summary>
    /// The companies of an integration with their plug-in and export settings, their
    /// integration formats, partner ids and framework configurations.
    /// </summary>
    public class dsoTransactionList : dsoDataObject
    {
        /// <summary>
        /// The row types of this object are nested classes, while SysIntActLogId reuses the shared
        /// droSysIntActLogId from the outer namespace.
        /// </summary>
        public dsoTable<droBspCompanys> BspCompanys { get; } = new dsoTable<droBspCompanys>();
        public dsoTable<droIntegrationFormats> IntegrationFormats { get; } = new dsoTable<droIntegrationFormats>();
        public dsoTable<droCompanysIDs> CompanysIDs { get; } = new dsoTable<droCompanysIDs>();
        public dsoTable<droFrameworkConfiguration> FrameworkConfiguration { get; } = new dsoTable<droFrameworkConfiguration>();
        public dsoTable<droSysIntActLogId> SysIntActLogId { get; } = new dsoTable<droSysIntActLogId>();

        /// <summary>
        /// A row made with new builds a standalone dsoTable&lt;droBspCompanys&gt; to get its
        /// DataRow, so it already has all 14 columns with defaults: strings "", ints 0, bools
        /// false.
        /// </summary>
        public class droBspCompanys : droRow
        {
            public int BspCompanyID { get { return Get<int>(); } set { Set(value); } }
            public string CompanyName { get { return Get<string>(); } set { Set(value); } }
            public string BSPName { get { return Get<string>(); } set { Set(value); } }
            public string PlugInHeader { get { return Get<string>(); } set { Set(value); } }
            public string FrameworkConfig { get { return Get<string>(); } set { Set(value); } }
            public int FlatFileFormats { get { return Get<int>(); } set { Set(value); } }
            public string ExportFileNetworkPath { get { return Get<string>(); } set { Set(value); } }
            public bool PromptOnExportDirClear { get { return Get<bool>(); } set { Set(value); } }
            public string ShippingExportNetworkPath { get { return Get<string>(); } set { Set(value); } }
            public bool ShippingPromptOnExportDirClear { get { return Get<bool>(); } set { Set(value); } }
            public bool ShippingUseUniqueExportFileName { get { return Get<bool>(); } set { Set(value); } }
            public bool CompanyIsAirLines_LIC { get { return Get<bool>(); } set { Set(value); } }
            public bool ImportFlatFileBatchingEnabled { get { return Get<bool>(); } set { Set(value); } }
            public int ImportFlatFileBatchSize { get { return Get<int>(); } set { Set(value); } }
        }

        public class droIntegrationFormats : droRow
        {
            public int FormatType { get { return Get<int>(); } set { Set(value); } }
            public string FileExt { get { return Get<string>(); } set { Set(value); } }
            public string FormatFileExt { get { return Get<string>(); } set { Set(value); } }
            public bool Active { get { return Get<bool>(); } set { Set(value); } }
        }

        /// <summary>The partner ids: _x0040_AccountTable elements (EDIPartnerName, BspCompanyID,
        /// PartnerConfigID attributes) as XML text.</summary>
        public class droCompanysIDs : droRow
        {
            /// <summary>
            /// A single string column; nothing here parses the XML, so a reader has to load it
            /// itself.
            /// </summary>
            public string CompanyIDs { get { return Get<string>(); } set { Set(value); } }
        }

        public class droFrameworkConfiguration : droRow
        {
            public int PartnerConfigID { get { return Get<int>(); } set { Set(value); } }
            /// <summary>
            /// BspFormatID and FormatConfigID are nullable, so unset they read null rather than the
            /// 0 that PartnerConfigID starts at.
            /// </summary>
            public int? BspFormatID { get { return Get<int?>(); } set { Set(value); } }
            public int? FormatConfigID { get { return Get<int?>(); } set { Set(value); } }
            public string FormatName { get { return Get<string>(); } set { Set(value); } }
            public string FrameworkConfig { get { return Get<string>(); } set { Set(value); } }
        }
    }
}

namespace Obdalia.Int.Pub.Common.DataObjects.dsoExportData
{
    /// <summary>
    /// The backend's export: the files to write or hand to a plug-in, the shipping files, and
    /// the activity-log entries to complete.
    /// </summary>
    public class dsoExportData : dsoDataObject
    {
        /// <summary>
        /// Export and shipping rows sit in separate tables with separate row types;
        /// droShippingExportData lacks the plug-in id, framework configuration and failure flag of
        /// droExportData.
        /// </summary>
        public dsoTable<droExportData> ExportData { get; } = new dsoTable<droExportData>();
        public dsoTable<droShippingExportData> ShippingExportData { get; } = new dsoTable<droShippingExportData>();
        public dsoTable<droSysIntActLogId> SysIntActLogId { get; } = new dsoTable<droSysIntActLogId>();
    }

    public class droExportData : droRow
    {
        public int IntegrationType { get { return Get<int>(); } set { Set(value); } }
        public int BspCompanyID { get { return Get<int>(); } set { Set(value); } }
        public int BspPlugInID { get { return Get<int>(); } set { Set(value); } }
        public string FileGuid { get { return Get<string>(); } set { Set(value); } }
        public string MainData { get { return Get<string>(); } set { Set(value); } }
        public string DetailData { get { return Get<string>(); } set { Set(value); } }
        public string FrameworkConfig { get { return Get<string>(); } set { Set(value); } }
        public bool FlatFileFormatFailed { get { return Get<bool>(); } set { Set(value); } }
        public bool UseUniqueExportFileName { get { return Get<bool>(); } set { Set(value); } }
        public string ExportFileName { get { return Get<string>(); } set { Set(value); } }
        public string ExportFileExt { get { return Get<string>(); } set { Set(value); } }
    }

    public class droShippingExportData : droRow
    {
        public int IntegrationType { get { return Get<int>(); } set { Set(value); } }
        public int BspCompanyID { get { return Get<int>(); } set { Set(value); } }
        public string FileGuid { get { return Get<string>(); } set { Set(value); } }
        public string MainData { get { return Get<string>(); } set { Set(value); } }
        public string DetailData { get { return Get<string>(); } set { Set(value); } }
        public string ExportFileName { get { return Get<string>(); } set { Set(value); } }
        public string ExportFileExt { get { return Get<string>(); } set { Set(value); } }
    }
}

namespace Obdalia.Int.Pub.Common.DataObjects.dsoImportData
{
    /// <summary>An import's result: the activity-log entries of its batches.</summary>
    public class dsoImportData : dsoDataObject
    {
        /// <summary>
        /// Holds only activity-log ids; its one table has the single int column SysIntActLogId.
        /// </summary>
        public dsoTable<droSysIntActLogId> SysIntActLogId { get; } = new dsoTable<droSysIntActLogId>();
    }
}

namespace Obdalia.Int.Pub.Common.DataObjects.dsoPartnerCounters
{
    /// <summary>A partner's document counter, answered to a PartnerCounters event.</summary>
    public class dsoPartnerCountersData : dsoDataObject
    {
        /// <summary>
        /// A single table; a counter row not yet set reads CounterValue 0 from the column default.
        /// </summary>
        public dsoTable<droPartnerCounters> PartnerCounters { get; } = new dsoTable<droPartnerCounters>();
    }

    public class droPartnerCounters : droRow
    {
        public int CounterValue { get { return Get<int>(); } set { Set(value); } }
    }
}
