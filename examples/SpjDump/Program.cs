using System;
using System.Xml;
using Obdalia.Pub.Map;

namespace SpjDump
{
    /// <summary>
    /// Parses the SPJ map file named on the command line and prints the EPP XML map, or the
    /// parser's Status when the file can't be parsed, then the number of warnings.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SpjDump <file.spj>");
                return 2;
            }
            SpjParser parser = new SpjParser();
            parser.Options = SpjParserOptions.GlobalValidation | SpjParserOptions.ThrowUp;
            parser.Notify += (sender, e) => Console.Error.WriteLine(e.Message.Trim().Replace("\r", Environment.NewLine));
            if (!parser.Parse(args[0]))
            {
                Console.Error.WriteLine("Status: " + parser.Status.Replace("\r", Environment.NewLine));
                return 1;
            }
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(Console.Out, settings))
            {
                parser.Xml.Save(writer);
            }
            Console.WriteLine();
            Console.Error.WriteLine("Warnings: " + parser.Warnings);
            return 0;
        }
    }
}
