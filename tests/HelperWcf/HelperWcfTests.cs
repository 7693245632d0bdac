/*
 * Runs the helper's WCF services in this process and checks them from outside: the JSON service
 * over HTTP as a browser calls it, the Windows service's SOAP contract, and the forwarding of
 * integration requests. HelperWcfFixture opens the helper's hosts on one free port and a
 * RecordingBackend on another, once for the whole test class. Each test instance clears the
 * backend's recorded requests in its constructor. Sdk.ServicePath is shared by the whole process,
 * so several tests set it before calling, and the collection keeps these tests from running in
 * parallel. The backend echoes the event type, id and user in its reply so a test can see what
 * reached it.
 */
extern alias Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using LanleTix;
using LanleTix.TcWcfServices;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkTransactions;
using Obdalia.Int.Pub.Common.DataObjects.dsoScheduler;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using Xunit;
using static Obdalia.Int.Pub.Common.EnumPublic;

namespace Obdalia.Tests.HelperWcf
{
	/// <summary>
	/// ServiceHosts and Sdk.ServicePath are statics of the process, so these tests run alone.
	/// </summary>
	[CollectionDefinition("HelperWcf", DisableParallelization = true)]
	public class HelperWcfCollection
	{
	}

	/// <summary>
	/// The helper's services opened as the main form opens them, and a backend to forward to.
	/// </summary>
	public class HelperWcfFixture : IDisposable
	{
		public const string LocalUrl = "http://localhost";
		/// <summary>
		/// Field initializers run before the constructor body, so this port is already chosen when
		/// ServiceHosts.Open uses it.
		/// </summary>
		public readonly int Port = FreePort();
		public readonly string BackendUrl;
		public readonly RecordingBackend Backend = new RecordingBackend();
		/// <summary>
		/// Holds whatever ServiceHosts.Open returned; the version test expects "Running".
		/// </summary>
		public readonly string State;
		private readonly ServiceHost _backendHost;

		public HelperWcfFixture()
		{
			// Open is given only the base URL and port; the tests call TcIntegrationJsonService
			// and TcIntegrationWcfService under that address.
			State = ServiceHosts.Open(LocalUrl, Port);
			BackendUrl = string.Format("{0}:{1}/TcWcfService", LocalUrl, FreePort());
			// Passing the existing Backend instance requires the Single instance mode set on
			// RecordingBackend, and it means every call adds to the same Requests list that the
			// tests read.
			_backendHost = new ServiceHost(Backend);
			// With Exact, the listener matches the host name in BackendUrl as written, rather than
			// the binding's default wildcard match.
			_backendHost.AddServiceEndpoint(typeof(ITcWcfService), new BasicHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, BackendUrl);
			_backendHost.Open();
		}

		public static int FreePort()
		{
			// Port 0 asks the system for any free loopback port. Stopping the listener at once
			// frees the port for the host that binds it next.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public void Dispose()
		{
			// The backend host is closed first; ServiceHosts.Close is static, like
			// ServiceHosts.Open.
			_backendHost.Close();
			ServiceHosts.Close();
		}
	}

	/// <summary>
	/// A backend that keeps the requests it is sent and answers each with a scheduled event named
	/// by the event's id and the session it was sent; a framework event gets no transactions.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class RecordingBackend : ITcWcfService
	{
		/// <summary>
		/// Requests are kept in the order they arrive; each HelperWcfTests instance clears this
		/// list.
		/// </summary>
		public readonly List<Request> Requests = new List<Request>();

		public Response ProcessRequest(Request request)
		{
			Requests.Add(request);
			dsoScheduler scheduler = new dsoScheduler();
			// EventID and RequestUser are copied into the reply's scheduled event, with
			// RequestUser ending up as ComputerName, so a test can read back the id and user it
			// sent.
			scheduler.ScheduledEvents.Add(new droScheduledEvents { EventID = request.EventData.EventID.ToString(), ComputerName = request.EventData.RequestUser });
			// SessionData goes back as it came, or as a new object when the request had none, so
			// the response always carries one.
			Response response = new Response { SessionData = request.SessionData ?? new SessionData() };
			response.UserControl1.ControlData = scheduler;
			// A framework event gets an empty dsoFrameworkTransactions instead of the scheduler,
			// and that empty list is what ends the framework import test.
			if (request.EventData is TxnFrameworkEventArgs)
			{
				response.UserControl1.ControlData = new dsoFrameworkTransactions();
			}
			// The first status message is the runtime type name of the event, for example
			// SchedulerEventArgs.
			response.ResponseStatus.Add(new StatusData { MessageData = request.EventData.GetType().Name });
			return response;
		}

		/// <summary>
		/// None of the async members is called by these tests, and each throws if it is.
		/// </summary>
		public Request GetAsyncRequest(int CustProfileId, Guid RequestID, int RequestSequenceID) { throw new NotSupportedException(); }
		public Response GetAsyncResponse(int CustProfileId, Guid RequestID, int RequestSequenceID) { throw new NotSupportedException(); }
		public bool SetAsyncStatus(int CustProfileId, Guid RequestID, int RequestSequenceID, AsyncStatus Status) { throw new NotSupportedException(); }
		public bool StartAsyncEvent(int CustProfileId, string UserName, Guid RequestID, int RequestSequenceID) { throw new NotSupportedException(); }
		public bool CompleteAsyncEvent(int CustProfileId, string UserName, Guid RequestID, int RequestSequenceID, AsyncStatus Status) { throw new NotSupportedException(); }
	}

	[Collection("HelperWcf")]
	public class HelperWcfTests : IClassFixture<HelperWcfFixture>
	{
		/// <summary>
		/// The event is written in Json.NET's $type form so that the helper deserializes it as
		/// SchedulerEventArgs. EventID 7 and RequestUser "me" come back in the backend's reply.
		/// </summary>
		private const string SCHEDULER_EVENT = "{\"$type\":\"Obdalia.Int.Pub.Common.Events.SchedulerEventArgs, Obdalia.Int.Pub\",\"SdkInterface\":900,\"EventID\":7,\"RequestUser\":\"me\"}";
		private readonly HelperWcfFixture _helper;

		public HelperWcfTests(HelperWcfFixture helper)
		{
			_helper = helper;
			// xUnit builds a new instance for each test but shares the fixture across them, so the
			// recorded requests have to be emptied here.
			_helper.Backend.Requests.Clear();
		}

		/// <summary>Calls the JSON service as the browser app does.</summary>
		private HttpWebResponse Call(string method, string operation, string json = null, string origin = null, string referer = null)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}:{1}/TcIntegrationJsonService/{2}", HelperWcfFixture.LocalUrl, _helper.Port, operation));
			request.Method = method;
			if (origin != null)
			{
				request.Headers["Origin"] = origin;
			}
			if (referer != null)
			{
				// Referer is a restricted header in HttpWebRequest and can only be set through
				// this property, not through Headers.
				request.Referer = referer;
			}
			if (json != null)
			{
				request.ContentType = "application/json";
				byte[] body = Encoding.UTF8.GetBytes(json);
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
			}
			// GetResponse throws a WebException on an error status, so every call made here
			// expects a success code.
			return (HttpWebResponse)request.GetResponse();
		}

		private static string Body(HttpWebResponse response)
		{
			// The response is disposed after it is read, so a caller can pass Call(...) straight
			// in.
			using (response)
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}

		[Fact]
		public void GetServiceVersionReturnsTheHelpersVersion()
		{
			Assert.Equal("Running", _helper.State);
			string version = typeof(ServiceHosts).Assembly.GetName().Version.ToString();
			// The JSON service returns the version as a JSON string, which is why the quotes are
			// expected.
			Assert.Equal("\"" + version + "\"", Body(Call("GET", "GetServiceVersion")));
		}

		[Fact]
		public void GetServiceProcessReturnsTheHelpersProcessIdOverJsonAndSoap()
		{
			int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
			// Over JSON the process id arrives as a bare number; the SOAP client below gets it as
			// an int.
			Assert.Equal(pid.ToString(), Body(Call("GET", "GetServiceProcess")));

			// The Windows service's own client contract.
			ChannelFactory<Service::LanleTix.TcIntegrationWcfService.ITcIntegrationWcfService> factory =
				new ChannelFactory<Service::LanleTix.TcIntegrationWcfService.ITcIntegrationWcfService>(new BasicHttpBinding(),
					string.Format("{0}:{1}/TcIntegrationWcfService", HelperWcfFixture.LocalUrl, _helper.Port));
			try
			{
				Assert.Equal(pid, factory.CreateChannel().GetServiceProcess());
			}
			finally
			{
				// Abort drops the factory and its channel without a graceful close, which also
				// works if the call above failed.
				factory.Abort();
			}
		}

		[Fact]
		public void SetServicePathSetsTheBackendThatProcessRequestCalls()
		{
			// The body must be a JSON string, so the URL is wrapped in quotes. The response is
			// closed without being read.
			Call("POST", "SetServicePath", "\"" + _helper.BackendUrl + "\"").Close();
			Assert.Equal(_helper.BackendUrl, Sdk.ServicePath);

			Body(Call("POST", "ProcessIntegrationRequest", "{\"EventData\":" + SCHEDULER_EVENT + "}"));
			// Exactly one request reached the backend, and its event kept its type through JSON
			// and then SOAP.
			Assert.IsType<SchedulerEventArgs>(Assert.Single(_helper.Backend.Requests).EventData);
		}

		[Fact]
		public void RequestServiceUrlSetsTheBackendForTheRequest()
		{
			// Nothing listens on this fresh port, so the request can only reach the backend
			// through the ServiceUrl in its body.
			Sdk.ServicePath = string.Format("{0}:{1}/TcWcfService", HelperWcfFixture.LocalUrl, HelperWcfFixture.FreePort());

			Body(Call("POST", "ProcessIntegrationRequest", "{\"EventData\":" + SCHEDULER_EVENT + ",\"ServiceUrl\":\"" + _helper.BackendUrl + "\"}"));

			Assert.Single(_helper.Backend.Requests);
			// The ServiceUrl from the request stays in Sdk.ServicePath after the call.
			Assert.Equal(_helper.BackendUrl, Sdk.ServicePath);
		}

		[Fact]
		public void OptionsPreflightGetsTheCorsHeaders()
		{
			using (HttpWebResponse response = Call("OPTIONS", "ProcessIntegrationRequest", origin: "http://app.example:80"))
			{
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				// The port 80 sent in the Origin header is left out of the allowed origin.
				Assert.Equal("http://app.example", response.Headers["Access-Control-Allow-Origin"]);
				Assert.Equal("Origin, Content-Type, AuthenticationTicket, Accept", response.Headers["Access-Control-Allow-Headers"]);
				Assert.Equal("OPTIONS, POST", response.Headers["Access-Control-Allow-Methods"]);
				// 1728000 seconds is 20 days.
				Assert.Equal("1728000", response.Headers["Access-Control-Max-Age"]);
			}
		}

		[Fact]
		public void AllowedOriginIsTheRefererWithoutPathButWithItsPort()
		{
			using (HttpWebResponse response = Call("OPTIONS", "ProcessIntegrationRequest", origin: "http://other.example", referer: "https://app.example:8443/page?x=1"))
			{
				// When a Referer is sent it is used instead of Origin: its scheme, host and port
				// are kept, and its path and query are dropped.
				Assert.Equal("https://app.example:8443", response.Headers["Access-Control-Allow-Origin"]);
			}
		}

		[Fact]
		public void ProcessIntegrationRequestReturnsTheBackendsAnswerToAForwardedEvent()
		{
			Sdk.ServicePath = _helper.BackendUrl;

			JObject response = JObject.Parse(Body(Call("POST", "ProcessIntegrationRequest",
				"{\"EventData\":" + SCHEDULER_EVENT + ",\"SessionData\":{\"ConnectionString\":\"secret\"}}")));

			// Enums are written as numbers in this JSON, so both sides are compared as int.
			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			Assert.Equal("SchedulerEventArgs", (string)response["ResponseStatus"][0]["MessageData"]);
			JToken scheduledEvent = response["UserControl1"]["ControlData"]["ScheduledEvents"][0];
			Assert.Equal("7", (string)scheduledEvent["EventID"]);
			Assert.Equal("me", (string)scheduledEvent["ComputerName"]);
			// What the helper itself sets on the way out.
			Assert.Equal((int)ClientType.BspIbIntegration, (int)response["ClientType"]);
			// The ConnectionString sent in the request comes back null.
			Assert.Equal(JTokenType.Null, response["SessionData"]["ConnectionString"].Type);
			Assert.Equal(JTokenType.Null, response["ResponseParameters"].Type);
		}

		[Fact]
		public void ABackendThatDoesNotAnswerGivesTheErrorStatus()
		{
			// Nothing listens here, so the forwarded call fails, and the failure is reported
			// inside the JSON body rather than as an HTTP error.
			Sdk.ServicePath = string.Format("{0}:{1}/TcWcfService", HelperWcfFixture.LocalUrl, HelperWcfFixture.FreePort());

			JObject response = JObject.Parse(Body(Call("POST", "ProcessIntegrationRequest", "{\"EventData\":" + SCHEDULER_EVENT + "}")));

			Assert.Equal((int)WcfStatus.Error, (int)response["WcfStatus"]);
			Assert.Equal((int)MessageType.Error, (int)response["ResponseStatus"][0]["MessageType"]);
		}

		[Fact]
		public void AFrameworkImportEventGoesToTheSdksFrameworkImport()
		{
			Sdk.ServicePath = _helper.BackendUrl;

			// The TxnFrameworkEventArgs type makes the helper use the SDK's framework import
			// instead of a plain forward.
			JObject response = JObject.Parse(Body(Call("POST", "ProcessIntegrationRequest",
				"{\"EventData\":{\"$type\":\"Obdalia.Int.Pub.Common.Events.TxnFrameworkEventArgs, Obdalia.Int.Pub\",\"SdkInterface\":1400,\"EventID\":7}}")));

			// ProcessFrameworkImport asks the backend for the event's transaction list, and with
			// none it ends there.
			TxnFrameworkEventArgs sent = Assert.IsType<TxnFrameworkEventArgs>(Assert.Single(_helper.Backend.Requests).EventData);
			// The backend receives a single call, the request for the event list, and its empty
			// answer ends the import.
			Assert.Equal(TxnFrameworkEvent.GetFrameworkEventList, sent.TxnFrameworkEvent);
			// The message checked is the second status entry of the response.
			Assert.Equal("No transactions were found to import.", (string)response["ResponseStatus"][1]["MessageData"]);
		}
	}
}
