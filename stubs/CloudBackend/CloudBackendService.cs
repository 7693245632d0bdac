// A stand-in for the cloud backend behind ITcWcfService, which can't be had here. It answers the
// helper's events from the data files that its settings name, and records every request it is sent.
using System;
using System.Data;
using System.IO;
using System.ServiceModel;
using LanleTix.TcWcfServices;
using Newtonsoft.Json;
using dsoScheduler = Obdalia.Int.Pub.Common.DataObjects.dsoScheduler.dsoScheduler;
using dsoTransactionList = Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList.dsoTransactionList;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;

namespace Obdalia.Stubs.CloudBackend
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public partial class CloudBackendService : ITcWcfService
	{
		private static readonly JsonSerializerSettings RecordSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
		private readonly Func<string, string> _setting;
		private readonly object _recordLock = new object();

		/// <param name="setting">The stand-in's settings by key.</param>
		public CloudBackendService(Func<string, string> setting)
		{
			_setting = setting;
		}

		/// <summary>
		/// Records the request, then answers its event with the data object that the event asks
		/// for, read from the data files; an event with no data here gets an Error status naming it.
		/// </summary>
		public Response ProcessRequest(Request request)
		{
			lock (_recordLock)
			{
				File.AppendAllText(DataPath("Received"), JsonConvert.SerializeObject(request, RecordSettings) + Environment.NewLine);
			}

			Response response = new Response { SessionData = request.SessionData ?? new SessionData(), ControlDates = request.ControlDates ?? new ControlDates() };
			if (AnswerImport(request.EventData, response))
			{
				return response;
			}
			if (AnswerExport(request.EventData, response))
			{
				return response;
			}
			DataSet data = DataFor(request.EventData);
			if (data == null)
			{
				response.WcfStatus = WcfStatus.Error;
				response.ResponseStatus.Add(new StatusData { MessageType = MessageType.Error, MessageData = "No data for " + Describe(request.EventData) });
				return response;
			}
			response.UserControl1.DataSetName = data.DataSetName;
			response.UserControl1.ControlData = data;
			response.ResponseStatus.Add(new StatusData { MessageType = MessageType.Information, MessageData = Describe(request.EventData) });
			return response;
		}

		/// <summary>The data object that an event asks for, or null.</summary>
		private DataSet DataFor(SdkEventArgs eventData)
		{
			if (eventData is SchedulerEventArgs)
			{
				return Read(new dsoScheduler(), "ScheduledEvents");
			}
			if (eventData is TxnEventArgs txn && (txn.TxnEvt == TxnEvent.GetCloudSchedulerIntegration || txn.TxnEvt == TxnEvent.GetIntegrationFormats
				|| txn.TxnEvt == TxnEvent.GetFormatTypes || txn.TxnEvt == TxnEvent.GetMitigations))
			{
				return Read(new dsoTransactionList(), "Companies", "IntegrationFormats");
			}
			return null;
		}

		/// <summary>Fills a data object's tables from the files of the settings.</summary>
		private DataSet Read(DataSet data, params string[] keys)
		{
			foreach (string key in keys)
			{
				data.ReadXml(DataPath(key), XmlReadMode.IgnoreSchema);
			}
			data.AcceptChanges();
			return data;
		}

		private string DataPath(string key)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _setting(key));
		}

		private static string Describe(SdkEventArgs eventData)
		{
			string sEvent = eventData is TxnFrameworkEventArgs framework ? framework.TxnFrameworkEvent.ToString()
				: eventData is TxnEventArgs txn ? txn.TxnEvt.ToString() : string.Empty;
			return string.Format("{0} {1} {2}", eventData.GetType().Name, eventData.SdkInterface, sEvent).Trim();
		}

		public Request GetAsyncRequest(int CustProfileId, Guid RequestID, int RequestSequenceID)
		{
			throw new NotSupportedException();
		}

		public Response GetAsyncResponse(int CustProfileId, Guid RequestID, int RequestSequenceID)
		{
			throw new NotSupportedException();
		}

		public bool SetAsyncStatus(int CustProfileId, Guid RequestID, int RequestSequenceID, AsyncStatus Status)
		{
			throw new NotSupportedException();
		}

		public bool StartAsyncEvent(int CustProfileId, string UserName, Guid RequestID, int RequestSequenceID)
		{
			throw new NotSupportedException();
		}

		public bool CompleteAsyncEvent(int CustProfileId, string UserName, Guid RequestID, int RequestSequenceID, AsyncStatus Status)
		{
			throw new NotSupportedException();
		}
	}
}
