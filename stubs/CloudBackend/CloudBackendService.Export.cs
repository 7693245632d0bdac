// A stand-in for the cloud backend (see CloudBackendService): its answers to the helper's exports
// and shipping exports. The backend's export data is one XML file, the Export setting: the
// transactions to export (a flat-file line or a plug-in document each, with their company and
// status) and the document counters. Each export event is answered from that file, from the
// company list (the Companies setting) and from what the event carries; the files, activity logs
// and queued requests it hands out, and the statuses, ids and counters it changes, are saved back
// to the file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Obdalia.Int.Pub.Common;
using Obdalia.Int.Pub.Common.DataObjects;
using Obdalia.Int.Pub.Common.DataObjects.dsoExportData;
using Obdalia.Int.Pub.Common.DataObjects.dsoPartnerCounters;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;
using dsoTransactionList = Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList.dsoTransactionList;

namespace Obdalia.Stubs.CloudBackend
{
	public partial class CloudBackendService
	{
		private readonly object _exportLock = new object();

		/// <summary>
		/// Answers an event of the export flows from the export data and saves what it changed;
		/// false for any other event.
		/// </summary>
		private bool AnswerExport(SdkEventArgs eventData, Response response)
		{
			TxnEventArgs txn = eventData as TxnEventArgs;
			if (txn == null || txn is TxnFrameworkEventArgs)
			{
				return false;
			}
			Action<XElement, TxnEventArgs, Response> answer;
			switch (txn.TxnEvt)
			{
				case TxnEvent.Select when txn.SdkInterface == SdkInterfaces.IMPORT_EXPORT:
				case TxnEvent.ShipExport:
					answer = PrepareExport;
					break;
				case TxnEvent.ExportTxnStatusUpdate:
					answer = ExportStatusUpdate;
					break;
				case TxnEvent.UpdateStatusForProcessedTransaction:
					answer = (data, sent, answered) => AddExportStatus(answered, MessageType.Information, "{0} transaction(s) marked processed.",
						MarkExported(data, sent, answered, "Shipped", "ShipFailed"));
					break;
				case TxnEvent.ExportAddStatusMessageAndCompleteSysIntActLog:
					answer = CompleteExportLogs;
					break;
				case TxnEvent.GenerateProcessingID:
					answer = GenerateProcessingID;
					break;
				case TxnEvent.PartnerCounters:
					answer = NextDocumentNumber;
					break;
				default:
					return false;
			}
			lock (_exportLock)
			{
				XDocument data = XDocument.Load(DataPath("Export"));
				answer(data.Root, txn, response);
				data.Save(DataPath("Export"));
			}
			return true;
		}

		/// <summary>
		/// The export (or shipping export) of the sent keys, or without keys of the Ready
		/// transactions, of the sent companies and, when the event names one, of its format. Flat-file
		/// lines go out as one file per company, name and extension, with their detail lines; plug-in
		/// documents as one row per company with the company's configuration. Each file is saved with
		/// its keys and the event's folder; an export opens an activity log. An asynchronous event only
		/// queues the transactions.
		/// </summary>
		private void PrepareExport(XElement data, TxnEventArgs txn, Response response)
		{
			bool ship = txn.TxnEvt == TxnEvent.ShipExport;
			List<XElement> exports = data.Elements("Export").Where(e => ((bool?)e.Attribute("Ship") ?? false) == ship
				&& (txn.ExportCompanyIDs.Count == 0 || txn.ExportCompanyIDs.Contains((int)e.Attribute("BspCompanyID")))
				&& (txn.TxnID.Count > 0 ? txn.TxnID.Contains((string)e.Attribute("TransactionKey")) : (string)e.Attribute("Status") == "Ready")
				&& (txn.BspFormatID == 0 || (int?)e.Attribute("BspFormatID") == txn.BspFormatID)).ToList();
			if (txn.IsAsyncEvent)
			{
				data.Add(new XElement("Queued", new XAttribute("RequestID", txn.RequestID), new XAttribute("Event", txn.TxnEvt), new XAttribute("Keys", ExportKeys(exports))));
				AddExportStatus(response, MessageType.Information, "{0} transaction(s) queued for export.", exports.Count);
				return;
			}

			dsoTransactionList companies = (dsoTransactionList)Read(new dsoTransactionList(), "Companies");
			dsoExportData export = new dsoExportData();
			int iLogID = 0;
			if (!ship)
			{
				iLogID = NextExportID(data.Elements("Log"), "SysIntActLogId");
				data.Add(new XElement("Log", new XAttribute("SysIntActLogId", iLogID), new XAttribute("FolderID", txn.FolderID), new XAttribute("Completed", false)));
				export.SysIntActLogId.Add(new droSysIntActLogId { SysIntActLogId = iLogID });
			}
			// a plug-in document has its Transaction element; a flat-file line its Main and Detail
			foreach (IGrouping<string, XElement> file in exports.GroupBy(e => e.Attribute("BspCompanyID").Value + (e.Element("Transaction") != null ? ""
				: "|" + (string)e.Attribute("ExportFileName") + "." + (string)e.Attribute("ExportFileExt"))))
			{
				XElement first = file.First();
				int iCompanyID = (int)first.Attribute("BspCompanyID");
				bool framework = first.Element("Transaction") != null;
				string guid = Guid.NewGuid().ToString();
				string main = framework
					? new XElement("Parameters", new XElement("Parameter", new XAttribute("Type", "Transactions"), new XAttribute("Name", "ExportData"),
						file.Select(e => e.Element("Transaction")))).ToString(SaveOptions.DisableFormatting)
					: string.Join("\r\n", file.Select(e => (string)e.Element("Main")));
				string detail = string.Join("\r\n", file.Select(e => (string)e.Element("Detail")).Where(d => !string.IsNullOrEmpty(d)));
				if (ship)
				{
					export.ShippingExportData.Add(new droShippingExportData { IntegrationType = framework ? (int)EnumIntegration.enumPlatform.ICS : 0, BspCompanyID = iCompanyID, FileGuid = guid,
						MainData = main, DetailData = detail, ExportFileName = (string)first.Attribute("ExportFileName"), ExportFileExt = (string)first.Attribute("ExportFileExt") });
				}
				else
				{
					export.ExportData.Add(new droExportData { IntegrationType = framework ? (int)IntegrationType.FrameworkExportFacility : 0, BspCompanyID = iCompanyID, BspPlugInID = (int?)first.Attribute("BspPlugInID") ?? 0,
						FileGuid = guid, MainData = main, DetailData = detail, ExportFileName = (string)first.Attribute("ExportFileName"), ExportFileExt = (string)first.Attribute("ExportFileExt"),
						UseUniqueExportFileName = (bool?)first.Attribute("UseUniqueExportFileName") ?? false,
						FrameworkConfig = companies.BspCompanys.Rows.Where(c => c.BspCompanyID == iCompanyID).Select(c => c.FrameworkConfig).FirstOrDefault() });
				}
				data.Add(new XElement("File", new XAttribute("FileGuid", guid), new XAttribute("FolderID", txn.FolderID), new XAttribute("SysIntActLogId", iLogID), new XAttribute("Keys", ExportKeys(file))));
			}
			response.UserControl1.DataSetName = export.DataSetName;
			response.UserControl1.ControlData = export;
			AddExportStatus(response, MessageType.Information, "{0} file(s) prepared for export.", export.ExportData.Count + export.ShippingExportData.Count);
		}

		/// <summary>
		/// Marks the transactions of the sent files exported and answers the files' activity logs.
		/// </summary>
		private void ExportStatusUpdate(XElement data, TxnEventArgs txn, Response response)
		{
			int exported = MarkExported(data, txn, response, "Exported", "ExportFailed");
			dsoTransactionList logs = new dsoTransactionList();
			foreach (int iLogID in txn.StatusData.Select(s => ExportFile(data, s.FileGuid)).Where(f => f != null).Select(f => (int)f.Attribute("SysIntActLogId")).Distinct())
			{
				logs.SysIntActLogId.Add(new droSysIntActLogId { SysIntActLogId = iLogID });
			}
			response.UserControl1.DataSetName = "ExportStatus";
			response.UserControl1.ControlData = logs;
			AddExportStatus(response, MessageType.Information, "{0} transaction(s) exported.", exported);
		}

		/// <summary>
		/// Gives each transaction of the sent files the done status, or the failed one (with an Error
		/// status) where the plug-in's status for it has the Error severity: a file's statuses stand in
		/// the order of its transactions, and a status's TransactionID is the accounting system's id.
		/// Returns the number done.
		/// </summary>
		private int MarkExported(XElement data, TxnEventArgs txn, Response response, string done, string failed)
		{
			int count = 0;
			foreach (IGrouping<string, TxnEventStatusData> sent in txn.StatusData.GroupBy(s => s.FileGuid))
			{
				XElement file = ExportFile(data, sent.Key);
				if (file == null)
				{
					continue;
				}
				List<XElement> statuses = sent.Where(s => !string.IsNullOrEmpty(s.Message)).Select(s => XElement.Parse(s.Message)).ToList();
				List<XElement> transactions = ExportTransactions(data, file).ToList();
				for (int i = 0; i < transactions.Count; i++)
				{
					XElement status = i < statuses.Count ? statuses[i] : null;
					bool error = status != null && (string)status.Attribute("StatusSeverity") == "Error";
					transactions[i].SetAttributeValue("Status", error ? failed : done);
					if (status?.Attribute("TransactionID") != null)
					{
						transactions[i].SetAttributeValue("TransactionID", (string)status.Attribute("TransactionID"));
					}
					if (error)
					{
						AddExportStatus(response, MessageType.Error, "{0}: {1}", transactions[i].Attribute("TransactionKey").Value, (string)status.Attribute("StatusMessage"));
					}
					else
					{
						count++;
					}
				}
			}
			return count;
		}

		/// <summary>
		/// Completes the open activity logs of the event's folder, counting their transactions.
		/// </summary>
		private void CompleteExportLogs(XElement data, TxnEventArgs txn, Response response)
		{
			foreach (XElement log in data.Elements("Log").Where(l => (int)l.Attribute("FolderID") == txn.FolderID && !(bool)l.Attribute("Completed")).ToList())
			{
				log.SetAttributeValue("Completed", true);
				int iLogID = (int)log.Attribute("SysIntActLogId");
				List<XElement> transactions = data.Elements("File").Where(f => (int)f.Attribute("SysIntActLogId") == iLogID).SelectMany(f => ExportTransactions(data, f)).ToList();
				AddExportStatus(response, MessageType.Success, "Activity log {0} completed: {1} exported, {2} failed.", iLogID,
					transactions.Count(t => (string)t.Attribute("Status") == "Exported"), transactions.Count(t => (string)t.Attribute("Status") == "ExportFailed"));
			}
			if (response.ResponseStatus.Count == 0)
			{
				AddExportStatus(response, MessageType.Information, "No open activity log for folder {0}.", txn.FolderID);
			}
		}

		/// <summary>
		/// A new processing id for the shipped transactions of the event's folder that have none.
		/// </summary>
		private void GenerateProcessingID(XElement data, TxnEventArgs txn, Response response)
		{
			int iProcessingID = NextExportID(data.Elements("Export"), "ProcessingID");
			List<XElement> shipped = data.Elements("File").Where(f => (int)f.Attribute("FolderID") == txn.FolderID).SelectMany(f => ExportTransactions(data, f)).Distinct()
				.Where(t => (string)t.Attribute("Status") == "Shipped" && t.Attribute("ProcessingID") == null).ToList();
			shipped.ForEach(t => t.SetAttributeValue("ProcessingID", iProcessingID));
			AddExportStatus(response, MessageType.Information, "Processing ID {0} generated for {1} transaction(s).", iProcessingID, shipped.Count);
		}

		/// <summary>
		/// Raises the document counter of the company, partner (-1 for the company's own) and control
		/// by one, starting a new one at 0, and answers its value.
		/// </summary>
		private void NextDocumentNumber(XElement data, TxnEventArgs txn, Response response)
		{
			XElement counter = data.Elements("Counter").FirstOrDefault(c => (int)c.Attribute("BspCompanyID") == txn.BspCompanyID
				&& (int)c.Attribute("PartnerConfigID") == txn.PartnerConfigID && (string)c.Attribute("NextDocumentControl") == txn.NextDocumentControl);
			if (counter == null)
			{
				counter = new XElement("Counter", new XAttribute("BspCompanyID", txn.BspCompanyID), new XAttribute("PartnerConfigID", txn.PartnerConfigID),
					new XAttribute("NextDocumentControl", txn.NextDocumentControl ?? ""), new XAttribute("CounterValue", 0));
				data.Add(counter);
			}
			counter.SetAttributeValue("CounterValue", (int)counter.Attribute("CounterValue") + 1);
			dsoPartnerCountersData counters = new dsoPartnerCountersData();
			counters.PartnerCounters.Add(new droPartnerCounters { CounterValue = (int)counter.Attribute("CounterValue") });
			response.UserControl1.DataSetName = counters.DataSetName;
			response.UserControl1.ControlData = counters;
			AddExportStatus(response, MessageType.Information, "Counter {0} of company {1} is {2}.", txn.NextDocumentControl, txn.BspCompanyID, counter.Attribute("CounterValue").Value);
		}

		private static XElement ExportFile(XElement data, string guid)
		{
			return data.Elements("File").FirstOrDefault(f => (string)f.Attribute("FileGuid") == guid);
		}

		/// <summary>The transactions of a file, in the order of its keys.</summary>
		private static IEnumerable<XElement> ExportTransactions(XElement data, XElement file)
		{
			return ((string)file.Attribute("Keys")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(key => data.Elements("Export").First(e => (string)e.Attribute("TransactionKey") == key));
		}

		private static string ExportKeys(IEnumerable<XElement> exports)
		{
			return string.Join(" ", exports.Select(e => (string)e.Attribute("TransactionKey")));
		}

		private static int NextExportID(IEnumerable<XElement> elements, string attribute)
		{
			return elements.Select(e => (int?)e.Attribute(attribute) ?? 0).DefaultIfEmpty(0).Max() + 1;
		}

		private static void AddExportStatus(Response response, MessageType type, string format, params object[] args)
		{
			response.ResponseStatus.Add(new StatusData { MessageType = type, MessageData = string.Format(format, args) });
		}
	}
}
