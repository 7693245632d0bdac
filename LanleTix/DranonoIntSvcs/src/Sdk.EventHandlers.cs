/*
 * Event handlers and helpers for the Sdk class, serving configuration, logging and numbering
 * requests raised by a format mapper and an integration component. The import and export
 * configuration handlers answer from the cached dsTransactionList dataset. The
 * transaction-configuration handlers resolve a partner configuration ID from the request's
 * AccountID by querying the company's account XML. They store that ID and the format configuration
 * ID in _iPartnerConfigID and _iFormatConfigID, which OnRequestNextDocumentNumber later copies
 * into a partner-counters request. The warning helpers turn export status XML into distinct-key
 * dictionaries, counts and status-bar messages. The window finders return a window owned by the
 * current user to serve as a dialog parent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using LanleTix;
using Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList;
using static Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList.dsoTransactionList;
using Obdalia.Int.Pub.Common.DataObjects.dsoExportData;
using Obdalia.Int.Pub.Common.DataObjects.dsoPartnerCounters;
using Obdalia.Int.Pub.Common.Events;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Int.Pub.Integration;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Pub.Utils;
using Obdalia.Int.Platform.FormatMapper;
using Obdalia.Pub.Utils;

namespace LanleTix
{
	public partial class Sdk
	{
		/// <summary>
		/// Finds the BspCompanys row for _iBspCompanyID, registers its plug-in header with the
		/// sender, and answers with the company-level FrameworkConfig. The sender must be a Formats
		/// instance or the cast throws. With no dataset or no matching row, e.Response is left as
		/// it was.
		/// </summary>
		private void Import_OnRequestConfiguration(object sender, FormatMapperEventArgs e)
		{
			DranonoIntSvcLog.LogMessage("Start Import_OnRequestConfiguration", EventLogEntryType.Information, 64350, false);
			if (this.dsTransactionList != null)
			{
				// FirstOrDefault means only the first matching company row is used; duplicates are
				// ignored.
				droBspCompanys drBspCompany = this.dsTransactionList.BspCompanys.Rows.Where(companies => companies.BspCompanyID == this._iBspCompanyID).FirstOrDefault();
				if (drBspCompany != null)
				{
					((Formats)sender).AddFormat(drBspCompany.PlugInHeader);
					e.Response = drBspCompany.FrameworkConfig;
				}
			}
			DranonoIntSvcLog.LogMessage("End Import_OnRequestConfiguration", EventLogEntryType.Information, 64351, false);
		}

		/// <summary>
		/// Resolves the partner configuration for the request's AccountID, finds the configuration
		/// row with that partner ID and FormatName, and answers with its XML after stamping a
		/// FormatConfigID attribute on the Parameters root.
		/// </summary>
		private void Import_OnRequestTransactionConfiguration(object sender, FormatMapperEventArgs e)
		{
			string configXml;
			string sAccountID = "";
			string sFormatName = "";

			int iPartnerConfigID = -1;
			int iFormatConfigId = -1;
			DranonoIntSvcLog.LogMessage("Start Import_OnRequestTransactionConfiguration", EventLogEntryType.Information, 64360, false);
			// Preset to empty so the caller receives an empty string whenever the dataset is null
			// or no partner is found.
			e.Response = "";

			if (this.dsTransactionList != null)
			{
				XmlDocument xmlReq = new XmlDocument();
				// The request must be well-formed XML; a parse failure throws out of the handler.
				xmlReq.InnerXml = e.Request;
				sAccountID = (string)TcXml.GetValueFromXml(xmlReq, "//" + "AccountID", "");
				sFormatName = (string)TcXml.GetValueFromXml(xmlReq, "//" + "FormatName", "");

				if (sAccountID.Length > 0)
				{
					XmlDocument workDoc = new XmlDocument();
					// Wraps the first CompanysIDs row's fragment in an Accounts root so that it
					// parses as a single document. This throws if that table has no rows.
					workDoc.InnerXml = string.Format("<{0}>{1}</{0}>", "Accounts", this.dsTransactionList.CompanysIDs.Rows[0].CompanyIDs.ToString());
					// Filters account nodes on EDIPartnerName equal to the escaped account ID and
					// BspCompanyID equal to the current company; with company 7 the second
					// predicate reads [@BspCompanyID=7].
					XmlNodeList nodeList = workDoc.SelectNodes(string.Format("//" + "_x0040_AccountTable" + "[@" + "EDIPartnerName" + "=" + "{0}" + "][@" + "BspCompanyID" + "=" + "{1}" + "]", TcXml.BuildXPathString(sAccountID), this._iBspCompanyID));

					// Only the first matching node is examined, because both branches break. A
					// node without a PartnerConfigID attribute throws a NullReferenceException.
					foreach (XmlNode node in nodeList)
					{
						if (int.TryParse(node.Attributes["PartnerConfigID"].InnerText, out iPartnerConfigID) == true)
						{
							break;
						}
						else
						{
							// TryParse writes 0 on failure, so the -1 sentinel is restored here;
							// otherwise 0 would pass the != -1 check below.
							iPartnerConfigID = -1;
							break;
						}
					}
				}

				if (iPartnerConfigID != -1)
				{
					// FormatName is compared with ==, which is ordinal and case-sensitive.
					droFrameworkConfiguration drFrameworkConfiguration = this.dsTransactionList.FrameworkConfiguration.Rows.Where(config => config.PartnerConfigID == iPartnerConfigID && config.FormatName == sFormatName).FirstOrDefault();

					if (drFrameworkConfiguration != null)
					{
						configXml = drFrameworkConfiguration.FrameworkConfig;
						// A null FormatConfigID leaves iFormatConfigId at -1.
						if (drFrameworkConfiguration.FormatConfigID != null)
						{
							iFormatConfigId = (int)drFrameworkConfiguration.FormatConfigID;
						}
					}
					else
					{
						configXml = "";
					}
					// A missing row or empty stored text becomes a bare <Parameters /> element, so
					// the attribute step below always finds a root.
					if (string.IsNullOrEmpty(configXml))
					{
						StringBuilder sb = new StringBuilder();
						XmlWriterSettings xws = new XmlWriterSettings();
						xws.OmitXmlDeclaration = true;
						XmlWriter wr = XmlWriter.Create(sb, xws);
						wr.WriteStartElement("Parameters");
						wr.WriteEndElement();
						wr.Flush();
						configXml = sb.ToString();

					}

					// The request document is reused; setting InnerXml replaces the request. A
					// stored configuration whose root is not Parameters makes xmlReq["Parameters"]
					// null and throws.
					xmlReq.InnerXml = configXml;
					XmlAttribute xatr;
					xatr = xmlReq["Parameters"].Attributes["FormatConfigID"];
					if (xatr == null)
					{
						xatr = xmlReq.CreateAttribute("FormatConfigID");
						xmlReq["Parameters"].Attributes.Append(xatr);
					}
					// An existing FormatConfigID attribute is overwritten rather than duplicated;
					// for example, a null FormatConfigID column yields FormatConfigID="-1".
					xatr.InnerText = iFormatConfigId.ToString();
					e.Response = xmlReq.InnerXml;

				}
				// These are written even when the lookup fails, so -1 replaces earlier values.
				// OnRequestNextDocumentNumber reads them afterwards.
				this._iFormatConfigID = iFormatConfigId;
				this._iPartnerConfigID = iPartnerConfigID;
			}
			DranonoIntSvcLog.LogMessage("End Import_OnRequestTransactionConfiguration", EventLogEntryType.Information, 64361, false);
		}

		/// <summary>
		/// Like the import handler, but first copies the ExportData row's FrameworkConfig into the
		/// cached company row when one exists for the same company.
		/// </summary>
		private void Export_OnRequestConfiguration(object sender, FormatMapperEventArgs e)
		{
			DranonoIntSvcLog.LogMessage("Start Export_OnRequestConfiguration", EventLogEntryType.Information, 64370, false);
			if (this.dsTransactionList != null)
			{
				droBspCompanys drBspCompany = this.dsTransactionList.BspCompanys.Rows.Where(companies => companies.BspCompanyID == this._iBspCompanyID).FirstOrDefault();
				if (drBspCompany != null)
				{
					((Formats)sender).AddFormat(drBspCompany.PlugInHeader);
					if (dsExportData != null)
					{
						droExportData drExportData = this.dsExportData.ExportData.Rows.Where(companies => companies.BspCompanyID == this._iBspCompanyID).FirstOrDefault();
						if (drExportData != null)
						{
							// This mutates the row in dsTransactionList, so later calls to either
							// configuration handler return the export configuration.
							drBspCompany.FrameworkConfig = drExportData.FrameworkConfig;
						}
					}
					e.Response = drBspCompany.FrameworkConfig;
				}
			}
			DranonoIntSvcLog.LogMessage("End Export_OnRequestConfiguration", EventLogEntryType.Information, 64371, false);
		}
		/// <summary>
		/// Follows the same steps as Import_OnRequestTransactionConfiguration and writes the same
		/// two fields, so whichever handler ran last decides the IDs used for numbering.
		/// </summary>
		private void Export_OnRequestTransactionConfiguration(object sender, FormatMapperEventArgs e)
		{
			string configXml;
			string sAccountID = "";
			string sFormatName = "";
			int iPartnerConfigID = -1;
			int iFormatConfigId = -1;
			DranonoIntSvcLog.LogMessage("Start Export_OnRequesTransactionConfiguration", EventLogEntryType.Information, 64380, false);
			e.Response = "";
			if (this.dsTransactionList != null)
			{
				XmlDocument xmlReq = new XmlDocument();
				xmlReq.InnerXml = e.Request;
				sAccountID = (string)TcXml.GetValueFromXml(xmlReq, "//" + "AccountID", "");
				sFormatName = (string)TcXml.GetValueFromXml(xmlReq, "//" + "FormatName", "");
				if (sAccountID.Length > 0)
				{
					XmlDocument workDoc = new XmlDocument();
					workDoc.InnerXml = string.Format("<{0}>{1}</{0}>", "Accounts", this.dsTransactionList.CompanysIDs.Rows[0].CompanyIDs.ToString());

					XmlNodeList nodeList = workDoc.SelectNodes(string.Format("//" + "_x0040_AccountTable" + "[@" + "EDIPartnerName" + "=" + "{0}" + "][@" + "BspCompanyID" + "=" + "{1}" + "]", TcXml.BuildXPathString(sAccountID), this._iBspCompanyID));

					foreach (XmlNode node in nodeList)
					{
						// Only the first matching account node is examined; a parse failure resets
						// the ID to -1 instead of leaving TryParse's 0.
						if (int.TryParse(node.Attributes["PartnerConfigID"].InnerText, out iPartnerConfigID) == true)
						{
							break;
						}
						else
						{
							iPartnerConfigID = -1;
							break;
						}
					}
				}

				if (iPartnerConfigID != -1)
				{
					droFrameworkConfiguration drFrameworkConfiguration = this.dsTransactionList.FrameworkConfiguration.Rows.Where(config => config.PartnerConfigID == iPartnerConfigID && config.FormatName == sFormatName).FirstOrDefault();

					if (drFrameworkConfiguration != null)
					{
						configXml = drFrameworkConfiguration.FrameworkConfig;
						if (drFrameworkConfiguration.FormatConfigID != null)
						{
							iFormatConfigId = (int)drFrameworkConfiguration.FormatConfigID;
						}
					}
					else
					{
						configXml = "";
					}

					if (string.IsNullOrEmpty(configXml))
					{
						StringBuilder sb = new StringBuilder();
						XmlWriterSettings xws = new XmlWriterSettings();
						xws.OmitXmlDeclaration = true;
						XmlWriter wr = XmlWriter.Create(sb, xws);
						wr.WriteStartElement("Parameters");
						wr.WriteEndElement();
						wr.Flush();
						configXml = sb.ToString();

					}

					// The stored configuration's root must be named Parameters, or the attribute
					// lookup below throws.
					xmlReq.InnerXml = configXml;
					XmlAttribute xatr;
					xatr = xmlReq["Parameters"].Attributes["FormatConfigID"];
					if (xatr == null)
					{
						xatr = xmlReq.CreateAttribute("FormatConfigID");
						xmlReq["Parameters"].Attributes.Append(xatr);
					}
					xatr.InnerText = iFormatConfigId.ToString();
					e.Response = xmlReq.InnerXml;
				}
				this._iFormatConfigID = iFormatConfigId;
				this._iPartnerConfigID = iPartnerConfigID;
			}
			DranonoIntSvcLog.LogMessage("End Export_OnRequesTransactionConfiguration", EventLogEntryType.Information, 64381, false);
		}
		//-------------------------
		
		#region "Request Next Document Number"
		/// <summary>
		/// Request the next document number to use.
		/// This event handles both calls for PartnerLevelSettings = true and PartnerLevelSettings = false.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <remarks></remarks>
		private void OnRequestNextDocumentNumber(object sender, IntegrationConfigurationEventArgs e)
		{
			DranonoIntSvcLog.LogMessage("Start OnRequestNextDocumentNumber", EventLogEntryType.Information, 64390, false);

			string sAccountID = "";
			string sFormatName = "";
			int iPartnerConfigID = -1;

			XmlDocument xmlReq;
			xmlReq = null;
			if (this.dsTransactionList != null)
			{
				xmlReq = new XmlDocument();
				sAccountID = (string)TcXml.GetValueFromXml(xmlReq, "//" + "AccountID", "");
				sFormatName = (string)TcXml.GetValueFromXml(xmlReq, "//" + "FormatName", "");
				if (sAccountID.Length > 0)
				{
					XmlDocument workDoc = new XmlDocument();
					workDoc.InnerXml = string.Format("<{0}>{1}</{0}>", "Accounts", this.dsTransactionList.CompanysIDs.Rows[0].CompanyIDs.ToString());

					var nodeList = workDoc.SelectNodes(string.Format("//" + "_x0040_AccountTable" + "[@" + "EDIPartnerName" + "=" + "{0}" + "][@" + "BspCompanyID" + "=" + "{1}" + "]", TcXml.BuildXPathString(sAccountID), this._iBspCompanyID));

					foreach (XmlNode node in nodeList)
					{
						if (int.TryParse(node.Attributes["PartnerConfigID"].InnerText, out iPartnerConfigID) == true)
						{
							break;
						}
						else
						{
							iPartnerConfigID = -1;
							break;
						}
					}
				}

				if (iPartnerConfigID != -1)
				{
					droFrameworkConfiguration drFrameworkConfiguration = this.dsTransactionList.FrameworkConfiguration.Rows.Where(config => config.PartnerConfigID == iPartnerConfigID && config.FormatName == sFormatName).FirstOrDefault();
					string configXml;
					int iFormatConfigId = -1;

					if (drFrameworkConfiguration != null)
					{
						configXml = drFrameworkConfiguration.FrameworkConfig;
						if (drFrameworkConfiguration.FormatConfigID != null)
						{
							iFormatConfigId = (int)drFrameworkConfiguration.FormatConfigID;
						}
					}
					else
					{
						configXml = "";
					}
				}
			}
			// Builds a partner-counters transaction request from the IDs cached by the most recent
			// transaction-configuration handler.
			TxnEventArgs txn = new TxnEventArgs();
			txn.BspCompanyID = this._iBspCompanyID;
			txn.PlugInConfigID = this._iBspPlugInID;
			// With partner-level settings the cached partner ID is sent; otherwise -1 is sent, the
			// same sentinel used when no partner was resolved.
			if (e.PartnerLevelSettings == true)
			{
				txn.PartnerConfigID = this._iPartnerConfigID;
			}

			else
			{
				txn.PartnerConfigID = -1;

			}
			txn.NextDocumentControl = e.NextDocumentControl;
			// The format ID is sent whatever PartnerLevelSettings is, so it is -1 if the last
			// configuration lookup failed.
			txn.FormatConfigID = this._iFormatConfigID;
			txn.SdkInterface = SdkInterfaces.Transaction;
			txn.TxnEvt = TxnEvent.PartnerCounters;
			// ProcessRequest is expected to fill dsPartnerCountersData before the next line reads
			// it.
			this.ProcessRequest(txn);
			// Only the first counter row is used; an empty table throws here.
			e.NextDocumentNumber = this.dsPartnerCountersData.PartnerCounters.Rows[0].CounterValue;
		}
		// Responds to the export configuration update event from the format mapper
		private void Export_OnUpdateTransactionConfiguration(object sender, FormatMapperEventArgs e)
		{
			string sAccountID = "";
			string sFormatName = "";
			string sFrameworkConfig = "";
			int iPartnerConfigID = -1;
			DranonoIntSvcLog.LogMessage("Start Export_OnUpdateTransactionConfiguration", EventLogEntryType.Information, 64400, false);
			e.Response = "";
			if (this.dsTransactionList != null)
			{
				XmlDocument xmlReq = new XmlDocument();
				xmlReq.InnerXml = e.Request;
				sAccountID = (string)TcXml.GetValueFromXml(xmlReq, "//" + "AccountID", "");
				sFormatName = (string)TcXml.GetValueFromXml(xmlReq, "//" + "FormatName", "");
				// Reads the new configuration XML text from the request's Configuration element.
				sFrameworkConfig = (string)TcXml.GetValueFromXml(xmlReq, "//" + "Configuration", "");
				if (sAccountID.Length > 0)
				{
					XmlDocument workDoc = new XmlDocument();
					workDoc.InnerXml = string.Format("<{0}>{1}</{0}>", "Accounts", this.dsTransactionList.CompanysIDs.Rows[0].CompanyIDs.ToString());

					var nodeList = workDoc.SelectNodes(string.Format("//" + "_x0040_AccountTable" + "[@" + "EDIPartnerName" + "=" + "{0}" + "][@" + "BspCompanyID" + "=" + "{1}" + "]", TcXml.BuildXPathString(sAccountID), this._iBspCompanyID));

					foreach (XmlNode node in nodeList)
					{
						if (int.TryParse(node.Attributes["PartnerConfigID"].InnerText, out iPartnerConfigID) == true)
						{
							break;
						}
						else
						{
							iPartnerConfigID = -1;
							break;
						}
					}
				}

				if (iPartnerConfigID != -1)
				{
					droFrameworkConfiguration drFrameworkConfiguration = this.dsTransactionList.FrameworkConfiguration.Rows.Where(config => config.PartnerConfigID == iPartnerConfigID && config.FormatName == sFormatName).FirstOrDefault();

					if (drFrameworkConfiguration != null)
					{

						// The new configuration must have a Parameters root. All of its attributes
						// are stripped, including any FormatConfigID stamped by the request
						// handlers, before it is saved to the cached row; other handlers then
						// return this saved text.
						xmlReq.InnerXml = sFrameworkConfig;
						xmlReq["Parameters"].Attributes.RemoveAll();
						drFrameworkConfiguration.FrameworkConfig = xmlReq.InnerXml;
					}
				}
			}
			// The partner ID is stored even when the dataset is null, which leaves -1. The format
			// configuration ID is not touched here.
			this._iPartnerConfigID = iPartnerConfigID;
			DranonoIntSvcLog.LogMessage("End Export_OnUpdateTransactionConfiguration", EventLogEntryType.Information, 64401, false);
		}
		#endregion
		#region "Logging"
		/// <summary>
		/// Request logging activity.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <remarks></remarks>
		private void Export_OnLogActivity(object sender, FormatMapperEventArgs e)
		{
			DranonoIntSvcLog.LogMessage("Start Export_OnLogActivity", EventLogEntryType.Information, 64410, false);
			// Appends the mapper's request text as a status message under the GUID of the file
			// currently being processed.
			txnExportStatusUpdate.StatusMessageAdd(_sCurrentFileGuid, e.Request);
			DranonoIntSvcLog.LogMessage("End Export_OnLogActivity", EventLogEntryType.Information, 64411, false);
		}

		/// <summary>
		/// Request logging activity.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <remarks></remarks>
		private void OnLogMessage(object sender, IntegrationLoggingEventArgs e)
		{
			DranonoIntSvcLog.LogMessage("Start OnLogMessage", EventLogEntryType.Information, 64420, false);

			// When the first argument is an Exception, only that exception is logged and any later
			// arguments are dropped; otherwise the whole argument array is logged, including an
			// empty one.
			if (e.args.Length > 0 && e.args[0] is Exception)
			{
				this._logMgr.LogException(e.args[0] as Exception);
			}
			else
			{
				this._logMgr.LogMessage(e.args);
			}
			DranonoIntSvcLog.LogMessage("End OnLogMessage", EventLogEntryType.Information, 64421, false);
		}

		/// <summary>
		/// Add export status info to the WCF call result class
		/// </summary>
		/// <param name="dic"></param>
		/// <param name="sExportTransactionKey"></param>
		/// <remarks></remarks>
		private void AddExportTransactionKey(Dictionary<string, int> dic, string sExportTransactionKey)
		{
			// Null or empty keys are not recorded, so warnings without a transaction key still
			// count but add no dictionary entry.
			if (string.IsNullOrEmpty(sExportTransactionKey))
			{
				return;
			}

			try
			{
				// The indexer throws for an absent key, and the catch adds the key with value 1. A
				// key is therefore stored once, however many warnings name it, and the dictionary
				// Count equals the number of distinct transactions.
				int test = dic[sExportTransactionKey];
			}
			catch
			{
				// do not have key yet - add it
				dic.Add(sExportTransactionKey, 1);
			}
		}

		/// <summary>
		/// Look at the status info for warnings - Add dictonary entries and form message string
		/// </summary>
		/// <param name="TxnStatusData"></param>
		/// <param name="doc"></param>
		/// <param name="dicPriceWarningExport"></param>
		/// <param name="dicOtherWarningExport"></param>
		/// <param name="sPriceWarningMsg"></param>
		/// <param name="sOtherWarningMsg"></param>
		/// <param name="iPriceWarningCount"></param>
		/// <param name="iOtherWarningCount"></param>
		/// <remarks></remarks>
		private void ProcessExportWarningMessages(List<TxnEventStatusData> TxnStatusData, ref XmlDocument doc,
			ref Dictionary<string, int> dicPriceWarningExport, ref Dictionary<string,int> dicOtherWarningExport,
			out string sPriceWarningMsg, out string sOtherWarningMsg, out int iPriceWarningCount, out int iOtherWarningCount)
		{
	        string strStatusMsg = string.Empty;
			
			string sExportTransactionKey = string.Empty;
			XmlNode node;
			
			sPriceWarningMsg = string.Empty;
			sOtherWarningMsg = string.Empty;

			iPriceWarningCount = 0;
			iOtherWarningCount = 0;
			
			// Each status message is loaded into the shared doc, overwriting the previous one, and
			// only root elements whose severity attribute equals the warning constant are used.
			// For example, two price warnings keyed T1 and one other warning with no key give a
			// price count of 2, a price dictionary of {T1:1}, an other count of 1 and an empty
			// other dictionary.
			foreach (TxnEventStatusData statusData in TxnStatusData)
			{
				if (!string.IsNullOrEmpty(statusData.Message))
				{
					// Try to find a warning//
					doc.LoadXml(statusData.Message);
					node = doc.DocumentElement;
					// A message root without a severity attribute throws a NullReferenceException
					// here.
					if (node.Attributes[XML_FRAMEWORK_STATUS_SEVERITY_ATR].Value.ToString() == XML_FRAMEWORK_STATUS_SEVERITY_WARNING)
					{
						strStatusMsg = node.Attributes[XML_FRAMEWORK_STATUS_MESSAGE_ATR].Value.ToString();
						// A warning without a transaction-key attribute is credited to no key.
						try
						{
							sExportTransactionKey = node.Attributes[XML_RESPONSE_NODE_TXNKEY].Value.ToString();
						}
						catch
						{
							sExportTransactionKey = string.Empty;
						}

						// Classification is by message prefix. Each output message string keeps
						// only the last matching warning text, while the counts keep every one.
						if (strStatusMsg.StartsWith(MSG_PRICEVERIFICATION_WARNING) || strStatusMsg.StartsWith(MSG_PRICEVERIFICATION_DIFF_WARNING))
						{
							// Price Verification Warning!
							sPriceWarningMsg = strStatusMsg;
							iPriceWarningCount = iPriceWarningCount + 1;
							AddExportTransactionKey(dicPriceWarningExport, sExportTransactionKey);
						}
						else
						{
							// non-Price Verification Warning!
							sOtherWarningMsg = strStatusMsg;
							iOtherWarningCount = iOtherWarningCount + 1;
							AddExportTransactionKey(dicOtherWarningExport, sExportTransactionKey);
						}
					}
				}
			} // end of foreach... statusData
		}
		
		/// <summary>
		/// Add messages to the WCF call status bar
		/// </summary>
		/// <param name="StatusBarMessages"></param>
		/// <param name="iPriceWarningCount"></param>
		/// <param name="iOtherWarningCount"></param>
		/// <param name="sPriceWarningMsg"></param>
		/// <param name="sOtherWarningMsg"></param>
		/// <remarks></remarks>
		private void AddMessageToStatusBar(ref List<StatusData> StatusBarMessages, int iPriceWarningCount, int iOtherWarningCount, 
			string sPriceWarningMsg, string sOtherWarningMsg)
		{
			StatusData data = new StatusData();
			data.MessageType = MessageType.Warning;
			
			// One warning shows its own text, several show the fixed multi-warning text, and zero
			// adds nothing.
			if (iPriceWarningCount == 1)
			{
				data.MessageData = sPriceWarningMsg;
				StatusBarMessages.Add(data); 
			}
			else if (iPriceWarningCount > 1)
			{
				data.MessageData = MSG_TXNEXPORT_MULTIWARNING_PRICEVER;
				StatusBarMessages.Add(data);
			}

			// A fresh StatusData is needed because the first one may already be in the list;
			// reusing it would change that entry.
			data = new StatusData();
			data.MessageType = MessageType.Warning;
			if (iOtherWarningCount == 1)
			{
				data.MessageData = sOtherWarningMsg;
				StatusBarMessages.Add(data);
			} 
			else if (iOtherWarningCount > 1)
			{	
				data.MessageData = MSG_TXNEXPORT_MULTIWARNING;
				StatusBarMessages.Add(data);
			}
		}

		/// <summary>
		/// Add parent status messages summarizing warnings to the WCF call bar
		/// </summary>
		/// <param name="StatusBarMessages"></param>
		/// <param name="dicPriceVerify"></param>
		/// <param name="dicOther"></param>
		/// <param name="iTransactionCount"></param>
		/// <remarks></remarks>
		private void AddMessageToStatusBar(ref List<StatusData> StatusBarMessages, 
			Dictionary<string, int> dicPriceVerify, 
			Dictionary<string, int> dicOther,
			int iTransactionCount)
		{
			try
			{
				// Summaries are added only when more than one transaction was exported. They use
				// distinct-key counts rather than raw warning counts and are typed as Error.
				if (iTransactionCount > 1)
				{
					// Add messages if warnings and more than one transaction was in the export call//
					if (dicPriceVerify.Count > 0)
					{
						StatusData data = new StatusData();
						data.MessageType = MessageType.Error;
						// Formatted with the number of distinct price-warning keys and the
						// transaction count.
						data.MessageData = string.Format(MSG_TXNEXPORT_PRICE_WARNING_COUNT,
							dicPriceVerify.Count, iTransactionCount);
						StatusBarMessages.Add(data);
					}
					if (dicOther.Count > 0)
					{
						StatusData data = new StatusData();
						data.MessageType = MessageType.Error;
						data.MessageData = string.Format(MSG_TXNEXPORT_WARNING_COUNT,  
							dicOther.Count );
						StatusBarMessages.Add(data);
					}
				}
			}
			catch
			{
			}
		}
		// Shared list of the files that are currently locked for processing.
		static Dictionary<string, System.IO.FileStream> _globalLockedFiles = new Dictionary<string, System.IO.FileStream>();

		/// <summary>
		/// I used this to set up lock operations that are done during processing.  The lock and
		/// unlock calls in both the import and export need to be encapsulated in the same method.
		/// </summary>
		/// <param name="lockInterface"></param>
		/// <param name="bRemoveLocks"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public TxnEventArgs BuildLockEventArgs(SdkInterfaces lockInterface, bool bRemoveLocks)
		{
			// Packages a service-management request naming the interface whose locks are affected
			// and whether locks are to be removed.
			TxnEventArgs args = new TxnEventArgs() { TxnEvt = TxnEvent.Do_Something };
			args.SdkInterface = SdkInterfaces.ServiceManagement;
			args.EventToLock = lockInterface;
			args.RemoveLocks = bRemoveLocks;
			return args;
		}
		#endregion
		
		#region "Window Finder snippets"
		private IWin32Window FindTransactionManagerWindow()
		{
			IWin32Window window_owner = null;
			String sUser;
			String sCurrentUser;
			// Uses the identity of the token returned for the current session when it is non-zero;
			// otherwise it uses the identity of this process.
			if (ProcessAsUser.GetCurrentSession() != IntPtr.Zero)
				sCurrentUser = new System.Security.Principal.WindowsIdentity(ProcessAsUser.GetCurrentSession()).Name;
			else
				sCurrentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

			// The first process with the fixed title prefix and an owner name equal to the current
			// user wins; the comparison is ordinal and case-sensitive. Null is returned if none
			// match.
			foreach (Process p in Process.GetProcesses())
			{
				if (p.MainWindowTitle.StartsWith("Transaction Manager - "))
				{
					sUser = ProcessInfo.GetProcessOwner(p.Id);
					if (sCurrentUser == sUser)
					{
						window_owner = new WindowWrapper(p.MainWindowHandle);
						break;
					}
				}
			}
			return window_owner;
		}
		private IWin32Window FindHighJumpOneWindow()
		{
			IWin32Window window_owner = null;
			String sUser;
			String sCurrentUser;
			if (ProcessAsUser.GetCurrentSession() != IntPtr.Zero)
				sCurrentUser = new System.Security.Principal.WindowsIdentity(ProcessAsUser.GetCurrentSession()).Name;
			else
				sCurrentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
			foreach (Process p in Process.GetProcesses())
			{
				// Every non-empty main window title is logged, so this writes one entry per titled
				// process.
				if (!string.IsNullOrEmpty(p.MainWindowTitle))
				{
					DranonoIntSvcLog.LogMessage("Main Window Title=" + p.MainWindowTitle, EventLogEntryType.Information, 64430, false);
				}
				// The title is split on '-' and each piece is trimmed and upper-cased before the
				// prefix and suffix tests. In "Orders - X", the piece "X" matches when it starts
				// or ends with one of the listed words. An empty title gives one empty piece,
				// which never matches.
				string[] Words = p.MainWindowTitle.Split('-');
				bool bFoundMatch = false;
				foreach (string sWord in Words)
				{
					string sWordUppercase = sWord.Trim().ToUpper();
					if (sWordUppercase.StartsWith("FOUNDRY") || sWordUppercase.StartsWith("HIGHJUMP ONE PLATFORM") ||
						sWordUppercase.StartsWith("FOUNDRY PLATFORM") ||

						sWordUppercase.EndsWith("FOUNDRY") || sWordUppercase.EndsWith("HIGHJUMP ONE PLATFORM") ||
						sWordUppercase.EndsWith("FOUNDRY PLATFORM"))
					{
						bFoundMatch = true;

						break;
					}
				}

				if (bFoundMatch)
				{
					DranonoIntSvcLog.LogMessage("Found matching window title, " + p.MainWindowTitle, EventLogEntryType.Information, 64431, false);
					// A matching title owned by another user does not end the search; the loop
					// continues to the next process.
					sUser = ProcessInfo.GetProcessOwner(p.Id);
					DranonoIntSvcLog.LogMessage("Process User=" + sUser + "\r\nCurrent User=" + sCurrentUser, EventLogEntryType.Information, 64432, false);
					if (sCurrentUser == sUser)
					{
						window_owner = new WindowWrapper(p.MainWindowHandle);
						break;
					}
				}
			}
			return window_owner;
		}
		
		/// <summary>
		/// This routine tries to find a parent window to attach dialogs to.  It's used when
		/// the Format Mapper displays a dialog to select a configuration.
		/// </summary>
		/// <param name="clientType"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		private IWin32Window FindParentWindow(ClientType clientType)
		{
			// HighJump One clients need PlugIn as the parent otherwise display hangs
			IWin32Window window_owner = null;
			// That client type first tries the title-word search and falls back to the
			// fixed-prefix search. Every other client type uses only the prefix search. The result
			// can still be null.
			if (clientType == ClientType.HighJumpOne)
			{
				window_owner = FindHighJumpOneWindow();
                if (window_owner == null)
                {
                    window_owner = FindTransactionManagerWindow();
                }
			}
			else
			{
				window_owner = FindTransactionManagerWindow();
			}

			return window_owner;
		}
		#endregion
	}
}

/// <summary>
/// Adapts a raw window handle to IWin32Window so it can be passed as a dialog owner; the wrapper
/// only stores the handle and releases nothing.
/// </summary>
internal class WindowWrapper : System.Windows.Forms.IWin32Window
{
	public WindowWrapper(IntPtr handle)
	{
		_hwnd = handle;
	}
	public IntPtr Handle
	{
		get
		{
			return _hwnd;
		}
	}
	private IntPtr _hwnd;
}
