/*
 * Tests SpjParser, which reads a binary SPJ map and builds an XML map with an EPP root and
 * Transaction nodes. Depending on its options it also raises events, checks tokens across
 * transactions, saves an .xepp file, and writes print-preview RDLC, dynamic-form XAML and a
 * dataset schema. The maps are built in memory by SpjWriter, either from SampleMap with parts
 * swapped in or byte by byte for bad input. Each test instance gets its own temp folder, created
 * in the constructor and removed with its contents in Dispose, because the parser writes its
 * output beside the map file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Obdalia.Pub.Map;
using Xunit;

namespace Obdalia.Tests.PubMap
{
    public class SpjParserTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder and no test sees
        /// another's output files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "spj" + Guid.NewGuid().ToString("N"));

        public SpjParserTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete removes the map and every file the parser wrote next to it.
            Directory.Delete(dir, true);
        }

        private string WriteMap(byte[] data)
        {
            File.WriteAllBytes(Path.Combine(dir, "a.spj"), data);
            // The parser derives the folder of its output files from the text before the last
            // backslash (MONO_IOMAP=all maps it to '/').
            return dir + "\\a.spj";
        }

        [Fact]
        public void Parse_builds_the_map_raises_the_events_and_saves_the_xepp()
        {
            SpjParser parser = new SpjParser();
            // SaveToDisk makes Parse write a.xepp beside the map; GlobalValidation adds the checks
            // across transactions.
            parser.Options = SpjParserOptions.GlobalValidation | SpjParserOptions.SaveToDisk;
            List<string> messages = new List<string>();
            List<string> nodes = new List<string>();
            parser.Notify += (s, e) => messages.Add(e.Message);
            parser.AfterHeader += (s, e) => nodes.Add("header:" + e.Node.Name);
            // AfterTransaction passes the Transaction node, whose Name attribute reads as version,
            // set and description.
            parser.AfterTransaction += (s, e) => nodes.Add("txn:" + e.Node.Attributes["Name"].Value);
            parser.AfterCompletion += (s, e) => nodes.Add("done:" + e.Node.Name);

            // The second argument, 42, becomes the map's ProfileID.
            Assert.True(parser.Parse(WriteMap(SpjWriter.SampleMap()), 42));

            // The events arrive as header, then each transaction, then completion; the header and
            // completion events both pass the EPP root.
            Assert.Equal(new[] { "header:EPP", "txn:004010 - 810 - Invoice", "done:EPP" }, nodes);
            Assert.Contains("Reading " + dir + "\\a.spj", messages);
            // An empty Status means no error was recorded.
            Assert.Equal("", parser.Status);
            // Variable 500 of a legacy profile is mapped to BIG02.
            Assert.Equal(1, parser.Warnings);
            Assert.Contains(messages, m => m.Contains("Variable 500 is mapped"));

            XmlNode epp = parser.Xml.SelectSingleNode("EPP");
            Assert.Equal("42", epp["ProfileID"].InnerText);
            Assert.Equal("3006", epp["PrimaryItemToken"].InnerText);
            // Under token version 0 the item token 3006 is kept and becomes the primary item
            // token. Under version 1, as in the NextGen test, it is dropped.
            Assert.Equal("0", epp["TokenVersion"].InnerText);
            XmlNode txn = epp["Transaction"];
            Assert.Equal("810", txn["TransNum"].InnerText);
            // XPath positions start at 1, so Segment[3] is the third segment.
            Assert.Equal("IT1", txn.SelectSingleNode("Segments/Segment[3]/@SegID").Value);
            Assert.Equal("/2/3", txn.SelectSingleNode("Loops/Loop[@Id='3']/@Path").Value);
            // The legacy level token 200 is dropped.
            Assert.Equal("500 2037 3006 3007 1000 1010", string.Join(" ", SelectValues(txn, "TokenIDs/Token/@ID", null)));
            Assert.Equal("IT1", txn.SelectSingleNode("TokenIDs/Token[@ID='3006']/@ElementSegment").Value);
            // Token 3006 is read from segment IT1 inside loop 2.
            Assert.Equal("2", txn.SelectSingleNode("TokenIDs/Token[@ID='3006']/@LoopID").Value);
            Assert.Equal("BY", txn.SelectSingleNode("TokenIDs/Token[@ID='2037']/Qualifiers/Qualifier").InnerText);
            // 3007 is kept as an alias of 3006, which the dynamic-form test sees as the
            // calculation @3007=@3006.
            Assert.Equal("3006", txn.SelectSingleNode("TokenIDs/Token[@ID='3007']/@AliasOf").Value);
            // Variable 500, the one the warning names, also shows up as a global condition.
            Assert.Equal("500", txn.SelectSingleNode("GlobalConditions/Condition/@Token").Value);

            XmlDocument saved = new XmlDocument();
            saved.Load(Path.Combine(dir, "a.xepp"));
            // The saved file matches the map held in memory exactly.
            Assert.Equal(parser.Xml.DocumentElement.OuterXml, saved.DocumentElement.OuterXml);
        }

        [Fact]
        public void Global_validation_warns_of_item_tokens_that_differ_between_transactions()
        {
            // An order transaction with two tokens: 3006 under a title that differs from the
            // sample invoice's, and level token 200.
            byte[] order = new SpjWriter().Int(2).Token(3006, "Item Code", 1, -1, 0, true).Token(200, "HL Level", 1, -1, 0).ToArray();
            // orderMapData adds a second transaction, named '004010 - 850 - Order' in the warning
            // below.
            byte[] map = SpjWriter.SampleMap(orderMapData: order);
            List<string> messages = new List<string>();
            SpjParser parser = new SpjParser();
            parser.Notify += (s, e) => messages.Add(e.Message);

            // Without GlobalValidation only the single warning also seen in the first test is
            // counted, and since the map comes from a stream nothing is saved.
            Assert.True(parser.Parse(new MemoryStream(map)));
            Assert.Equal(1, parser.Warnings);

            parser.Options = SpjParserOptions.GlobalValidation;
            Assert.True(parser.Parse(new MemoryStream(map)));
            // The pair is met in both orders.
            Assert.Equal(3, parser.Warnings);
            Assert.Contains(messages, m => m.Contains("Token 3006 contains different titles in transactions '004010 - 850 - Order' and '004010 - 810 - Invoice'"));
            Assert.Equal(2, parser.Xml.SelectNodes("EPP/Transaction").Count);
            // Level token 200 is also dropped from the order transaction.
            Assert.Null(parser.Xml.SelectSingleNode("//Token[@ID='200']"));
        }

        [Fact]
        public void A_file_that_is_not_an_SPJ_map_is_refused()
        {
            // The first int is not one the parser accepts as an SPJ header; two more ints follow.
            byte[] data = new SpjWriter().Int(0x46445025).Int(1).Int(0).ToArray();

            // Without ThrowUp the stream is closed and the error thrown.
            MemoryStream stream = new MemoryStream(data);
            // This constructor parses at once, so without ThrowUp the error escapes from the
            // constructor itself.
            Exception err = Assert.Throws<Exception>(() => new SpjParser(stream));
            // For a map read from a stream nothing comes before " is not", and the procedure name
            // follows a carriage return.
            Assert.StartsWith(" is not a valid SPJ file\rProcedure=Parse", err.Message);
            // The stream has been closed by the time the exception reaches the caller.
            Assert.False(stream.CanRead);

            // With ThrowUp Parse returns false and Status holds the error.
            SpjParser parser = new SpjParser(new MemoryStream(data), SpjParserOptions.ThrowUp, 7);
            Assert.StartsWith(" is not a valid SPJ file", parser.Status);
            byte[] map = SpjWriter.SampleMap();
            // Dropping the last byte makes the sample map fail its size check on a later Parse
            // call.
            Assert.False(parser.Parse(new MemoryStream(map, 0, map.Length - 1)));
            Assert.Contains("has an invalid size", parser.Status);
        }

        [Fact]
        public void Print_preview_and_dynamic_form_are_written_to_disk_and_added_to_the_map()
        {
            SpjParserOptions options = SpjParserOptions.CreateDatasetSchema | SpjParserOptions.CreateDynamicFormLayout |
                SpjParserOptions.CreatePrintInformation | SpjParserOptions.addPrintPreviewToXMLMap |
                SpjParserOptions.savePrintPreviewToDiskAsRDLC | SpjParserOptions.addDynamicFormToXMLMap | SpjParserOptions.saveDynamicFormToDisk;
            // This constructor parses right away. The output files, named CSVOut_X12_004010_810.6
            // with .rdlc and .xaml extensions, land in the map's folder.
            SpjParser parser = new SpjParser(WriteMap(SpjWriter.SampleMap()), options);
            XmlNode txn = parser.Xml.SelectSingleNode("EPP/Transaction");

            XmlDocument rdlc = new XmlDocument();
            rdlc.Load(Path.Combine(dir, "CSVOut_X12_004010_810.6.rdlc"));
            // The PrintPreview node holds the same report that was written to disk.
            Assert.Equal(rdlc.DocumentElement.OuterXml, txn["PrintPreview"].InnerXml);
            XmlNamespaceManager ns = new XmlNamespaceManager(rdlc.NameTable);
            // RDLC elements are in the report definition namespace, so the XPath needs a prefix
            // bound to it.
            ns.AddNamespace("r", "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition");
            // Token values reach the report as parameters named T followed by the token id.
            Assert.Equal("=Parameters!T500.Value", rdlc.SelectSingleNode("//r:PageHeader//r:Textbox[2]/r:Value", ns).InnerText);
            Assert.Equal("T500 PageNumber", string.Join(" ", SelectValues(rdlc, "//r:ReportParameter/@Name", ns)));
            // The dataset fields follow the layout of the report, not the order of the token ids.
            Assert.Equal("T2037 T3006 T1000 T3007", string.Join(" ", SelectValues(rdlc, "//r:Field/@Name", ns)));
            // Only plain rows follow the last bold heading: there is no next group and nothing moves.
            Assert.Equal("0.7in", rdlc.SelectSingleNode("//r:Body/r:ReportItems/r:Textbox[r:Value='Thank you']/r:Top", ns).InnerText);
            // The second row of the loop is folded into the first and the list shrinks to one row.
            XmlNode list = rdlc.SelectSingleNode("//r:List", ns);
            Assert.Equal("0.2in", list["Height"].InnerText);
            Assert.Equal(2, list.SelectNodes("r:ReportItems/r:Textbox", ns).Count);
            // Iif with chr(10) puts the alias on a second line only when its value is not empty.
            Assert.Equal("=Fields!T3006.Value+Iif(Fields!T3007.Value <> \"\", chr(10) + Fields!T3007.Value, \"\")",
                list.SelectSingleNode("r:ReportItems/r:Textbox[1]/r:Value", ns).InnerText);

            XmlDocument xaml = new XmlDocument();
            xaml.Load(Path.Combine(dir, "CSVOut_X12_004010_810.6.xaml"));
            Assert.Equal(xaml.DocumentElement.OuterXml, txn["DynamicForm"].InnerXml);
            XmlNode panel = xaml.DocumentElement.FirstChild;
            Assert.Equal("Invoice", panel.Attributes["Text"].Value);
            // No Color attribute is written on the panel.
            Assert.Null(panel.Attributes["Color"]);
            Assert.Equal("lblCustomer edtCustomer grdItems", string.Join(" ", SelectValues(panel, "*/@Name", null)));
            XmlNode edit = panel.ChildNodes[1];
            Assert.Equal("TextBox", edit.LocalName);
            Assert.Equal("Left, Right", edit.Attributes["Anchor"].Value);
            // The control carries no Token attribute; the binding to token 2037 is done in the
            // generated code checked below.
            Assert.Null(edit.Attributes["Token"]);
            // Carriage returns are stripped so the expected code can be written with \n alone.
            string code = xaml.DocumentElement.LastChild.InnerText.Replace("\r", "");
            Assert.Contains("dynamicPanel.BindToTextBox(\"edtCustomer\", \"2037\",true);", code);
            Assert.Contains("dynamicPanel.InitializeGridBand(\"grdItems\",\"2\",\"Items\");", code);
            Assert.Contains("dynamicPanel.InitializeGridColumn(\"grdItems\",\"2\",\"3006\",80,\"Item \\\"No\\\"\",false,true,false,\"\",0);", code);
            Assert.Contains("dynamicPanel.InitializeGridList(\"grdItems\",\"2\",\"3006\",new string[] { \"A\", \"B\" });", code);
            // Constant qualifiers become calculations, then the aliases follow.
            Assert.Contains("dynamicPanel.AddCalculation(\"@1010=USD\");\n            dynamicPanel.AddCalculation(\"@3007=@3006\");", code);
            // Token 2037 gets no calculation even though it has the qualifier BY.
            Assert.DoesNotContain("@2037=", code);

            // The schema element for L2 holds the tokens of loop 2 in the order 3006, 3007, 1000.
            Assert.Equal("T3006 T3007 T1000", string.Join(" ", SelectValues(txn, "DataSetSchema//*[@name='L2']//*/@name", null)));
        }

        [Fact]
        public void NextGen_data_and_EDIFACT_properties_are_set_on_the_transaction()
        {
            // Seven tokens, matching the count written first; 1960 to 1963 carry the message type,
            // version, release and agency, some with default values.
            byte[] tokens = new SpjWriter().Int(7)
                .Token(1960, "Message Type", 1, -1, 0, def: "INVOIC")
                .Token(1961, "Version", 1, -1, 0, def: "D")
                .Token(1962, "Release", 1, -1, 0)
                .Token(1963, "Agency", 1, -1, 0, def: "UN")
                .Token(700, "Note", 1, -1, 0)
                .Token(1010, "Price", 1, -1, 0)
                .Token(2040, "Ship To", 1, -1, 0).ToArray();
            // One qualifier, on token 1962, with the value 96A.
            byte[] qualifiers = new SpjWriter().Int(1).Int(1962).Int(0).Str("96A").ToArray();
            SpjParser parser = new SpjParser(new MemoryStream(SpjWriter.SampleMap(mapData: tokens, eleConds: qualifiers)));
            XmlNode txn = parser.Xml.SelectSingleNode("EPP/Transaction");

            // Four of the tokens are given a NextGenType.
            Assert.Equal("146 147 148 149", string.Join(" ", SelectValues(txn, "TokenIDs/Token/@NextGenType", null)));
            // Of all the tokens, only 700 is marked to be ignored on turnaround.
            Assert.Equal("700", txn.SelectSingleNode("TokenIDs/Token[@IgnoreOnTurnaround='true']/@ID").Value);
            Assert.Equal("1", txn.SelectSingleNode("TokenIDs/Token[@ID='2040']/@Group").Value);
            // The name joins version D and release 96A, then the message type, then the existing
            // description.
            Assert.Equal("D96A - INVOIC - Invoice", txn.Attributes["Name"].Value);
            Assert.Equal("INVOIC D96A D96A UN CSVOut_UN_D96A_INVOIC", string.Join(" ", txn["TransactionID"].InnerText,
                txn["X12Version"].InnerText, txn["StandardVersion"].InnerText, txn["Standard"].InnerText, txn["TransPlugInName"].InnerText));

            // Called again on the node, a changed default and a suffix are taken in.
            txn.SelectSingleNode("TokenIDs/Token[@ID='1960']/@DefaultValue").Value = "DESADV";
            txn.SelectSingleNode("TokenIDs/Token[@ID='700']/@IgnoreOnTurnaround").Value = "false";
            txn["EDFSuffix"].InnerText = "6";
            // Run a second time, AddNextGenData sets token 700's flag back to true, overriding the
            // edit above.
            parser.AddNextGenData(txn);
            parser.InitializeEdifactProperties(txn);
            Assert.Equal("true", txn.SelectSingleNode("TokenIDs/Token[@ID='700']/@IgnoreOnTurnaround").Value);
            // The suffix is added after an underscore, and the new default DESADV replaces INVOIC.
            Assert.Equal("CSVOut_UN_D96A_DESADV_6", txn["TransPlugInName"].InnerText);
            Assert.Equal("D96A - DESADV - Invoice", txn["TransDesc"].InnerText);
        }

        [Fact]
        public void NextGen_profiles_get_no_NextGen_data_and_drop_their_level_tokens()
        {
            // Token version 1: tokens 3000-3999 are dropped, 1000-1999 may not be mapped to EDI.
            SpjParser parser = new SpjParser(new MemoryStream(SpjWriter.SampleMap(tokenVersion: "1")));
            XmlNode txn = parser.Xml.SelectSingleNode("EPP/Transaction");
            // Under token version 1, tokens 3006 and 3007 are gone while level token 200 stays.
            Assert.Equal("500 2037 1000 200 1010", string.Join(" ", SelectValues(txn, "TokenIDs/Token/@ID", null)));
            Assert.Null(parser.Xml.SelectSingleNode("EPP/PrimaryItemToken"));
            Assert.Null(txn.SelectSingleNode("TokenIDs/Token/@IgnoreOnTurnaround"));
            // The single warning here is counted on a map that has no GlobalValidation option.
            Assert.Equal(1, parser.Warnings);

            // A transaction saved in the NextGen file format gets no NextGen data either.
            parser.Parse(new MemoryStream(SpjWriter.SampleMap(fileVersion: "03.01.00.01")));
            Assert.Null(parser.Xml.SelectSingleNode("EPP/PrimaryItemToken"));
            Assert.Null(parser.Xml.SelectSingleNode("//Token[@ID='200']"));
        }

        /// <summary>
        /// Runs the XPath with or without a namespace manager and collects each node's Value, which
        /// is the text for attributes and null for elements.
        /// </summary>
        private static List<string> SelectValues(XmlNode node, string xpath, XmlNamespaceManager ns)
        {
            List<string> values = new List<string>();
            foreach (XmlNode n in ns == null ? node.SelectNodes(xpath) : node.SelectNodes(xpath, ns)) values.Add(n.Value);
            return values;
        }
    }
}
