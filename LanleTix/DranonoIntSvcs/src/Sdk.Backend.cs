using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LanleTix.TcWcfServices;
using Obdalia.Int.Platform.FormatMapper;
using Obdalia.Int.Pub.Common;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Int.Pub.Log;
using dsoFrameworkTransactions = Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkTransactions;
using dsoScheduler = Obdalia.Int.Pub.Common.DataObjects.dsoScheduler;
using dsoTransactionList = Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList.dsoTransactionList;
using dsoExportData = Obdalia.Int.Pub.Common.DataObjects.dsoExportData.dsoExportData;
using dsoPartnerCountersData = Obdalia.Int.Pub.Common.DataObjects.dsoPartnerCounters.dsoPartnerCountersData;

namespace LanleTix
{
    /// <summary>
    /// The Sdk's link to the cloud backend: every event goes to the backend's ITcWcfService at
    /// ServicePath, and the data objects that come back are kept for the flows.
    /// </summary>
    public partial class Sdk
    {
        #region Messages
        private const string MSG_LOG_START_CALL_FRAMEWORK_DLL_ROWCOUNT_FRAMEWORK_EXPORT_ROWS_ONLY =
            "Start Call to Framework DLL. Framework DLL Method: '{0}' (within AlviNor Method: {1}). Framework export row {2} of {3}.";
        private const string MSG_LOG_END_CALL_FRAMEWORK_DLL_ROWCOUNT_FRAMEWORK_EXPORT_ROWS_ONLY =
            "End Call to Framework DLL. Framework DLL Method: '{0}' (within AlviNor Method: {1}). Framework export row {2} of {3}.";
        private const string FRAMEWORK_DLL_METHOD_EXPORT_TRANSACTIONS = "ExportTransactions()";
        private const string MSG_NO_EXPORT_DIR = "No export folder is set for company '{0}' ({1}).";
        private const string MSG_ERASE_PROMPT =
            "The export folder '{3}' of company '{0}' ({1}) holds .{2} files. Do you want to erase them before exporting?";
        private const string MSG_ERASE_SUCCESS = "{0} .{1} file(s) were erased from the export folder '{2}'.";
        private const string MSG_TXN_EXPORT_CANCELED = "The transaction export was canceled.";
        private const string MSG_SHP_EXPORT_CANCELED = "The shipping export was canceled.";
        private const string MSG_PRICEVERIFICATION_WARNING = "Price Verification Warning";
        private const string MSG_PRICEVERIFICATION_DIFF_WARNING = "Price Verification Difference Warning";
        private const string MSG_TXNEXPORT_MULTIWARNING_PRICEVER = "Several transactions were exported with price verification warnings.";
        private const string MSG_TXNEXPORT_MULTIWARNING = "Several transactions were exported with warnings.";
        private const string MSG_TXNEXPORT_PRICE_WARNING_COUNT = "{0} of {1} transaction(s) were exported with price verification warnings.";
        private const string MSG_TXNEXPORT_WARNING_COUNT = "{0} transaction(s) were exported with warnings.";
        private const string MSG_SCHEDULER_COMPUTER = "The scheduled event {0} runs on computer '{1}', not on '{2}' (user {3}).";
        // attributes of the Status element of a framework response
        private const string XML_FRAMEWORK_STATUS_SEVERITY_ATR = FormatMapping.StatusSeverityAttribute;
        private const string XML_FRAMEWORK_STATUS_MESSAGE_ATR = FormatMapping.StatusMessageAttribute;
        private const string XML_FRAMEWORK_STATUS_SEVERITY_WARNING = "Warning";
        private const string XML_RESPONSE_NODE_TXNKEY = FormatMapping.TransactionKeyAttribute;
        #endregion

        /// <summary>
        /// Address of the backend's ITcWcfService that ProcessRequest calls; SetServicePath and
        /// Request.ServiceUrl set it.
        /// </summary>
        public static string ServicePath { get; set; }

        // data objects the backend answered with, read by the flows and the framework handlers
        private dsoTransactionList dsTransactionList;
        private dsoExportData dsExportData;
        private dsoPartnerCountersData dsPartnerCountersData;
        private Response exportResponse;
        private TxnEventArgs txnExportStatusUpdate;
        private int _iBspPlugInID;
        private int _iFormatConfigID;
        private int _iPartnerConfigID;
        private string _sCurrentFileGuid;
        private LogManager _logMgr;
        // import files this instance holds locked in _globalLockedFiles
        private Dictionary<string, string> _localLockedFiles;

        public Sdk()
        {
            importQueue = new List<TxnFrameworkEventArgs>();
            _localLockedFiles = new Dictionary<string, string>();
            _logMgr = new LogManager("DranonoIntSvcs");
        }

        /// <summary>
        /// Sends an event with the cached session to the backend and keeps the data objects and
        /// session that come back. A backend that can't be reached gives an Error status.
        /// </summary>
        public Response ProcessRequest(SdkEventArgs eventArgs)
        {
            Request request = new Request { EventData = eventArgs, SessionData = _sessionData, ControlDates = _controlDates };
            Response response;
            TcWcfServiceClient client = null;
            try
            {
                client = new TcWcfServiceClient(ServicePath);
                response = client.ProcessRequest(request);
                client.Close();
            }
            catch (Exception ex)
            {
                client?.Abort();
                StatusData status = new StatusData { MessageType = EnumPublic.MessageType.Error, MessageData = ex.Message };
                LogStatusMessage(status);
                response = new Response { WcfStatus = WcfStatus.Error };
                response.ResponseStatus.Add(status);
                return response;
            }

            _sessionData = response.SessionData;
            _controlDates = response.ControlDates;
            foreach (object controlData in new[] { response.UserControl1?.ControlData, response.UserControl2?.ControlData })
            {
                if (controlData is dsoTransactionList)
                    dsTransactionList = (dsoTransactionList)controlData;
                else if (controlData is dsoExportData)
                    dsExportData = (dsoExportData)controlData;
                else if (controlData is dsoPartnerCountersData)
                    dsPartnerCountersData = (dsoPartnerCountersData)controlData;
            }
            return response;
        }

        /// <summary>
        /// Asks the backend for the transactions of the scheduled event that the request names.
        /// The company of the answer becomes the current company; its integration configuration
        /// id and the search's parameters are handed out.
        /// </summary>
        private Response GetFrameworkEventList(Request request, out int iFrameworkIntegrationConfigID, out string sParametersAsString)
        {
            TxnFrameworkEventArgs args = (TxnFrameworkEventArgs)request.EventData;
            TxnFrameworkEventArgs eventListArgs = new TxnFrameworkEventArgs();
            eventListArgs.SdkInterface = args.SdkInterface;
            eventListArgs.TxnFrameworkEvent = EnumPublic.TxnFrameworkEvent.GetFrameworkEventList;
            eventListArgs.EventID = args.EventID;
            eventListArgs.FolderID = args.FolderID;
            eventListArgs.ImportProcessingMode = args.ImportProcessingMode;
            eventListArgs.RequestUser = args.RequestUser;
            eventListArgs.ProgressMessage = "Retrieving transactions.  Please wait.";
            Response response = ProcessRequest(eventListArgs);

            iFrameworkIntegrationConfigID = 0;
            sParametersAsString = null;
            dsoFrameworkTransactions.dsoFrameworkTransactions txns =
                response.UserControl1?.ControlData as dsoFrameworkTransactions.dsoFrameworkTransactions ??
                response.UserControl2?.ControlData as dsoFrameworkTransactions.dsoFrameworkTransactions;
            if (txns != null)
            {
                dsoFrameworkTransactions.droBspCompany company = txns.BspCompany.Rows.FirstOrDefault();
                if (company != null)
                {
                    _iBspCompanyID = company.BspCompanyID;
                    iFrameworkIntegrationConfigID = company.FrameworkIntegrationConfigID;
                }
                sParametersAsString = txns.SearchData.Rows.FirstOrDefault()?.SearchValues;
            }
            return response;
        }

        /// <summary>
        /// Writes a status message that goes back to the user to the helper's log.
        /// </summary>
        private void LogStatusMessage(StatusData statusData)
        {
            EventLogEntryType type = EventLogEntryType.Information;
            if (statusData.MessageType == EnumPublic.MessageType.Error)
                type = EventLogEntryType.Error;
            else if (statusData.MessageType == EnumPublic.MessageType.Warning)
                type = EventLogEntryType.Warning;
            DranonoIntSvcLog.LogMessage(statusData.MessageData, type, 64500, false);
        }

        /// <summary>
        /// A scheduled run belongs to the computer its events name: on any other computer it
        /// stops here with an exception.
        /// </summary>
        private void ValidateSchedulerComputer(dsoScheduler.dsoScheduler dsScheduler, string requestUser)
        {
            foreach (dsoScheduler.droScheduledEvents scheduledEvent in dsScheduler.ScheduledEvents.Rows)
            {
                if (!string.IsNullOrEmpty(scheduledEvent.ComputerName) &&
                    !string.Equals(scheduledEvent.ComputerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(string.Format(MSG_SCHEDULER_COMPUTER, scheduledEvent.EventID, scheduledEvent.ComputerName, Environment.MachineName, requestUser));
                }
            }
        }
    }
}
