namespace Obdalia.Int.Pub.Common
{
    /// <summary>
    /// Enumerations and names shared by the helper, its browser app and the cloud backend.
    /// </summary>
    public static partial class EnumPublic
    {
        /// <summary>Sub-folders of an import folder that files move through, and the time stamp
        /// added to a moved file's name.</summary>
        public const string ProcessingDirectory = @"\_Processing\";
        public const string ArchiveDirectory = @"Archive\";
        public const string ErrorDirectory = @"Error\";
        public const string ImportDirectory = "";
        public const string fDateTimePatternISO = "yyyyMMddTHHmmssfff";

        /// <summary>Root element of a plug-in's framework response.</summary>
        public const string FrameworkResponseRoot = "TcBspFrameworkResponse";

        /// <summary>Events the backend handles. Select is 0: an interface value with no event
        /// added (SdkInterfaces + TxnEvent) selects.</summary>
        public enum TxnEvent
        {
            Select = 0,
            GetCloudSchedulerIntegration,
            GetIntegrationFormats,
            GetFormatTypes,
            GetMitigations,
            FlushQueuePair,
            ExportTxnStatusUpdate,
            ExportAddStatusMessageAndCompleteSysIntActLog,
            UpdateStatusForProcessedTransaction,
            GenerateProcessingID,
            PartnerCounters,
            Do_Something,
            /// <summary>The shipping export of the import/export interface.</summary>
            ShipExport
        }

        /// <summary>Framework (plug-in) events.</summary>
        public enum TxnFrameworkEvent
        {
            None = 0,
            GetFrameworkEventList,
            GetProcessingTransactionsByFolder
        }

        public enum TxnStatus
        {
            Processed
        }

        /// <summary>Kind of a status message; Info is another name of Information.</summary>
        public enum MessageType
        {
            Information = 0,
            Info = Information,
            Success,
            Warning,
            Error
        }

        public enum FormatType
        {
            Export = 1
        }

        public static class FormatTypes
        {
            /// <summary>No output file type.</summary>
            public const int SetNone = 0;
        }

        public enum ClientType
        {
            None = 0,
            BspIbIntegration,
            HighJumpOne
        }

        public enum IntegrationType
        {
            FrameworkExportFacility = 1
        }

        /// <summary>Elements of a framework response's parameters.</summary>
        public enum FrameworkResponseParameters
        {
            Parameters,
            SkipUpdateConfiguration
        }

        public enum AsyncStatus
        {
        }
    }

    /// <summary>
    /// Enumerations of the backend's SDK services.
    /// </summary>
    public static class EnumSdkServices
    {
        /// <summary>The backend interface an event is addressed to. An interface value plus a
        /// TxnEvent value names one operation of that interface.</summary>
        public enum SdkInterfaces
        {
            sdkNone = 0,
            SYSTEM = 100,
            SDK_ENGINE = 200,
            IMPORT_EXPORT = 300,
            Transaction = 400,
            TransactionList = 500,
            TransactionProcessedSrc = 600,
            TransactionProcessingSrc = 700,
            CompanyQuery = 800,
            Scheduler = 900,
            SchedulerScheduledEvent = 1000,
            ServiceManagement = 1100,
            FwConfiguration = 1200,
            TxnFramework = 1300,
            FrameworkImport = 1400,
            Ndt = 1500,
            WcfClient = 1600
        }

        public enum TransactionListTypes
        {
            TripFiles = 1
        }

        public enum EventStatus
        {
        }
    }

    /// <summary>
    /// Integration platforms and transaction codes of the shipping export.
    /// </summary>
    public static class EnumIntegration
    {
        public enum enumPlatform
        {
            ICS = 1
        }

        public enum enumTransactionCode
        {
            ICS315,
            ICS316,
            ICS315Adjustment,
            ICS316Adjustment,
            ICSORME
        }
    }

    /// <summary>
    /// Phases of a framework import, in the order the helper sends them to the backend.
    /// </summary>
    public enum FrameworkImportPhase
    {
        Import = 0,
        Finalize,
        Rollback,
        Cleanup,
        FlushCacheBeforeProcessing,
        ProcessingPass,
        PostProcessing
    }
}
