// A stand-in for the cloud backend (see CloudBackendService): its answers to the helper's framework
// imports. The backend's import data is one XML file, the Import setting: companies, scheduled
// import events, transactions with their status and the import that holds them, activity logs,
// event locks and queued requests. Each import event is answered from that file and from what
// the event carries, and what it changes is saved back to the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obdalia.Int.Pub.Common;
using Obdalia.Int.Pub.Common.DataObjects;
using Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkTransactions;
using Obdalia.Int.Pub.Common.DataObjects.dsoImportData;
using Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;

namespace Obdalia.Stubs.CloudBackend
{
	public partial class CloudBackendService
	{
		private readonly object _importLock = new object();

		/// <summary>
		/// Answers an event of the framework import flows from the import data and saves what it
		/// changed; false for any other event, and for an event list or company request of an
		/// event that the import data doesn't hold.
		/// </summary>
		private bool AnswerImport(SdkEventArgs eventData, Response response)
		{
			TxnEventArgs txn = eventData as TxnEventArgs;
			TxnFrameworkEventArgs framework = eventData as TxnFrameworkEventArgs;
			bool importEvent = framework != null
				? framework.TxnFrameworkEvent != TxnFrameworkEvent.None || framework.SdkInterface == SdkInterfaces.FrameworkImport || framework.SdkInterface == SdkInterfaces.WcfClient
				: txn != null && (txn.TxnEvt == TxnEvent.GetCloudSchedulerIntegration || txn.TxnEvt == TxnEvent.FlushQueuePair || (txn.SdkInterface == SdkInterfaces.ServiceManagement && txn.TxnEvt == TxnEvent.Do_Something));
			if (!importEvent)
			{
				return false;
			}
			lock (_importLock)
			{
				XDocument data = XDocument.Load(DataPath("Import"));
				XElement scheduled = data.Root.Elements("Event").FirstOrDefault(e => (int?)e.Attribute("EventID") == eventData.EventID);
				if (framework != null && framework.TxnFrameworkEvent == TxnFrameworkEvent.GetFrameworkEventList)
				{
					if (scheduled == null)
					{
						return false;
					}
					EventList(data, scheduled, response);
				}
				else if (framework != null && framework.TxnFrameworkEvent == TxnFrameworkEvent.GetProcessingTransactionsByFolder)
				{
					int count = 0;
					foreach (XElement transaction in Transactions(data, framework.BspCompanyID).Where(t => framework.TxnID.Contains((string)t.Attribute("TransactionKey")) && (string)t.Attribute("Status") == TxnStatus.Processed.ToString()))
					{
						transaction.SetAttributeValue("Status", "Pending");
						count++;
					}
					Status(response, MessageType.Information, "{0} transaction(s) set for reprocessing.", count);
				}
				else if (framework != null)
				{
					response.UserControl1.ControlData = new dsoImportData();
					response.UserControl1.DataSetName = response.UserControl1.ControlData.GetType().Name;
					if (framework.SdkInterface == SdkInterfaces.WcfClient)
					{
						Complete(data, framework, response);
					}
					else
					{
						Phase(data, framework, response);
					}
				}
				else if (txn.TxnEvt == TxnEvent.GetCloudSchedulerIntegration)
				{
					if (scheduled == null)
					{
						return false;
					}
					response.UserControl1.ControlData = Companies(data, (int)scheduled.Attribute("BspCompanyID"));
				}
				else if (txn.TxnEvt == TxnEvent.FlushQueuePair)
				{
					int count = data.Root.Elements("Queued").Count();
					data.Root.Elements("Queued").Remove();
					Status(response, MessageType.Information, "{0} queued request(s) flushed.", count);
				}
				else
				{
					LockRequest(data, txn, response);
				}
				data.Save(DataPath("Import"));
				return true;
			}
		}

		/// <summary>
		/// The scheduled event's company (UserControl1) and, in UserControl2, its transactions in
		/// the event's folder that are Pending, or Processed too when the event's search asks for
		/// TransactionReprocessing, with the company's framework configuration and the search.
		/// </summary>
		private void EventList(XDocument data, XElement scheduled, Response response)
		{
			int iBspCompanyID = (int)scheduled.Attribute("BspCompanyID");
			XElement search = scheduled.Element("SearchValues")?.Elements().FirstOrDefault();
			bool reprocessing = search != null && search.Descendants("Parameter").Any(p => (string)p.Attribute("Name") == "TransactionReprocessing" && string.Equals((string)p, bool.TrueString, StringComparison.OrdinalIgnoreCase));
			XElement company = Company(data, iBspCompanyID);

			dsoFrameworkTransactions list = new dsoFrameworkTransactions();
			foreach (XElement transaction in Transactions(data, iBspCompanyID).Where(t => (int)t.Attribute("FolderID") == (int)scheduled.Attribute("FolderID")))
			{
				string status = (string)transaction.Attribute("Status");
				if (status == "Pending" || (reprocessing && status == TxnStatus.Processed.ToString()))
				{
					list.Transactions.Add(new droTransactions
					{
						TransactionKey = (string)transaction.Attribute("TransactionKey"),
						TransactionType = (string)transaction.Attribute("TransactionType"),
						TransactionID = (string)transaction.Attribute("TransactionID"),
						TransactionStatus = status
					});
				}
			}
			list.BspCompany.Add(new droBspCompany
			{
				BspCompanyID = iBspCompanyID,
				FrameworkIntegrationConfigID = (int)company.Attribute("FrameworkIntegrationConfigID"),
				FrameworkConfig = Inner(company.Element("FrameworkConfig"))
			});
			list.SearchData.Add(new droSearchData { SearchValues = search?.ToString(SaveOptions.DisableFormatting) });

			response.UserControl1.ControlData = Companies(data, iBspCompanyID);
			response.UserControl2.ControlData = list;
			Status(response, MessageType.Information, "{0} transaction(s) to import.", list.Transactions.Count);
		}

		/// <summary>
		/// An import phase: Import (and the asynchronous flush) stages the transactions of the
		/// plug-in's data under the import's RequestID, or fails on the data's Error statuses;
		/// Finalize (and the processing pass) imports the staged ones; the post-processing marks
		/// the keys Processed; Cleanup completes the import's log and Rollback puts the staged ones
		/// back to Pending. The answer that starts the import's activity log holds the log's id.
		/// </summary>
		private void Phase(XDocument data, TxnFrameworkEventArgs phase, Response response)
		{
			string sRequestID = phase.RequestID.ToString();
			var staged = Transactions(data, phase.BspCompanyID).Where(t => (string)t.Attribute("Status") == "Staged" && (string)t.Attribute("RequestID") == sRequestID).ToList();
			XElement log = data.Root.Elements("Log").FirstOrDefault(l => (string)l.Attribute("RequestID") == sRequestID);
			switch (phase.ImportPhase)
			{
				case FrameworkImportPhase.Import:
				case FrameworkImportPhase.FlushCacheBeforeProcessing:
					XElement[] txnData = phase.TxnData.Select(XElement.Parse).ToArray();
					XElement[] errors = txnData.SelectMany(d => d.Descendants("Status")).Where(s => (string)s.Attribute("StatusSeverity") == "Error").ToArray();
					if (errors.Any())
					{
						response.WcfStatus = WcfStatus.Error;
						foreach (XElement error in errors)
						{
							Status(response, MessageType.Error, "{0}", (string)error.Attribute("StatusMessage"));
						}
						break;
					}
					string[] imported = txnData.SelectMany(d => d.Descendants("Transaction")).Select(t => (string)t.Attribute("TransactionKey")).ToArray();
					var found = Transactions(data, phase.BspCompanyID).Where(t => imported.Contains((string)t.Attribute("TransactionKey"))).ToList();
					found.ForEach(t => { t.SetAttributeValue("Status", "Staged"); t.SetAttributeValue("RequestID", sRequestID); });
					if (log == null)
					{
						log = new XElement("Log", new XAttribute("SysIntActLogId", data.Root.Elements("Log").Select(l => (int)l.Attribute("SysIntActLogId")).DefaultIfEmpty().Max() + 1),
							new XAttribute("RequestID", sRequestID), new XAttribute("FolderID", phase.FolderID), new XAttribute("Completed", false));
						data.Root.Add(log);
						((dsoImportData)response.UserControl1.ControlData).SysIntActLogId.Add(new droSysIntActLogId { SysIntActLogId = (int)log.Attribute("SysIntActLogId") });
					}
					Status(response, MessageType.Information, "{0} transaction(s) successfully imported.", found.Count);
					break;
				case FrameworkImportPhase.Finalize:
				case FrameworkImportPhase.ProcessingPass:
					staged.ForEach(t => t.SetAttributeValue("Status", "Imported"));
					Status(response, MessageType.Information, "{0} transaction(s) finalized.", staged.Count);
					break;
				case FrameworkImportPhase.PostProcessing:
					var processed = Transactions(data, phase.BspCompanyID).Where(t => phase.TxnID.Contains((string)t.Attribute("TransactionKey"))).ToList();
					processed.ForEach(t => t.SetAttributeValue("Status", TxnStatus.Processed.ToString()));
					log?.SetAttributeValue("Completed", true);
					Status(response, MessageType.Information, "{0} transaction(s) processed.", processed.Count);
					break;
				case FrameworkImportPhase.Cleanup:
					log?.SetAttributeValue("Completed", true);
					Status(response, MessageType.Information, "Import {0} cleaned up: {1} transaction(s).", sRequestID,
						Transactions(data, phase.BspCompanyID).Count(t => (string)t.Attribute("RequestID") == sRequestID));
					break;
				case FrameworkImportPhase.Rollback:
					staged.ForEach(t => { t.SetAttributeValue("Status", "Pending"); t.SetAttributeValue("RequestID", null); });
					log?.SetAttributeValue("Completed", true);
					log?.SetAttributeValue("Failed", true);
					Status(response, MessageType.Warning, "{0} transaction(s) rolled back.", staged.Count);
					break;
			}
		}

		/// <summary>
		/// The completion of an asynchronous framework import: its events' phases in sequence,
		/// stopping at an error, and then the asynchronous import's lock is released.
		/// </summary>
		private void Complete(XDocument data, TxnFrameworkEventArgs completion, Response response)
		{
			foreach (TxnFrameworkEventArgs phase in completion.AsyncFrameworkImportEvents.OrderBy(e => e.BatchSequenceID))
			{
				Phase(data, phase, response);
				if (response.WcfStatus != WcfStatus.OK)
				{
					break;
				}
			}
			data.Root.Elements("Lock").Where(l => (string)l.Attribute("Event") == SdkInterfaces.FrameworkImport.ToString() && (bool)l.Attribute("Async")).Remove();
		}

		/// <summary>
		/// The lock request of an event: RemoveLocks releases the lock, else it is taken.
		/// </summary>
		private void LockRequest(XDocument data, TxnEventArgs request, Response response)
		{
			XElement held = data.Root.Elements("Lock").FirstOrDefault(l => (string)l.Attribute("Event") == request.EventToLock.ToString() && (bool)l.Attribute("Async") == request.LockedEventIsAsync);
			if (request.RemoveLocks)
			{
				held?.Remove();
				Status(response, MessageType.Information, held == null ? "No lock on {0} held." : "Lock on {0} released.", request.EventToLock);
			}
			else
			{
				if (held == null)
				{
					data.Root.Add(new XElement("Lock", new XAttribute("Event", request.EventToLock), new XAttribute("Async", request.LockedEventIsAsync)));
				}
				Status(response, MessageType.Information, "Lock on {0} taken.", request.EventToLock);
			}
		}

		/// <summary>
		/// The company as the helper's framework handlers read it: its plug-in header (the file
		/// its PlugInHeader names, from the exe's folder) and its framework configuration.
		/// </summary>
		private dsoTransactionList Companies(XDocument data, int iBspCompanyID)
		{
			XElement company = Company(data, iBspCompanyID);
			dsoTransactionList companies = new dsoTransactionList();
			companies.BspCompanys.Add(new dsoTransactionList.droBspCompanys
			{
				BspCompanyID = iBspCompanyID,
				CompanyName = (string)company.Attribute("CompanyName"),
				BSPName = (string)company.Attribute("BSPName"),
				PlugInHeader = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (string)company.Attribute("PlugInHeader"))),
				FrameworkConfig = Inner(company.Element("FrameworkConfig"))
			});
			return companies;
		}

		private static XElement Company(XDocument data, int iBspCompanyID)
		{
			return data.Root.Elements("Company").First(c => (int)c.Attribute("BspCompanyID") == iBspCompanyID);
		}

		private static IEnumerable<XElement> Transactions(XDocument data, int iBspCompanyID)
		{
			return data.Root.Elements("Transaction").Where(t => (int)t.Attribute("BspCompanyID") == iBspCompanyID);
		}

		/// <summary>The element's first child as XML text, or null.</summary>
		private static string Inner(XElement element)
		{
			return element?.Elements().FirstOrDefault()?.ToString(SaveOptions.DisableFormatting);
		}

		private static void Status(Response response, MessageType type, string format, params object[] args)
		{
			response.ResponseStatus.Add(new StatusData { MessageType = type, MessageData = string.Format(format, args) });
		}
	}
}
