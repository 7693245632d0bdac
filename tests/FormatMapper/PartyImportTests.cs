/*
 * Reads the accounting plug-in's customer and item lists through the partner, address and item
 * import formats, each built from the plug-in's format header. The tests check both paths. The
 * first is ReadFile, followed by an index setter and value getters that answer for the selected
 * entry. The second is ParseFrameworkData, which turns a ResponseData element into a flat XML
 * list. ResponseData wraps a test file's root element the way the plug-in's response carries it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.FormatMapper;
using Xunit;

namespace Obdalia.Tests.FormatMapper
{
    public class PartyImportTests
    {
        /// <summary>A response of the stand-in: the file's list in ResponseData.</summary>
        private static XmlElement ResponseData(string file)
        {
            XmlDocument list = new XmlDocument();
            list.Load(MapData.Test("accounting/" + file));
            // OuterXml places the file's whole root element inside the wrapper; Mode="Xml" is the
            // mode that ParseFrameworkData lists, unlike the Native mode tested last.
            return MapData.Xml("<ResponseData Mode=\"Xml\">" + list.DocumentElement.OuterXml + "</ResponseData>");
        }

        [Fact]
        public void AddressReadFile_MapsEachCustomer()
        {
            AddressImportFormats addresses = new AddressImportFormats();
            addresses.AddFormat(MapData.Header);

            // ReadFile returns the number of customers, and the getters answer for whichever index
            // SetPartnerIndex chose last; index 1 is the second customer.
            int count = addresses.ReadFile(MapData.Test("accounting/customers.xml"));
            addresses.SetPartnerIndex(1);

            Assert.Equal(2, count);
            Assert.Equal("GLOBEX", addresses.GetPartnerValue(AddressImportFormats.PARTNER_ACCOUNT_ID));
            Assert.Equal("Shelbyville", addresses.GetPartnerValue(AddressImportFormats.PARTNER_SHIPTO_CITY));

            // Address lines: the last line with a comma is split into city, state and a zip that ends the line.
            AddressImportFormats lines = new AddressImportFormats();
            // The replacement adds an ST address with ConvertLines set, which takes its lines from
            // the columns [R:2.2] and [R:2.4].
            lines.AddFormat(MapData.Header.Replace("</Values>\n    </PartnerFormat>", "</Values><Addresses><Address AddressType=\"ST\" ConvertLines=\"True\" UseMultiStore=\"False\"><AddressParameters>"
                + "<AddressParameter ColName=\"[R:2.2]\" ParamIndex=\"0\"/><AddressParameter ColName=\"[R:2.4]\" ParamIndex=\"0\"/></AddressParameters></Address></Addresses></PartnerFormat>"));
            // read writes a customer file in which first and second replace the cities Springfield
            // and Shelbyville, then reads that file. It returns the parsed city, state, zip and
            // country of each customer. The Address object is fetched once and read again after
            // each SetPartnerIndex, so its values follow the selected partner.
            Func<string, string, string[]> read = (first, second) =>
            {
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
                System.IO.File.WriteAllText(file, MapData.Text(MapData.Test("accounting/customers.xml")).Replace("Springfield", first).Replace("Shelbyville", second));
                lines.ReadFile(file);
                Address address = lines[0].Addresses[0];
                return new[] { 0, 1 }.Select(i =>
                {
                    lines.SetPartnerIndex(i);
                    // Join keeps empty parts as spaces, and Trim removes those at the end, so a
                    // missing zip and country leave just "AUSTIN TX".
                    return string.Join(" ", address.Value[Address.ADDR_CITY], address.Value[Address.ADDR_STATE], address.Value[Address.ADDR_ZIP], address.Value[Address.ADDR_COUNTRY]).Trim();
                }).ToArray();
            };
            // A zip may hold a space, as "K1A 0B1" shows.
            Assert.Equal(new[] { "AUSTIN TX 78750-1234", "OTTAWA ON K1A 0B1" }, read("AUSTIN, TX 78750-1234", "OTTAWA, ON K1A 0B1"));
            // A zip right after the state, none at all, or one followed by spaces.
            Assert.Equal(new[] { "AUSTIN TX 78750", "AUSTIN TX" }, read("AUSTIN, TX78750", "AUSTIN, TX"));
            // Trailing spaces and trailing commas after the zip do not end up in the parsed
            // values.
            Assert.Equal(new[] { "AUSTIN TX 78750", "AUSTIN TX 78750" }, read("AUSTIN, TX 78750    ", "AUSTIN, TX 78750,,,,"));
        }

        [Fact]
        public void AddressParseFrameworkData_ListsEachAddress()
        {
            AddressImportFormats addresses = new AddressImportFormats();
            addresses.AddFormat(MapData.Header);

            XmlNode list = addresses.ParseFrameworkData(ResponseData("customers.xml"));

            // One Addresses element for each customer in the file.
            Assert.Equal(2, list.SelectNodes("Addresses").Count);
            Assert.Equal("<Addresses><AccountID>ACME</AccountID><DisplayName>Acme Corp</DisplayName><Name>Acme Corp</Name><AddressLine1>1 Main St</AddressLine1><City>Springfield</City><State>IL</State><ZipCode>62701</ZipCode></Addresses>", list.FirstChild.OuterXml);
        }

        [Fact]
        public void PartnerParseFrameworkData_ListsAccountAndName()
        {
            PartnerImportFormats partners = new PartnerImportFormats();
            partners.AddFormat(MapData.Header);

            XmlNode list = partners.ParseFrameworkData(ResponseData("customers.xml"));

            // Each partner is a Partners element nested in a Partners root, and it holds only the
            // account ID and the name.
            Assert.Equal("<Partners><Partners><AccountID>ACME</AccountID><Name>Acme Corp</Name></Partners><Partners><AccountID>GLOBEX</AccountID><Name>Globex Inc</Name></Partners></Partners>", list.OuterXml);
        }

        [Fact]
        public void ItemReadFile_MapsEachItem()
        {
            ItemImportFormats items = new ItemImportFormats();
            items.AddFormat(MapData.Header);

            int count = items.ReadFile(MapData.Test("accounting/items.xml"));
            items.SetItemIndex(1);

            Assert.Equal(2, count);
            // Index 1 selects the second item.
            Assert.Equal("GADGET", items.GetItemValue(ItemImportFormats.ITEM_USER_ITEM_ID_STR));
            Assert.Equal("Red gadget", items.GetItemValue(ItemImportFormats.ITEM_DESCRIPTION_STR));
        }

        [Fact]
        public void ItemParseFrameworkData_NamesKnownValuesAndPrefixesTheOthers()
        {
            ItemImportFormats items = new ItemImportFormats();
            items.AddFormat(MapData.Header);

            XmlNode list = items.ParseFrameworkData(ResponseData("items.xml"));

            Assert.Equal("<Items><UserItemID>WIDGET</UserItemID><TDescription>Blue widget</TDescription><IncomeGLAccount>4000</IncomeGLAccount></Items>", list.FirstChild.OuterXml);
            // One Items element for each item in the file.
            Assert.Equal(2, list.ChildNodes.Count);
        }

        [Fact]
        public void ParseFrameworkData_NativeMode_ReturnsTheModeValue()
        {
            // A Native response is not parsed into a list. The returned node carries the Mode text
            // as its Value, so it is not an element, whose Value would be null.
            XmlNode native = new ItemImportFormats().ParseFrameworkData(MapData.Xml("<ResponseData Mode=\"Native\"/>"));

            Assert.Equal("Native", native.Value);
        }
    }
}
