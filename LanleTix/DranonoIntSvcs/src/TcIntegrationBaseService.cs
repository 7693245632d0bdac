using System.Diagnostics;
using System.Reflection;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;

namespace LanleTix
{
	/// <summary>
	/// What the helper's services share: the backend's address, the helper's version and process
	/// id, and the hand-off of a request to the Sdk.
	/// </summary>
	public class TcIntegrationBaseService
	{
		/// <summary>
		/// Sets the address of the backend's ITcWcfService that the Sdk calls.
		/// </summary>
		public void SetServicePath(string TcWcfServiceAddress)
		{
			Sdk.ServicePath = TcWcfServiceAddress;
		}

		/// <summary>
		/// The helper's version.
		/// </summary>
		public string GetServiceVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		/// <summary>
		/// The helper's process id.
		/// </summary>
		public int GetServiceProcess()
		{
			return Process.GetCurrentProcess().Id;
		}

		/// <summary>
		/// Hands the request to the Sdk operation that its event's interface asks for, the
		/// asynchronous one when the event is asynchronous; any other event goes to the backend.
		/// </summary>
		public void ProcessSDKRequest(Request request, out Response response)
		{
			Sdk sdk = new Sdk();
			switch (request.EventData.SdkInterface)
			{
				case SdkInterfaces.FrameworkImport:
					response = request.EventData.IsAsyncEvent ? sdk.ProcessAsyncFrameworkImport(request) : sdk.ProcessFrameworkImport(request);
					break;
				// An export is the Select event of the backend's import/export interface (the interface
				// that the Sdk also completes the export's activity log on).
				case SdkInterfaces.IMPORT_EXPORT when request.EventData is TxnEventArgs txn && txn.TxnEvt == TxnEvent.Select:
					response = request.EventData.IsAsyncEvent ? sdk.ProcessAsyncExport(request) : sdk.ProcessExport(request);
					break;
				case SdkInterfaces.IMPORT_EXPORT when request.EventData is TxnEventArgs ship && ship.TxnEvt == TxnEvent.ShipExport:
					response = request.EventData.IsAsyncEvent ? sdk.ProcessAsyncShipExport(request) : sdk.ProcessShipExport(request);
					break;
				default:
					response = sdk.ProcessRequest(request.EventData);
					break;
			}
		}
	}
}
