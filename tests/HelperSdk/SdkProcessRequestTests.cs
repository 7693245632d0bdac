/*
 * Checks that Sdk.ProcessRequest sends a transaction-list event to the backend at the static
 * Sdk.ServicePath and turns the reply into a Response. It then checks that the same call, made
 * after the backend is closed, gives an Error status instead of throwing. The backend host is
 * opened on a free local port, and its settings name data files and a temp file where it writes
 * what it received. The test sets the path, makes the call and closes the host in finally, and
 * only then checks the results.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using LanleTix;
using Obdalia.Int.Pub.Common.DataObjects.dsoTransactionList;
using Obdalia.Int.Pub.Common.Events;
using Obdalia.Int.Pub.Common.Wcf;
using Obdalia.Tests.HelperExport;
using Obdalia.Tests.HelperWcf;
using Xunit;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;

namespace Obdalia.Tests.HelperSdk
{
    /// <summary>
    /// Sdk.ServicePath is one static for the process, so these tests run alone.
    /// </summary>
    [CollectionDefinition("Sdk.ServicePath", DisableParallelization = true)]
    public class ServicePathCollection
    {
    }

    [Collection("Sdk.ServicePath")]
    public class SdkProcessRequestTests
    {
        [Fact]
        public void ProcessRequestSendsTheEventToTheBackendAtTheServicePath()
        {
            // FreePort lets the system pick a port and then releases it, so the port is only known
            // to be free at the moment it is probed.
            string address = string.Format("{0}:{1}/TcWcfService", HelperWcfFixture.LocalUrl, HelperWcfFixture.FreePort());
            string received = Path.GetTempFileName();
            // the stand-in's own data files, copied beside the tests
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "Companies", "data/companies.xml" }, { "IntegrationFormats", "data/integrationformats.xml" }, { "Received", received }
            };
            ServiceHost host = HelperExportTests.OpenBackend(address, settings);

            TxnEventArgs formats = new TxnEventArgs { TxnEvt = TxnEvent.GetIntegrationFormats, SdkInterface = SdkInterfaces.TransactionList, RequestUser = "me" };
            Response response;
            try
            {
                // Setting the path inside try means the host is still closed if the call throws.
                // The path stays set afterwards, so the second call below goes to the same
                // address, which is closed by then.
                Sdk.ServicePath = address;
                response = new Sdk().ProcessRequest(formats);
            }
            finally
            {
                host.Close();
            }

            Assert.Equal(WcfStatus.OK, response.WcfStatus);
            // The backend's first status message names the event type, interface and event it
            // received.
            Assert.Equal("TxnEventArgs TransactionList GetIntegrationFormats", response.ResponseStatus[0].MessageData);
            Assert.Equal("Sample Company", ((dsoTransactionList)response.UserControl1.ControlData).BspCompanys[0].CompanyName);
            // The backend writes the request as JSON into the Received file, so the request's user
            // name can be found in that text.
            Assert.Contains("\"RequestUser\":\"me\"", File.ReadAllText(received));

            // With the backend gone the call ends in the Error status, not in an exception.
            Response unanswered = new Sdk().ProcessRequest(formats);
            Assert.Equal(WcfStatus.Error, unanswered.WcfStatus);
            Assert.Equal(MessageType.Error, unanswered.ResponseStatus[0].MessageType);
            File.Delete(received);
        }
    }
}
