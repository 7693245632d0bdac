/*
 * Drives the helper's framework-import handling end to end. Each test posts a JSON event to the
 * helper fixture's port, and a backend service on a free local port answers from a per-test copy
 * of the import data. The constructor builds that copy in a unique temp root, fills in {root}
 * inside import.xml, and points the backend at import.xml and a received.jsonl log. Dispose closes
 * the backend and deletes the root. Tests check three things: the response's statuses, the events
 * the backend recorded, and the statuses, locks and queue entries left in import.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using LanleTix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Pub.Common;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Tests.HelperWcf;
using Obdalia.Tests.HelperExport;
using Xunit;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;

namespace Obdalia.Tests.HelperImport
{
	/// <summary>
	/// Each test posts the browser's JSON request to the helper, with the backend stand-in serving
	/// a copy of tests/data/HelperImport (import.xml, and the plug-in's accounting folder) and the
	/// plug-in stand-in FolderAccounting loaded from the tests' folder.
	/// </summary>
	[Collection("HelperExport")]
	public class HelperImportTests : IClassFixture<HelperExportFixture>, IDisposable
	{
		/// <summary>
		/// The JSON fields every post starts with: a $type naming TxnFrameworkEventArgs for
		/// Json.NET's type handling, the SdkInterface value and the requesting user. Tests append
		/// their own fields after a comma.
		/// </summary>
		private const string TFEA = "\"$type\":\"Obdalia.Int.Pub.Common.Events.TxnFrameworkEventArgs, Obdalia.Int.Pub\",\"SdkInterface\":1400,\"RequestUser\":\"me\"";
		private readonly HelperExportFixture _helper;
		/// <summary>
		/// xUnit creates a class instance per test, so every test gets its own root and its own
		/// backend port.
		/// </summary>
		private readonly string _root = Path.Combine(Path.GetTempPath(), "HelperImport-" + Guid.NewGuid().ToString("N"));
		private readonly string _backendUrl = string.Format("{0}:{1}/TcWcfService", HelperWcfFixture.LocalUrl, HelperWcfFixture.FreePort());
		private readonly ServiceHost _backend;

		public HelperImportTests(HelperExportFixture helper)
		{
			_helper = helper;
			string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "HelperImport");
			Directory.CreateDirectory(Path.Combine(_root, "accounting"));
			File.Copy(Path.Combine(data, "accounting", "transactions.xml"), Path.Combine(_root, "accounting", "transactions.xml"));
			// The {root} placeholder is replaced with this test's root before the backend ever
			// reads the file.
			File.WriteAllText(Path.Combine(_root, "import.xml"), File.ReadAllText(Path.Combine(data, "import.xml")).Replace("{root}", _root));
			Dictionary<string, string> settings = new Dictionary<string, string>
			{
				{ "Import", Path.Combine(_root, "import.xml") }, { "Received", Path.Combine(_root, "received.jsonl") }
			};
			// Opened in the constructor, so the backend is listening before the test posts.
			_backend = HelperExportTests.OpenBackend(_backendUrl, settings);
		}

		public void Dispose()
		{
			_backend.Close();
			Directory.Delete(_root, true);
		}

		private JObject Post(string eventData)
		{
			return HelperExportTests.Post(_helper.Port, _backendUrl, eventData);
		}

		private List<SdkEventArgs> Received()
		{
			return HelperExportTests.Received(_root);
		}

		/// <summary>The backend's import data after the run.</summary>
		private XElement Backend()
		{
			return XElement.Load(Path.Combine(_root, "import.xml"));
		}

		private string StatusOf(string key)
		{
			// Single throws when a key is missing or repeated, so such a test fails instead of
			// reading the wrong status.
			return (string)Backend().Elements("Transaction").Single(t => (string)t.Attribute("TransactionKey") == key).Attribute("Status");
		}

		private static string[] Messages(JObject response)
		{
			return response["ResponseStatus"].Select(s => (string)s["MessageData"]).ToArray();
		}

		private static string[] KeysIn(TxnFrameworkEventArgs phase)
		{
			// Gathers TransactionKey attributes from every Transaction element across the phase's
			// data strings, without duplicates and in first-seen order.
			return phase.TxnData.SelectMany(d => XElement.Parse(d).Descendants("Transaction")).Select(t => (string)t.Attribute("TransactionKey")).Distinct().ToArray();
		}

		[Fact]
		public void FrameworkImport_ImportsTheEventsTransactionsInBatchesThenFinalizesAndCleansUp()
		{
			// The backend first records the event-list lookup and the cloud scheduler lookup, then
			// one TxnFrameworkEventArgs per phase, all sharing one RequestID. Each expected phase
			// reads phase:batch:keys. The run leaves all three keys Imported and the log
			// completed, with a message per batch plus one for finalizing.
			JObject response = Post(TFEA + ",\"EventID\":10,\"FolderID\":3");

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			List<SdkEventArgs> received = Received();
			Assert.Equal(TxnFrameworkEvent.GetFrameworkEventList, ((TxnFrameworkEventArgs)received[0]).TxnFrameworkEvent);
			Assert.Equal(TxnEvent.GetCloudSchedulerIntegration, ((TxnEventArgs)received[1]).TxnEvt);
			TxnFrameworkEventArgs[] phases = received.Skip(2).Cast<TxnFrameworkEventArgs>().ToArray();
			// Batching.Import is 2 for this company: K1, K2 and then K3, each batch read from the plug-in.
			Assert.Equal(new[] { "Import:0:K1,K2", "Import:1:K3", "Finalize:1:", "Cleanup:0:K1,K2,K3" },
				phases.Select(p => string.Format("{0}:{1}:{2}", p.ImportPhase, p.BatchSequenceID, string.Join(",", KeysIn(p)))));
			Assert.Single(phases.Select(p => p.RequestID).Distinct());
			Assert.Equal(new[] { "Imported", "Imported", "Imported" }, new[] { "K1", "K2", "K3" }.Select(StatusOf));
			Assert.Equal("true", (string)Backend().Element("Log").Attribute("Completed"));
			Assert.Contains("2 transaction(s) successfully imported.", Messages(response));
			Assert.Contains("1 transaction(s) successfully imported.", Messages(response));
			Assert.Contains("3 transaction(s) finalized.", Messages(response));
		}

		[Fact]
		public void FrameworkImport_ABatchThatFails_StopsTheImportAndRollsBackWithoutFinalizing()
		{
			// Batching.Import is 1: K6 is staged by the first batch, K7 is not in the plug-in's folder.
			JObject response = Post(TFEA + ",\"EventID\":14,\"FolderID\":4");

			// The second batch fails on K7, so a Rollback phase follows instead of Finalize. The
			// answer is Error, carries both the missing-key and rollback messages, and leaves both
			// keys Pending.
			Assert.Equal((int)WcfStatus.Error, (int)response["WcfStatus"]);
			Assert.Equal(new[] { FrameworkImportPhase.Import, FrameworkImportPhase.Import, FrameworkImportPhase.Rollback },
				Received().Skip(2).Cast<TxnFrameworkEventArgs>().Select(p => p.ImportPhase).ToArray());
			Assert.Contains("Transaction K7 not found", Messages(response));
			Assert.Contains("1 transaction(s) rolled back.", Messages(response));
			Assert.Equal(new[] { "Pending", "Pending" }, new[] { "K6", "K7" }.Select(StatusOf));
		}

		[Fact]
		public void FrameworkImport_OfAnEventTheBackendDoesNotHold_AnswersItsErrorStatusAndImportsNothing()
		{
			// Event 99 has no backend data. Only the event-list lookup is recorded, and its error
			// message returns in the response.
			JObject response = Post(TFEA + ",\"EventID\":99,\"FolderID\":3");

			Assert.Equal((int)WcfStatus.Error, (int)response["WcfStatus"]);
			Assert.Contains("No data for TxnFrameworkEventArgs FrameworkImport GetFrameworkEventList", Messages(response));
			Assert.Single(Received());
		}

		[Fact]
		public void AsyncFrameworkImport_ReprocessesFlushesAndHandsThePhasesToTheBackend()
		{
			JObject response = Post(TFEA + ",\"EventID\":11,\"FolderID\":5,\"IsAsyncEvent\":true,\"AsyncEventName\":\"FrameworkImport\",\"RequestSequenceID\":1");

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			List<SdkEventArgs> received = Received();
			// Four events are recorded: the event-list lookup, the reprocessing request, a queue
			// flush, and a completion from the WcfClient interface carrying the phases for the
			// backend to run.
			Assert.Equal(4, received.Count);
			// TransactionReprocessing is on in the event's search, so the Processed K9 is sent back first
			// and left out of the new import batch.
			TxnFrameworkEventArgs reprocess = (TxnFrameworkEventArgs)received[1];
			Assert.Equal(TxnFrameworkEvent.GetProcessingTransactionsByFolder, reprocess.TxnFrameworkEvent);
			Assert.Equal(new[] { "K9" }, reprocess.TxnID);
			Assert.Equal(TxnEvent.FlushQueuePair, ((TxnEventArgs)received[2]).TxnEvt);
			TxnFrameworkEventArgs completion = (TxnFrameworkEventArgs)received[3];
			Assert.Equal(SdkInterfaces.WcfClient, completion.SdkInterface);
			// Each phase reads phase:batch:TxnID:keys. The flush names K8 as both id and data, the
			// processing pass carries neither, and post-processing holds both keys in its data.
			// Afterwards both keys are Processed, with no queue entry or lock left.
			Assert.Equal(new[] { "FlushCacheBeforeProcessing:0:K8:K8", "ProcessingPass:1::", "PostProcessing:2:K8,K9:" },
				completion.AsyncFrameworkImportEvents.Select(p => string.Format("{0}:{1}:{2}:{3}", p.ImportPhase, p.BatchSequenceID, string.Join(",", p.TxnID), string.Join(",", KeysIn(p)))));
			Assert.All(completion.AsyncFrameworkImportEvents, p => Assert.Equal(SdkInterfaces.Ndt, p.SdkInterface));
			Assert.Equal(new[] { "Processed", "Processed" }, new[] { "K8", "K9" }.Select(StatusOf));
			Assert.Empty(Backend().Elements("Queued"));
			Assert.Empty(Backend().Elements("Lock"));
		}

		[Fact]
		public void AsyncFrameworkImport_WithNothingToImport_HandsOnlyTheFlushToTheBackend()
		{
			JObject response = Post(TFEA + ",\"EventID\":13,\"FolderID\":9,\"IsAsyncEvent\":true,\"AsyncEventName\":\"FrameworkImport\"");

			Assert.Equal((int)WcfStatus.OK, (int)response["WcfStatus"]);
			// Folder 9 has nothing to import, so the completion's phase list holds only the flush,
			// with no data.
			TxnFrameworkEventArgs flush = Assert.Single(((TxnFrameworkEventArgs)Received().Last()).AsyncFrameworkImportEvents);
			Assert.Equal(FrameworkImportPhase.FlushCacheBeforeProcessing, flush.ImportPhase);
			Assert.Empty(flush.TxnData);
		}

		[Fact]
		public void AsyncFrameworkImport_ThatFailsBeforeItsCompletion_ReleasesTheLock()
		{
			// The browser's own events (no EventID): nothing has loaded the company, so the flush
			// can't load its plug-in.
			WebException error = Assert.Throws<WebException>(() => Post(TFEA + ",\"IsAsyncEvent\":true,\"AsyncEventName\":\"FrameworkImport\"," +
				"\"AsyncFrameworkImportEvents\":[{\"SdkInterface\":1400,\"ImportPhase\":4,\"BspCompanyID\":1,\"TxnID\":[\"K8\"],\"TxnType\":[\"SALES ORDER\"],\"TxnName\":[\"8\"]}]"));

			// The helper answers with an HTTP error, which reaches the test as a WebException with
			// ProtocolError status.
			Assert.Equal(WebExceptionStatus.ProtocolError, error.Status);
			List<SdkEventArgs> received = Received();
			Assert.Equal(TxnEvent.FlushQueuePair, ((TxnEventArgs)received[0]).TxnEvt);
			TxnEventArgs unlock = (TxnEventArgs)received.Last();
			// Only two events are recorded: the flush, and an unlock from the service-management
			// interface that removes the async FrameworkImport lock. K8 stays Pending.
			Assert.Equal(2, received.Count);
			Assert.Equal(new object[] { SdkInterfaces.ServiceManagement, SdkInterfaces.FrameworkImport, true, true },
				new object[] { unlock.SdkInterface, unlock.EventToLock, unlock.RemoveLocks, unlock.LockedEventIsAsync });
			Assert.Empty(Backend().Elements("Lock"));
			Assert.Equal("Pending", StatusOf("K8"));
		}
	}
}
