/*
 * Builds byte images of SPJ maps in memory for the parser tests. Each append method adds one value
 * to a shared MemoryStream and returns the same writer, so calls chain in the exact order the
 * bytes must appear, and ToArray takes a copy of what has been written so far. Container packs
 * named byte sections into one image. SampleMap builds each section with its own writer, packs
 * them into a transaction container, and nests that inside the project container.
 */
using System;
using System.IO;
using System.Text;
using Obdalia.Pub.Map;

namespace Obdalia.Tests.PubMap
{
    /// <summary>
    /// Writes SPJ map data in the layout LegacyIO reads, and builds the sample maps the tests parse.
    /// </summary>
    public class SpjWriter
    {
        /// <summary>
        /// Every append method writes to this buffer. ToArray copies its contents at that moment,
        /// so writes made after a ToArray call still land here and show up in the next copy.
        /// </summary>
        private readonly MemoryStream ms = new MemoryStream();

        /// <summary>
        /// Integers take four bytes and doubles eight, in BitConverter's machine byte order, with
        /// nothing between consecutive values.
        /// </summary>
        public SpjWriter Int(int value) { ms.Write(BitConverter.GetBytes(value), 0, 4); return this; }
        public SpjWriter Float(double value) { ms.Write(BitConverter.GetBytes(value), 0, 8); return this; }
        /// <summary>
        /// A boolean takes one byte: 1 for true, 0 for false.
        /// </summary>
        public SpjWriter Bool(bool value) { ms.WriteByte(value ? (byte)1 : (byte)0); return this; }
        public SpjWriter Bytes(byte[] value) { ms.Write(value, 0, value.Length); return this; }

        /// <summary>
        /// The length prefix counts UTF-8 bytes, not characters. The ASCII caption Item "No" writes
        /// 9 and then nine bytes, and an empty string writes only a zero integer.
        /// </summary>
        public SpjWriter Str(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return Int(bytes.Length).Bytes(bytes);
        }

        /// <summary>
        /// Header text is raw: each line gets CRLF appended and no length prefix, so lines are
        /// bounded only by their CRLF.
        /// </summary>
        public SpjWriter Lines(params string[] lines)
        {
            foreach (string line in lines)
            {
                Bytes(Encoding.UTF8.GetBytes(line + "\r\n"));
            }
            return this;
        }

        /// <summary>
        /// Writes the count, then each value as a length-prefixed string; with no values, only the
        /// zero count is written.
        /// </summary>
        public SpjWriter Array(params string[] values)
        {
            Int(values.Length);
            foreach (string value in values) Str(value);
            return this;
        }

        public byte[] ToArray() { return ms.ToArray(); }

        /// <summary>A container: "MFIO", version 1, then each section as name, size, two unused integers, data.</summary>
        public static byte[] Container(params object[] nameDataPairs)
        {
            // After the magic integer and version 1 comes the section count, half the argument
            // count. An odd-length argument list fails on its last name, because the matching data
            // index is past the end.
            SpjWriter w = new SpjWriter().Int(1330202189).Int(1).Int(nameDataPairs.Length / 2);
            for (int i = 0; i < nameDataPairs.Length; i += 2)
            {
                // Arguments alternate name and data; the casts throw if a pair comes in the wrong
                // types.
                byte[] data = (byte[])nameDataPairs[i + 1];
                // Each section writes its data length and two zero integers before the data
                // itself.
                w.Str((string)nameDataPairs[i]).Int(data.Length).Int(0).Int(0).Bytes(data);
            }
            return w.ToArray();
        }

        // Token: ID, caption, data type, split type, min, max, segment index, element, sub-element, item, mandatory, default.
        public SpjWriter Token(int id, string caption, int dataType, int segment, int element, bool item = false, string def = "")
        {
            // The split type and min are written as zero and the max as 35. The sub-element and
            // mandatory flag are fixed, so only the item flag and default vary between calls.
            return Int(id).Str(caption).Int(dataType).Int(0).Int(0).Int(35).Int(segment).Int(element).Int(0).Bool(item).Bool(false).Str(def);
        }

        // Report item: cell type, item type, value, left, width, height, bold, loop.
        public SpjWriter Item(string cellType, string itemType, string value, double left = 0, double width = 0, double height = 0, bool bold = false, string loop = "")
        {
            // Each item is three length-prefixed strings, 24 bytes of doubles, one flag byte and
            // the loop string.
            return Str(cellType).Str(itemType).Str(value).Float(left).Float(width).Float(height).Bool(bold).Str(loop);
        }

        /// <summary>
        /// A property record is name, type code, then value; StrProp and ClassProp fix the type
        /// code from DelphiPropertyTypes.
        /// </summary>
        public SpjWriter IntProp(string name, int type, int value) { return Str(name).Int(type).Int(value); }
        public SpjWriter StrProp(string name, string value) { return Str(name).Int((int)DelphiPropertyTypes.tkString).Str(value); }
        /// <summary>
        /// The size written is the payload length plus four. The Font payload, "Arial", is 4 + 5 =
        /// 9 bytes, so 13 is written.
        /// </summary>
        public SpjWriter ClassProp(string name, byte[] data) { return Str(name).Int((int)DelphiPropertyTypes.tkClass).Int(data.Length + 4).Bytes(data); }

        /// <summary>An SPJ map: a project header and one 810 invoice transaction with all sections, and
        /// with orderMapData a second transaction, an 850 order with those tokens.</summary>
        public static byte[] SampleMap(string tokenVersion = "0", string fileVersion = "03.00.00.01", byte[] mapData = null, byte[] eleConds = null,
            byte[] orderMapData = null)
        {
            // Header lines use the "key:=:value" form, and the optional arguments fill Token
            // Version and FileVersion. This writer is kept rather than converted at once, because
            // a second transaction's lines may be appended below.
            SpjWriter header = new SpjWriter().Lines("[[Prj Info]]", "FullName:=:Acme Retail", "EDFPrefix:=:CSVOut", "PrjVersion:=:6",
                "Token Version:=:" + tokenVersion, "[[Transaction 1]]", "MFID:=:SPJTxn810", "FileVersion:=:" + fileVersion,
                "TransDesc:=:004010 - 810 - Invoice", "TransName:=:Invoice");
            // The map header section, shared by the 810 transaction and, when present, the 850
            // one.
            byte[] mapHeader = new SpjWriter().Lines("TransNum:=:810", "TransactionID:=:810", "X12Version:=:004010",
                "StandardVersion:=:004010", "Standard:=:X12", "TransPlugInName:=:CSVOut_X12_004010_810", "EDFSuffix:=:").ToArray();
            // Three segment entries. Their third strings, "", "1" and "2", match the loop IDs used
            // in the map tree.
            byte[] segTable = new SpjWriter().Int(3)
                .Str("BIG").Str("Beginning Segment").Str("").Int(0).Bool(false).Int(1).Bool(true)
                .Str("N1").Str("Name").Str("1").Int(1).Bool(true).Int(200).Bool(false)
                .Str("IT1").Str("Baseline Item Data").Str("2").Int(1).Bool(true).Int(200000).Bool(true).ToArray();
            // A caller's mapData replaces all seven tokens. Segment arguments 0 to 2 line up with
            // the BIG, N1 and IT1 entries above, while -1 lies outside that table.
            mapData = mapData ?? new SpjWriter().Int(7)
                .Token(500, "Invoice Number", 1, 0, 2)
                .Token(2037, "Customer", 1, 1, 2)
                .Token(3006, "Item Number", 1, 2, 7, true)
                .Token(3007, "Buyer Item", 1, 2, 7, true)
                .Token(1000, "Quantity", 6, 2, 2)
                .Token(200, "HL Level", 1, -1, 0)
                .Token(1010, "Currency", 1, -1, 0).ToArray();
            // The integers after each node's flag are a count followed by that many token IDs
            // (2037; then 3006, 3007, 1000), then a count of nested nodes. IT1 Loop holds one
            // nested node, SAC Loop, which has no tokens and no children.
            byte[] mapTree = new SpjWriter().Int(2)
                .Str("1").Str("N1 Loop").Str("").Int(0).Bool(false).Int(1).Int(2037).Int(0)
                .Str("2").Str("IT1 Loop").Str("I").Int(1).Bool(true).Int(3).Int(3006).Int(3007).Int(1000)
                .Int(1).Str("3").Str("SAC Loop").Str("").Int(1).Bool(false).Int(0).Int(0).ToArray();
            // Two element conditions, each written as token ID, a zero integer and a value;
            // callers can pass their own bytes instead.
            eleConds = eleConds ?? new SpjWriter().Int(2).Int(2037).Int(0).Str("BY").Int(1010).Int(0).Str("USD").ToArray();
            byte[] globalConds = new SpjWriter().Int(1).Int(500).Int(2).Str("").ToArray();
            // The print layout is a flat item list. A Row item carries the height and the cells
            // after it carry left and width. LoopStart and LoopEnd bracket the rows repeated for
            // loop "2", and Token items hold token IDs as text.
            byte[] printInfo = new SpjWriter()
                .Item("Header", "Row", "", height: 0.25).Item("", "Text", "INVOICE", 0, 2, bold: true).Item("", "Token", "500", 3, 2)
                .Item("Normal", "Row", "", height: 0.25).Item("", "Text", "Customer:", 0, 1.5).Item("", "Token", "2037", 1.5, 3)
                .Item("Normal", "LoopStart", "", loop: "2")
                .Item("Normal", "Row", "", height: 0.2).Item("", "Token", "3006", 0, 2).Item("", "Token", "1000", 2, 1)
                .Item("Normal", "Row", "", height: 0.2).Item("", "Token", "3007", 0, 2)
                .Item("Normal", "LoopEnd", "")
                .Item("Normal", "Row", "", height: 0.25).Item("", "Text", "Notes", 0, 2, bold: true)
                .Item("Normal", "Row", "", height: 0.25).Item("", "Text", "Thank you", 0, 2)
                .Item("Trailer", "Row", "", height: 0.25).Item("", "Param", "PageNumber", 6, 1).ToArray();
            byte[] columns = new SpjWriter().Int(1).Str("2").Str("I").Str("Items").ToArray();
            // The caption holds literal quotes, and the closing Array writes a count of two
            // followed by both strings.
            byte[] colOptions = new SpjWriter().Int(1).Str("2").Str("3006").Str("Item \"No\"").Int(80)
                .Bool(false).Bool(true).Bool(false).Str("").Int(0).Array("A", "B").ToArray();
            // A component tree: a version string, two empty arrays and a flag, then the root as
            // class, name, property count and properties, then a child count of four. Each child
            // ends with a zero child count, and TShape has no properties.
            byte[] dynaForm = new SpjWriter().Str("DF2.0").Array().Array().Bool(false)
                .Str("TForm").Str("Form1").Int(3).StrProp("Caption", "Invoice").IntProp("Color", 1, -2147483633).IntProp("PixelsPerInch", 1, 96)
                .Int(4)
                    .Str("TLabel").Str("lblCustomer").Int(2).StrProp("Caption", "Customer").IntProp("Left", 1, 8).Int(0)
                    .Str("TEdit").Str("edtCustomer").Int(4).IntProp("Token", 1, 2037).IntProp("Required", 3, 1).IntProp("Anchors", 6, 5)
                        .ClassProp("Font", new SpjWriter().Str("Arial").ToArray()).Int(0)
                    .Str("TGrid").Str("grdItems").Int(3).IntProp("Token", 1, 2).ClassProp("Columns", columns).ClassProp("ColOptions", colOptions).Int(0)
                    .Str("TShape").Str("shpLine").Int(0).Int(0)
                .Bool(false).ToArray();
            // The extras section is written but empty, so the transaction has nine sections.
            byte[] txn = Container("SPJMapHeader", mapHeader, "SPJSegTable", segTable, "SPJMapData", mapData, "SPJMapTree", mapTree,
                "SPJEleConds", eleConds, "SPJGlobalConds", globalConds, "SPJPrintInfo", printInfo, "SPJDynaForm", dynaForm,
                "SPJPLExtras", new byte[0]);
            // Without order data, the project holds only the header and the 810 transaction.
            if (orderMapData == null)
            {
                return Container("SPJPrjHeader", header.ToArray(), "SPJTxn810", txn);
            }
            // These lines follow the first transaction's, and header.ToArray below includes both;
            // this transaction has no FileVersion line.
            header.Lines("[[Transaction 2]]", "MFID:=:SPJTxn850", "TransDesc:=:004010 - 850 - Order", "TransName:=:Order");
            // The 850 container carries only the 810 map header bytes and the caller's map data.
            return Container("SPJPrjHeader", header.ToArray(), "SPJTxn810", txn, "SPJTxn850",
                Container("SPJMapHeader", mapHeader, "SPJMapData", orderMapData));
        }
    }
}
