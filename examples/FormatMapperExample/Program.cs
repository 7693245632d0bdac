using System;
using System.IO;
using Obdalia.Int.Platform.FormatMapper;

namespace Obdalia.Examples.FormatMapper
{
    /// <summary>
    /// Reads data\orders.csv through the import map into a token mapper, one transaction at a
    /// time, writes each through the export map and prints the exported text.
    /// Usage: FormatMapperExample.exe [import-map data-file export-map tokens]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string importMap = args.Length > 0 ? args[0] : Path.Combine(folder, "import-map.xml");
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(folder, "orders.csv");
            string exportMap = args.Length > 2 ? args[2] : Path.Combine(folder, "export-map.xml");
            string tokens = args.Length > 3 ? args[3] : Path.Combine(folder, "tokens.xml");
            try
            {
                Console.WriteLine(Run(importMap, dataFile, exportMap, tokens));
                return 0;
            }
            catch (FormatMapperException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Imports every transaction of the data file and exports them all into one text, which
        /// it returns.
        /// </summary>
        public static string Run(string importMap, string dataFile, string exportMap, string tokens)
        {
            ImportFormats import = new ImportFormats();
            // The account id of each transaction names its trading partner.
            import.OnRequestTradingPartner += (sender, e) => e.Response = System.Xml.Linq.XElement.Parse(e.Request).Element("AccountingID").Value;
            import.AddFormat(System.IO.File.ReadAllText(importMap));

            ExportFormats export = new ExportFormats();
            export.AddFormat(System.IO.File.ReadAllText(exportMap));

            SimpleTokenMapper mapper = new SimpleTokenMapper(tokens);
            int count = import.ReadFile(dataFile);
            for (int i = 0; i < count; i++)
            {
                string partner = "", format = "";
                import.GetFormatInfo(i, ref partner, ref format);
                import.GetTransaction(i, mapper, partner, "", format, "");
                export.SetTransaction(mapper, 0, export[0].FileExt, i);
            }
            export.WriteFile("|");
            return export.MainData;
        }
    }
}
