/*
 * Imports the example orders CSV into token mappers through the import map, then feeds those
 * mappers to an ExportFormats built from an export map. The tests check what WriteFile produces:
 * the rows written to disk, expressions in the map evaluated for each row, the XML declaration for
 * .xml names, the split into main and detail data for names starting with '|', and the reset that
 * an empty name causes. Orders runs the whole import again on each call, so every Export gets
 * mappers of its own.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obdalia.Examples.FormatMapper;
using Obdalia.Int.Platform.FormatMapper;
using Xunit;

namespace Obdalia.Tests.FormatMapper
{
    public class ExportTests
    {
        /// <summary>Both orders of the example's data file, each mapped into its own token mapper.</summary>
        private static SimpleTokenMapper[] Orders()
        {
            ImportFormats import = new ImportFormats();
            import.OnRequestTradingPartner += (sender, e) => e.Response = XElement.Parse(e.Request).Element("AccountingID").Value;
            import.AddFormat(MapData.Text(MapData.Example("import-map.xml")));
            // ReadFile returns the number of transactions read, which sizes the array, so indexes
            // 0 to count-1 are valid for GetFormatInfo and GetTransaction.
            SimpleTokenMapper[] orders = new SimpleTokenMapper[import.ReadFile(MapData.Example("orders.csv"))];
            for (int i = 0; i < orders.Length; i++)
            {
                // GetFormatInfo fills both through ref, and they are passed on to GetTransaction
                // for the same index.
                string partner = "", format = "";
                import.GetFormatInfo(i, ref partner, ref format);
                // A new mapper for each transaction keeps each order's tokens in a mapper of its
                // own.
                orders[i] = MapData.Mapper();
                import.GetTransaction(i, orders[i], partner, "", format, "");
            }
            return orders;
        }

        private static ExportFormats Export(string map)
        {
            ExportFormats export = new ExportFormats();
            export.AddFormat(MapData.Text(map));
            SimpleTokenMapper[] orders = Orders();
            for (int i = 0; i < orders.Length; i++)
            {
                // Each mapper is added in import order, with its loop index as the last argument.
                export.SetTransaction(orders[i], 0, "txt", i);
            }
            return export;
        }

        [Fact]
        public void WriteFile_WritesTheTransactionsThroughTheExportMap()
        {
            // GetTempFileName creates an empty file, and WriteFile writes into it and returns the
            // name it wrote to.
            string file = Path.GetTempFileName();

            string written = Export(MapData.Example("export-map.xml")).WriteFile(file);

            Assert.Equal(file, written);
            // The header row comes from the map, and PO-1001 yields two rows, one for each item.
            Assert.Equal(new[] { "Order|Customer|Item|Amount", "PO-1001|ACME|WIDGET|12.5", "PO-1001|ACME|GADGET|20", "PO-1002|GLOBEX|WIDGET|2.5" }, System.IO.File.ReadAllLines(file));

            // Chained divisions and subtractions work from left to right.
            string map = Path.GetTempFileName();
            // The first row's -3 and its product of 12.5 fit [T:102]=5 and [T:103]=2.5. Left to
            // right, 5/5=1, then 1/2=0.5, then 0.5-2.5=-2, then -2-1=-3.
            System.IO.File.WriteAllText(map, MapData.Text(MapData.Example("export-map.xml")).Replace("([T:102]*[T:103])", "([T:102]/[T:102]/2-[T:103]-1)"));
            Export(map).WriteFile(file);
            Assert.Equal(new[] { "-3", "-10.5", "-3" }, System.IO.File.ReadAllLines(file).Skip(1).Select(line => line.Split('|')[3]));

            // @INSTR_CS finds the customer in itself, not in its lower-case form.
            System.IO.File.WriteAllText(map, MapData.Text(MapData.Example("export-map.xml")).Replace("([T:102]*[T:103])", "(@INSTR_CS([T:2],@LOWER_CASE([T:2]))*10+@INSTR_CS([T:2],[T:2]))"));
            Export(map).WriteFile(file);
            // For ACME, a case-sensitive search for "acme" finds nothing, which gives 0*10. ACME
            // found in itself is at position 1, so the result is 1; a search that ignored case
            // would give 11.
            Assert.Equal(new[] { "1", "1", "1" }, System.IO.File.ReadAllLines(file).Skip(1).Select(line => line.Split('|')[3]));
        }

        [Fact]
        public void WriteFile_XmlName_DeclaresTheUtf8ItWritesBeforeTheRows()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
            // Built before the file export, so each WriteFile call runs on its own ExportFormats.
            ExportFormats inMemory = Export(MapData.Example("export-map.xml"));

            Export(MapData.Example("export-map.xml")).WriteFile(file);
            // The leading '|' keeps the output in MainData instead of writing a file, and the .xml
            // ending still adds the declaration.
            inMemory.WriteFile("|orders.xml");

            string header = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n";
            Assert.StartsWith(header + "Order|Customer", System.IO.File.ReadAllText(file));
            Assert.StartsWith(header + "Order|Customer", inMemory.MainData);
        }

        [Fact]
        public void WriteFile_PipeName_SplitsHeaderAndDetailColumnsIntoMainAndDetailData()
        {
            ExportFormats export = Export(MapData.Test("split-export-map.xml"));

            export.WriteFile("|orders.txt");

            // The detail name is the main name with _detail inserted before its extension.
            Assert.Equal("|orders_detail.txt", export.SecondFileName);
            // Header columns go to MainData and item columns to DetailData, one CRLF-ended line
            // for each exported row, so PO-1001's header columns repeat once for each of its two
            // items.
            Assert.Equal("Order|Customer\r\nPO-1001|ACME\r\nPO-1001|ACME\r\nPO-1002|GLOBEX\r\n", export.MainData);
            Assert.Equal("Item|Amount\r\nWIDGET|12.5\r\nGADGET|20\r\nWIDGET|2.5\r\n", export.DetailData);
        }

        [Fact]
        public void WriteFile_EmptyName_WritesNothingAndStartsAFreshFile()
        {
            ExportFormats export = Export(MapData.Example("export-map.xml"));

            // An empty name returns an empty name, leaves MainData empty and drops the
            // transactions that Export set, so the next file starts from zero.
            Assert.Equal("", export.WriteFile(""));
            Assert.Equal("", export.MainData);
            Assert.Equal(0, export.NumTrans);
        }
    }
}
