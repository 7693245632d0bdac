/*
 * Exercises the import side of the format mapper. An ImportFormats built from a map file reads a
 * data file. Each transaction it finds is resolved to a trading partner and format, then mapped
 * into a SimpleTokenMapper whose tokens the tests read back. ParseFrameworkData takes an XML
 * framework response instead of a file, and relies on the OnRequestMap and OnSaveTransaction
 * handlers to choose the map and record each save. The helpers share the token layout of
 * tokens.xml: token 1 is the order number, loop 100 holds the lines, and tokens 101 and 102 are
 * read from a line of that loop.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Examples.FormatMapper;
using Obdalia.Int.Platform.FormatMapper;
using Xunit;

namespace Obdalia.Tests.FormatMapper
{
    public class ImportTests
    {
        /// <summary>
        /// An import through the map file (the stand-in's header when null) whose trading partner
        /// is the transaction's account id.
        /// </summary>
        private static ImportFormats Import(string map)
        {
            // The trading-partner handler parses the request XML and answers with its AccountingID
            // text, so the partner is the account id the data carries.
            // GetFormatInfo_NoTradingPartnerForTheAccount_Throws shows GetFormatInfo failing when
            // no handler is attached.
            ImportFormats import = new ImportFormats();
            import.OnRequestTradingPartner += (sender, e) => e.Response = XElement.Parse(e.Request).Element("AccountingID").Value;
            import.AddFormat(map == null ? MapData.Header : MapData.Text(map));
            return import;
        }

        /// <summary>
        /// Reads the file and maps each transaction: "order/partner/lines/first item" per
        /// transaction.
        /// </summary>
        private static List<string> ImportAll(ImportFormats import, string file)
        {
            // One mapper serves every transaction of the file. The expected results show each
            // GetTransaction leaving only its own transaction's values behind.
            SimpleTokenMapper mapper = MapData.Mapper();
            List<string> orders = new List<string>();
            // ReadFile returns how many transactions it found. Each index is then passed first to
            // GetFormatInfo and then to GetTransaction, which needs the partner and format that
            // GetFormatInfo filled in.
            int count = import.ReadFile(file);
            for (int i = 0; i < count; i++)
            {
                // Both are filled by reference by GetFormatInfo for transaction i.
                string partner = "", format = "";
                import.GetFormatInfo(i, ref partner, ref format);
                import.GetTransaction(i, mapper, partner, "", format, "");
                // Loop 100 is pointed at its first entry before tokens 101 and 102 are read, so
                // they come from the first line. For the first order this gives a loop count of 2
                // with WIDGET and 5.
                mapper.SetLoopIndex(100, 0);
                orders.Add(string.Join("/", mapper.GetValue(1), partner, mapper.GetLoopCount(100), mapper.GetValue(101), mapper.GetValue(102)));
            }
            return orders;
        }

        [Fact]
        public void ReadFile_SeparatedFile_MapsEachOrderIntoTheTokenMapper()
        {
            List<string> orders = ImportAll(Import(MapData.Example("import-map.xml")), MapData.Example("orders.csv"));

            Assert.Equal(new[] { "PO-1001/ACME/2/WIDGET/5", "PO-1002/GLOBEX/1/WIDGET/1" }, orders);

            // A format identified by a string in row 1 is found by it, not by one only row 0 holds.
            string map = System.IO.Path.GetTempFileName();
            // Rewrites the example map so the identifier row moves from -1 to 1 and the empty
            // identifier string becomes PO-1001, a value that row 1 of orders.csv holds.
            System.IO.File.WriteAllText(map, MapData.Text(MapData.Example("import-map.xml")).Replace("<FormatIdentifierRow>-1", "<FormatIdentifierRow>1").Replace("<FormatIdentifierStr>", "<FormatIdentifierStr>PO-1001"));
            // Identifying the format by row 1 must give exactly the orders the unmodified map
            // gave.
            Assert.Equal(orders, ImportAll(Import(map), MapData.Example("orders.csv")));
            // With OrderDate as the identifier, row 1 no longer matches, so ReadFile finds no
            // format and throws.
            System.IO.File.WriteAllText(map, System.IO.File.ReadAllText(map).Replace(">PO-1001<", ">OrderDate<"));
            Assert.Throws<FormatMapperException>(() => Import(map).ReadFile(MapData.Example("orders.csv")));
        }

        /// <summary>
        /// Fixed-width, XML and JSON inputs each go through their own map and must give the same
        /// partners, line counts and first lines as the CSV. Only the order numbers differ, passed
        /// in as first and second.
        /// </summary>
        [Theory]
        [InlineData("fixed-import-map.xml", "orders.txt", "PO-1001", "PO-1002")]
        [InlineData("xml-import-map.xml", "orders.xml", "PO-1", "PO-2")]
        [InlineData("json-import-map.xml", "orders.json", "PO-1", "PO-2")]
        public void ReadFile_OtherFileKinds_MapEachOrderAndItsLines(string map, string file, string first, string second)
        {
            List<string> orders = ImportAll(Import(MapData.Test(map)), MapData.Test(file));

            Assert.Equal(new[] { first + "/ACME/2/WIDGET/5", second + "/GLOBEX/1/WIDGET/1" }, orders);
        }

        [Fact]
        public void ReadFile_XmlColumnWithXPathQuery_TakesTheQueryResult()
        {
            string map = System.IO.Path.GetTempFileName();
            // The XPathQuery attribute replaces the OrderDate column's value with the query
            // result. For the second order (index 1), concat(OrderNumber, '@', Customer) gives
            // PO-2@GLOBEX, read back from token 3.
            System.IO.File.WriteAllText(map, MapData.Text(MapData.Test("xml-import-map.xml")).Replace("Title=\"OrderDate\"", "Title=\"OrderDate\" XPathQuery=\"concat(OrderNumber, '@', Customer)\""));
            SimpleTokenMapper mapper = MapData.Mapper();
            ImportFormats import = Import(map);
            string partner = "", format = "";

            import.ReadFile(MapData.Test("orders.xml"));
            import.GetFormatInfo(1, ref partner, ref format);
            import.GetTransaction(1, mapper, partner, "", format, "");

            Assert.Equal("PO-2@GLOBEX", mapper.GetValue(3));
        }

        [Fact]
        public void ReadFile_XmlColumnWithBadXPathQuery_NamesTheColumnInTheError()
        {
            string map = System.IO.Path.GetTempFileName();
            // The query is cut off after concat(, so evaluating it fails. The thrown type is the
            // XPath subtype, and its message names format, row, column and query before the
            // underlying error text, which is why only the prefix is compared.
            System.IO.File.WriteAllText(map, MapData.Text(MapData.Test("xml-import-map.xml")).Replace("Title=\"OrderDate\"", "Title=\"OrderDate\" XPathQuery=\"concat(\""));

            FormatMapperException e = Assert.Throws<FormatMapperXPathException>(() => Import(map).ReadFile(MapData.Test("orders.xml")));

            Assert.StartsWith("XPath error in format Orders, row Order, column OrderDate, query concat(:", e.Message);
        }

        [Fact]
        public void ReadFile_EmptyFile_Throws()
        {
            // GetTempFileName creates an empty file, which ReadFile rejects as zero bytes.
            string empty = System.IO.Path.GetTempFileName();

            FormatMapperException e = Assert.Throws<FormatMapperException>(() => Import(MapData.Example("import-map.xml")).ReadFile(empty));

            Assert.Contains("Zero-byte file", e.Message);
        }

        [Fact]
        public void ReadFile_FileOfAnotherKind_FindsNoImportFormat()
        {
            // The XML map cannot match the CSV file, so ReadFile reports that no import format
            // fits.
            FormatMapperException e = Assert.Throws<FormatMapperException>(() => Import(MapData.Test("xml-import-map.xml")).ReadFile(MapData.Example("orders.csv")));

            Assert.Equal("Import format not found for file", e.Message);
        }

        [Fact]
        public void GetFormatInfo_NoTradingPartnerForTheAccount_Throws()
        {
            // No OnRequestTradingPartner handler is attached here. ReadFile still succeeds, but
            // GetFormatInfo fails for the first transaction and names its account id ACME.
            ImportFormats import = new ImportFormats();
            import.AddFormat(MapData.Text(MapData.Example("import-map.xml")));
            import.ReadFile(MapData.Example("orders.csv"));
            string partner = "", format = "";

            FormatMapperException e = Assert.Throws<FormatMapperException>(() => import.GetFormatInfo(0, ref partner, ref format));

            Assert.Equal("Trading Partner is not defined.  Accounting ID: ACME", e.Message);
        }

        /// <summary>An import of the stand-in's data that saves every transaction it maps.</summary>
        private static ImportFormats FrameworkImport(SimpleTokenMapper mapper, List<string> saved)
        {
            // Built on the header map. OnRequestMap skips every map whose request lacks MapIndex
            // 0, so only that map runs for each transaction.
            ImportFormats import = Import(null);
            import.TokenMapper = mapper;
            import.OnRequestMap += (sender, e) => e.Skip = !e.Request.Contains("<MapIndex>0</MapIndex>");
            import.OnSaveTransaction += (sender, e) =>
            {
                // Records key, token 1 and loop 100's count as key:order:lines, and reports the
                // save as successful.
                saved.Add(XElement.Parse(e.Request).Element("TransactionKey").Value + ":" + mapper.GetValue(1) + ":" + mapper.GetLoopCount(100));
                e.Success = true;
            };
            return import;
        }

        [Fact]
        public void ParseFrameworkData_PluginResponse_SavesEachTransaction()
        {
            SimpleTokenMapper mapper = MapData.Mapper();
            List<string> saved = new List<string>();
            ImportFormats import = FrameworkImport(mapper, saved);

            // The response holds SO-1 and SO-2, each saved with one line. The status without a
            // CustomerName attribute is expected to carry code 2.
            XmlNode status = import.ParseFrameworkData(PluginResponse());

            Assert.Equal(new[] { "SO-1:SO-1:1", "SO-2:SO-2:1" }, saved);
            Assert.Equal("2", status.SelectSingleNode("ResponseStatus/Status[not(@CustomerName)]/@StatusCode").Value);

            // A map request that fails for a transaction leaves that transaction unsaved.
            saved.Clear();
            import.OnRequestMap += (sender, e) => e.Success = false;
            // Multicast handlers run in subscription order, so the added handler runs after the
            // skip handler and marks every map request as failed. Nothing is saved, and the only
            // status without a CustomerName becomes the failure message with code 2.
            status = import.ParseFrameworkData(PluginResponse());
            Assert.Empty(saved);
            Assert.Equal("Transactions failed to import.:2", string.Join(",", status.SelectNodes("ResponseStatus/Status[not(@CustomerName)]").Cast<XmlElement>().Select(s => s.GetAttribute("StatusMessage") + ":" + s.GetAttribute("StatusCode"))));
        }

        /// <summary>The stand-in plug-in's transactions as a framework response.</summary>
        private static XmlElement PluginResponse() =>
            MapData.Xml("<TcBspFrameworkResponse><ResponseData>" + string.Join("", XDocument.Load(MapData.Test("accounting/transactions.xml")).Root.Elements()) + "</ResponseData></TcBspFrameworkResponse>");

        [Fact]
        public void ParseFrameworkData_NoMapHandler_Throws()
        {
            ImportFormats import = Import(null);
            import.TokenMapper = MapData.Mapper();
            // A single transaction reaches the parser with a token mapper set but no OnRequestMap
            // handler attached, and that alone makes it throw.
            XmlElement response = MapData.Xml("<TcBspFrameworkResponse><ResponseData><Transaction TransactionKey=\"K\" TransactionID=\"\"><Order><Customer>ACME</Customer></Order></Transaction></ResponseData></TcBspFrameworkResponse>");

            FormatMapperException e = Assert.Throws<FormatMapperException>(() => import.ParseFrameworkData(response));

            Assert.Contains("OnRequestMap() has not been defined", e.Message);
        }

        [Fact]
        public void ParseFrameworkData_UnknownMode_Throws()
        {
            // The response has a Csv mode and no data, and the mode alone is rejected.
            FormatMapperException e = Assert.Throws<FormatMapperException>(() => Import(null).ParseFrameworkData(MapData.Xml("<TcBspFrameworkResponse Mode=\"Csv\"/>")));

            Assert.Contains("Invalid response mode", e.Message);
        }
    }
}
