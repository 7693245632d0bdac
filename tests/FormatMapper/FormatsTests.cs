using Obdalia.Int.Platform.FormatMapper;
using Xunit;

namespace Obdalia.Tests.FormatMapper
{
    public class FormatsTests
    {
        [Fact]
        public void RequestFormat_LoadsThePluginHeader()
        {
            Formats formats = new Formats();
            // The handler answers the format request with the shared header, so each value
            // asserted below comes from that header.
            formats.OnRequestFormat += (sender, e) => e.Response = MapData.Header;

            formats.RequestFormat();

            Assert.Equal(1, formats.Count);
            Assert.Equal(BspVersion.NextGen_8_9, formats.BSPFileFormatVersion);
            Assert.Equal("FolderAccounting", formats.AssemblyName);
            Assert.Equal("FolderAccountingPlugin", formats.ClassName);
            Assert.True(formats.Integrated);
        }

        [Fact]
        public void AddFormat_SalesOrderCreationOnExport_AddsPurchaseOrderToFrameworkFormats()
        {
            ImportFormats plain = new ImportFormats();
            plain.AddFormat(MapData.Header);
            ImportFormats soCreation = new ImportFormats();
            // Set before AddFormat so this copy loads the header under SOCreationOnExport, while
            // the plain copy above loads the same header without it.
            soCreation.Configuration = "<Parameters><Parameter Type=\"Configuration\" Name=\"SOCreationOnExport\">True</Parameter></Parameters>";
            soCreation.AddFormat(MapData.Header);

            Assert.DoesNotContain("PURCHASE ORDER", plain[0].Docs);
            Assert.Equal(new[] { "SALES ORDER", "PURCHASE ORDER" }, soCreation[0].Docs);
        }

        [Fact]
        public void AddFormat_FormatAlreadyListingPurchaseOrders_IsNotLoadedUnderSalesOrderCreation()
        {
            ImportFormats formats = new ImportFormats();
            formats.Configuration = "<Parameters><Parameter Type=\"Configuration\" Name=\"SOCreationOnExport\">True</Parameter></Parameters>";

            // The header's sales-order doc is swapped for a purchase-order doc, and under
            // SOCreationOnExport that format is refused.
            bool added = formats.AddFormat(MapData.Header.Replace("<Doc Name=\"SALES ORDER\"/>", "<Doc Name=\"PURCHASE ORDER\"/>"));

            Assert.False(added);
            Assert.Equal(0, formats.Count);
        }

        [Fact]
        public void AddFormat_BadValueFormula_IsCollectedAndTheFormatStillLoads()
        {
            ImportFormats formats = new ImportFormats();

            // Only value 3's formula is broken; the format still counts, and the bad text sits in
            // the single collected exception's Data.
            formats.AddFormat(MapData.Header.Replace("<Value ID=\"3\" CalcStr=\"[R:1.3]\"/>", "<Value ID=\"3\" CalcStr=\"@NOPE([R:1.3])\"/>"));

            Assert.Equal(1, formats.Count);
            Assert.Equal("@NOPE([R:1.3])", Assert.Single(formats.FormulaExceptions).Data["Formula"]);
        }

        [Theory]
        [InlineData("@NOPE([C:1])", "Unknown function")]
        [InlineData("@UPPER_CASE([C:1]", "Function not closed")]
        [InlineData("[C:1", "Open bracket never closed")]
        [InlineData("[X:1]", "Invalid parameter prefix")]
        [InlineData("([C:1]*)", "End of equation encountered")]
        public void ConvertCalculationToParams_MalformedFormula_Throws(string formula, string message)
        {
            // Each row pairs a malformed formula with the part of the message it must raise.
            ParameterParser parser = new ParameterParser(BspVersion.NextGen_8_9);

            FormatMapperException e = Assert.Throws<FormatMapperException>(() => parser.ConvertCalculationToParams(formula));

            Assert.Contains(message, e.Message);
        }
    }
}
