/*
 * Drives TcFrameworkInterface end to end through handlers that stand in for the caller.
 * Interface() wires them: they return the header and a configuration that points the plug-in at
 * this test's folder, record logged activity and saved transactions, take the trading partner from
 * the request's AccountingID, and let only map index 0 through. The handlers read the fields each
 * time an event fires, so a test can change _header or _configuration before it connects. The
 * tests cover connecting, lookups, transaction lists, importing by key or from data the caller
 * holds, exporting, and the cloud log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Examples.FormatMapper;
using Obdalia.Int.Platform.FormatMapper;
using Obdalia.Int.Pub.Integration;
using Xunit;

namespace Obdalia.Tests.FormatMapper
{
    /// <summary>
    /// TcFrameworkInterface against the accounting-plug-in stand-in, whose accounting system is a
    /// fresh copy of tests/data/FormatMapper/accounting.
    /// </summary>
    public class FrameworkInterfaceTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, and Dispose deletes it after the test.
        /// </summary>
        private readonly string _folder = MapData.AccountingFolder();
        /// <summary>
        /// Shared with the interface; the save handler reads values 2 and 101 from it at save time,
        /// so each entry in _saved shows what the mapping put there.
        /// </summary>
        private readonly SimpleTokenMapper _mapper = MapData.Mapper();
        /// <summary>
        /// The request text of every OnLogActivity event, searched by the unknown-partner test.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// One "key:value2:value101" entry per saved transaction, in the order they are saved.
        /// </summary>
        private readonly List<string> _saved = new List<string>();
        private string _header = MapData.Header;
        /// <summary>
        /// Extra Parameter elements placed after DataFolder in the configuration answer; when it is
        /// empty, only the folder is sent.
        /// </summary>
        private string _configuration = "";

        public void Dispose()
        {
            // Some tests delete the folder themselves, so the delete is guarded.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private TcFrameworkInterface Interface()
        {
            TcFrameworkInterface framework = new TcFrameworkInterface(Enumerations.CallerContext.Inbound);
            framework.TokenMapper = _mapper;
            framework.OnRequestFormat += (sender, e) => e.Response = _header;
            framework.OnRequestConfiguration += (sender, e) => e.Response = "<Parameters><Parameter Type=\"Configuration\" Name=\"DataFolder\">" + _folder + "</Parameter>" + _configuration + "</Parameters>";
            framework.OnLogActivity += (sender, e) => _log.Add(e.Request);
            // The partner is the text of the request's AccountingID element; an empty answer makes
            // the partner unknown, as a later test shows.
            framework.OnRequestTradingPartner += (sender, e) => e.Response = XElement.Parse(e.Request).Element("AccountingID").Value;
            // Only the request that names map index 0 is mapped; every other map is skipped.
            framework.OnRequestMap += (sender, e) => e.Skip = !e.Request.Contains("<MapIndex>0</MapIndex>");
            framework.OnSaveTransaction += (sender, e) =>
            {
                // For example, saving SO-1 records "SO-1:ACME:WIDGET".
                _saved.Add(XElement.Parse(e.Request).Element("TransactionKey").Value + ":" + _mapper.GetValue(2) + ":" + _mapper.GetValue(101));
                e.Success = true;
            };
            return framework;
        }

        private static XmlElement Keys(params string[] keys)
        {
            // Keys("SO-2", "SO-1") gives one TransactionKey parameter with a Value element per
            // key, in the order given.
            return MapData.Xml("<Parameters><Parameter Type=\"Transactions\" Name=\"TransactionKey\">" + string.Concat(keys.Select(k => "<Value>" + k + "</Value>")) + "</Parameter></Parameters>");
        }

        [Fact]
        public void ConnectAndDisconnect_OpenAndCloseThePlugin()
        {
            TcFrameworkInterface framework = Interface();

            XmlNode response = framework.Connect();
            // Read before Disconnect, because after it the flag is false.
            bool connected = framework.Connected;
            framework.Disconnect();

            Assert.True(connected);
            Assert.False(framework.Connected);
            Assert.Equal("Connected to " + _folder, response.SelectSingleNode("ResponseStatus/Status/@StatusMessage").Value);
        }

        [Fact]
        public void TestConnection_ReportsSuccessAndLeavesNoConnection()
        {
            TcFrameworkInterface framework = Interface();

            XmlNode status = framework.TestConnection().SelectSingleNode("ResponseStatus/Status");

            Assert.Equal("Success", status.Attributes["StatusSeverity"].Value);
            Assert.Equal("Connection successful", status.Attributes["StatusMessage"].Value);
            Assert.False(framework.Connected);
        }

        [Fact]
        public void TestConnection_MissingAccountingFolder_ReportsThePluginsError()
        {
            // With the folder gone, the status carries the plug-in's own error text.
            Directory.Delete(_folder, true);

            XmlNode status = Interface().TestConnection().SelectSingleNode("ResponseStatus/Status");

            Assert.Equal("Error", status.Attributes["StatusSeverity"].Value);
            Assert.Equal("Accounting folder not found: " + _folder, status.Attributes["StatusMessage"].Value);
        }

        [Fact]
        public void Connect_HeaderNamingAMissingPlugin_ThrowsFormatMapperException()
        {
            // Only the assembly name changes, so the message still names the header's class.
            _header = _header.Replace("<AssemblyName>FolderAccounting</AssemblyName>", "<AssemblyName>NoSuchPlugin</AssemblyName>");

            FormatMapperException e = Assert.Throws<FormatMapperException>(() => Interface().Connect());

            Assert.StartsWith("InitializePlugInDll: AssemblyName=NoSuchPlugin, ClassName=FolderAccountingPlugin, Message=", e.Message);
        }

        [Fact]
        public void GetItems_ListsTheAccountingSystemsItems()
        {
            XmlNode items = Interface().GetItems(MapData.Xml("<Parameters/>"));

            Assert.Equal(new[] { "WIDGET", "GADGET" }, items.SelectNodes("Items/UserItemID").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void GetAddresses_ListsTheCustomersAddresses()
        {
            XmlNode addresses = Interface().GetAddresses(MapData.Xml("<Parameters/>"));

            Assert.Equal(new[] { "Springfield", "Shelbyville" }, addresses.SelectNodes("Addresses/City").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void GetPartnerNames_ListsTheCustomers()
        {
            XmlNode partners = Interface().GetPartnerNames(MapData.Xml("<Parameters/>"));

            Assert.Equal(new[] { "Acme Corp", "Globex Inc" }, partners.SelectNodes("Partners/Name").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void GetTransactionList_TagsTransactionsWithoutAnIdAsUnprocessed()
        {
            TcFrameworkInterface framework = Interface();
            // Each partner is its own id, so no partner is filtered out, and with no
            // transaction-id handler neither transaction has an id.
            framework.OnRequestPartnerId += (sender, e) => e.Response = e.Request;

            XmlNode list = framework.GetTransactionList(MapData.Xml("<Parameters/>"));

            Assert.Equal(new[] { "SO-1:Unprocessed", "SO-2:Unprocessed" }, list.SelectNodes("ResponseData/Transactions/Transactions").Cast<XmlNode>().Select(n => n["TransactionKey"].InnerText + ":" + n["TransactionStatus"].InnerText));
        }

        [Fact]
        public void GetTransactionList_ProcessedFilterAndPartnerList_KeepOnlyMatchingTransactions()
        {
            TcFrameworkInterface framework = Interface();
            List<string> keyBatches = new List<string>();
            // ACME maps to 7 and every other partner to 9; only 9 is in the "9|8" list below.
            framework.OnRequestPartnerId += (sender, e) => e.Response = e.Request == "ACME" ? "7" : "9";
            framework.OnRequestTransactionId += (sender, e) =>
            {
                keyBatches.Add(e.Request);
                // Only SO-2 gets an id, so under the Processed filter it alone can be kept.
                e.Response = e.Request == "SO-2" ? "1002" : "";
            };

            // SO-1 belongs to ACME (7, not in the list) and SO-2 to GLOBEX (9, in the list), so
            // SO-2 with id 1002 is the one Processed transaction left.
            XmlNode list = framework.GetTransactionList(MapData.Xml("<Parameters><Parameter Type=\"Transactions\" Name=\"TxnStatus\">Processed</Parameter><Parameter Name=\"TradingPartners\">9|8</Parameter></Parameters>"));

            Assert.Equal("SO-2:Processed", string.Join(",", list.SelectNodes("ResponseData/Transactions/Transactions").Cast<XmlNode>().Select(n => n["TransactionKey"].InnerText + ":" + n["TransactionStatus"].InnerText)));
            // The first id request holds SO-2 alone, wrapped as a framework response.
            Assert.Equal("<TcBspFrameworkResponse><ResponseData><TransactionKey>SO-2</TransactionKey></ResponseData></TcBspFrameworkResponse>", keyBatches[0]);
        }

        [Fact]
        public void GetTransactions_OneRequestPerKey_JoinsTheResponses()
        {
            // Without BatchProcessing the keys are asked for one at a time, so the joined answer
            // keeps SO-2 before SO-1 and holds one ResponseStatus per key.
            XmlNode response = Interface().GetTransactions(Keys("SO-2", "SO-1"));

            Assert.Equal(new[] { "SO-2", "SO-1" }, response.SelectNodes("ResponseData/Transaction/@TransactionKey").Cast<XmlNode>().Select(n => n.Value));
            Assert.Equal(2, response.SelectNodes("ResponseStatus").Count);
        }

        [Fact]
        public void GetTransactions_BatchPlugin_SendsAllKeysAtOnce()
        {
            // With BatchProcessing every key goes in one request; the plug-in answers SO-1 first,
            // with a single status that counts both.
            _configuration = "<Parameter Type=\"Configuration\" Name=\"BatchProcessing\">True</Parameter>";

            XmlNode response = Interface().GetTransactions(Keys("SO-2", "SO-1"));

            Assert.Equal(new[] { "SO-1", "SO-2" }, response.SelectNodes("ResponseData/Transaction/@TransactionKey").Cast<XmlNode>().Select(n => n.Value));
            Assert.Equal("2 transactions found", response.SelectSingleNode("ResponseStatus/Status/@StatusMessage").Value);
        }

        [Fact]
        public void ImportTransactions_MapsAndSavesEachTransaction()
        {
            // Batch first: both transactions are mapped and saved, and the status without a
            // CustomerName holds the count 2.
            _configuration = "<Parameter Type=\"Configuration\" Name=\"BatchProcessing\">True</Parameter>";

            XmlNode status = Interface().ImportTransactions(Keys("SO-1", "SO-2"));

            Assert.Equal(new[] { "SO-1:ACME:WIDGET", "SO-2:GLOBEX:GADGET" }, _saved);
            Assert.Equal("2", status.SelectSingleNode("ResponseStatus/Status[not(@CustomerName)]/@StatusCode").Value);

            // One request per key: the parsed responses are joined, each key's status kept.
            _configuration = "";
            _saved.Clear();
            // SO-9 is not in the accounting data, so only SO-2 and SO-1 are saved, in key order,
            // each with a status naming its customer.
            status = Interface().ImportTransactions(Keys("SO-2", "SO-1", "SO-9"));
            Assert.Equal(new[] { "SO-2:GLOBEX:GADGET", "SO-1:ACME:WIDGET" }, _saved);
            Assert.Equal(new[] { "GLOBEX", "ACME" }, status.SelectNodes("ResponseStatus/Status/@CustomerName").Cast<XmlNode>().Select(n => n.Value));
        }

        [Fact]
        public void ImportTransactions_UnknownPartner_LogsTheErrorAndCountsAFailure()
        {
            TcFrameworkInterface framework = Interface();
            // Added after Interface's own handler, so it runs last and its empty answer wins,
            // which leaves ACME without a partner.
            framework.OnRequestTradingPartner += (sender, e) => e.Response = "";

            XmlNode status = framework.ImportTransactions(Keys("SO-1"));

            Assert.Empty(_saved);
            Assert.Contains(_log, l => l.Contains("StatusMessage=\"Trading Partner is not defined.  Accounting ID: ACME\"") && l.Contains("TransactionKey=\"SO-1\""));
            Assert.Equal("Transactions failed to import.", status.SelectSingleNode("ResponseStatus/Status/@StatusMessage").Value);
        }

        [Fact]
        public void ImportTransactionData_ParsesDataTheCallerHolds()
        {
            // The folder is removed so the transaction can only come from the request; the stored
            // file's last transaction, SO-2, is wrapped as the response.
            Directory.Delete(_folder, true);
            XmlDocument stored = new XmlDocument();
            stored.Load(MapData.Test("accounting/transactions.xml"));

            Interface().ImportTransactionData(MapData.Xml("<TcBspFrameworkResponse><ResponseData>" + stored.DocumentElement.LastChild.OuterXml + "</ResponseData></TcBspFrameworkResponse>"));

            Assert.Equal(new[] { "SO-2:GLOBEX:GADGET" }, _saved);
        }

        /// <summary>The token mapper's transaction through the stand-in header's XML export map.</summary>
        private static string ExportData(SimpleTokenMapper mapper)
        {
            // Wraps the export's MainData in a SALES ORDER Transaction element, the form the
            // ExportData parameter carries below.
            ExportFormats export = new ExportFormats();
            export.AddFormat(MapData.Header);
            export.SetTransaction(mapper, 0, "xml", 0);
            export.WriteFile("|");
            return "<Transaction TransactionType=\"SALES ORDER\">" + export.MainData + "</Transaction>";
        }

        [Fact]
        public void ExportTransactions_StoresEachDocumentAndCarriesTheNumberingOn()
        {
            // The numbering starts at 50, so the two documents get ids 50 and 51, under keys EXP-3
            // and EXP-4.
            _configuration = "<Parameter Type=\"Configuration\" Name=\"NextDocumentNumber\">50</Parameter>";
            _mapper.SetValue(1, "PO-9");
            _mapper.SetValue(2, "ACME");
            // Value 101 is set inside loop 100, and the save handler reads it back when the stored
            // document is imported.
            _mapper.AddLoop(100);
            _mapper.SetValue(101, "WIDGET");
            // The same document is sent twice in one request, so it is stored twice with
            // consecutive numbers.
            string document = ExportData(_mapper);
            TcFrameworkInterface framework = Interface();

            XmlNode response = framework.ExportTransactions(MapData.Xml("<Parameters><Parameter Type=\"Transactions\" Name=\"ExportData\">" + document + document + "</Parameter></Parameters>"));

            Assert.Equal(new[] { "EXP-3:50", "EXP-4:51" }, response.SelectNodes("ResponseStatus/Status").Cast<XmlNode>().Select(n => n.Attributes["TransactionKey"].Value + ":" + n.Attributes["TransactionID"].Value));
            _saved.Clear();
            // Importing EXP-4 back shows the export kept its partner and item.
            framework.ImportTransactions(Keys("EXP-4"));
            Assert.Equal(new[] { "EXP-4:ACME:WIDGET" }, _saved);
        }

        [Fact]
        public void ReadCloudLogFile_ReturnsThePluginsLogOnce()
        {
            TcFrameworkInterface framework = Interface();
            // Turned on before Connect so the connect line and the items read both land in the
            // log.
            framework.IntegrationCloudLogging = true;
            framework.Connect();
            framework.GetItems(MapData.Xml("<Parameters/>"));

            string log = framework.ReadCloudLogFile();

            // Carriage returns are dropped so line endings don't matter, and the second read is
            // empty because the log is handed over once.
            Assert.Equal("Connected to " + _folder + "\nitems.xml: 2 entries\n", log.Replace("\r", ""));
            Assert.Equal("", framework.ReadCloudLogFile());
        }
    }
}
