/*
 * Finishes an export run and provides helpers for batch imports and import-file moves.
 * PostProcessExport takes the plugin's export response and works through each export row.
 * Framework rows go to the framework interface, and other rows are written as files to the
 * company's network path. It then sends one status-update request and merges the returned statuses
 * in front of the response. The import helpers merge status messages and SysIntActLogIds across
 * batch responses. MoveImportFile and RemoveAllFileLocks share the _globalLockedFiles and
 * _localLockedFiles dictionaries, and both touch them only while holding a lock on
 * _globalLockedFiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.ServiceModel;
using System.Threading;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList;
using static Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList.dsoTransactionList;
using Obdalia.Int.Pub.Common.DataObjects.dsoExportData;
using Obdalia.Int.Pub.Common.DataObjects.dsoImportData;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common;
using Obdalia.Int.Platform.FormatMapper;
using Obdalia.Int.Pub.Integration;
using Convert = System.Convert;
using File = System.IO.File;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;
using Obdalia.Int.Pub.Common.DataObjects;
using Obdalia.Int.Pub.Utils;
using FormatType = Obdalia.Int.Pub.Common.EnumPublic.FormatType;

namespace LanleTix
{
	public partial class Sdk
	{
		/// <summary>
		/// Process the returned response parameters from the plugin
		/// Write export file to export directory
		/// Delete any exported files from the database
		/// Update the status of all transactions that had export errors
		/// </summary>
		/// <param name="response"></param>
		/// <returns></returns>
		public Response PostProcessExport(Response response, int iExportedTxnCount, bool bInitCompanies = true)
		{
			// iExportedTxnCount is used only for the warning summary near the end. bInitCompanies
			// controls whether session data is stored and a GetFormatTypes request is sent first.
			DranonoIntSvcLog.LogMessage("Start PostProcessExport()", EventLogEntryType.Information, 64110);

			StatusData statusData;
			// Statuses collected during the run go here; at the end they are inserted ahead of
			// whatever statuses the final response already carries.
			List<int> exportedPartners = new List<int>();
			List<string> sExportedFilenames = new List<string>();
			List<StatusData> currentStatuses = new List<StatusData>();
			// iErased, sExt and sExportNetworkPath feed the single erase-summary message, so that
			// message reports the values of the last file overwritten.
			int iErased = 0;
			string sExportNetworkPath = string.Empty;
			string sExt = string.Empty;
			string sFile = string.Empty;
			FileInfo fileInfo;
			int iIndex;

			// If the WCF call failed, the response is returned before any file or status work is
			// done.
			exportResponse = response;
			//Return the response as is on WCF error
			if (exportResponse.WcfStatus != WcfStatus.OK)
			{
				for (int iStatus = currentStatuses.Count - 1; iStatus >= 0; iStatus--)
				{
					exportResponse.ResponseStatus.Insert(0, currentStatuses[iStatus]);
				}
				DranonoIntSvcLog.LogMessage("End PostProcessExport() #1", EventLogEntryType.Information, 64111);
				return exportResponse;
			}

			// When true, session data and control dates are taken from the response and export
			// format types are requested; a failed request returns the plugin's response instead
			// of the export response.
			if (bInitCompanies)
			{
				_sessionData = response.SessionData;
				_controlDates = response.ControlDates;
				TxnEventArgs txnGetOutputFormats = new TxnEventArgs();
				txnGetOutputFormats.TxnEvt = TxnEvent.GetFormatTypes;
				txnGetOutputFormats.SdkInterface = SdkInterfaces.SDK_ENGINE;
				txnGetOutputFormats.FormatType = (int)FormatType.Export;
				txnGetOutputFormats.EventID = (int?)response.ResponseParameters["EventID"];
				txnGetOutputFormats.RequestUser = (string)response.ResponseParameters["RequestUser"];
				txnGetOutputFormats.ProgressMessage = "Retrieving company information.  Please wait.";
				pluginResponse = ProcessRequest(txnGetOutputFormats);
				if (pluginResponse.WcfStatus != WcfStatus.OK)
				{
					DranonoIntSvcLog.LogMessage("End PostProcessExport() #2", EventLogEntryType.Information, 64112);
					return pluginResponse;
				}
			}
			// The incoming statuses are copied so they can be re-inserted in their original order
			// after later requests replace exportResponse.
			foreach (StatusData status in exportResponse.ResponseStatus)
			{
				currentStatuses.Add(status);
			}

			// Without export data there is nothing to write or report, so the response is returned
			// unchanged.
			dsExportData = (dsoExportData)exportResponse.UserControl1.ControlData;
			if (dsExportData == null)
			{
				DranonoIntSvcLog.LogMessage("End PostProcessExport() #2", EventLogEntryType.Information, 64113);
				return exportResponse;
			}

			// One status-update request is built up across all rows: each row adds its file guid,
			// and framework rows may attach a configuration. It is sent only once, after the loop.
			txnExportStatusUpdate = new TxnEventArgs();
			txnExportStatusUpdate.TxnEvt = TxnEvent.ExportTxnStatusUpdate;
			txnExportStatusUpdate.SdkInterface = SdkInterfaces.SYSTEM;
			txnExportStatusUpdate.FolderID = (int)response.ResponseParameters["FolderID"];
			txnExportStatusUpdate.ProgressMessage = "Updating transaction status.  Please wait.";
			txnExportStatusUpdate.StatusMessageClear();
			dsTransactionList.FrameworkConfiguration.Modified = false;

			// row stays at 0. Every branch below either deletes the current row or rethrows, and
			// the deleted row leaves Rows (its entry is cleared from DeletedRows afterwards), so
			// index 0 always holds the next unprocessed row.
			int row = 0;
			int iAttempts = 0;
			int iStatusCnt = 1;
			int iRecordCnt = 0;

			// Framework rows are counted first so the log can report progress as "n of total",
			// with iStatusCnt as the 1-based position.
			foreach (droExportData xrow in dsExportData.ExportData.Rows)
			{
				if (xrow.IntegrationType == (int)EnumPublic.IntegrationType.FrameworkExportFacility)  //Framework Export Files
				{
					iRecordCnt = iRecordCnt + 1;
				}
			}

			while (row < dsExportData.ExportData.Rows.Count)
			{
				droExportData rowExportData = dsExportData.ExportData.Rows[row];

				// These instance fields hold the current row's company, plug-in and file guid;
				// after the loop they keep the last row's values.
				_iBspCompanyID = rowExportData.BspCompanyID;
				_iBspPlugInID = rowExportData.BspPlugInID;
				_sCurrentFileGuid = rowExportData.FileGuid;

				// Framework rows are not written to disk; their MainData is parsed as XML and
				// handed to a new framework interface with this class's handlers attached.
				if (rowExportData.IntegrationType == (int)EnumPublic.IntegrationType.FrameworkExportFacility)  //Framework Export Files
				{
					txnExportStatusUpdate.StatusMessageAdd(rowExportData.FileGuid, "");
					XmlDocument xmlExport = new XmlDocument();
					xmlExport.InnerXml = rowExportData.MainData;
					try
					{
						oInterface = new TcFrameworkInterface(Obdalia.Int.Pub.Integration.Enumerations.CallerContext.TrueComp);
						oInterface.OnRequestConfiguration += new FormatMapperEventArgs.FormatMapperEvtHandler(Export_OnRequestConfiguration);
						oInterface.OnRequestTransactionConfiguration += new FormatMapperEventArgs.FormatMapperEvtHandler(Export_OnRequestTransactionConfiguration);
						oInterface.OnUpdateTransactionConfiguration += new FormatMapperEventArgs.FormatMapperEvtHandler(Export_OnUpdateTransactionConfiguration);
						oInterface.OnLogActivity += new FormatMapperEventArgs.FormatMapperEvtHandler(Export_OnLogActivity);
						oInterface.OnRequestNextDocumentNumber += new IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler(OnRequestNextDocumentNumber);
						oInterface.OnLogMessage += new IntegrationLoggingEventArgs.IntegrationLoggingEvtHandler(OnLogMessage);

						DranonoIntSvcLog.LogMessage(string.Format(MSG_LOG_START_CALL_FRAMEWORK_DLL_ROWCOUNT_FRAMEWORK_EXPORT_ROWS_ONLY, FRAMEWORK_DLL_METHOD_EXPORT_TRANSACTIONS, "PostProcessExport()", iStatusCnt, iRecordCnt), EventLogEntryType.Information, 64114);
						oFrameworkResponse = oInterface.ExportTransactions(xmlExport);
						DranonoIntSvcLog.LogMessage(string.Format(MSG_LOG_END_CALL_FRAMEWORK_DLL_ROWCOUNT_FRAMEWORK_EXPORT_ROWS_ONLY, FRAMEWORK_DLL_METHOD_EXPORT_TRANSACTIONS, "PostProcessExport()", iStatusCnt, iRecordCnt), EventLogEntryType.Information, 64115);
						
						// Unless the response sets SkipUpdateConfiguration to true, its Parameters
						// node becomes the request configuration. An unparsable flag leaves the
						// skip off, and each later framework row replaces the previous
						// configuration and company.
						if (oFrameworkResponse != null)
						{
							bool bSkipUpdateConfiguration = false;
							XmlNode xmlSkipUpdateConfiguration = oFrameworkResponse.SelectSingleNode(string.Format("//{0}//{1}", EnumPublic.FrameworkResponseRoot, EnumPublic.FrameworkResponseParameters.SkipUpdateConfiguration));
							if (xmlSkipUpdateConfiguration != null)
							{
								bool.TryParse(xmlSkipUpdateConfiguration.InnerText, out bSkipUpdateConfiguration);
							}
							if (bSkipUpdateConfiguration == false)
							{
								XmlNode xmlFrameworkTransactions = oFrameworkResponse.SelectSingleNode(string.Format("//{0}//{1}", EnumPublic.FrameworkResponseRoot, EnumPublic.FrameworkResponseParameters.Parameters));
								if (xmlFrameworkTransactions != null)
								{
									txnExportStatusUpdate.Configuration = xmlFrameworkTransactions;
									txnExportStatusUpdate.BspCompanyID = rowExportData.BspCompanyID;
								}
							}
						}
					}
					catch (Exception ex)
					{
						// The error is recorded and then rethrown, so the exception leaves
						// PostProcessExport and the remaining rows are not processed.
						statusData = new StatusData();
						statusData.MessageData = ex.Message;
						statusData.MessageType = EnumPublic.MessageType.Error;
						currentStatuses.Add(statusData);
						throw;
					}
					dsExportData.ExportData.Delete(rowExportData);
					iStatusCnt = iStatusCnt + 1;
				}
				else
				{
					// Cloud integration requests do not register the file guid for status update.
					// The cast requires the CloudIntegrationRequest parameter to be present.
					if ((bool)response.ResponseParameters["CloudIntegrationRequest"] == false)
					{
						txnExportStatusUpdate.StatusMessageAdd(rowExportData.FileGuid, "");
					}

					// Output format passed the export process
					if (rowExportData.FlatFileFormatFailed == false)
					{
						// A row whose company is not in the transaction list is dropped without
						// writing a file.
						droBspCompanys dro = dsTransactionList.BspCompanys.Rows.Where(companys => companys.BspCompanyID == rowExportData.BspCompanyID).FirstOrDefault();
						if (dro == null)
						{
							dsExportData.ExportData.Delete(rowExportData);
							continue;
						}
						sExportNetworkPath = dro.ExportFileNetworkPath;

						// The unique name appends a millisecond timestamp, e.g.
						// "Orders_<timestamp>.csv", and is rebuilt until no file of that name
						// exists.
						if (rowExportData.UseUniqueExportFileName)
						{
							do
							{
								sFile = string.Format("{0}\\{1}_{2}.{3}", sExportNetworkPath, rowExportData.ExportFileName, DateTime.Now.ToString("yyyyMMddhhmmssfff"), rowExportData.ExportFileExt);
								fileInfo = new FileInfo(sFile);
							} while (fileInfo.Exists);
						}
						else
						{
							sFile = string.Format("{0}\\{1}.{2}", sExportNetworkPath, rowExportData.ExportFileName, rowExportData.ExportFileExt);

							fileInfo = new FileInfo(sFile);
							// An existing file of the fixed name is made writable and deleted, and
							// the erase is counted. If the delete fails, the error is ignored and
							// WriteAllText below still attempts to overwrite it.
							if (fileInfo.Exists)
							{
								try
								{
									fileInfo.Attributes = FileAttributes.Normal;
									fileInfo.Delete();
									iErased++;
									sExt = rowExportData.ExportFileExt;
								}
								catch (Exception ex)
								{
								}
							}
						}

						File.WriteAllText(sFile, rowExportData.MainData);

						// Write the detail export file
						if (!string.IsNullOrEmpty(rowExportData.DetailData))
						{
							// The path always contains the dot added before the extension, so the
							// last dot marks the extension. For example, "\\srv\out\Orders.csv"
							// gives "\\srv\out\Orders_detail.csv".
							iIndex = sFile.LastIndexOf('.');
							sFile = string.Format("{0}_detail.{1}", sFile.Substring(0, iIndex), rowExportData.ExportFileExt);
							File.WriteAllText(sFile, rowExportData.DetailData);
						}
					}

					// Rows with FlatFileFormatFailed set reach this point without any file being
					// written.
					dsExportData.ExportData.Delete(rowExportData);
				}
			}

			dsExportData.ExportData.DeletedRows.Clear();

			if (iErased > 0)
			{
				statusData = new StatusData();
				statusData.MessageType = EnumPublic.MessageType.Success;
				statusData.MessageData = string.Format(MSG_ERASE_SUCCESS, iErased, sExt, sExportNetworkPath);

				currentStatuses.Add(statusData);
				LogStatusMessage(statusData);
			}

			// The status update is sent only if at least one row registered a file guid. Only
			// framework configuration rows flagged Modified are attached, and their BspFormatID
			// and FormatConfigID must have values.
			if ((txnExportStatusUpdate != null) && (txnExportStatusUpdate.StatusMessageCount > 0))
			{
				foreach (droFrameworkConfiguration configRow in dsTransactionList.FrameworkConfiguration.Rows)
				{
					if (configRow.Modified)
					{
						txnExportStatusUpdate.PartnerFrameworkConfigAdd(configRow.PartnerConfigID, configRow.BspFormatID.Value, configRow.FormatConfigID.Value, configRow.FrameworkConfig);
					}
				}
				txnExportStatusUpdate.RequestUser = (string)response.ResponseParameters["RequestUser"];
				pluginResponse = ProcessRequest(txnExportStatusUpdate);
				// A failed status-update call marks the export response as failed too, but
				// processing continues.
				if (pluginResponse.WcfStatus != WcfStatus.OK)
				{
					exportResponse.WcfStatus = pluginResponse.WcfStatus;
				}

				// When an EventID is present, the first error status ends processing. The export's
				// SysIntActLogIds are copied into the plugin response, which is returned directly
				// without the collected statuses or the completion request below.
				if (response.ResponseParameters.ContainsKey("EventID") && ((int?)response.ResponseParameters["EventID"]).HasValue)
				{
					foreach (StatusData status in pluginResponse.ResponseStatus)
					{
						if (status.MessageType == EnumPublic.MessageType.Error)
						{
							//Add the SysIntActLogID so it gets completed in WorkUnitLibrary
							if (dsExportData.SysIntActLogId.Rows.Count > 0)
							{
								foreach (droSysIntActLogId LogID in dsExportData.SysIntActLogId.Rows)
								{
									droSysIntActLogId NewLogID = new droSysIntActLogId();
									NewLogID.SysIntActLogId = LogID.SysIntActLogId;
									((dsoTransactionList)pluginResponse.UserControl1.ControlData).SysIntActLogId.Add(NewLogID);
								}
							}

							//Just return.
							return pluginResponse;
						}
					}
				}

				{
					// bHasOkStatuses becomes true only if the status-update call succeeded and
					// returned at least one status; all returned statuses are collected either
					// way.
					bool bHasOkStatuses = false;

					foreach (StatusData status in pluginResponse.ResponseStatus)
					{
						currentStatuses.Add(status);
						if (pluginResponse.WcfStatus == WcfStatus.OK)
						{
							bHasOkStatuses = true;
						}
					}
					try
					{
						// Warning summaries are added only for an ExportStatus result. Any
						// exception while building them is swallowed, so a summary failure never
						// changes the export outcome.
						if (bHasOkStatuses && pluginResponse.UserControl1.DataSetName == "ExportStatus")
						{
							string sTxnType = string.Empty;
							string sNumTotal = string.Empty;
							string sPriceWarningMsg = string.Empty;
							string sOtherWarningMsg = string.Empty;
							int iPriceWarningCount = 0;
							int iOtherWarningCount = 0;
							Dictionary<string, int> dicPriceWarningExport = new Dictionary<string, int>();
							Dictionary<string, int> dicOtherWarningExport = new Dictionary<string, int>();

							XmlDocument xStatusMessageDoc = new XmlDocument();
							ProcessExportWarningMessages(txnExportStatusUpdate.StatusData, ref xStatusMessageDoc, ref dicPriceWarningExport, ref dicOtherWarningExport, out sPriceWarningMsg, out sOtherWarningMsg, out iPriceWarningCount, out iOtherWarningCount);

							AddMessageToStatusBar(ref currentStatuses, iPriceWarningCount, iOtherWarningCount, sPriceWarningMsg, sOtherWarningMsg);

							AddMessageToStatusBar(ref currentStatuses, dicPriceWarningExport, dicOtherWarningExport, iExportedTxnCount);
						}
					}
					catch
					{
					}
				}
			}

			//Send the SysIntActLog complete notice if there is no eventid being used.
			if ((response.ResponseParameters.ContainsKey("EventID") == false) || ((int?)response.ResponseParameters["EventID"]).HasValue == false)
			{
				TxnEventArgs txnArgs = new TxnEventArgs();
				txnArgs.TxnEvt = TxnEvent.ExportAddStatusMessageAndCompleteSysIntActLog;
				txnArgs.SdkInterface = SdkInterfaces.IMPORT_EXPORT;
				txnArgs.FolderID = (int)response.ResponseParameters["FolderID"];
				txnArgs.RequestUser = (string)response.ResponseParameters["RequestUser"];

				exportResponse = ProcessRequest(txnArgs);
			}

			//Insert error message at top of response messages
			for (int iStatus = currentStatuses.Count - 1; iStatus >= 0; iStatus--)
			{
				exportResponse.ResponseStatus.Insert(0, currentStatuses[iStatus]);
			}

			DranonoIntSvcLog.LogMessage("End PostProcessExport() #3", EventLogEntryType.Information, 64116);

			return exportResponse;
		}

		/// <summary>
		/// Two statuses match only when both the message text and the type are equal, so "2
		/// transaction(s)…" and "3 transaction(s)…" count as different.
		/// </summary>
		private static bool StatusExists(IEnumerable<StatusData> currentStatuses, StatusData responseStatus)
		{
			return currentStatuses.Any(status => status.MessageData.Equals(responseStatus.MessageData) &&
				status.MessageType == responseStatus.MessageType);
		}

		/// <summary>
		/// Reads the leading number of a message. The first character is taken as a digit without
		/// checking, and digits are added while they continue, so "12 transaction(s)…" gives 12; an
		/// empty message or a non-digit start throws.
		/// </summary>
		private static int GetSuccessOrFailureCountFromString(string sMessageData)
		{
			const int iIndex_Number = 0;

			int iLength = 1;
			while (iLength < sMessageData.Length && char.IsDigit(sMessageData[iLength]))
			{
				iLength++;
			}

			return Convert.ToInt32(sMessageData.Substring(iIndex_Number, iLength));
		}

		private static void IncrementSuccessOrFailureCounts(List<StatusData> currentStatuses, StatusData responseStatus, string sSuccessOrWarningMessage)
		{
			// Adds the incoming count to the first existing status containing the phrase and
			// writes the sum back into its text by replacing the old number, e.g. 3 and 2 give "5
			// transaction(s)…".
			int iMessageDataCount = GetSuccessOrFailureCountFromString(responseStatus.MessageData);
			string sCurrentMessageData = currentStatuses.First(x => x.MessageData.Contains(sSuccessOrWarningMessage)).MessageData;
			int iCurrentMessageDataCount = GetSuccessOrFailureCountFromString(sCurrentMessageData);
			int iNewCount = iMessageDataCount + iCurrentMessageDataCount;

			currentStatuses.First(x => x.MessageData.Contains(sSuccessOrWarningMessage)).MessageData = sCurrentMessageData.Replace(iCurrentMessageDataCount.ToString(), iNewCount.ToString());
		}

		/// <summary>
		/// Appends new statuses. For an exact duplicate Info or Warning success or failure message,
		/// the existing message's count is increased; other duplicates are dropped. Because a
		/// duplicate must match exactly, "2 …imported." merging with "2 …imported." becomes "4
		/// …imported.", while "3 …" is appended as new.
		/// </summary>
		private static void AddBatchImportResponseStatusMessages(List<StatusData> statusMessages, IEnumerable<StatusData> responseStatusMessages)
		{
			//Add any statuses retrieved from the call to ProcessRequest()
			foreach (StatusData responseStatus in responseStatusMessages)
			{
				if (!StatusExists(statusMessages, responseStatus))
				{
					statusMessages.Add(responseStatus);
				}
				else
				{
					switch (responseStatus.MessageType)
					{
						case EnumPublic.MessageType.Info:
						case EnumPublic.MessageType.Warning:
							//Don't add the same msg twice but update the success count
							if (responseStatus.MessageData.Contains("transaction(s) successfully imported."))
							{
								IncrementSuccessOrFailureCounts(statusMessages, responseStatus, "transaction(s) successfully imported.");
							}
							else if (responseStatus.MessageData.Contains("transactions(s) failed to be imported."))
							{
								IncrementSuccessOrFailureCounts(statusMessages, responseStatus, "transactions(s) failed to be imported.");
							}

							break;
					}
				}
			}
		}
		/// <summary>
		/// Running merge across import batches held in _MergedImportResponses. The first call keeps
		/// the response and guarantees it has import control data. Each later call makes the new
		/// response the merged one.
		/// </summary>
		private Response MergeImportResponseStatuses(Response res)
		{
			//Merge status messages from all the Response objects into one Response object
			//Make sure the final Response object has the Status messages from all import batches
			if (_MergedImportResponses == null) //First pass
			{
				_MergedImportResponses = res;
				if (_MergedImportResponses.UserControl1 == null)
				{
					//Initialize the user control to be merged with additional batch import Responses
					_MergedImportResponses.UserControl1 = new UserControlData();
					_MergedImportResponses.UserControl1.ControlData = new dsoImportData();
				}
			}
			else //Not the first pass
			{
				// The new batch's statuses are appended to the merged list, the earlier
				// SysIntActLogIds are copied into the new batch's data, and the new response then
				// takes over the merged status list.
				foreach (StatusData status in res.ResponseStatus)
				{
					_MergedImportResponses.ResponseStatus.Add(status);
				}
				//Just need the sysintactlogids in each consecutive response
				if (_MergedImportResponses.UserControl1 != null && _MergedImportResponses.UserControl1.ControlData != null)
				{
					dsoImportData dsoImportData = (dsoImportData)_MergedImportResponses.UserControl1.ControlData;
					if (dsoImportData.SysIntActLogId.Count > 0)
					{
						foreach (droSysIntActLogId droNew in dsoImportData.SysIntActLogId.Rows)
						{
							((dsoImportData)res.UserControl1.ControlData).SysIntActLogId.Rows.Add(droNew);
						}
					}
				}
				//Save the WcfStatus if it's not WcfStatus.OK for return
				res.ResponseStatus = _MergedImportResponses.ResponseStatus;
				// Once a batch has a non-OK WcfStatus, that status is carried forward into every
				// later merged response.
				if (_MergedImportResponses.WcfStatus != WcfStatus.OK)
				{
					res.WcfStatus = _MergedImportResponses.WcfStatus;
				}
				_MergedImportResponses = res;
			}
			return _MergedImportResponses;
		}


		/// <summary>
		/// Releases only the files this instance locked: each matching stream in the shared
		/// dictionary is disposed and removed, and then the local list is cleared.
		/// </summary>
		private void RemoveAllFileLocks()
		{
			lock (_globalLockedFiles)
			{
				foreach (string sKey in _localLockedFiles.Keys)
				{
					if (_globalLockedFiles.ContainsKey(sKey))
					{
						_globalLockedFiles[sKey].Dispose();
						_globalLockedFiles.Remove(sKey);
					}
				}
				_localLockedFiles.Clear();
			}
		}



		private string MoveImportFile(string sImportFileName, ImportFolder moveToFolder)
		{
			FileInfo fileInfoTo = null;
			string sNewFileName = string.Empty;
			bool bNewFileNameFound = false;
			string sDir = string.Empty;

			FileInfo fileInfoFrom = new FileInfo(sImportFileName);
			string sDirTo = fileInfoFrom.DirectoryName;
			// Finds where the processing folder name appears in the source directory. For every
			// target except Processing, 11 characters are removed there to get the parent
			// directory.
			int iPos = sDirTo.LastIndexOf(EnumPublic.ProcessingDirectory.Replace("\\", string.Empty));
			int iTimestampSuffixLength = 0;
			switch (moveToFolder)
			{
				case ImportFolder.Processing:
					sDir = EnumPublic.ProcessingDirectory;

					// Files entering processing keep their full name and gain a timestamp. Moves
					// out of processing first strip the earlier "_" and timestamp, whose length is
					// the pattern length plus one, and then add a fresh one.
					iTimestampSuffixLength = 0; //Doesn't change
					break;
				case ImportFolder.Archive:
					sDir = EnumPublic.ArchiveDirectory;
					sDirTo = sDirTo.Remove(iPos, 11);
					iTimestampSuffixLength = EnumPublic.fDateTimePatternISO.Length + 1;
					break;
				case ImportFolder.Error:
					sDir = EnumPublic.ErrorDirectory;
					sDirTo = sDirTo.Remove(iPos, 11);
					iTimestampSuffixLength = EnumPublic.fDateTimePatternISO.Length + 1;
					break;
				case ImportFolder.Import:
					sDir = EnumPublic.ImportDirectory;
					sDirTo = sDirTo.Remove(iPos, 11);
					iTimestampSuffixLength = EnumPublic.fDateTimePatternISO.Length + 1;
					break;
			}

			// The timestamp is regenerated until it produces a name that does not exist yet.
			while (!bNewFileNameFound)
			{
				sNewFileName = sDirTo + sDir +
											 fileInfoFrom.Name.Substring(0, fileInfoFrom.Name.Length - fileInfoFrom.Extension.Length - iTimestampSuffixLength) +
											 "_" + DateTime.Now.ToString(EnumPublic.fDateTimePatternISO) + fileInfoFrom.Extension;
				fileInfoTo = new FileInfo(sNewFileName);
				if (!fileInfoTo.Exists)
				{
					bNewFileNameFound = true;
				}
			}

			// The target folder is created if it is missing so MoveTo has somewhere to go.
			if (!fileInfoTo.Directory.Exists)
			{
				fileInfoTo.Directory.CreateSubdirectory(".");
			}
				
			lock (_globalLockedFiles)
			{
				if (_localLockedFiles.ContainsKey(sImportFileName))
				{
					_localLockedFiles.Remove(sImportFileName);
				}

				// A file this process holds open must have its stream disposed before it can be
				// moved. When moving into Processing, the file is reopened with no sharing and
				// tracked under its new name, and the old key is dropped.
				if (_globalLockedFiles.ContainsKey(sImportFileName))
				{
					_globalLockedFiles[sImportFileName].Dispose();
					fileInfoFrom.MoveTo(sNewFileName);

					//Lock the file at the new location so another process won't be able to read or overwrite it
					if (moveToFolder == ImportFolder.Processing)
					{
						FileStream fileStream = new FileStream(sNewFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
						_globalLockedFiles.Add(sNewFileName, fileStream);
						_localLockedFiles.Add(sNewFileName, sNewFileName);
					}

					_globalLockedFiles.Remove(sImportFileName);
				}
				else
				{
					fileInfoFrom.MoveTo(sNewFileName);
				}
			}
			return sNewFileName;
		}

		public Response ProcessShipExport(Request request)
		{
			DranonoIntSvcLog.LogMessage("Start ProcessShipExport", EventLogEntryType.Information, 64120);
			// Pre-processing must succeed before the export request is sent, and post-processing
			// runs only if the request also succeeds.
			Response ExportResponse = PreProcessShipExport(request);

			if (ExportResponse.WcfStatus == WcfStatus.OK)
			{
				// These parameters are added to the export response before PostProcessShipExport
				// runs. Dictionary.Add throws if the response already contains any of these keys.
				ExportResponse = ProcessRequest(request.EventData);
				//Move the RUManagerDll responseparams to the ExportResponse
				((Dictionary<string, object>)ExportResponse.ResponseParameters).Add("SdkInterface", request.EventData.SdkInterface);
				((Dictionary<string, object>)ExportResponse.ResponseParameters).Add("RequestUser", request.EventData.RequestUser);
				((Dictionary<string, object>)ExportResponse.ResponseParameters).Add("EventID", request.EventData.EventID);
				((Dictionary<string, object>)ExportResponse.ResponseParameters).Add("CloudIntegrationRequest", request.EventData.CloudIntegrationRequest);
				((Dictionary<string, object>)ExportResponse.ResponseParameters).Add("CloudOnlyIntegrationRequest", request.EventData.CloudOnlyIntegrationRequest);
				((Dictionary<string, object>)ExportResponse.ResponseParameters).Add("FolderID", ((TxnEventArgs)(request.EventData)).FolderID);

				if (ExportResponse.WcfStatus == WcfStatus.OK)
				{
					ExportResponse = PostProcessShipExport(ExportResponse, false);
				}
			}
			DranonoIntSvcLog.LogMessage("End ProcessShipExport", EventLogEntryType.Information, 64121);

			return ExportResponse;
		}

		/// <summary>
		/// Same pre-processing and request as ProcessShipExport, but the raw response is returned
		/// with no parameters added and no post-processing.
		/// </summary>
		public Response ProcessAsyncShipExport(Request request)
		{
			DranonoIntSvcLog.LogMessage("Start ProcessAsyncShipExport", EventLogEntryType.Information, 64130);
			Response ExportResponse = PreProcessShipExport(request);

			if (ExportResponse.WcfStatus == WcfStatus.OK)
			{
				ExportResponse = ProcessRequest(request.EventData);
			}
			DranonoIntSvcLog.LogMessage("End ProcessAsyncShipExport", EventLogEntryType.Information, 64131);

			return ExportResponse;
		}
	}
}
