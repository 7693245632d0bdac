/*
 * Runs a shipping export in two halves around the export itself. PreProcessShipExport loads the
 * company list and, for a scheduled event, narrows it to the companies that trading partners link
 * to certain transaction codes. It then clears or checks each company's export folder, and it can
 * cancel the run by returning a Warning response with no control data. PostProcessShipExport takes
 * the export response and either hands ICS rows to the framework interface or writes other rows as
 * files. It then sends one status update that covers every row, and for unscheduled runs it
 * requests a processing ID. Both halves share the Sdk fields pluginResponse, dsTransactionList,
 * _sessionData and _controlDates, so the pre step or the bInitCompanies reload must fill the
 * company list before rows are written.
 */
namespace LanleTix
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.ServiceModel;
    using System.IO;
    using File = System.IO.File;

    using System.Linq;
    using System.Windows.Forms;

    using System.Xml;
    using System.Xml.Linq;


    using Obdalia.Int.Platform.FormatMapper;
    using Obdalia.Int.Pub.Common;
    using Obdalia.Int.Pub.Common.DataObjects;
    using dsoTransactionList = Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList.dsoTransactionList;
    using dsoScheduler = Obdalia.Int.Pub.Common.DataObjects.dsoScheduler;
    using dsoExportData = Obdalia.Int.Pub.Common.DataObjects.dsoExportData;
    using static Obdalia.Int.Pub.Common.EnumPublic;
    using static Obdalia.Int.Pub.Common.EnumSdkServices;
    using Obdalia.Int.Pub.Common.Events;
    using Obdalia.Int.Pub.Common.Wcf;
    using Obdalia.Int.Pub.Log;
    using static Obdalia.Int.Pub.Integration.Enumerations;
    
    #endregion

    public partial class Sdk
    {
        #region Shipping Specific Methods

        /// <summary>
        /// Executed any pre-export processing required to properly export.  If any problems occur, they will be returned and
        /// no exporting will occur.
        /// </summary>
        /// <param name="request">Wcf service request</param>
        /// <returns></returns>
        public Response PreProcessShipExport(Request request)
        {
            // Each start and end point of the method logs with its own event ID, from 64140 to
            // 64144, so the exit path that was taken can be traced.
            DranonoIntSvcLog.LogMessage("Start PreProcessShipExport", System.Diagnostics.EventLogEntryType.Information, 64140, false);

            // Holds the company IDs already checked for a missing export path, so a company with
            // several rows gets that check only once.
            List<int> exportLocations = new List<int>();
            // Holds keys of the form "companyId~path". Each company and folder pair is scanned
            // only once, even when the same company appears in several rows.
            List<string> exportDirChecked = new List<string>();
            List<StatusData> issues = new List<StatusData>();
            dsoTransactionList.droBspCompanys exportCompany = null;
            StatusData issue;
            DirectoryInfo exportDir;

            string exportDirPath = string.Empty;
            string fileExt = string.Empty;
            string deleteFile = string.Empty;
            int fileCount;
            bool canceledByUser = false;

            // The request event data must be a TxnEventArgs, or this cast throws.
            TxnEventArgs evt = (TxnEventArgs)request.EventData;
            _sessionData = request.SessionData;
            _controlDates = request.ControlDates;

            oFrameworkRequest = request.EventData.ToXml();

            /*
             * Get mitigation information
             */
            TxnEventArgs evtGetMitigations = new TxnEventArgs();

            evtGetMitigations.TxnEvt = TxnEvent.GetMitigations;
            evtGetMitigations.SdkInterface = SdkInterfaces.CompanyQuery;
            evtGetMitigations.FormatType = 1;

            evtGetMitigations.EventID = evt.EventID;
            evtGetMitigations.RequestUser = request.EventData.RequestUser;
            evtGetMitigations.ProgressMessage = "Retrieving company information.  Please wait.";

            // The company query fills the shared company list that the filtering and folder checks
            // below read. If it fails, its response is returned unchanged and nothing else runs.
            pluginResponse = ProcessRequest(evtGetMitigations);

            if (pluginResponse.WcfStatus != WcfStatus.Success)
            {
                DranonoIntSvcLog.LogMessage("End PreProcessShipExport #1", System.Diagnostics.EventLogEntryType.Information, 64141, false);
                return pluginResponse;
            }

            // A non-null EventID means this export runs from a schedule rather than from a user.
            if (evt.EventID != null)
            {
                /*
                 * Get mitigations are only used with schedule handling
                 * Filter the transaction list
                 */
                List<int?> transactionCompCodeIds = null;
                dsoScheduler.dsoScheduler dso = null;
                Response resSelect = null;
                SchedulerEventArgs e = new SchedulerEventArgs();

                // The interface value is the scheduled-event interface offset by the Select
                // event's integer value.
                e.SdkInterface = SdkInterfaces.SchedulerScheduledEvent + (int)EnumPublic.TxnEvent.Select;

                evtGetMitigations.ProgressMessage = "Retrieving schedule information.  Please wait.";
                evtGetMitigations.RequestUser = request.EventData.RequestUser;

                // Loads the scheduler data set. On failure its response is returned and no folders
                // are touched.
                resSelect = ProcessRequest(e);
                if (resSelect.WcfStatus != WcfStatus.Success)
                {
                    DranonoIntSvcLog.LogMessage("End PreProcessShipExport #2", System.Diagnostics.EventLogEntryType.Information, 64142, false);
                    return resSelect;
                }

                // The scheduler data set may come back in either user control, so the second one
                // is tried when the first does not hold it.
                dso = resSelect.UserControl1.ControlData as dsoScheduler.dsoScheduler;
                if (dso == null)
                {
                    dso = resSelect.UserControl2.ControlData as dsoScheduler.dsoScheduler;
                }

                /*
                * Validate schedule against running computer
                * */
                ValidateSchedulerComputer(dso, request.EventData.RequestUser);

                //get node components for passing in request to Guide dll

                XDocument doc = XDocument.Parse(dso.ScheduledEvents.Rows.Where(se => se.EventID == evt.EventID.ToString()).FirstOrDefault().EventSettings);
                // The matching event's EventSettings XML must have a ShipExportSettings root with
                // a BspFormatID attribute. If no event row has this EventID, FirstOrDefault
                // returns null and reading EventSettings throws. The format ID read here is stored
                // back on the incoming event.
                evt.BspFormatID = System.Convert.ToInt32(doc.Element("ShipExportSettings").Attribute("BspFormatID").Value);

                // Gathers the BspCompanyIDs of trading partners that carry an ICS315 or ICS316
                // transaction, joined with those that carry the adjustment or ORME codes. Union
                // also removes duplicates, so each ID appears once.
                transactionCompCodeIds = (
                  from tpTable in dso.TradingPartners.Rows
                  join tpTxnTable in dso.TradingPartnerTransactions.Rows
                  on tpTable.TradingPartnerID equals tpTxnTable.TradingPartnerID
                  where tpTxnTable.TransactionCode == EnumIntegration.enumTransactionCode.ICS315.ToString()
                         || tpTxnTable.TransactionCode == EnumIntegration.enumTransactionCode.ICS316.ToString()
                  select tpTable.BspCompanyID)
                  .Distinct().Union(
                    (from tpTable in dso.TradingPartners.Rows
                     join tpTxnTable in dso.TradingPartnerTransactions.Rows
                     on tpTable.TradingPartnerID equals tpTxnTable.TradingPartnerID
                     where tpTxnTable.TransactionCode == EnumIntegration.enumTransactionCode.ICS315Adjustment.ToString()
                            || tpTxnTable.TransactionCode == EnumIntegration.enumTransactionCode.ICS316Adjustment.ToString()
                            || tpTxnTable.TransactionCode == EnumIntegration.enumTransactionCode.ICSORME.ToString()
                     select tpTable.BspCompanyID)
                      .Distinct()).ToList();



                // Walks the list backward so that deleting a row does not shift the rows not yet
                // visited.
                for (int iCntr = dsTransactionList.BspCompanys.Count - 1; iCntr >= 0; iCntr--)
                {
                    if (!transactionCompCodeIds.Contains(dsTransactionList.BspCompanys[iCntr].BspCompanyID))
                    {
                        // Companies with no qualifying trading partner are removed from the shared
                        // list, so neither the folder checks nor the later file writing see them.
                        dsTransactionList.BspCompanys.Delete(dsTransactionList.BspCompanys[iCntr]);
                    }
                    else
                    {
                        // Scheduled runs never show the erase prompt for the companies that
                        // remain.
                        dsTransactionList.BspCompanys[iCntr].ShippingPromptOnExportDirClear = false;
                    }

                }
            }

            foreach (int iBspCompanyId in evt.ExportCompanyIDs)
            {
                // Companies with CompanyIsAirLines_LIC set come first. Only the first row seen for
                // a company ID gets the missing-path check; a later row without a path is skipped.
                foreach (dsoTransactionList.droBspCompanys company in dsTransactionList.BspCompanys.Rows
                    .Where(tl => tl.BspCompanyID == iBspCompanyId)
                    .OrderByDescending(tx => tx.CompanyIsAirLines_LIC))
                {
                    // Only rows with a nonzero FlatFileFormats value go on to the path check and
                    // the folder scan.
                    exportCompany = company;

                    if ((exportCompany != null) && (exportCompany.FlatFileFormats != 0))
                    {
                        if (!exportLocations.Contains(exportCompany.BspCompanyID))
                        {
                            exportLocations.Add(exportCompany.BspCompanyID);

                            // A missing path adds an Error issue and sets canceledByUser, so the
                            // whole run ends as a Warning even though no user chose to cancel.
                            if (string.IsNullOrEmpty(exportCompany.ShippingExportNetworkPath))
                            {
                                issue = new StatusData();
                                issue.MessageType = MessageType.Error;
                                issue.MessageData = string.Format(MSG_NO_EXPORT_DIR, exportCompany.CompanyName, exportCompany.BSPName);
                                issues.Add(issue);
                                LogStatusMessage(issue);
                                canceledByUser = true;
                                continue;
                            }
                        }

                        /*
                         * If current export is scheduled we do not need to prompt the user about removing existing files.  First this
                         * is called by a service and a MsgBox cant be displayed and we simply dont want to delete any existing files.
                         */
                        if (evt.EventID != null)
                        {
                            // Clears the prompt flag again for this row, in case the row was not
                            // reached by the filter above.
                            exportCompany.ShippingPromptOnExportDirClear = false;
                        }

                        exportDirPath = exportCompany.ShippingExportNetworkPath;
                        if (string.IsNullOrEmpty(exportDirPath))
                            continue;

                        // For example, company 12 with path \\srv\out gives the key
                        // "12~\\srv\out". A second row with the same key skips the scan.
                        if (!exportDirChecked.Contains(exportCompany.BspCompanyID + "~" + exportDirPath))
                        {
                            exportDirChecked.Add(exportCompany.BspCompanyID + "~" + exportDirPath);

                            try
                            {
                                exportDir = new DirectoryInfo(exportDirPath);
                                // Scans once for each distinct file extension among the active
                                // integration formats, for example "*.txt" and then "*.csv".
                                foreach (string fileExtension in dsTransactionList.IntegrationFormats.Rows.Where(g => g.Active == true).Select(igf => igf.FormatFileExt).Distinct())
                                {
                                    fileExt = fileExtension;


                                    fileCount = 0;
                                    foreach (FileInfo file in exportDir.GetFiles(string.Format("*.{0}", fileExt)))
                                    {
                                        // The prompt appears only before the first matching file
                                        // of each extension, so the user answers at most once per
                                        // extension in each folder.
                                        if ((fileCount == 0) && exportCompany.ShippingPromptOnExportDirClear)
                                        {
                                            DialogResult dlgResult;
                                            // With no parent window found, the box is shown with
                                            // ServiceNotification. In both cases the default
                                            // button is No (Button2), so pressing Enter keeps the
                                            // files.
                                            IWin32Window parentWind = FindParentWindow(request.EventData.ClientType);
                                            string msgBoxMsg = string.Format(MSG_ERASE_PROMPT, new object[] { exportCompany.CompanyName, exportCompany.BSPName, fileExt, exportDirPath });

                                            if (parentWind == null)
                                            {
                                                dlgResult = MessageBox.Show(msgBoxMsg,
                                                                                Application.ProductName,
                                                                                MessageBoxButtons.YesNo,
                                                                                MessageBoxIcon.Question,
                                                                                MessageBoxDefaultButton.Button2,
                                                                                MessageBoxOptions.ServiceNotification);
                                            }
                                            else
                                            {
                                                dlgResult = MessageBox.Show(parentWind,
                                                                            msgBoxMsg,
                                                                                Application.ProductName,
                                                                                MessageBoxButtons.YesNo,
                                                                                MessageBoxIcon.Question,
                                                                                MessageBoxDefaultButton.Button2);
                                            }

                                            // Any answer other than Yes records a cancel message
                                            // and marks the run canceled. The break ends only this
                                            // extension's file loop, and later extensions and
                                            // companies are still visited.
                                            if (dlgResult != DialogResult.Yes)
                                            {
                                                issue = new StatusData();
                                                issue.MessageData = MSG_SHP_EXPORT_CANCELED;
                                                issue.MessageType = MessageType.Information;
                                                issues.Add(issue);
                                                LogStatusMessage(issue);
                                                canceledByUser = true;
                                                break;
                                            }
                                        }

                                        // Existing files are removed only when each export reuses
                                        // a fixed file name. With unique names, the files are
                                        // counted but left in place.
                                        if (!exportCompany.ShippingUseUniqueExportFileName)
                                        {
                                            try
                                            {
                                                // Resets the attributes first, so a read-only file
                                                // can still be deleted.
                                                file.Attributes = FileAttributes.Normal;
                                                file.Delete();
                                            }
                                            catch
                                            {
                                            }
                                        }

                                        // Every matching file is counted, including one whose
                                        // delete threw and was ignored.
                                        fileCount++;
                                    }

                                    // For example, 3 files found gives a message that 3 files of
                                    // that extension were erased from the folder. This message is
                                    // only logged and kept in issues, and it reaches the response
                                    // only if the run is canceled.
                                    if (!exportCompany.ShippingUseUniqueExportFileName && (fileCount > 0))
                                    {
                                        issue = new StatusData();
                                        issue.MessageType = MessageType.Information;
                                        issue.MessageData = string.Format(MSG_ERASE_SUCCESS, fileCount, fileExt, exportDirPath);
                                        issues.Add(issue);
                                        LogStatusMessage(issue);
                                    }
                                }
                            }
                            catch (Exception oEx)
                            {
                                throw oEx;
                            }
                        }
                    }
                }

            }
            if (canceledByUser)
            {
                // The collected issues replace the company-query statuses. Both user controls are
                // emptied, so the caller gets a Warning response with no data to export.
                pluginResponse.ResponseStatus.Clear();
                foreach (StatusData issueData in issues)
                {
                    pluginResponse.ResponseStatus.Add(issueData);
                }

                pluginResponse.WcfStatus = WcfStatus.Warning;
                pluginResponse.UserControl1.ControlData = null;
                pluginResponse.UserControl1.ControlName = string.Empty;
                pluginResponse.UserControl1.DataSetName = string.Empty;
                pluginResponse.UserControl2.ControlData = null;
                pluginResponse.UserControl2.ControlName = string.Empty;
                pluginResponse.UserControl2.DataSetName = string.Empty;
                DranonoIntSvcLog.LogMessage("End PreProcessShipExport #3", System.Diagnostics.EventLogEntryType.Information, 64143, false);
                return pluginResponse;
            }

            DranonoIntSvcLog.LogMessage("End PreProcessShipExport #4", System.Diagnostics.EventLogEntryType.Information, 64144, false);
            return pluginResponse;
        }

        /// <summary>
        /// Process export of shipping information.  After processing export file and application will be committed 
        /// to disk.  A status update will be provided back to track file export
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public Response PostProcessShipExport(Response response, bool bInitCompanies = true)
        {
            DranonoIntSvcLog.LogMessage("Start PostProcessShipExport()", System.Diagnostics.EventLogEntryType.Information, 64150, false);

            List<StatusData> bspTicketErrors = new List<StatusData>();
            StatusData issue;
            FileInfo file;
            string sDir = string.Empty;
            string fileName = string.Empty;
            int iDotIndex;

            // Kept in the exportResponse field, which is replaced later by the processing-ID
            // response on unscheduled runs.
            exportResponse = response;
            // A failed export is returned as is, and no files or status updates are produced.
            if (exportResponse.WcfStatus != WcfStatus.Success)
            {
                //We need to add any errors we found to pre-processing to the front of the errors to present to the user
                for (int iCntr = bspTicketErrors.Count - 1; iCntr >= 0; iCntr--)
                {
                    exportResponse.ResponseStatus.Insert(0, bspTicketErrors[iCntr]);
                }

                DranonoIntSvcLog.LogMessage("End PostProcessShipExport() #1", System.Diagnostics.EventLogEntryType.Information, 64151, false);
                return exportResponse;
            }

            #region Initialize Companies

            // When true, the company list is reloaded from the EventID and RequestUser in
            // ResponseParameters. Both keys must be present, or the lookups and casts throw.
            if (bInitCompanies)
            {
                _sessionData = response.SessionData;
                _controlDates = response.ControlDates;
                /*
                 * Get mitigation information
                 */
                TxnEventArgs evtGetMitigations = new TxnEventArgs();

                evtGetMitigations.TxnEvt = TxnEvent.GetMitigations;
                evtGetMitigations.SdkInterface = SdkInterfaces.CompanyQuery;
                evtGetMitigations.FormatType = 1;

                evtGetMitigations.EventID = (int?)response.ResponseParameters["EventID"];
                evtGetMitigations.RequestUser = (string)response.ResponseParameters["RequestUser"];
                evtGetMitigations.ProgressMessage = "Retrieving company information.  Please wait.";

                pluginResponse = ProcessRequest(evtGetMitigations);
                if (pluginResponse.WcfStatus != WcfStatus.Success)
                {
                    DranonoIntSvcLog.LogMessage("End PostProcessShipExport() #2", System.Diagnostics.EventLogEntryType.Information, 64152, false);
                    return pluginResponse;
                }
            }

            #endregion


            // Copies the export's own statuses now, so that they end up ahead of the later
            // status-update messages in the final response.
            foreach (StatusData statusData in exportResponse.ResponseStatus)
            {
                bspTicketErrors.Add(statusData);
            }

            // UserControl1 must hold the export data set, or this cast throws.
            dsExportData = (dsoExportData.dsoExportData)exportResponse.UserControl1.ControlData;

            /*
            * Update status of exported transactions
            */
            txnExportStatusUpdate = new TxnEventArgs();

            txnExportStatusUpdate.TxnEvt = TxnEvent.UpdateStatusForProcessedTransaction;
            txnExportStatusUpdate.SdkInterface = SdkInterfaces.TransactionProcessedSrc;
            txnExportStatusUpdate.ProgressMessage = "Updating transaction status.  Please wait.";
            txnExportStatusUpdate.StatusMessageClear();

            int iRowCntr = 0;
            // Both counters are used only in log messages. iDbgFwRows is the 1-based position of
            // the ICS row being sent, and iDbgFwExportRows is the total number of ICS rows.
            int iDbgFwRows = 1;
            int iDbgFwExportRows = 0;

            /* 
             * ICS Framework calls need to be done at the Trading Partner Level
             */
            foreach (dsoExportData.droShippingExportData drow in dsExportData.ShippingExportData.Rows)
            {

                if (drow.IntegrationType == (int)EnumIntegration.enumPlatform.ICS)
                {
                    iDbgFwExportRows++;
                }
            }


            // iRowCntr is never advanced, and every branch deletes drow. The loop therefore always
            // reads the first remaining row and depends on Delete removing it from Rows.
            while (iRowCntr < dsExportData.ShippingExportData.Rows.Count)
            {

                dsoExportData.droShippingExportData drow = dsExportData.ShippingExportData.Rows[iRowCntr];

                // The current company ID and file GUID are kept in fields for the row now being
                // handled.
                _iBspCompanyID = drow.BspCompanyID;
                _sCurrentFileGuid = drow.FileGuid;

                // Each row adds its FileGuid, whether it goes to ICS or to a file, so any
                // non-empty export triggers the status update.
                txnExportStatusUpdate.StatusMessageAdd(drow.FileGuid, "");

                //Here call the IDEC V13 Framework.dll
                if (drow.IntegrationType == (int)EnumIntegration.enumPlatform.ICS)
                {
                    XmlDocument oMainDoc;
                    oMainDoc = new XmlDocument();
                    // MainData must be well-formed XML. A parse failure here happens outside the
                    // try below and ends the whole method.
                    oMainDoc.InnerXml = drow.MainData;
                    try
                    {

                        // Each ICS row gets a new framework interface with the configuration,
                        // activity and message handlers attached before ExportTransactions is
                        // called.
                        oInterface = new TcFrameworkInterface(CallerContext.Export);    //  new instance of DLL
                        oInterface.OnRequestConfiguration += Export_OnRequestConfiguration;
                        oInterface.OnLogActivity += Export_OnLogActivity;

                        //"OnLogMessage" will get called from multi-file delivery to get appropriate XML message's pdf display info.
                        oInterface.OnLogMessage += OnLogMessage;   // Use logging function

                        DranonoIntSvcLog.LogMessage(string.Format(MSG_LOG_START_CALL_FRAMEWORK_DLL_ROWCOUNT_FRAMEWORK_EXPORT_ROWS_ONLY, FRAMEWORK_DLL_METHOD_EXPORT_TRANSACTIONS, "PostProcessShipExport()", iDbgFwRows, iDbgFwExportRows), System.Diagnostics.EventLogEntryType.Information, 64153, false);

                        oFrameworkResponse = oInterface.ExportTransactions(oMainDoc);

                        DranonoIntSvcLog.LogMessage(string.Format(MSG_LOG_END_CALL_FRAMEWORK_DLL, FRAMEWORK_DLL_METHOD_EXPORT_TRANSACTIONS, "PostProcessShipExport()", iDbgFwRows, iDbgFwExportRows), System.Diagnostics.EventLogEntryType.Information, 64154, false);

                        if (oFrameworkResponse != null)           //  Some output will be generated
                        {
                            XmlNode nodParameters;
                            // Looks for a Parameters element anywhere under TcBspFrameworkResponse
                            // in the framework output.
                            nodParameters = oFrameworkResponse.SelectSingleNode(String.Format(("//{0}//{1}"), "TcBspFrameworkResponse", "Parameters"));

                            if (nodParameters != null)
                            {
                                // The shared update args hold a single Configuration and
                                // BspCompanyID, so each later ICS row that returns Parameters
                                // overwrites the values from the earlier rows.
                                txnExportStatusUpdate.Configuration = nodParameters;
                                //Added to get the ICS BspCompanyID to use in the Facility record and add Src/Ticket/CarrierCode.
                                txnExportStatusUpdate.BspCompanyID = drow.BspCompanyID;
                            }
                        }

                    }
                    catch (Exception excp)
                    {
                        // A framework exception becomes an Error status, and the row is still
                        // deleted below, so it is not retried in this call.
                        issue = new StatusData();
                        issue.MessageData = excp.Message;
                        issue.MessageType = MessageType.Error;
                        bspTicketErrors.Add(issue);
                    }


                    dsExportData.ShippingExportData.Delete(drow);
                    iDbgFwRows += 1;
                }
                else
                {
                    // File rows take their folder and naming settings from the first company row
                    // in the shared list with the same BspCompanyID.
                    dsoTransactionList.droBspCompanys company = dsTransactionList.BspCompanys.Rows.Where((companys) => (companys.BspCompanyID == drow.BspCompanyID)).FirstOrDefault();

                    if (company != null)
                    {

                        dsoTransactionList.droBspCompanys exportCompany = company;

                        sDir = exportCompany.ShippingExportNetworkPath;
                        if (exportCompany.ShippingUseUniqueExportFileName)
                        {
                            do
                            {
                                // The name is built from the folder, the export name, a 14-digit
                                // timestamp and the extension, for example
                                // \\srv\out\ship_<timestamp>.txt. The loop keeps rebuilding the
                                // name while a file with that name already exists.
                                fileName = string.Format(@"{0}\{1}_{2}.{3}", new object[] { sDir, drow.ExportFileName, DateTime.Now.ToString("yyyyMMddhhmmss"), drow.ExportFileExt });
                                try
                                {
                                    file = new FileInfo(fileName);
                                }
                                catch (Exception oEx)
                                {
                                    throw oEx;
                                }
                            }
                            while (file.Exists);
                        }
                        else
                        {
                            // A fixed name such as \\srv\out\ship.txt is overwritten by
                            // WriteAllText, which matches the pre-step deleting old files for
                            // these companies.
                            fileName = string.Format(@"{0}\{1}.{2}", sDir, drow.ExportFileName, drow.ExportFileExt);
                        }

                        try
                        {
                            // A write failure is rethrown, which ends the method without the
                            // status update or the processing-ID call.
                            File.WriteAllText(fileName, drow.MainData);
                        }
                        catch (Exception oEx)
                        {
                            throw oEx;
                        }

                        if (drow.DetailData.Length > 0)
                        {
                            // The detail file reuses the main name with "_detail" placed before
                            // the extension, so ship.txt becomes ship_detail.txt.
                            iDotIndex = fileName.LastIndexOf('.');
                            fileName = string.Format("{0}_detail.{1}", fileName.Substring(0, iDotIndex), drow.ExportFileExt);

                            try
                            {
                                File.WriteAllText(fileName, drow.DetailData);
                            }
                            catch (Exception oEx)
                            {
                                throw oEx;
                            }

                        }

                        // Deleting the row is what lets the loop move on to the next one.
                        dsExportData.ShippingExportData.Delete(drow);

                    }
                    else
                    {
                        // A row whose company is missing from the list is dropped without any file
                        // being written.
                        dsExportData.ShippingExportData.Delete(drow);
                    }
                }
            }


            //Make sure deleted datarows are removed so they are not resent
            dsExportData.ShippingExportData.DeletedRows.Clear();

            /*
             * Only send updated if there is a status row
             */
            if (txnExportStatusUpdate != null && txnExportStatusUpdate.StatusMessageCount > 0)
            {
                // The update is sent with the RequestUser from ResponseParameters.
                txnExportStatusUpdate.RequestUser = (string)response.ResponseParameters["RequestUser"];
                pluginResponse = ProcessRequest(txnExportStatusUpdate);
                if (pluginResponse.WcfStatus != WcfStatus.Success)
                {
                    // A failed update only lowers the export's status. Its messages are still
                    // gathered below.
                    exportResponse.WcfStatus = pluginResponse.WcfStatus;
                }

                foreach (StatusData statusData in pluginResponse.ResponseStatus)
                {
                    bspTicketErrors.Add(statusData);
                }
            }

            /*
             * Generate Schedule event which will happen only if this export() call was not part of the schedule process which will
             * have this data already set.
             */
            if (!response.ResponseParameters.ContainsKey("EventID") || response.ResponseParameters["EventID"] == null)
            {
                // Runs only for unscheduled exports. Its response replaces exportResponse, so the
                // earlier status and messages survive only through bspTicketErrors. FolderID must
                // be present in ResponseParameters.
                TxnEventArgs evtSelect = new TxnEventArgs();
                evtSelect.TxnEvt = TxnEvent.GenerateProcessingID;
                evtSelect.SdkInterface = SdkInterfaces.TransactionProcessingSrc;

                evtSelect.FolderID = (int)response.ResponseParameters["FolderID"];
                evtSelect.RequestUser = (string)response.ResponseParameters["RequestUser"];

                exportResponse = ProcessRequest(evtSelect);

            }

            //We need to add any errors we found to pre-processing to the front of the errors to present to the user
            for (int iCntr = bspTicketErrors.Count - 1; iCntr >= 0; iCntr--)
            {
                // Inserting at index 0 from the last item backward keeps the original order. For
                // example, [A, B] inserts B and then A, which gives A, B ahead of the existing
                // statuses.
                exportResponse.ResponseStatus.Insert(0, bspTicketErrors[iCntr]);
            }

            DranonoIntSvcLog.LogMessage("End PostProcessShipExport() #4", System.Diagnostics.EventLogEntryType.Information, 64155, false);
            return exportResponse;
        }

        #endregion
    }
}
