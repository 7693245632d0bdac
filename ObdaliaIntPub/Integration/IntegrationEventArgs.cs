using System;
using System.Diagnostics;

namespace Obdalia.Int.Pub.Integration
{
    /// <summary>
    /// A plug-in asks for, or hands back, the configuration of one account and transaction format.
    /// </summary>
    public partial class IntegrationConfigurationEventArgs : EventArgs
    {
        public string AccountID = string.Empty;
        public string TradingPartner = string.Empty;
        public string TransactionID = string.Empty;
        public string TransactionFormat = string.Empty;
        public string Configuration = string.Empty;

        public IntegrationConfigurationEventArgs(string AccountID, string TransactionFormat, bool MergeConfigurations)
        {
            this.AccountID = AccountID;
            this.TransactionFormat = TransactionFormat;
        }

        public IntegrationConfigurationEventArgs(string AccountID, string TransactionFormat, string Configuration, bool MergeConfigurations)
            : this(AccountID, TransactionFormat, MergeConfigurations)
        {
            this.Configuration = Configuration;
        }

        public delegate void IntegrationConfigurationEvtHandler(object sender, IntegrationConfigurationEventArgs e);
    }

    /// <summary>
    /// A log entry raised by a plug-in or the format mapper: the values to log.
    /// </summary>
    public partial class IntegrationLoggingEventArgs : EventArgs
    {
        public object[] args;

        public IntegrationLoggingEventArgs(TraceEventType EventType, params object[] args)
        {
            this.args = args ?? new object[0];
        }

        public delegate void IntegrationLoggingEvtHandler(object sender, IntegrationLoggingEventArgs e);
    }

    /// <summary>
    /// A plug-in reads or stores a property kept by its host.
    /// </summary>
    public partial class IntegrationPropertyEventArgs : EventArgs
    {
        public delegate void IntegrationPropertyEvtHandler(object sender, IntegrationPropertyEventArgs e);
    }

    public static class Enumerations
    {
        /// <summary>
        /// Which part of the program drives a plug-in.
        /// </summary>
        public enum CallerContext
        {
            Inbound,
            External,
            IntegrationServices,
            TrueComp,
            Export
        }
    }
}
