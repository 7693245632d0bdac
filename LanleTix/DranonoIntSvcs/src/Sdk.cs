/*
 * Runs a transaction import for a request and returns the merged statuses of every import step.
 * When the event data carries an EventID, it fetches the scheduled transaction list and splits the
 * rows into batches sized by the company's framework config. Each batch goes through the framework
 * interface's GetTransactions and then through ProcessRequest as an Import phase. After that it
 * runs a Finalize step, then Rollback or Cleanup, unless the mode is Offline. Without an EventID,
 * it makes one ProcessRequest call in the phase the caller chose. Between calls it shares state in
 * fields: the cached request data, the interface, the batch queue and the merged response.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Pub.Common;
using Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkTransactions;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Int.Pub.Integration;
using Obdalia.Int.Pub.Utils;
using Obdalia.Int.Platform.FormatMapper;
using static Obdalia.Int.Pub.Integration.Enumerations;
using System.Xml.Serialization;
using Obdalia.Pub.Utils;

namespace LanleTix
{
    /// <summary>
    /// Represents the Sdk implementation within the context of a .Net assembly.
    /// </summary>
    public partial class Sdk
    {
        #region Private Data Members
        // use these when calling LogMessage that is out of try.. catch blocks
        private const string MSG_IMPORT_NO_TXNS = "No transactions were found to import.";
        private const string MSG_IMPORTING = "Importing transactions.  Please wait...";
        /// <summary>
        /// Format strings for timing logs around interface calls; {0} is the interface method and
        /// {1} the calling method, and the batch variants below add the EventID and batch counter.
        /// </summary>
        private const string MSG_LOG_START_CALL_FRAMEWORK_DLL =
            "Start Call to Framework DLL. Framework DLL Method: '{0}' (within AlviNor Method: {1}).";
        private const string MSG_LOG_END_CALL_FRAMEWORK_DLL =
            "End Call to Framework DLL. Framework DLL Method: '{0}' (within AlviNor Method: {1}).";
        // with batch Id
        private const string MSG_LOG_START_CALL_FRAMEWORK_DLL_BATCHES =
            "Start Call to Framework DLL. Framework DLL Method: '{0}' (Called from AlviNor Method: {1}). EventId: {2} BatchNum: {3}";
        private const string MSG_LOG_END_CALL_FRAMEWORK_DLL_BATCHES =
            "End Call to Framework DLL. Framework DLL Method: '{0}' (Called from AlviNor Method: {1}). EventId: {2} BatchNum: {3}";

        private const string FRAMEWORK_DLL_METHOD_GET_TRANSACTIONS = "GetTransactions()";

        /// <summary>
        /// Replaced on every call, and again in the non-scheduler Import phase, with its
        /// configuration and logging handlers attached before any GetTransactions call.
        /// </summary>
        private TcFrameworkInterface oInterface;
        /// <summary>
        /// Holds the XML most recently returned by GetTransactions, or null when a non-scheduler
        /// call is not in the Import phase.
        /// </summary>
        private XmlNode oFrameworkResponse;
        private XmlNode oFrameworkRequest;
        /// <summary>
        /// Holds the response from the company-information request, which is returned unchanged
        /// when it carries a WCF status.
        /// </summary>
        Response pluginResponse;
        /// <summary>
        /// Receives the result of every MergeImportResponseStatuses call and is what
        /// ProcessFrameworkImport returns at the end.
        /// </summary>
        Response _MergedImportResponses;
        // this is needed in case we are only handling a single txn and there isn't a group dialog being
        // displayed to set it.
        private int _iBspCompanyID;
        // locally cached control data, used in lazy-eval scenarios
        private SessionData _sessionData;
        /// <summary>
        /// Cached from the incoming request on every ProcessFrameworkImport call, like the session
        /// data above.
        /// </summary>
        private ControlDates _controlDates;
        /// <summary>
        /// Set from the event args on every ProcessFrameworkImport call.
        /// </summary>
        private ImportProcessingMode _eProcessingMode;
        // Async Import Queue is used to keep track of the event args objects in the event that the import needs to be broken up in to multiple batches
        List<TxnFrameworkEventArgs> importQueue;
        #endregion Private Data Members

        #region Public Methods

        /// <summary>
        /// ProcessImport
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns>Response</returns>
        public Response ProcessFrameworkImport(Request request)
        {
            // The numeric arguments passed to LogMessage are event log IDs, one per log point in
            // this method.
            DranonoIntSvcLog.LogMessage("Start ProcessFrameworkImport()", EventLogEntryType.Information, 64060);
            string sParametersAsString;
            // EventData must be a TxnFrameworkEventArgs; any other type throws an
            // InvalidCastException here, before anything is cached.
            TxnFrameworkEventArgs txnEventArgs = (TxnFrameworkEventArgs)request.EventData;
            _sessionData = request.SessionData;
            _controlDates = request.ControlDates;
            _eProcessingMode = txnEventArgs.ImportProcessingMode; 
            int iMaxTxns = 0;
            int iTxnCounter = 0;

            // Filled as an out value by GetFrameworkEventList, then reset to zero before the batch
            // loop uses it as a counter.
            int iBatchCounter = 0;
            #region Get Transactions from Backend TCF
            if (txnEventArgs.EventID != null) //null means this is being called within the context of a call to SaveBspLoad, GroupTxns or GetTxn
            {
                // A non-WcfNone status from fetching the event list ends the call with that
                // response, before the company lookup or any interface work.
                Response response = GetFrameworkEventList(request, out iBatchCounter, out sParametersAsString);
                if (response.WcfStatus != WcfStatus.WcfNone)
                    return response;

                dsoFrameworkTransactions cloudSchedulerTxns = null;
                // The transaction dataset may sit on either user control, so the first control is
                // tried first and the second is the fallback.
                cloudSchedulerTxns = response.UserControl1.ControlData as dsoFrameworkTransactions;
                if (cloudSchedulerTxns == null)
                    cloudSchedulerTxns = response.UserControl2.ControlData as dsoFrameworkTransactions;
                // With zero rows, an Information status is added to the event-list response,
                // logged and returned, so nothing is queued or imported.
                if (cloudSchedulerTxns.Transactions.Rows.Count == 0)
                {
                    StatusData noTxnsStatus = new StatusData();
                    noTxnsStatus.MessageType = MessageType.Information;
                    noTxnsStatus.MessageData = MSG_IMPORT_NO_TXNS;
                    response.ResponseStatus.Add(noTxnsStatus);
                    LogStatusMessage(noTxnsStatus);
                    return response;
                }

                //////// Check Truncate transactios //////////
                bool bBatchingEnabled = false;
                XElement loElement = null;
                string foundNodeName = "Batching.ImportFlag";
                // Only the first BspCompany row's FrameworkConfig is read; it is expected to be an
                // XML document whose direct child elements carry a Name attribute.
                string sConfigFlag = cloudSchedulerTxns.BspCompany.Rows[0].FrameworkConfig;

                try
                {
                    // Any parse error is swallowed and leaves loElement null, so malformed config
                    // is treated as batching disabled.
                    XElement loRootElement = XElement.Parse(sConfigFlag);

                    // Only direct children of the root are searched, and the first element whose
                    // Name matches wins.
                    loElement = loRootElement.Elements().Where(
                               el => (string)el.Attribute("Name") == foundNodeName).FirstOrDefault();
                }
                catch (System.Exception) { }

                if (loElement != null)
                {
                    // TryParse leaves the flag false when the text is not a boolean, so batching
                    // stays off.
                    Boolean.TryParse(loElement.Value, out bBatchingEnabled);
                }

                if (bBatchingEnabled)
                {                    
                    loElement = null;
                    // The batch size is read only when the flag is true, by a second lookup over
                    // the same config string.
                    foundNodeName = "Batching.Import";

                    try
                    {
                        XElement loRootElement = XElement.Parse(sConfigFlag);

                        loElement = loRootElement.Elements().Where(
                                   el => (string)el.Attribute("Name") == foundNodeName).FirstOrDefault();
                    }
                    catch (System.Exception) { }

                    if (loElement != null)
                    {
                        // A non-numeric value makes TryParse yield zero, which the check below
                        // turns into unlimited.
                        int.TryParse(loElement.Value, out iMaxTxns);
                    }
                }

                // A zero or negative size means one batch. With int.MaxValue the modulo test below
                // is zero only when the counter is 0, so every row lands in the first batch.
                if (iMaxTxns <= 0)
                {
                    iMaxTxns = int.MaxValue;
                }

                // Batches left from an earlier call are discarded so that only this request's rows
                // are queued.
                importQueue.Clear();
                TxnFrameworkEventArgs txnEventArgsImportQueue = null;
                bool bFirstBatch = true;
                // Holds the RequestID of the first batch, so that every later batch shares it and
                // all the batches belong to one import request.
                Guid? baseRequestId = default(Guid?);
                foreach (droTransactions txnRow in cloudSchedulerTxns.Transactions.Rows)
                {
                    
                    // A new batch starts each time the counter reaches a multiple of the size.
                    // With size 3 and 7 rows, batches open at rows 0, 3 and 6, holding 3, 3 and 1
                    // transactions.
                    if (iTxnCounter % iMaxTxns == 0)
                    {
                        txnEventArgsImportQueue = new TxnFrameworkEventArgs();
                        if (bFirstBatch)
                        {
                            // The first batch keeps whatever RequestID its constructor produced,
                            // and later batches copy it.
                            baseRequestId = txnEventArgsImportQueue.RequestID;
                            bFirstBatch = false;
                        }
                        else
                        {
                            txnEventArgsImportQueue.RequestID = baseRequestId;
                        }
                        txnEventArgsImportQueue.SdkInterface = txnEventArgs.SdkInterface;
                        txnEventArgsImportQueue.TxnFrameworkEvent = txnEventArgs.TxnFrameworkEvent;
                        txnEventArgsImportQueue.ImportProcessingMode = txnEventArgs.ImportProcessingMode;
                        txnEventArgsImportQueue.ProgressMessage = MSG_IMPORTING;
                        // The cached field is used here, not the caller's BspCompanyID, which only
                        // the non-scheduler branch copies into the field.
                        txnEventArgsImportQueue.BspCompanyID = _iBspCompanyID;
                        txnEventArgsImportQueue.SearchID = -1;
                        txnEventArgsImportQueue.FolderID = txnEventArgs.FolderID;
                        // The count is read before the Add, so the sequence IDs run 0, 1, 2 in
                        // queue order.
                        txnEventArgsImportQueue.BatchSequenceID = importQueue.Count();
                        txnEventArgsImportQueue.AsyncEventName = txnEventArgs.AsyncEventName;
                        txnEventArgsImportQueue.IsAsyncEvent = txnEventArgs.IsAsyncEvent;
                        if (txnEventArgs.ImportProcessingMode == ImportProcessingMode.Offline)
                        {
                            // Offline batches carry the parameter string that
                            // GetFrameworkEventList returned.
                            txnEventArgsImportQueue.ParametersAsString = sParametersAsString;

                        }


                        importQueue.Add(txnEventArgsImportQueue);
                    }

                    // This is never reached with a null batch, because row 0 always satisfies the
                    // modulo test and creates one; the name argument is left empty.
                    txnEventArgsImportQueue.TxnAdd(txnRow.TransactionKey, txnRow.TransactionType, "");

                    iTxnCounter++;
                }
            }
            else
            {
                // Without an EventID, the caller supplies the company ID, and the field keeps it
                // for later calls.
                _iBspCompanyID = txnEventArgs.BspCompanyID;
            }

            #endregion Get Transactions from Backend TCF

            #region Framework Any Plugin Conditional Code

            //Call GetCloudSchedulerIntegration to retrieve the Company Information
            TxnEventArgs companyEventArgs = new TxnEventArgs();
            // The company-information event is handled by the framework itself, so no SDK
            // interface or output format is set.
            companyEventArgs.TxnEvt = TxnEvent.GetCloudSchedulerIntegration;
            companyEventArgs.SdkInterface = SdkInterfaces.sdkNone; //event handled by framework
            companyEventArgs.FormatType = EnumPublic.FormatTypes.SetNone; //do not need to use the output file type
            companyEventArgs.EventID = txnEventArgs.EventID;
            companyEventArgs.RequestUser = request.EventData.RequestUser;

            companyEventArgs.ProgressMessage = "Retrieving company information.  Please wait.";
            // This runs on both paths, after the batches are built but before the interface is
            // created.
            pluginResponse = ProcessRequest(companyEventArgs);

            // A status here returns the plugin response at once; queued batches are not imported
            // and _MergedImportResponses is not updated.
            if (pluginResponse.WcfStatus != WcfStatus.WcfNone)
            {
                DranonoIntSvcLog.LogMessage("End ProcessFrameworkImport() #1", EventLogEntryType.Information, 64061);
                return pluginResponse;
            }
            #endregion Framework Any Plugin Conditional Code


            // connect to new interface
            oInterface = new TcFrameworkInterface(CallerContext.External);

            // The handlers are attached before GetTransactions so the format mapper can ask for
            // general and per-transaction configuration and send its log messages back through
            // this class.
            oInterface.OnRequestConfiguration
                += new FormatMapperEventArgs.FormatMapperEvtHandler(Import_OnRequestConfiguration);

            oInterface.OnRequestTransactionConfiguration
                += new FormatMapperEventArgs.FormatMapperEvtHandler(Import_OnRequestTransactionConfiguration);
            
            // connect logging events


            oInterface.OnLogMessage
                += new IntegrationLoggingEventArgs.IntegrationLoggingEvtHandler(OnLogMessage);
            

            Response eventResponse = null;

            // The same EventID test as above picks the scheduler path, which runs the batches, or
            // the caller-driven single-phase path.
            if (txnEventArgs.EventID != null) //null means this is being called within the context of a call to SaveBspLoad, GroupTxns or GetTxn
            {
                #region Scheduler import
                TxnFrameworkEventArgs txnEventArgsImportPhase= null;
                // Restarted from zero so that the logs and the first-batch test count batches
                // processed in this loop.
                iBatchCounter = 0;
                // Gathers the header of the first batch and the transaction data of every batch,
                // so one Rollback or Cleanup call covers the whole import.
                TxnFrameworkEventArgs txnEventArgsRollback = new TxnFrameworkEventArgs();

                // Each pass handles the batch at the head of the queue and removes it afterward;
                // an error status ends the loop early and leaves the remaining batches queued.
                while (importQueue.Any())
                {
                    DranonoIntSvcLog.LogMessage(string.Format(MSG_LOG_START_CALL_FRAMEWORK_DLL_BATCHES, FRAMEWORK_DLL_METHOD_GET_TRANSACTIONS, "ProcessFrameworkImport()", txnEventArgs.EventID, iBatchCounter), EventLogEntryType.Information, 64062);
                    // The batch is serialized to XML, and the node under its SdkEnum element named
                    // Parameters becomes the GetTransactions input.
                    oFrameworkResponse = oInterface.GetTransactions(
                        importQueue[0].ToXml()[importQueue[0].SdkEnum]["Parameters"]);
                    DranonoIntSvcLog.LogMessage(string.Format(MSG_LOG_END_CALL_FRAMEWORK_DLL_BATCHES, FRAMEWORK_DLL_METHOD_GET_TRANSACTIONS, "ProcessFrameworkImport()", txnEventArgs.EventID, iBatchCounter), EventLogEntryType.Information, 64063);

                    // package up the interface response and create loader event
                    txnEventArgsImportPhase = new TxnFrameworkEventArgs();
                    // Unlike the queued batches, which carry the event-list parameters, the
                    // import-phase args in Offline mode take the caller's own ParametersAsString.
                    if (txnEventArgs.ImportProcessingMode == ImportProcessingMode.Offline)
                    {
                        txnEventArgsImportPhase.ParametersAsString = txnEventArgs.ParametersAsString;

                    }
                    txnEventArgsImportPhase.SdkInterface = importQueue[0].SdkInterface;
                    txnEventArgsImportPhase.TxnFrameworkEvent = importQueue[0].TxnFrameworkEvent;
                    // The RequestID and BatchSequenceID come from the queued batch, so every batch
                    // reports the shared RequestID with its own sequence number.
                    txnEventArgsImportPhase.RequestID = importQueue[0].RequestID;
                    txnEventArgsImportPhase.BatchSequenceID = importQueue[0].BatchSequenceID;
                    txnEventArgsImportPhase.ImportPhase = FrameworkImportPhase.Import; //imports
                    txnEventArgsImportPhase.ImportProcessingMode = importQueue[0].ImportProcessingMode;
                    txnEventArgsImportPhase.BspCompanyID = _iBspCompanyID;
                    txnEventArgsImportPhase.FolderID= txnEventArgs.FolderID;
                    txnEventArgsImportPhase.TxnDataAdd(oFrameworkResponse);
                    txnEventArgsImportPhase.RequestUser = request.EventData.RequestUser;
                    txnEventArgsImportPhase.ProgressMessage = MSG_IMPORTING;
                    txnEventArgsImportPhase.AsyncEventName = txnEventArgs.AsyncEventName;
                    txnEventArgsImportPhase.IsAsyncEvent = txnEventArgs.IsAsyncEvent;
                    // This sends the batch to the loader in the Import phase, and the merge step
                    // folds its statuses into the running result.
                    eventResponse = ProcessRequest(txnEventArgsImportPhase);
                    _MergedImportResponses = MergeImportResponseStatuses(eventResponse);
                    txnEventArgsImportPhase.TxnDataAdd(oFrameworkResponse);

                    // cache this instance as oImportRequest for use in the rollback or cleanup phase, in case needed
                    if (txnEventArgs.ImportProcessingMode != ImportProcessingMode.Offline) //do not need rollback for Offline
                    {

                        // Only the first batch sets the rollback header, so the rollback args
                        // carry sequence 0 and the shared RequestID.
                        if (iBatchCounter == 0)
                        {
                            txnEventArgsRollback.SdkInterface = txnEventArgsImportPhase.SdkInterface;
                            txnEventArgsRollback.TxnFrameworkEvent = txnEventArgsImportPhase.TxnFrameworkEvent;
                            txnEventArgsRollback.RequestID = txnEventArgsImportPhase.RequestID;
                            txnEventArgsRollback.BatchSequenceID = txnEventArgsImportPhase.BatchSequenceID;
                            txnEventArgsRollback.ImportPhase = txnEventArgsImportPhase.ImportPhase;
                            txnEventArgsRollback.BspCompanyID = txnEventArgsImportPhase.BspCompanyID;
                            txnEventArgsRollback.FolderID = txnEventArgsImportPhase.FolderID;
                            txnEventArgsRollback.ProgressMessage = txnEventArgsImportPhase.ProgressMessage;
                            txnEventArgsRollback.ImportProcessingMode = txnEventArgsImportPhase.ImportProcessingMode;
                        }

                        // Every batch's transaction data is appended, so rollback or cleanup sees
                        // the data of every batch processed before the loop ended.
                        foreach (XNode oneTxnData in txnEventArgsImportPhase.TxnDataAsXNode)
                        {
                            txnEventArgsRollback.TxnDataAdd(oneTxnData);
                        }
                    }
                    importQueue.RemoveAt(0);
                    DranonoIntSvcLog.LogMessage(string.Format("End ProcessCloudSchedulerImport (Prepare) EventId:{0} BatchNum #{1}", txnEventArgs.EventID, iBatchCounter), EventLogEntryType.Information, 64064);
                    iBatchCounter++;

                    // The check comes after the dequeue and the counter step, so the failing batch
                    // is not retried; its error status then selects Rollback below.
                    if (eventResponse.WcfStatus != WcfStatus.WcfNone)
                    {
                        break;
                    }

                }

                // While (importQueue.Any()) is done. do Finalize, Cleanup/Rollback

                // Asynch Offline imports do not have an import phase does not need to call the FinalizeImport stage
                if (txnEventArgs.ImportProcessingMode != ImportProcessingMode.Offline)
                {
                    // Null only if the loop never ran; once rows exist, at least one batch is
                    // queued.
                    if (txnEventArgsImportPhase != null)
                    {
                        // Transactions and data are cleared so that the Finalize event carries
                        // only the header fields of the last batch.
                        txnEventArgsImportPhase.TxnClear();
                        txnEventArgsImportPhase.TxnDataClear();
                        // Finalize runs only when the last Import call returned no WCF status.
                        if (eventResponse.WcfStatus == WcfStatus.WcfNone)
                        {
                            txnEventArgsImportPhase.ImportPhase = FrameworkImportPhase.Finalize; //critter finalize
                            eventResponse = ProcessRequest(txnEventArgsImportPhase);
                            _MergedImportResponses = MergeImportResponseStatuses(eventResponse);

                            DranonoIntSvcLog.LogMessage(string.Format("End ProcessCloudSchedulerImport (Finalize) EventId:{0}", txnEventArgs.EventID), EventLogEntryType.Information, 64065);
                        }
                        // Recoverable Errors during Import Rollback else Cleanup 

                        if (eventResponse.WcfStatus != WcfStatus.WcfNone)
                        {
                            // Reached when either the last Import or the Finalize returned a
                            // status; Rollback receives the accumulated data of every batch.
                            txnEventArgsRollback.ImportPhase = FrameworkImportPhase.Rollback; //crit err rollback
                            eventResponse = ProcessRequest(txnEventArgsRollback);
                            _MergedImportResponses = MergeImportResponseStatuses(eventResponse);
                            DranonoIntSvcLog.LogMessage(string.Format("End ProcessCloudSchedulerImport (Rollback) EventId:{0}", txnEventArgs.EventID), EventLogEntryType.Information, 64066);
                        }
                        else
                        {
                            // On success, the same accumulated args are sent in the Cleanup phase.
                            txnEventArgsRollback.ImportPhase = FrameworkImportPhase.Cleanup; //critter cleanup
                            eventResponse = ProcessRequest(txnEventArgsRollback);
                            _MergedImportResponses = MergeImportResponseStatuses(eventResponse);
                            DranonoIntSvcLog.LogMessage(string.Format("End ProcessCloudSchedulerImport (Cleanup) EventId:{0}", txnEventArgs.EventID), EventLogEntryType.Information, 64067);
                        }
                    }
                }

                #endregion Scheduler import
            }
            else
            {
                #region standard (none-scheduler) import flows 
                TxnFrameworkEventArgs txnEventArgsOfflineImport = new TxnFrameworkEventArgs();
                // Only the Import phase fetches data; for other phases the caller's transactions
                // are forwarded without framework data.
                if (txnEventArgs.ImportPhase == FrameworkImportPhase.Import)
                {
                    // The caller's args are serialized once, and the Parameters node under the
                    // SdkEnum element is what GetTransactions reads.
                    oFrameworkRequest = txnEventArgs.ToXml();

                    //replace the interface
                    oInterface = new TcFrameworkInterface(CallerContext.External);

                    // A fresh interface replaces the one built above, so its handlers must be
                    // attached again before GetTransactions is called.
                    oInterface.OnRequestConfiguration
                        += new FormatMapperEventArgs.FormatMapperEvtHandler(Import_OnRequestConfiguration);

                    oInterface.OnRequestTransactionConfiguration
                        += new FormatMapperEventArgs.FormatMapperEvtHandler(Import_OnRequestTransactionConfiguration);

                    // connect logging events
                    oInterface.OnLogMessage
                                += new IntegrationLoggingEventArgs.IntegrationLoggingEvtHandler(OnLogMessage);

                    DranonoIntSvcLog.LogMessage(string.Format(MSG_LOG_START_CALL_FRAMEWORK_DLL, FRAMEWORK_DLL_METHOD_GET_TRANSACTIONS, "ProcessFrameworkImport()"), EventLogEntryType.Information, 64067);
                    oFrameworkResponse = oInterface.GetTransactions(oFrameworkRequest[txnEventArgs.SdkEnum]["Parameters"]);
                    DranonoIntSvcLog.LogMessage(string.Format(MSG_LOG_END_CALL_FRAMEWORK_DLL, FRAMEWORK_DLL_METHOD_GET_TRANSACTIONS, "ProcessFrameworkImport()"), EventLogEntryType.Information, 0);

                    // package up the interface response and create loader event
                    if (txnEventArgs.ImportProcessingMode == ImportProcessingMode.Offline)
                    {
                        txnEventArgsOfflineImport.ParametersAsString = txnEventArgs.ParametersAsString;

                    }
                }
                else
                {
                    // Cleared so that a response left by an earlier call is not attached to this
                    // event.
                    oFrameworkResponse = null;
                }

                txnEventArgsOfflineImport.SdkInterface = txnEventArgs.SdkInterface;
                txnEventArgsOfflineImport.TxnFrameworkEvent = txnEventArgs.TxnFrameworkEvent;
                txnEventArgsOfflineImport.RequestID = txnEventArgs.RequestID;
                txnEventArgsOfflineImport.BatchSequenceID = txnEventArgs.BatchSequenceID;
                // The caller's phase is passed through as is, so this one call can serve as
                // Import, Finalize, Rollback or Cleanup.
                txnEventArgsOfflineImport.ImportPhase = txnEventArgs.ImportPhase;
                txnEventArgsOfflineImport.ImportProcessingMode = txnEventArgs.ImportProcessingMode;
                txnEventArgsOfflineImport.BspCompanyID = txnEventArgs.BspCompanyID;
                txnEventArgsOfflineImport.FolderID = txnEventArgs.FolderID;

                // Data is attached only when GetTransactions ran in this call.
                if (oFrameworkResponse != null)
                {
                    txnEventArgsOfflineImport.TxnDataAdd(oFrameworkResponse);
                }
                txnEventArgsOfflineImport.RequestUser = request.EventData.RequestUser;
                txnEventArgsOfflineImport.ProgressMessage = MSG_IMPORTING;
                txnEventArgsOfflineImport.AsyncEventName = txnEventArgs.AsyncEventName;
                txnEventArgsOfflineImport.IsAsyncEvent = txnEventArgs.IsAsyncEvent;

                // TxnID, TxnType and TxnName are read in parallel by index up to TxnCount, so the
                // caller's transaction list is copied in order.
                for (int txnCounter = 0; txnCounter < txnEventArgs.TxnCount; txnCounter++)
                {
                    txnEventArgsOfflineImport.TxnAdd(txnEventArgs.TxnID[txnCounter], txnEventArgs.TxnType[txnCounter], txnEventArgs.TxnName[txnCounter]);
                }
                // Unlike the scheduler path, there is no batching and no automatic Finalize,
                // Rollback or Cleanup after this request.
                eventResponse = ProcessRequest(txnEventArgsOfflineImport);
                _MergedImportResponses = MergeImportResponseStatuses(eventResponse);
                #endregion standard (none-scheduler) import flows
            }

            // On both paths, _MergedImportResponses holds the statuses merged from every
            // ProcessRequest call made after the company lookup.
            DranonoIntSvcLog.LogMessage("End ProcessFrameworkImport() #2", EventLogEntryType.Information, 64068);

            //Return the merged responses in the original format
            return _MergedImportResponses;

        }//end ProcessFrameworkImport()
        #endregion Public Methods
    }
}
