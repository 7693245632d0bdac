/*
 * Runs the helper's export paths end to end. Each test posts a JSON event to the helper's
 * ProcessIntegrationRequest endpoint over HTTP. The helper then calls a stub WCF backend whose XML
 * files and folders lie in that test's temporary root. Afterwards the test checks the events the
 * backend recorded, the files written or erased, the backend's export data and the response's
 * status and messages. The class fixture opens the helper's services once on a free port. Each
 * test instance copies the export data into its own root, opens its own backend, and closes and
 * deletes both in Dispose.
 */
extern alias CloudBackend;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using LanleTix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Tests.HelperWcf;
using Xunit;
using static Obdalia.Int.Pub.Common.EnumPublic;
using Backend = CloudBackend::Obdalia.Stubs.CloudBackend.CloudBackendService;
using IBackend = CloudBackend::LanleTix.TcWcfServices.ITcWcfService;

namespace Obdalia.Tests.HelperExport
{
	/// <summary>
	/// ServiceHosts and Sdk.ServicePath are statics of the process, so these tests (and HelperImport's) run alone.
	/// </summary>
	[CollectionDefinition("HelperExport", DisableParallelization = true)]
	public class HelperExportCollection
	{
	}

	/// <summary>The helper's services, opened as the main form opens them.</summary>
	public class HelperExportFixture : IDisposable
	{
		/// <summary>
		/// Taken once for the whole class; every test posts to this port.
		/// </summary>
		public readonly int Port = HelperWcfFixture.FreePort();

		public HelperExportFixture()
		{
			// Opened on construction and kept open until Dispose, so all tests of the class share
			// one set of helper services.
			ServiceHosts.Open(HelperWcfFixture.LocalUrl, Port);
		}

		public void Dispose()
		{
			ServiceHosts.Close();
		}
	}

	/// <summary>
	/// Each test posts the browser's JSON request to the helper, with the backend stand-in serving
	/// a copy of its export data (stubs/CloudBackend/data/export) whose folders lie in a folder of
	/// the test's own, and the plug-in stand-in FolderAccounting loaded from the tests' folder.
	/// </summary>
	[Collection("HelperExport")]
	public class HelperExportTests : IClassFixture<HelperExportFixture>, IDisposable
	{
		/// <summary>
		/// The shared start of every event's JSON. $type names the class TxnEventArgs for
		/// type-aware JSON reading, and the other members set SDK interface 300 and the requesting
		/// user.
		/// </summary>
		private const string TEA = "\"$type\":\"Obdalia.Int.Pub.Common.Events.TxnEventArgs, Obdalia.Int.Pub\",\"SdkInterface\":300,\"RequestUser\":\"me\"";
		/// <summary>
		/// An export of invoices K4 and K5 from folder 6 for company 1; the TxnID, TxnType and
		/// TxnName arrays match by position.
		/// </summary>
		private const string EXPORT = TEA + ",\"FolderID\":6,\"ExportCompanyIDs\":[1],\"TxnID\":[\"K4\",\"K5\"],\"TxnType\":[\"INVOICE\",\"INVOICE\"],\"TxnName\":[\"4\",\"5\"]";
		/// <summary>
		/// Shipment event 12 for folder 8 and company 1, with one ICS315 transaction and one SHIP
		/// transaction.
		/// </summary>
		private const string SHIP = TEA + ",\"TxnEvt\":12,\"FolderID\":8,\"ExportCompanyIDs\":[1],\"TxnID\":[\"S1\",\"S2\"],\"TxnType\":[\"ICS315\",\"SHIP\"],\"TxnName\":[\"S1\",\"S2\"]";
		private readonly HelperExportFixture _helper;
		/// <summary>
		/// A new root for each test, since xUnit builds a new instance of the class for each test.
		/// </summary>
		private readonly string _root = Path.Combine(Path.GetTempPath(), "HelperExport-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// A fresh free port for each test, so each test's backend opens at its own address.
		/// </summary>
		private readonly string _backendUrl = string.Format("{0}:{1}/TcWcfService", HelperWcfFixture.LocalUrl, HelperWcfFixture.FreePort());
		private readonly ServiceHost _backend;

		public HelperExportTests(HelperExportFixture helper)
		{
			_helper = helper;
			// The folders that the copied data's paths name; they must exist before the helper
			// writes to them or clears them.
			foreach (string folder in new[] { "acct1", "out1", "out2", "ship1", "ship2" })
			{
				Directory.CreateDirectory(Path.Combine(_root, folder));
			}
			// Received reads the recorded events back from this file.
			Dictionary<string, string> settings = new Dictionary<string, string> { { "Received", Path.Combine(_root, "received.jsonl") } };
			foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "export")))
			{
				// Every /tmp/obdalia-export in a data file is replaced by the root, so each folder
				// path in the data lands inside this test's own folder.
				File.WriteAllText(Path.Combine(_root, Path.GetFileName(file)), File.ReadAllText(file).Replace("/tmp/obdalia-export", _root));
			}
			settings["Companies"] = Path.Combine(_root, "companies.xml");
			settings["IntegrationFormats"] = Path.Combine(_root, "integrationformats.xml");
			settings["ScheduledEvents"] = Path.Combine(_root, "scheduledevents.xml");
			settings["Export"] = Path.Combine(_root, "exports.xml");
			_backend = OpenBackend(_backendUrl, settings);
		}

		/// <summary>The backend stand-in at url, its files named by settings.</summary>
		internal static ServiceHost OpenBackend(string url, Dictionary<string, string> settings)
		{
			// The backend finds its files by key through this dictionary; a key missing from
			// settings throws KeyNotFoundException.
			ServiceHost backend = new ServiceHost(new Backend(key => settings[key]));
			// Exact host-name matching at the given URL, with messages allowed up to int.MaxValue
			// bytes.
			backend.AddServiceEndpoint(typeof(IBackend), new BasicHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact, MaxReceivedMessageSize = int.MaxValue }, url);
			backend.Open();
			return backend;
		}

		public void Dispose()
		{
			_backend.Close();
			Directory.Delete(_root, true);
		}

		/// <summary>Posts the event to ProcessIntegrationRequest as the browser app does.</summary>
		internal static JObject Post(int helperPort, string backendUrl, string eventData)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}:{1}/TcIntegrationJsonService/ProcessIntegrationRequest", HelperWcfFixture.LocalUrl, helperPort));
			request.Method = "POST";
			request.ContentType = "application/json";
			// 60 seconds, the same span as the 600 polls of 100 ms in Answer.
			request.Timeout = 60000;
			// eventData is spliced into EventData as text, so it must be a list of JSON members
			// without braces. ServiceUrl names the backend for the helper to call.
			byte[] body = Encoding.UTF8.GetBytes("{\"EventData\":{" + eventData + "},\"ServiceUrl\":\"" + backendUrl + "\",\"SessionData\":{},\"ControlDates\":{}}");
			using (Stream stream = request.GetRequestStream())
			{
				stream.Write(body, 0, body.Length);
			}
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
			{
				// The whole body is parsed as one JSON object; an HTTP error status makes
				// GetResponse throw a WebException before this line.
				return JObject.Parse(reader.ReadToEnd());
			}
		}

		private JObject Post(string eventData)
		{
			return Post(_helper.Port, _backendUrl, eventData);
		}

		/// <summary>The events the backend was sent, in order.</summary>
		internal static List<SdkEventArgs> Received(string root)
		{
			JsonSerializerSettings settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
			// Each line holds one serialized request. TypeNameHandling.Auto follows $type, so
			// events come back as their own subclasses, such as TxnEventArgs.
			return File.ReadAllLines(Path.Combine(root, "received.jsonl")).Select(line => JsonConvert.DeserializeObject<Request>(line, settings).EventData).ToList();
		}

		private List<SdkEventArgs> Received()
		{
			return Received(_root);
		}

		/// <summary>The events sent, each by its TxnEvt, or by its type when it has none.</summary>
		private string[] ReceivedEvents()
		{
			// Transaction events show their TxnEvt value and all other events their class name, so
			// one array records the whole order of calls.
			return Received().Select(e => e is TxnEventArgs txn ? txn.TxnEvt.ToString() : e.GetType().Name).ToArray();
		}

		/// <summary>The backend's export data after the run.</summary>
		private XElement Backend()
		{
			return XElement.Load(Path.Combine(_root, "exports.xml"));
		}

		private XElement Export(string key)
		{
			// Single throws unless exactly one Export element carries the key.
			return Backend().Elements("Export").Single(e => (string)e.Attribute("TransactionKey") == key);
		}

		private string Read(string file)
		{
			return File.ReadAllText(Path.Combine(_root, file));
		}

		private void Write(string file, string text)
		{
			File.WriteAllText(Path.Combine(_root, file), text);
		}

		private bool Exists(string file)
		{
			return File.Exists(Path.Combine(_root, file));
		}

		private static string[] Messages(JObject response)
		{
			// One MessageData string for each ResponseStatus entry, in order.
			return response["ResponseStatus"].Select(s => (string)s["MessageData"]).ToArray();
		}

		/// <summary>
		/// Answers the first message box that opens by clicking its button of that text.
		/// </summary>
		private static Thread Answer(string text)
		{
			Thread thread = new Thread(() =>
			{
				// 600 polls 100 ms apart give up after about 60 seconds.
				for (int i = 0; i < 600; i++)
				{
					Thread.Sleep(100);
					try
					{
						// Only the buttons placed directly on each open form are searched, and the
						// first one whose text matches is used.
						Button button = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == text);
						if (button != null)
						{
							// Invoke runs the click on the button's own UI thread, as WinForms
							// controls require.
							button.Invoke((MethodInvoker)button.PerformClick);
							return;
						}
					}
					catch (InvalidOperationException)
					{
						// the open forms changed while they were read
					}
				}
			});
			// A background thread does not keep the process alive if no box ever opens.
			thread.IsBackground = true;
			thread.Start();
			return thread;
		}

		[Fact]
		public void Export_WritesTheFileAndDetailHandsTheDocumentToThePlugInAndCompletesTheLog()
		{
			// An older .CSV file that the export has to erase; one of the response messages counts
			// it.
			Write("out1/AP.CSV", "an earlier export");

			JObject response = Post(EXPORT);

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			Assert.Equal(new[] { "GetIntegrationFormats", "Select", "GetFormatTypes", "PartnerCounters", "ExportTxnStatusUpdate", "ExportAddStatusMessageAndCompleteSysIntActLog" }, ReceivedEvents());
			// The header row and the detail row go to AP.CSV and AP_detail.CSV, and AP.CSV loses
			// the earlier file's text.
			Assert.Equal("K4,ACME-CUST,100.00", Read("out1/AP.CSV"));
			Assert.Equal("K4,1,WIDGET,2", Read("out1/AP_detail.CSV"));
			// The plug-in numbered the invoice from the company's INVOICE counter.
			XElement stored = XElement.Load(Path.Combine(_root, "acct1", "transactions.xml")).Element("Transaction");
			Assert.Equal("1001", (string)stored.Attribute("TransactionID"));
			Assert.Equal("ACME-CUST", (string)stored.Element("Invoice").Element("Customer"));
			// The counter is left at 1001, the number the plug-in gave the stored invoice.
			Assert.Equal("1001", (string)Backend().Element("Counter").Attribute("CounterValue"));
			Assert.Equal(new[] { "Exported", "Exported" }, new[] { "K4", "K5" }.Select(k => (string)Export(k).Attribute("Status")));
			Assert.Equal("1001", (string)Export("K5").Attribute("TransactionID"));
			Assert.Equal("true", (string)Backend().Element("Log").Attribute("Completed"));
			Assert.Contains("Activity log 1 completed: 2 exported, 0 failed.", Messages(response));
			Assert.Contains(string.Format("1 .CSV file(s) were erased from the export folder '{0}'.", Path.Combine(_root, "out1")), Messages(response));
		}

		[Fact]
		public void Export_PlugInWarnings_ReachTheStatusBarAndAWarningWithoutAKeyCountsForNoTransaction()
		{
			// The company's plug-in is switched to WarningPlugin from this test assembly, so the
			// export response carries its two extra warnings.
			Write("companies.xml", Read("companies.xml").Replace("<AssemblyName>FolderAccounting</AssemblyName><ClassName>FolderAccountingPlugin</ClassName>",
				"<AssemblyName>Obdalia.Tests</AssemblyName><ClassName>WarningPlugin</ClassName>"));

			string[] messages = Messages(Post(EXPORT));

			Assert.Contains("Price Verification Warning: WIDGET", messages);
			Assert.Contains("Terms not found", messages);
			// Only the warning that carries a TransactionKey counts toward a transaction, giving
			// one of two.
			Assert.Contains("1 of 2 transaction(s) were exported with price verification warnings.", messages);
			// The keyless "Terms not found" warning adds no transaction to a general warning
			// count.
			Assert.DoesNotContain("1 transaction(s) were exported with warnings.", messages);
		}

		[Fact]
		public void AsyncExport_ForwardsTheExportAfterThePreProcessingAndWritesNothing()
		{
			// With the async flags, the backend receives only the formats request and the
			// selection, and the selection goes on with IsAsyncEvent set.
			JObject response = Post(EXPORT + ",\"IsAsyncEvent\":true,\"AsyncEventName\":\"Export\"");

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			Assert.Equal(new[] { "GetIntegrationFormats", "Select" }, ReceivedEvents());
			Assert.True(Received()[1].IsAsyncEvent);
			// The backend records the queued keys in order, separated by spaces.
			Assert.Equal("K4 K5", (string)Backend().Element("Queued").Attribute("Keys"));
			Assert.False(Exists("out1/AP.CSV"));
			Assert.Contains("2 transaction(s) queued for export.", Messages(response));
		}

		[Fact]
		public void ShipExport_ClearsOldFilesWritesTheFilesAndGetsAProcessingID()
		{
			// An older shipment file that has to be cleared ahead of the new shipment files.
			Write("ship1/OLD.shp", "an earlier shipment");

			JObject response = Post(SHIP);

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			// Shipping starts with GetMitigations and ends with GenerateProcessingID, unlike the
			// invoice export's order of calls.
			Assert.Equal(new[] { "GetMitigations", "ShipExport", "UpdateStatusForProcessedTransaction", "GenerateProcessingID" }, ReceivedEvents());
			Assert.False(Exists("ship1/OLD.shp"));
			Assert.Equal("S2,ACME-CUST,BOX-1", Read("ship1/SHIP.shp"));
			Assert.Equal("S2,1,PALLET", Read("ship1/SHIP_detail.shp"));
			// The stored transaction is the ICS315 shipment.
			Assert.Equal("ICS315", (string)XElement.Load(Path.Combine(_root, "acct1", "transactions.xml")).Element("Transaction").Attribute("TransactionType"));
			// Both shipments end up with status Shipped and the same processing ID, 1.
			Assert.Equal(new[] { "Shipped:1", "Shipped:1" }, new[] { "S1", "S2" }.Select(k => Export(k).Attribute("Status").Value + ":" + (string)Export(k).Attribute("ProcessingID")));
			Assert.Contains("Processing ID 1 generated for 2 transaction(s).", Messages(response));
		}

		[Fact]
		public void ShipExport_ACompanyWithoutAFolder_EndsWithAWarningBeforeTheExport()
		{
			// Acme Foods has no shipping folder, and a second row in the company list.
			XElement companies = XElement.Load(Path.Combine(_root, "companies.xml"));
			XElement acme = companies.Element("BspCompanys");
			acme.Element("ShippingExportNetworkPath").Value = "";
			// The first company row now has an empty shipping path, and an identical copy is added
			// after it, so the company is listed twice.
			acme.AddAfterSelf(new XElement(acme));
			companies.Save(Path.Combine(_root, "companies.xml"));

			JObject response = Post(SHIP);

			Assert.Equal((int)WcfStatus.Warning, (int)response["WcfStatus"]);
			// The two rows of one company give a single message, and nothing after GetMitigations
			// is sent.
			Assert.Equal(new[] { "No export folder is set for company 'Acme Foods' (Folder accounting)." }, Messages(response));
			Assert.Equal(new[] { "GetMitigations" }, ReceivedEvents());
		}

		[Fact]
		public void AsyncShipExport_ClearsOldFilesAndForwardsTheExportOnly()
		{
			Write("ship1/OLD.shp", "an earlier shipment");

			JObject response = Post(SHIP + ",\"IsAsyncEvent\":true");

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			Assert.Equal(new[] { "GetMitigations", "ShipExport" }, ReceivedEvents());
			Assert.False(Exists("ship1/OLD.shp"));
			Assert.False(Exists("ship1/SHIP.shp"));
			Assert.Equal("S1 S2", (string)Backend().Element("Queued").Attribute("Keys"));
		}

		[Fact]
		public void Export_AnsweringNoAtTheClearFolderPrompt_CancelsBeforeTheExport()
		{
			// Beta Freight asks before its export folder is cleared, and the folder holds a .CSV file.
			Write("out2/BETA.CSV", "an earlier export");
			// Started before Post, because Post blocks until the helper returns and the helper
			// waits on the prompt.
			Thread answer = Answer("No");

			JObject response = Post(TEA + ",\"FolderID\":7,\"ExportCompanyIDs\":[2],\"TxnID\":[\"K6\"],\"TxnType\":[\"INVOICE\"],\"TxnName\":[\"6\"]");

			// The thread has ended, so it found and clicked No before the response came back.
			Assert.False(answer.IsAlive);
			Assert.Equal((int)WcfStatus.Cancel, (int)response["WcfStatus"]);
			Assert.Equal(new[] { "The transaction export was canceled." }, Messages(response));
			Assert.Equal(new[] { "GetIntegrationFormats" }, ReceivedEvents());
			Assert.Equal("an earlier export", Read("out2/BETA.CSV"));
			// K6 stays Ready because the export never ran.
			Assert.Equal("Ready", (string)Export("K6").Attribute("Status"));
		}

		[Fact]
		public void ScheduledExport_NeverPromptsAndDropsTheRowOfACompanyNoLongerListed()
		{
			// Scheduled: Beta Freight's prompt is off, and the Ready K7 belongs to company 3, which
			// the companies no longer hold.
			Write("out2/BETA.CSV", "an earlier export");

			// EventID without TxnID lists makes a scheduled run, asked for companies 2 and 3.
			JObject response = Post(TEA + ",\"EventID\":15,\"FolderID\":7,\"ExportCompanyIDs\":[2,3]");

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			// No log completion follows the status update in this run.
			Assert.Equal(new[] { "GetIntegrationFormats", "SchedulerEventArgs", "Select", "GetFormatTypes", "ExportTxnStatusUpdate" }, ReceivedEvents());
			Assert.Equal("K6,BETA-CUST,75.00", Read("out2/BETA.CSV"));
			// Company 3's row leaves no GAMMA file anywhere under the root.
			Assert.Empty(Directory.GetFiles(_root, "GAMMA*", SearchOption.AllDirectories));
		}

		[Fact]
		public void ScheduledShipExport_ExportsTheEventsFormatForTheMitigatedCompaniesOnly()
		{
			// Only Acme Foods has an ICS trading partner; Beta Freight's Ready S3 is dropped and its
			// folder, which would ask before clearing, is not touched.
			Write("ship2/OLD.shp", "an earlier shipment");

			// Scheduled shipment event 12 for companies 1 and 2.
			JObject response = Post(TEA + ",\"TxnEvt\":12,\"EventID\":12,\"FolderID\":8,\"ExportCompanyIDs\":[1,2]");

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			Assert.Equal(new[] { "GetMitigations", "SchedulerEventArgs", "ShipExport", "UpdateStatusForProcessedTransaction" }, ReceivedEvents());
			// The forwarded ShipExport carries format 7.
			Assert.Equal(7, ((TxnEventArgs)Received()[2]).BspFormatID);
			Assert.Equal("S2,ACME-CUST,BOX-1", Read("ship1/SHIP.shp"));
			Assert.False(Exists("ship2/SHIP.shp"));
			// ship2's old file survives, so Beta Freight's folder was never cleared and no prompt
			// appeared.
			Assert.True(Exists("ship2/OLD.shp"));
		}
	}
}

namespace Obdalia.Tests
{
	/// <summary>
	/// The plug-in stand-in, whose export also warns: of a price, for the first stored transaction,
	/// then with no transaction key.
	/// </summary>
	public class WarningPlugin : FolderAccounting.FolderAccountingPlugin
	{
		/// <summary>
		/// Runs the base export, then adds two warning Status nodes to its ResponseStatus. The
		/// first warning is keyed with the TransactionKey of the first Status that has one, and the
		/// second has no key. ImportNode copies each warning into the response's own document,
		/// because a node from the separate warnings document cannot be appended there directly.
		/// </summary>
		public override System.Xml.XmlNode ExportTransactions(System.Xml.XmlNode Request)
		{
			System.Xml.XmlNode response = base.ExportTransactions(Request);
			// SelectSingleNode returns the first match, and Value throws if the base response has
			// no Status with a TransactionKey.
			string key = response.SelectSingleNode("ResponseStatus/Status/@TransactionKey").Value;
			System.Xml.XmlDocument warnings = new System.Xml.XmlDocument();
			warnings.LoadXml("<ResponseStatus><Status Status=\"1\" StatusSeverity=\"Warning\" StatusMessage=\"Price Verification Warning: WIDGET\" TransactionKey=\"" + key
				+ "\"/><Status Status=\"1\" StatusSeverity=\"Warning\" StatusMessage=\"Terms not found\"/></ResponseStatus>");
			foreach (System.Xml.XmlNode warning in warnings.DocumentElement.ChildNodes)
			{
				response["ResponseStatus"].AppendChild(response.OwnerDocument.ImportNode(warning, true));
			}
			return response;
		}
	}
}
