/*
 * Exposes integration operations as WCF web-HTTP endpoints that take and return JSON. Each
 * operation logs a start and an end entry with its own event ids and calls AddResponseHeaders for
 * cross-origin headers. It then hands its work to the TcIntegrationBaseService base class.
 * ProcessIntegrationRequest can point the base service at a different path before it processes a
 * request, and it trims some fields from the response before returning it. GetOptions only writes
 * headers, to answer browser preflight requests.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using Obdalia.Int.Pub.Common;
using Obdalia.Int.Pub.Common.Wcf;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static LanleTix.DranonoIntSvcLog;

namespace LanleTix
{
	/// <summary>
	/// WCF JSON Service
	/// </summary>
	[ServiceBehavior(UseSynchronizationContext = false)]
	[System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Allowed)]
	public class TcIntegrationJsonService : TcIntegrationBaseService, ITcIntegrationJsonService
	{
		/// <summary>
		/// Processes the integration request.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <returns>Response.</returns>
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		[DispatchFormatterJson]
		public Response ProcessIntegrationRequest(Request request)
		{
			DranonoIntSvcLog.LogMessage("Start  ProcessIntegrationRequest()", EventLogEntryType.Information, 3100);

			// The cross-origin headers are written to the current outgoing response before any
			// other work, as in every operation here.
			AddResponseHeaders();

			//SDK Servicee URL (Optional, could use - ServiceHelper.TcSdkWcfServiceAddress
			if (!string.IsNullOrEmpty(request.ServiceUrl))
			{
				// A non-empty ServiceUrl redirects the base service path before ProcessSDKRequest
				// runs. It is then cleared, so the request is processed without it.
				base.SetServicePath(request.ServiceUrl);
				request.ServiceUrl = null;
			}

			Response response;
			// The base class builds the response and returns it through the out parameter.
			ProcessSDKRequest(request, out response);

			//Don't Bother Passing Response Parameters
			response.ResponseParameters = null;

			//Set Client as BSP IB Integration
			response.ClientType = ClientType.BspIbIntegration;
			// The connection string is removed from the session data before the response is
			// serialized back to the caller.
			response.SessionData.ConnectionString = null;
			DranonoIntSvcLog.LogMessage("End  ProcessIntegrationRequest()", EventLogEntryType.Information, 3199);

			return response;
		}

		/// <summary>
		/// Gets the service version.
		/// </summary>
		/// <returns>System.String.</returns>
		[WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		public string GetServiceVersion()
		{
			DranonoIntSvcLog.LogMessage("Start  GetServiceVersion()", EventLogEntryType.Information, 3200);

			AddResponseHeaders();

			// This overrides the JSON response format declared on the attribute, so the version
			// string goes out as text/html.
			WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";

			var result = base.GetServiceVersion();

			DranonoIntSvcLog.LogMessage("End  GetServiceVersion()\r\n\r\nGetServiceVersion=" + result, EventLogEntryType.Information, 3299);

			return result;
		}

		/// <summary>
		/// Gets the service process.
		/// </summary>
		/// <returns>System.Int32.</returns>
		[WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		public int GetServiceProcess()
		{
			DranonoIntSvcLog.LogMessage("Start  GetServiceProcess()", EventLogEntryType.Information, 3300);

			AddResponseHeaders();

			var result = base.GetServiceProcess();

			DranonoIntSvcLog.LogMessage("End  GetServiceProcess()\r\n\r\nGetServiceProcess=" + result, EventLogEntryType.Information, 3399);

			return result;
		}

		/// <summary>
		/// Sets the service path.
		/// </summary>
		/// <param name="TcWcfServiceAddress">The tc WCF service address.</param>
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
		public void SetServicePath(string TcWcfServiceAddress)
		{
			DranonoIntSvcLog.LogMessage("Start  SetServicePath()\r\n\r\nTcWcfServiceAddress=" + TcWcfServiceAddress, EventLogEntryType.Information, 3400);

			AddResponseHeaders();

			// This is the same base call that ProcessIntegrationRequest makes when a request
			// carries a ServiceUrl.
			base.SetServicePath(TcWcfServiceAddress);

			DranonoIntSvcLog.LogMessage("End  SetServicePath()", EventLogEntryType.Information, 3499);
		}

		/// <summary>
		/// Gets the options.
		/// </summary>
		[WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
		public void GetOptions()
		{
            // The "*" template matches OPTIONS requests on any path. The start and end log entries
            // share event id 2900.
            DranonoIntSvcLog.LogMessage("Start  GetOptions()", EventLogEntryType.Information, 2900);

			AddResponseHeaders();

			DranonoIntSvcLog.LogMessage("End  GetOptions()", EventLogEntryType.Information, 2900);
		}

		/// <summary>
		/// Adds the response headers.
		/// </summary>
		private void AddResponseHeaders()
		{
			DranonoIntSvcLog.LogMessage("Start  AddResponseHeaders()", EventLogEntryType.Information, 3000);

			//Attempt to reset Access-Control-Allow-Origin for Browser Security
			string autoAddOrigin;
			// Referer takes precedence over Origin. If neither header is present, autoAddOrigin
			// stays null and no Allow-Origin header is set.
			if (WebOperationContext.Current.IncomingRequest.Headers.AllKeys.Contains("Referer"))
			{
				autoAddOrigin = WebOperationContext.Current.IncomingRequest.Headers["Referer"];

				DranonoIntSvcLog.LogMessage("AddResponseHeaders()\r\n\r\nReferer=" + autoAddOrigin, EventLogEntryType.Information, 3001);
			}
			else
			{
				autoAddOrigin = WebOperationContext.Current.IncomingRequest.Headers["Origin"];

				DranonoIntSvcLog.LogMessage("AddResponseHeaders()\r\n\r\nOrigin=" + autoAddOrigin, EventLogEntryType.Information, 3002);
			}

			if (!string.IsNullOrEmpty(autoAddOrigin))
			{
				// The builder strips credentials, path and query, so only scheme, host and port
				// remain.
				var uri = new UriBuilder(autoAddOrigin);
				uri.Password = null;
				uri.Path = null;
				uri.Query = string.Empty;
				uri.UserName = string.Empty;

				// Default ports become -1 so ToString leaves them out. For example, an https
				// Referer on port 443 with a path reduces to scheme and host, while port 8443
				// would be kept.
				if ((uri.Port == 80 && uri.Scheme == "http") ||
						(uri.Port == 443 && uri.Scheme == "https"))
				{
					uri.Port = -1;
				}

				autoAddOrigin = uri.ToString();

				// ToString ends the root path with "/", and the slash is trimmed because Origin
				// values have none.
				if (autoAddOrigin.EndsWith("/"))
				{
					autoAddOrigin = autoAddOrigin.Substring(0, autoAddOrigin.Length - 1);
				}

				DranonoIntSvcLog.LogMessage("AddResponseHeaders()\r\n\r\nAccess-Control-Allow-Origin=" + autoAddOrigin, EventLogEntryType.Information, 3003);
				WebOperationContext.Current.OutgoingResponse.Headers.Set("Access-Control-Allow-Origin", autoAddOrigin);
			}

			var Headers = "Origin, Content-Type, AuthenticationTicket, Accept";
			WebOperationContext.Current.OutgoingResponse.Headers.Set("Access-Control-Allow-Headers", Headers);
			// Only OPTIONS and POST are advertised, even though the WebGet operations are served
			// over GET.
			WebOperationContext.Current.OutgoingResponse.Headers.Set("Access-Control-Allow-Methods", "OPTIONS, POST");
			// 1728000 seconds is 20 days, the time browsers may cache this preflight answer.
			WebOperationContext.Current.OutgoingResponse.Headers.Set("Access-Control-Max-Age", "1728000");
			DranonoIntSvcLog.LogMessage("End  AddResponseHeaders()", EventLogEntryType.Information, 3099);
		}
	}
}
