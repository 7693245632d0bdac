/*
 * Runs the checks that come before a transaction export: it loads the trip-file formats and the
 * company data, then looks at each requested company's export directory. PreProcessExport first
 * sends a trip-file format request through ProcessRequest and returns that response at once if it
 * fails. For a scheduled event it also fetches the scheduler data and keeps only the companies
 * whose trading partners query or import through AlviNor. It then looks for existing files of each
 * trip-file extension in each export directory and may ask the user whether to go on. A missing
 * directory or a declined prompt turns the format response into a Cancel response that carries the
 * collected status messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.ServiceModel.Web;
using System.Windows.Forms;

using Obdalia.Int.Pub.Common;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.DataObjects;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Pub.Utils;
using Obdalia.Int.Pub.Integration;

using eds = Obdalia.Int.Pub.Common.DataObjects.dsoScheduler.dsoScheduler;
using dts = Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList.dsoTransactionList;


namespace LanleTix
{
    public partial class Sdk
    {
        #region Process Framework Requests
        /// <summary>
        /// Process the raw request from the SAAIL Framework.  No assumptions are to be made. 
        /// The incoming request will either have to deserialize to the proper object, or parse the XML itself.
        /// Using this method only forces the developer to handle the development in a manner in which they are 
        /// most comfortable.
        /// </summary>
        /// <param name="request">A reference to the soap message that was sent by the SAAIL Framework.</param>
        /// <returns></returns>
        public Response PreProcessExport(Request request)
        {
            DranonoIntSvcLog.LogMessage("Start PreProcessExport", EventLogEntryType.Information, 64100, false);
            List<int> lCompanies = new List<int>();
            List<string> lExportDirs = new List<string>();
            List<StatusData> lStatus = new List<StatusData>();
            dts.droBspCompanys drCurrentCompany = null;
            StatusData statData;
            eds dsScheduler = null;
            Response responseScheduler = null;
            #region declare int variables
            string sExportDir = string.Empty;
            string sExt = string.Empty;
            int iPromptCount;
            bool bCancelExport = false;
            #endregion
            // The cast expects EventData to be a TxnEventArgs and throws InvalidCastException for
            // any other type; req is then used only for its ExportCompanyIDs.
            TxnEventArgs req = (TxnEventArgs)request.EventData;
            // These three instance fields are set before any ProcessRequest call below, so calls
            // made later on this Sdk instance see the current request's session data, control
            // dates and XML.
            _sessionData = request.SessionData;
            _controlDates = request.ControlDates;
            oFrameworkRequest = request.EventData.ToXml();
            // determine format types
            TxnEventArgs eaFormats = new TxnEventArgs();
            eaFormats.TxnEvt = EnumPublic.TxnEvent.GetIntegrationFormats;
            eaFormats.SdkInterface = EnumSdkServices.SdkInterfaces.TransactionList;
            eaFormats.FormatType = (int)(EnumSdkServices.TransactionListTypes.TripFiles);
            eaFormats.EventID = request.EventData.EventID;
            eaFormats.ProgressMessage = "Retrieving company information.  Please wait.";
            eaFormats.RequestUser = request.EventData.RequestUser;
            // The response is held in the pluginResponse field and is the same object returned at
            // both exits of the method; on cancel it is changed in place rather than replaced.
            pluginResponse = ProcessRequest(eaFormats);
            if (pluginResponse.WcfStatus != WcfStatus.Success)
            {
                DranonoIntSvcLog.LogMessage("End PreProcessExport #1", EventLogEntryType.Information, 64101, false);
                return pluginResponse;
            }
            // A non-null EventID marks a scheduled run, the only case that fetches scheduler data
            // and narrows the company list.
            if (request.EventData.EventID != null)
            {
                //get the scheduled task
                SchedulerEventArgs eaScheduler = new SchedulerEventArgs();
                eaScheduler.SdkInterface = EnumSdkServices.SdkInterfaces.Scheduler;
                eaScheduler.RequestUser = request.EventData.RequestUser;
                eaScheduler.ProgressMessage = "Retrieving schedule information.  Please wait.";
                responseScheduler = ProcessRequest(eaScheduler);
                if (responseScheduler.WcfStatus != WcfStatus.Success)
                {
                    DranonoIntSvcLog.LogMessage("End PreProcessExport #2", EventLogEntryType.Information, 64102, false);
                    return responseScheduler;
                }
                dsScheduler = responseScheduler.UserControl1.ControlData as eds;
                // The scheduler data set is looked for in UserControl1 first, then in
                // UserControl2.
                if (dsScheduler == null) dsScheduler = responseScheduler.UserControl2.ControlData as eds;
                ValidateSchedulerComputer(dsScheduler, request.EventData.RequestUser);
                // Companies whose trading partners query through AlviNor. Rows with no
                // BspCompanyID come through as null entries, which match no company.
                List<int?> queryCompanyIds = dsScheduler.TradingPartners.Rows
                    .Join(dsScheduler.TradingPartnerTransactions.Rows, tp => tp.TradingPartnerID, tpt => tpt.TradingPartnerID, (tp, tpt) => new { tp, tpt })
                    .Where(i => i.tpt.QueryIntSvcName == "AlviNor")
                    .Select(i => i.tp.BspCompanyID).Distinct().ToList();
                // Built the same way as the query list, but matching on the import service name
                // instead.
                List<int?> importCompanyIds = dsScheduler.TradingPartners.Rows
                    .Join(dsScheduler.TradingPartnerTransactions.Rows, tp => tp.TradingPartnerID, tpt => tpt.TradingPartnerID, (tp, tpt) => new { tp, tpt })
                    .Where(i => i.tpt.ImportIntSvcName == "AlviNor")
                    .Select(i => i.tp.BspCompanyID).Distinct().ToList();
                // Companies that either query or import through AlviNor. A company named by both
                // lists is kept once.
                var scheduledCompanyIds = queryCompanyIds.Union(importCompanyIds).Distinct().ToList();
                // Scheduled run: walk backwards because Delete changes the collection while
                // looping. Companies not linked to a trading partner that queries or imports
                // through AlviNor are removed, and the ones kept never get the clear prompt, since
                // no user is there to answer.
                for (int i = dsTransactionList.BspCompanys.Count - 1; i >= 0; i--)
                {
                    // The int BspCompanyID is lifted to int? for Contains, so it matches only
                    // equal non-null entries, and the null entries never match.
                    if (!scheduledCompanyIds.Contains(dsTransactionList.BspCompanys[i].BspCompanyID))
                        dsTransactionList.BspCompanys.Delete(dsTransactionList.BspCompanys[i]);
                    else
                        dsTransactionList.BspCompanys[i].PromptOnExportDirClear = false;
                }
            }
            // make sure that the specified export directory(ies)
            // empty -> prompt based on export dir type, email addresses,
            // otherwise store for exporting
            foreach (int iBspCompanyId in req.ExportCompanyIDs)
            {
                // Several rows can share one BspCompanyID; sorting descending on "has a path" puts
                // rows with a path first, so if company 7 has rows with an empty path and
                // "D:\Out", the "D:\Out" row is checked first.
                foreach (dts.droBspCompanys cur in dsTransactionList.BspCompanys.Rows.Where(c => c.BspCompanyID == iBspCompanyId).OrderByDescending(c => !string.IsNullOrEmpty(c.ExportFileNetworkPath)))
                { 
                    drCurrentCompany = cur;
                    if ((drCurrentCompany != null)) 
                    {
                        // Rows whose FlatFileFormats is 0 are skipped entirely, with no directory
                        // check and no error.
                        if (drCurrentCompany.FlatFileFormats != 0)
                        {
                            // Only the first row seen per company is validated, so the
                            // missing-directory error appears only when no row of that company has
                            // a path, thanks to the sort above.
                            if (!lCompanies.Contains(drCurrentCompany.BspCompanyID))
                            {
                                lCompanies.Add(drCurrentCompany.BspCompanyID);
                                // validate export directory
                                if (string.IsNullOrEmpty(drCurrentCompany.ExportFileNetworkPath))
                                {
                                    statData = new StatusData();
                                    statData.MessageType = EnumPublic.MessageType.Error;
                                    statData.MessageData = string.Format(MSG_NO_EXPORT_DIR, drCurrentCompany.CompanyName, drCurrentCompany.BSPName);
                                    lStatus.Add(statData);
                                    LogStatusMessage(statData);
                                    bCancelExport = true;
                                    // continue moves on to the next row of the same company;
                                    // bCancelExport stays set, so the export is cancelled after
                                    // every company has been checked.
                                    continue;
                                }
                            }
                            if (request.EventData.EventID != null)
                                drCurrentCompany.PromptOnExportDirClear = false;
                            // determine export dir
                            sExportDir = drCurrentCompany.ExportFileNetworkPath;
                            // Later rows of a company that lack a path are skipped here without an
                            // error, since the company was already validated on its first row.
                            if (string.IsNullOrEmpty(sExportDir))
                                continue;
                            // The key joins id and path, so company 7 with "D:\Out" gives
                            // "7~D:\Out"; each company/directory pair is scanned once, even if
                            // several rows repeat it.
                            if (!lExportDirs.Contains(drCurrentCompany.BspCompanyID + "~" + sExportDir))
                            {
                                lExportDirs.Add(drCurrentCompany.BspCompanyID + "~" + sExportDir);
                                try
                                {
                                    // DirectoryInfo does not check that the path exists; GetFiles
                                    // below throws if it does not, and the catch passes that
                                    // exception to the caller.
                                    DirectoryInfo di = new DirectoryInfo(sExportDir);
                                    // Extensions are made distinct, so two trip-file formats
                                    // sharing one extension lead to a single scan and at most one
                                    // prompt.
                                    foreach (var integFormat in dsTransactionList.IntegrationFormats.Rows.Where(f => f.FormatType == (int)(EnumSdkServices.TransactionListTypes.TripFiles)).Select(f => new { f.FileExt }).Distinct())
                                    {
                                        // For an extension "txt" the search pattern becomes
                                        // "*.TXT".
                                        sExt = integFormat.FileExt.ToUpper();
                                        // The counter is reset per extension, so at most one
                                        // prompt is shown per extension and directory, on the
                                        // first matching file; the other files are passed over.
                                        iPromptCount = 0;
                                        foreach (FileInfo oFileInfo in di.GetFiles("*." + sExt))
                                        {
                                            if (iPromptCount == 0)
                                            {
                                                iPromptCount++;
                                                // Scheduled runs have this flag cleared earlier, so
                                                // they never reach the dialog.
                                                if (drCurrentCompany.PromptOnExportDirClear)
                                                {
                                                    // found at least one file of this extension, so determine whether or not to prompt
                                                    var parentWindow = FindParentWindow(request.EventData.ClientType);
                                                    DialogResult doYouWantIt;
                                                    string messageToDisplay = string.Format(MSG_ERASE_PROMPT, new object[] { drCurrentCompany.CompanyName, drCurrentCompany.BSPName, sExt, sExportDir });
                                                    // Without a parent window an ownerless box with
                                                    // ServiceNotification is shown; Button2 makes No the
                                                    // default, so pressing Enter declines.
                                                    if (parentWindow == null)
                                                        doYouWantIt = MessageBox.Show(messageToDisplay, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, MessageBoxOptions.ServiceNotification);
                                                    else
                                                        doYouWantIt = MessageBox.Show(parentWindow, messageToDisplay, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                                                    // Any answer other than Yes cancels the export.
                                                    if (doYouWantIt != DialogResult.Yes)
                                                    {
                                                        // The warning is added only once, and not at all if
                                                        // an earlier missing-directory error has already set
                                                        // the cancel flag.
                                                        if (bCancelExport == false)
                                                        {
                                                            statData = new StatusData();
                                                            statData.MessageData = MSG_TXN_EXPORT_CANCELED;
                                                            statData.MessageType = EnumPublic.MessageType.Warning;
                                                            lStatus.Add(statData);
                                                            LogStatusMessage(statData);
                                                        }
                                                        bCancelExport = true;
                                                        // break leaves only this extension's file loop;
                                                        // other extensions and companies are still scanned
                                                        // and may prompt again.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { throw; }
                            }
                        }
                    }
                }
            }
            if (bCancelExport == true)
            {
                // On cancel, the format request's status entries are replaced by the errors and
                // warnings gathered here, and both user controls are emptied so no data goes on.
                pluginResponse.ResponseStatus.Clear();
                foreach (var stat in lStatus)
                    pluginResponse.ResponseStatus.Add(stat);
                pluginResponse.WcfStatus = WcfStatus.Cancel;
                pluginResponse.UserControl1.ControlData = null;
                pluginResponse.UserControl1.ControlName = string.Empty;
                pluginResponse.UserControl1.DataSetName = string.Empty;
                pluginResponse.UserControl2.ControlData = null;
                pluginResponse.UserControl2.ControlName = string.Empty;
                pluginResponse.UserControl2.DataSetName = string.Empty;
                DranonoIntSvcLog.LogMessage("End PreProcessExport #3", EventLogEntryType.Information, 64102, false);
                return pluginResponse;
            }
            // Without a cancel, the format response is returned just as ProcessRequest gave it.
            DranonoIntSvcLog.LogMessage("End PreProcessExport #4", EventLogEntryType.Information, 64103, false);
            return pluginResponse;
        }

        #endregion
    }
}
