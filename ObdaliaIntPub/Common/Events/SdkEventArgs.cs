using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;

namespace Obdalia.Int.Pub.Common.Events
{
    /// <summary>
    /// The event data of a request: which backend interface it is for, who asks, and how the
    /// client follows it. Its subclasses in this assembly are its known types.
    /// </summary>
    [KnownType(nameof(KnownTypes))]
    public class SdkEventArgs
    {
        private static IEnumerable<Type> KnownTypes()
        {
            return typeof(SdkEventArgs).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(SdkEventArgs)));
        }

        public int? EventID { get; set; }
        public string RequestUser { get; set; }
        public SdkInterfaces SdkInterface { get; set; }
        public string ProgressMessage { get; set; }
        public bool IsAsyncEvent { get; set; }
        public string AsyncEventName { get; set; }
        public Guid? RequestID { get; set; } = Guid.NewGuid();
        public int RequestSequenceID { get; set; }
        public bool CloudIntegrationRequest { get; set; }
        public bool CloudOnlyIntegrationRequest { get; set; }
        public ClientType ClientType { get; set; }

        /// <summary>Name of the event's element in ToXml: its interface.</summary>
        [IgnoreDataMember]
        public string SdkEnum
        {
            get { return SdkInterface.ToString(); }
        }

        /// <summary>
        /// The event as a framework request: &lt;SdkEnum&gt;&lt;Parameters&gt;&lt;Parameter
        /// Type="" Name=""&gt;&lt;Value/&gt;...&lt;/Parameter&gt;&lt;/Parameters&gt;&lt;/SdkEnum&gt;.
        /// </summary>
        public XmlDocument ToXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement parameters = (XmlElement)doc.AppendChild(doc.CreateElement(SdkEnum)).AppendChild(doc.CreateElement("Parameters"));
            WriteParameters(parameters);
            return doc;
        }

        protected virtual void WriteParameters(XmlElement parameters)
        {
        }

        protected static void AddParameter(XmlElement parameters, string type, string name, IEnumerable<string> values)
        {
            XmlElement parameter = (XmlElement)parameters.AppendChild(parameters.OwnerDocument.CreateElement("Parameter"));
            parameter.SetAttribute("Type", type);
            parameter.SetAttribute("Name", name);
            foreach (string value in values)
            {
                parameter.AppendChild(parameters.OwnerDocument.CreateElement("Value")).InnerText = value;
            }
        }
    }

    /// <summary>
    /// A transaction event: the transactions it is about (key, type and name side by side), the
    /// company and folder, and the export status messages and configurations it carries back.
    /// </summary>
    public class TxnEventArgs : SdkEventArgs
    {
        public TxnEvent TxnEvt { get; set; }
        public int FormatType { get; set; }
        public int FolderID { get; set; }
        public int BspCompanyID { get; set; }
        public int BspFormatID { get; set; }
        public int PlugInConfigID { get; set; }
        public int PartnerConfigID { get; set; }
        public int FormatConfigID { get; set; }
        public string NextDocumentControl { get; set; }
        public List<int> ExportCompanyIDs { get; set; } = new List<int>();
        public List<string> TxnID { get; set; } = new List<string>();
        public List<string> TxnType { get; set; } = new List<string>();
        public List<string> TxnName { get; set; } = new List<string>();
        public List<TxnEventStatusData> StatusData { get; set; } = new List<TxnEventStatusData>();
        public List<PartnerFrameworkConfigData> PartnerFrameworkConfigs { get; set; } = new List<PartnerFrameworkConfigData>();
        /// <summary>The framework's configuration parameters, as XML text.</summary>
        public string ConfigurationXml { get; set; }
        public SdkInterfaces EventToLock { get; set; }
        public bool RemoveLocks { get; set; }
        public bool LockedEventIsAsync { get; set; }

        [IgnoreDataMember]
        public int TxnCount
        {
            get { return TxnID.Count; }
        }

        [IgnoreDataMember]
        public int StatusMessageCount
        {
            get { return StatusData.Count; }
        }

        [IgnoreDataMember]
        public XmlNode Configuration
        {
            get
            {
                if (string.IsNullOrEmpty(ConfigurationXml))
                {
                    return null;
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ConfigurationXml);
                return doc.DocumentElement;
            }
            set { ConfigurationXml = value?.OuterXml; }
        }

        public void TxnAdd(string txnID, string txnType, string txnName)
        {
            TxnID.Add(txnID);
            TxnType.Add(txnType);
            TxnName.Add(txnName);
        }

        public void TxnClear()
        {
            TxnID.Clear();
            TxnType.Clear();
            TxnName.Clear();
        }

        public void StatusMessageAdd(string fileGuid, string message)
        {
            StatusData.Add(new TxnEventStatusData { FileGuid = fileGuid, Message = message });
        }

        public void StatusMessageClear()
        {
            StatusData.Clear();
        }

        public void PartnerFrameworkConfigAdd(int partnerConfigID, int bspFormatID, int formatConfigID, string frameworkConfig)
        {
            PartnerFrameworkConfigs.Add(new PartnerFrameworkConfigData { PartnerConfigID = partnerConfigID, BspFormatID = bspFormatID, FormatConfigID = formatConfigID, FrameworkConfig = frameworkConfig });
        }

        /// <summary>The transactions go to the framework by key.</summary>
        protected override void WriteParameters(XmlElement parameters)
        {
            AddParameter(parameters, "Transactions", "TransactionKey", TxnID);
        }
    }

    /// <summary>
    /// A framework (plug-in) import event: its phase and batch, the plug-in's transaction data,
    /// and the search parameters of the import.
    /// </summary>
    public class TxnFrameworkEventArgs : TxnEventArgs
    {
        public TxnFrameworkEvent TxnFrameworkEvent { get; set; }
        public ImportProcessingMode ImportProcessingMode { get; set; }
        public FrameworkImportPhase ImportPhase { get; set; }
        public int BatchSequenceID { get; set; }
        public int SearchID { get; set; }
        /// <summary>Search parameters: XML holding Parameter elements.</summary>
        public string ParametersAsString { get; set; }
        public List<string> TxnData { get; set; } = new List<string>();
        public List<TxnFrameworkEventArgs> AsyncFrameworkImportEvents { get; set; } = new List<TxnFrameworkEventArgs>();

        [IgnoreDataMember]
        public IEnumerable<XNode> TxnDataAsXNode
        {
            get { return TxnData.Select(data => (XNode)XElement.Parse(data)).ToList(); }
        }

        /// <summary>Adds the plug-in's answer; none (GetTransactions of no keys) adds nothing.</summary>
        public void TxnDataAdd(XmlNode data)
        {
            if (data != null)
            {
                TxnData.Add(data.OuterXml);
            }
        }

        public void TxnDataAdd(XNode data)
        {
            TxnData.Add(data.ToString(SaveOptions.DisableFormatting));
        }

        public void TxnDataClear()
        {
            TxnData.Clear();
        }

        /// <summary>The keys, then the search parameters' Parameter elements.</summary>
        protected override void WriteParameters(XmlElement parameters)
        {
            base.WriteParameters(parameters);
            if (!string.IsNullOrEmpty(ParametersAsString))
            {
                XmlDocument search = new XmlDocument();
                search.LoadXml(ParametersAsString);
                foreach (XmlNode parameter in search.SelectNodes("//Parameter"))
                {
                    parameters.AppendChild(parameters.OwnerDocument.ImportNode(parameter, true));
                }
            }
        }
    }

    /// <summary>
    /// A request to the backend's scheduler.
    /// </summary>
    public class SchedulerEventArgs : SdkEventArgs
    {
    }

    /// <summary>
    /// A status message of one exported file (the framework's Status element, as XML text).
    /// </summary>
    public class TxnEventStatusData
    {
        public string FileGuid { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// A partner's framework configuration changed during an export.
    /// </summary>
    public class PartnerFrameworkConfigData
    {
        public int PartnerConfigID { get; set; }
        public int BspFormatID { get; set; }
        public int FormatConfigID { get; set; }
        public string FrameworkConfig { get; set; }
    }
}
