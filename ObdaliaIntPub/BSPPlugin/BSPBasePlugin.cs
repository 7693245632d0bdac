using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Obdalia.Int.Pub.Integration;
using static Obdalia.Int.Pub.Common.EnumPublic;

namespace Obdalia.Int.Platform.BSPPlugin
{
    /// <summary>
    /// Base class of the accounting-system plug-ins. Each request and response is XML in the
    /// TcBspFrameworkRequest / TcBspFrameworkResponse shape; the plug-in asks its host for
    /// configuration, document numbers, session ids and properties through the events.
    /// </summary>
    public abstract class BSPBasePlugin
    {
        public string LogStr = string.Empty;
        public Enumerations.CallerContext CallerContext = Enumerations.CallerContext.Inbound;
        public bool IntegrationCloudLogging;
        public bool BatchImportProcessing;
        public bool BatchExportProcessing;
        public ImportProcessingMode ProcessingMode = ImportProcessingMode.None;

        public event IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler OnRequestTransactionConfiguration;
        public event IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler OnUpdateTransactionConfiguration;
        public event IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler OnRequestNextDocumentNumber;
        public event IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler OnRequestSessionID;
        public event IntegrationLoggingEventArgs.IntegrationLoggingEvtHandler OnLogMessage;
        public event IntegrationPropertyEventArgs.IntegrationPropertyEvtHandler OnRequestProperty;
        public event IntegrationPropertyEventArgs.IntegrationPropertyEvtHandler OnUpdateProperty;

        /// <summary>
        /// The file that cloud logging appends to; the host reads and removes it.
        /// </summary>
        public virtual string LogFileName
        {
            get { return Path.Combine(Path.GetTempPath(), GetType().Name + ".log"); }
        }

        public abstract XmlNode Connect(XmlNode Request);
        public abstract void Disconnect();
        public abstract XmlNode GetItemList(XmlNode Request);
        public abstract XmlNode GetAddressList(XmlNode Request);
        public abstract XmlNode GetPartnerList(XmlNode Request);
        public abstract XmlNode GetTransactionList(XmlNode Request);
        public abstract XmlNode ImportTransactions(XmlNode Request);
        public abstract XmlNode ExportTransactions(XmlNode Request);

        /// <summary>
        /// Loads the plug-in assembly dllName from the program's folder and creates typeName from
        /// it. A missing file or type throws.
        /// </summary>
        public static BSPBasePlugin GetBSPPluginInstance(string dllName, string typeName)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dllName));
            return (BSPBasePlugin)Activator.CreateInstance(assembly.GetType(typeName, true));
        }

        /// <summary>
        /// Adds a line to LogStr, to the cloud log file when cloud logging is on, and hands it to
        /// the host.
        /// </summary>
        protected void Log(string message)
        {
            LogStr += message + Environment.NewLine;
            if (IntegrationCloudLogging)
            {
                File.AppendAllText(LogFileName, message + Environment.NewLine);
            }
            OnLogMessage?.Invoke(this, new IntegrationLoggingEventArgs(System.Diagnostics.TraceEventType.Information, message));
        }

        /// <summary>
        /// Asks the host for the next number of the document counter nextDocumentControl, kept per
        /// partner or per company; 0 when no host answers.
        /// </summary>
        protected int RequestNextDocumentNumber(bool partnerLevelSettings, string nextDocumentControl)
        {
            IntegrationConfigurationEventArgs e = new IntegrationConfigurationEventArgs(string.Empty, string.Empty, false);
            e.PartnerLevelSettings = partnerLevelSettings;
            e.NextDocumentControl = nextDocumentControl;
            OnRequestNextDocumentNumber?.Invoke(this, e);
            return e.NextDocumentNumber;
        }
    }
}
