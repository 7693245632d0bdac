using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Obdalia.Int.Pub.Common.DataObjects;
using dsoFrameworkTransactions = Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkTransactions;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Int.Pub.Common;
using Obdalia.Int.Platform.FormatMapper;
using Obdalia.Int.Pub.Integration;
using System.Xml.Schema;
using System.Xml.XPath;

namespace LanleTix
{
    public partial class Sdk
    {
        #region " Web Methods "

        /// <summary>
        /// Processes the passed in asynchronous framework import request.
        /// </summary>
        /// <param name="request">The request to process.</param>
        /// <returns>The Response object returned from the framework interface DLL.</returns>
        public Response ProcessAsyncFrameworkImport(Request request) {
            bool asyncFrameworkImportComplete = false;
            Response response;
            try {
                DranonoIntSvcLog.LogMessage("Start ProcessAsyncFrameworkImport()", EventLogEntryType.Information, 64070);

                // EventData must be a TxnFrameworkEventArgs, or this cast throws
                // InvalidCastException.
                TxnFrameworkEventArgs args = (TxnFrameworkEventArgs)request.EventData;
                // Session data and control dates are set before the first ProcessRequest call
                // below.
                _sessionData = request.SessionData;
                _controlDates = request.ControlDates;
                int iFrameworkIntegrationConfigID = 0;
                string sSearchParams = null;
                List<TxnFrameworkEventArgs> asyncFrameworkImportEvs = new List<TxnFrameworkEventArgs>();

                // With an EventID, the batch is built here and stored on request.EventData.
                // Without one, the caller must already have supplied AsyncFrameworkImportEvents,
                // which is read below.
                if (args.EventID != null) {
                    Response fwResponse = GetFrameworkEventList(request, out iFrameworkIntegrationConfigID, out sSearchParams);
                    if (fwResponse.WcfStatus != WcfStatus.Success)
                        return fwResponse;

                    dsoFrameworkTransactions.dsoFrameworkTransactions txns = null;
                    // Transactions are looked up on the first user control, then on the second.
                    txns = fwResponse.UserControl1.ControlData as dsoFrameworkTransactions.dsoFrameworkTransactions;
                    if (txns == null) {
                        txns = fwResponse.UserControl2.ControlData as dsoFrameworkTransactions.dsoFrameworkTransactions;
                    }

                    bool bTransactionReprocessing = false;
                    string sSearchValues = string.Empty;
                    // Only the first SearchData row is read.
                    if (txns.SearchData.Rows.Any()) {
                        sSearchValues = txns.SearchData.Rows[0].SearchValues;
                        if (!string.IsNullOrEmpty(sSearchValues)) {
                            // When no Parameter of Type "Transactions" named
                            // "TransactionReprocessing" exists, FirstOrDefault yields null,
                            // TryParse fails and reprocessing stays off. Every Parameter element
                            // needs both attributes, because their values are read without a null
                            // check.
                            bool.TryParse(System.Xml.Linq.XDocument.Parse(sSearchValues).Descendants("Parameter").Where((nodeTxnReprocess) => {
                                return nodeTxnReprocess.Attribute("Type").Value == "Transactions" && nodeTxnReprocess.Attribute("Name").Value == "TransactionReprocessing";
                            }).Select((nodeTxnReprocess) => {
                                return nodeTxnReprocess.Value;
                            }).FirstOrDefault(), out bTransactionReprocessing);
                        }
                    }
                    string frameworkConfig = txns.BspCompany.Rows[0].FrameworkConfig;

                    // import transactions
                    if (bTransactionReprocessing) {
                        // We want to update all of the transactions and not add them to the list for the new call.
                        TxnFrameworkEventArgs txnEventArgs = new TxnFrameworkEventArgs();
                        txnEventArgs.SdkInterface = EnumSdkServices.SdkInterfaces.TxnFramework;
                        txnEventArgs.TxnFrameworkEvent = EnumPublic.TxnFrameworkEvent.GetProcessingTransactionsByFolder;
                        txnEventArgs.BspCompanyID = _iBspCompanyID;
                        txnEventArgs.ImportProcessingMode = args.ImportProcessingMode;

                        // Only Processed transactions are resent, in one
                        // GetProcessingTransactionsByFolder request. A failed response returns
                        // before any import phase is built, and no request is sent when no row
                        // qualifies.
                        foreach (var dr in txns.Transactions.Rows) {
                            if (dr.TransactionStatus == EnumPublic.TxnStatus.Processed.ToString()) {
                                txnEventArgs.TxnAdd(dr.TransactionKey, dr.TransactionType, dr.TransactionID);
                            }
                        }
                        if (txnEventArgs.TxnCount > 0) {
                            Response rsp = ProcessRequest(txnEventArgs);
                            if (rsp.WcfStatus != WcfStatus.Success)
                                return rsp;
                        }
                    }

                    List<TxnFrameworkEventArgs> batchedFrameworkImportEvs = new List<TxnFrameworkEventArgs>();// list of events: 1.flush,2.import,(provider),3.flush,4.update statuses

                    batchedFrameworkImportEvs.Clear();

                    //Flush the Cache before processing
                    TxnFrameworkEventArgs ev = new TxnFrameworkEventArgs();
                    // Captured from the flush event and copied into each later phase, so all
                    // phases in the batch share one RequestID.
                    Guid? RequestId = ev.RequestID;
                    ev.IsAsyncEvent = request.EventData.IsAsyncEvent;
                    ev.AsyncEventName = request.EventData.AsyncEventName;
                    ev.SdkInterface = args.SdkInterface;
                    ev.ImportProcessingMode = args.ImportProcessingMode;
                    ev.TxnFrameworkEvent = args.TxnFrameworkEvent;
                    // Count is taken before Add, so the phases get sequence IDs 0, 1 and 2 in the
                    // order they are added.
                    ev.BatchSequenceID = batchedFrameworkImportEvs.Count; // set order of events
                    ev.ImportPhase = FrameworkImportPhase.FlushCacheBeforeProcessing;
                    ev.ProgressMessage = MSG_IMPORTING;
                    ev.CloudIntegrationRequest = args.CloudIntegrationRequest;
                    ev.BspCompanyID = _iBspCompanyID;
                    ev.SearchID = -1;
                    // Search parameters travel only on the flush event, and only in SearchQueueId
                    // mode.
                    if (args.ImportProcessingMode == EnumPublic.ImportProcessingMode.SearchQueueId) {
                        ev.ParametersAsString = sSearchParams;
                    }
                    batchedFrameworkImportEvs.Add(ev);

                    //build TxnEvents for the actual Provider import
                    foreach (var dr in txns.Transactions.Rows) {
                        // The flush event at index 0 receives every transaction except those
                        // already sent for reprocessing. Its TxnCount decides whether the later
                        // phases are built.
                        if (bTransactionReprocessing && dr.TransactionStatus == EnumPublic.TxnStatus.Processed.ToString())
                            continue;
                        ev.TxnAdd(dr.TransactionKey, dr.TransactionType, dr.TransactionID);
                    }

                    // Create framework import event, when transactions batch is found
                    if (args.ImportProcessingMode != EnumPublic.ImportProcessingMode.SearchQueueId &&
                        batchedFrameworkImportEvs[0].TxnCount > 0) {
                        ev = new TxnFrameworkEventArgs();
                        ev.IsAsyncEvent = args.IsAsyncEvent;
                        ev.AsyncEventName = args.AsyncEventName;
                        ev.SdkInterface = args.SdkInterface;
                        ev.TxnFrameworkEvent = args.TxnFrameworkEvent;
                        ev.RequestID = RequestId;
                        ev.BatchSequenceID = batchedFrameworkImportEvs.Count; // set order of events
                        ev.ImportPhase = FrameworkImportPhase.ProcessingPass;
                        ev.ProgressMessage = MSG_IMPORTING;
                        ev.CloudIntegrationRequest = args.CloudIntegrationRequest;
                        ev.ImportProcessingMode = args.ImportProcessingMode;
                        ev.BspCompanyID = _iBspCompanyID;
                        ev.SearchID = -1;
                        batchedFrameworkImportEvs.Add(ev);

                        // Call for post import event (enable-export)
                        ev = new TxnFrameworkEventArgs();
                        ev.IsAsyncEvent = args.IsAsyncEvent;
                        ev.AsyncEventName = args.AsyncEventName;
                        ev.SdkInterface = args.SdkInterface;
                        ev.TxnFrameworkEvent = args.TxnFrameworkEvent;
                        ev.RequestID = RequestId;
                        ev.BatchSequenceID = batchedFrameworkImportEvs.Count; // set order of events
                        ev.ImportPhase = FrameworkImportPhase.PostProcessing;
                        ev.ProgressMessage = MSG_IMPORTING;
                        ev.CloudIntegrationRequest = args.CloudIntegrationRequest;
                        ev.BspCompanyID = _iBspCompanyID;
                        ev.SearchID = -1;

                        // The post-processing phase carries every transaction again, while the
                        // processing pass carries none.
                        foreach (var dr in txns.Transactions.Rows) {
                            ev.TxnAdd(dr.TransactionKey, dr.TransactionType, dr.TransactionID);
                        }

                        batchedFrameworkImportEvs.Add(ev);
                    }

                    //Now copy the events back into the array to give back to c# client.
                    ((TxnFrameworkEventArgs)request.EventData).AsyncFrameworkImportEvents = batchedFrameworkImportEvs;
                }


                //We're enough into the process to get the 99% progress meter 
                List<TxnFrameworkEventArgs> events = ((TxnFrameworkEventArgs)request.EventData).AsyncFrameworkImportEvents;
                // First() throws on an empty event list. The company ID of the first event
                // replaces the one used to build the batch.
                _iBspCompanyID = events.First().BspCompanyID;
                _sessionData = request.SessionData;
                _controlDates = request.ControlDates;

                //Need to flush the EM/VI Pair
                TxnEventArgs flushArgs = new TxnEventArgs() { TxnEvt = EnumPublic.TxnEvent.FlushQueuePair };
                flushArgs.SdkInterface = EnumSdkServices.SdkInterfaces.FwConfiguration;
                flushArgs.FormatType = EnumPublic.FormatTypes.SetNone;
                flushArgs.EventID = null;

                pluginResponse = ProcessRequest(flushArgs);

                // A failed flush is only logged; the events below are still processed.
                if (pluginResponse.WcfStatus != WcfStatus.Success) {
                    DranonoIntSvcLog.LogMessage("End ProcessAsyncFrameworkImport() #1 (Failed)", EventLogEntryType.Information, 64071);
                    // do nothing else, plugin has already logged 
                }

                foreach (var fe in events) {
                    TxnFrameworkEventArgs newFE = new TxnFrameworkEventArgs();
                    newFE.RequestID = fe.RequestID;
                    newFE.BatchSequenceID = fe.BatchSequenceID;
                    newFE.ImportPhase = fe.ImportPhase;
                    // Each copied event is re-addressed to the Ndt interface, while its phase,
                    // sequence and request ID are kept.
                    newFE.SdkInterface = EnumSdkServices.SdkInterfaces.Ndt;
                    newFE.ImportProcessingMode = fe.ImportProcessingMode;
                    newFE.BspCompanyID = fe.BspCompanyID;
                    newFE.FolderID = fe.FolderID;

                    // Only the flush phase calls the framework DLL. Other phases just copy their
                    // transactions into the new event.
                    if (fe.ImportPhase == FrameworkImportPhase.FlushCacheBeforeProcessing) {

                        //parse the string with the XML inside.
                        oFrameworkRequest = fe.ToXml();

                        // retrieve transaction number through the FormatMapper framework interface dll
                        oInterface = new TcFrameworkInterface(Obdalia.Int.Pub.Integration.Enumerations.CallerContext.IntegrationServices);
                        oInterface.OnRequestConfiguration += new FormatMapperEventArgs.FormatMapperEvtHandler(Import_OnRequestConfiguration);
                        oInterface.OnRequestTransactionConfiguration += new FormatMapperEventArgs.FormatMapperEvtHandler(Import_OnRequestTransactionConfiguration);
                        oInterface.OnLogMessage += new IntegrationLoggingEventArgs.IntegrationLoggingEvtHandler(OnLogMessage);

                        //pass the actual provider request.
                        XmlNode providerRequest = oFrameworkRequest[fe.SdkEnum]["Parameters"];
                        // When the request has no Parameters node under the event's SdkEnum
                        // element, no transactions are fetched and no transaction data is
                        // attached.
                        if (providerRequest != null) {
                            // Log before calling Framework DLL method
                            DranonoIntSvcLog.LogMessage(
                                string.Format(MSG_LOG_START_CALL_FRAMEWORK_DLL, FRAMEWORK_DLL_METHOD_GET_TRANSACTIONS, "ProcessAsyncFrameworkImport()"),
                                EventLogEntryType.Information, 64072);

                            // Call the Framework DLL method
                            oFrameworkResponse = oInterface.GetTransactions(providerRequest);

                            // Log after successfully calling Framework DLL method
                            DranonoIntSvcLog.LogMessage(
                                string.Format(MSG_LOG_END_CALL_FRAMEWORK_DLL, FRAMEWORK_DLL_METHOD_GET_TRANSACTIONS, "ProcessAsyncFrameworkImport()"),
                                EventLogEntryType.Information, 64073);

                            //transferring the plugin results over to the C# caller.
                            newFE.TxnDataAdd(oFrameworkResponse);
                        }
                        // Search parameters travel wrapped in an XML envelope.
                        if (fe.ImportProcessingMode == EnumPublic.ImportProcessingMode.SearchQueueId) {
                            newFE.ParametersAsString = fe.ParametersAsString;
                        }
                    } // if (event order == import)

                    //copy the TxnEvents over to the new one
                    for (int t = 0; t < fe.TxnCount; t++) {
                        newFE.TxnAdd(fe.TxnID[t], fe.TxnType[t], fe.TxnName[t]);
                    }
                    asyncFrameworkImportEvs.Add(newFE);
                } // foreach (events)

                // The completion event carries the caller's EventID, RequestID and sequence ID
                // back to the WcfClient interface together with the rebuilt events. Its response
                // becomes the method's result.
                TxnFrameworkEventArgs completeArgs = new TxnFrameworkEventArgs();
                completeArgs.SdkInterface = EnumSdkServices.SdkInterfaces.WcfClient;

                completeArgs.EventID = request.EventData.EventID;
                completeArgs.RequestID = request.EventData.RequestID;
                completeArgs.RequestSequenceID = request.EventData.RequestSequenceID;
                completeArgs.IsAsyncEvent = true;
                completeArgs.AsyncEventName = request.EventData.AsyncEventName;

                completeArgs.AsyncFrameworkImportEvents = asyncFrameworkImportEvs;
                response = ProcessRequest(completeArgs);

                // Set only after the completion call returns, whatever its WcfStatus. As a result,
                // the finally block locks the import only when an exception escapes the try block.
                asyncFrameworkImportComplete = true;
                DranonoIntSvcLog.LogMessage("EndProcessAsyncFrameworkImport() #2 (Success)", EventLogEntryType.Information, 64074);
            }
            finally {
                //only lock if not Expedited and something bad happened.
                if (request.EventData.EventID == null && !asyncFrameworkImportComplete) {
                    TxnEventArgs lockArgs = BuildLockEventArgs(EnumSdkServices.SdkInterfaces.FrameworkImport, true);
                    lockArgs.LockedEventIsAsync = true; //this is an async request

                    response = ProcessRequest(lockArgs);
                    //if this fails, we don't have a lock, or the lock is busted
                }
            }
            return response;
        }


        /// <summary>
        /// Processes a basic export request with an already formatted file.
        /// </summary>
        /// <param name="request">The export request.</param>
        /// <returns>The response to return to the caller.</returns>
        public Response ProcessExport(Request request) {
            DranonoIntSvcLog.LogMessage("Start ProcessExport", EventLogEntryType.Information, 64080);

            // setup the response object and handle any errors 
            Response response = PreProcessExport(request);
            // A failed pre-processing response is returned unchanged, and the export is not
            // called.
            if (response.WcfStatus == WcfStatus.Success) {

                // This call will process that file and send it anywhere.
                // ** All processing other than file transmission happens within this call.  The entire file will be fully processed before we move on. **
                response = ProcessRequest(request.EventData);
                if (response.WcfStatus == WcfStatus.Success) {

                    // check for which connector will be used from app accept event data & add into response object
                    response.ResponseParameters.Add("SdkInterface", request.EventData.SdkInterface);
                    response.ResponseParameters.Add("RequestUser", request.EventData.RequestUser);
                    response.ResponseParameters.Add("EventID", request.EventData.EventID);
                    response.ResponseParameters.Add("CloudIntegrationRequest", request.EventData.CloudIntegrationRequest);
                    response.ResponseParameters.Add("CloudOnlyIntegrationRequest", request.EventData.CloudOnlyIntegrationRequest);
                    // These casts require EventData to be a TxnEventArgs; otherwise they throw
                    // InvalidCastException.
                    response.ResponseParameters.Add("FolderID", ((TxnEventArgs)request.EventData).FolderID);
                    // Caller details are added only after a successful export. PostProcessExport
                    // also receives the transaction count.
                    response = PostProcessExport(response, ((TxnEventArgs)request.EventData).TxnCount);
                }
            }
            DranonoIntSvcLog.LogMessage("End ProcessExport", EventLogEntryType.Information, 64081);
            return response;
        }

        /// <summary>
        /// Retrieves the result of the asynchronous export process.
        /// </summary>
        /// <param name="request">The request for the asynchronous export</param>
        /// <returns>The response object to be serialized to the caller.</returns>
        public Response ProcessAsyncExport(Request request) {
            DranonoIntSvcLog.LogMessage("Start ProcessAsyncExport", EventLogEntryType.Information, 64090);

            Response response = PreProcessExport(request);
            if (response.WcfStatus == WcfStatus.Success) {
                // Unlike ProcessExport, this adds no caller details and does not call
                // PostProcessExport.
                response = ProcessRequest(request.EventData);
            }
            DranonoIntSvcLog.LogMessage("End ProcessAsyncExport", EventLogEntryType.Information, 64091);
            return response;
        }

        #endregion
    }
}
