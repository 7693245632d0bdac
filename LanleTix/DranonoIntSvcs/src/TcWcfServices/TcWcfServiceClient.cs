/*
 * Calls the cloud backend's ITcWcfService over SOAP. Each method passes its arguments unchanged to
 * the matching operation on the WCF channel and returns that operation's answer. The four-argument
 * async operations share the same identifiers: customer profile id, request id and request
 * sequence id.
 */
namespace LanleTix.TcWcfServices
{
	using System;
	using System.ServiceModel;
	using Obdalia.Int.Pub.Common.Wcf;
	using static Obdalia.Int.Pub.Common.EnumPublic;

	/// <summary>
	/// Client of the cloud backend's ITcWcfService over BasicHttpBinding at the given address.
	/// </summary>
	public class TcWcfServiceClient : ClientBase<ITcWcfService>, ITcWcfService
	{
		/// <summary>
		/// The binding raises the received-message limit to int.MaxValue so that large responses
		/// are not refused at the default size. The address is used exactly as given.
		/// </summary>
		public TcWcfServiceClient(string address)
			: base(new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(address))
		{
		}

		public Response ProcessRequest(Request request)
		{
			return Channel.ProcessRequest(request);
		}

		public Request GetAsyncRequest(int CustProfileId, Guid RequestID, int RequestSequenceID)
		{
			return Channel.GetAsyncRequest(CustProfileId, RequestID, RequestSequenceID);
		}

		public Response GetAsyncResponse(int CustProfileId, Guid RequestID, int RequestSequenceID)
		{
			return Channel.GetAsyncResponse(CustProfileId, RequestID, RequestSequenceID);
		}

		public bool SetAsyncStatus(int CustProfileId, Guid RequestID, int RequestSequenceID, AsyncStatus Status)
		{
			return Channel.SetAsyncStatus(CustProfileId, RequestID, RequestSequenceID, Status);
		}

		public bool StartAsyncEvent(int CustProfileId, string UserName, Guid RequestID, int RequestSequenceID)
		{
			return Channel.StartAsyncEvent(CustProfileId, UserName, RequestID, RequestSequenceID);
		}

		public bool CompleteAsyncEvent(int CustProfileId, string UserName, Guid RequestID, int RequestSequenceID, AsyncStatus Status)
		{
			return Channel.CompleteAsyncEvent(CustProfileId, UserName, RequestID, RequestSequenceID, Status);
		}
	}
}
