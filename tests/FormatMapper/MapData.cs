using System;
using System.IO;
using System.Xml;
using Obdalia.Examples.FormatMapper;

namespace Obdalia.Tests.FormatMapper
{
    /// <summary>
    /// Paths of the maps and data the format-mapper tests read: the test data, the example's maps
    /// and the plug-in stand-in's format header, all copied beside the test assembly.
    /// </summary>
    internal static class MapData
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static string Test(string name) => Path.Combine(Folder, "data", "FormatMapper", name);

        public static string Example(string name) => Path.Combine(Folder, "data", name);

        public static string Text(string path) => System.IO.File.ReadAllText(path);

        /// <summary>The format header that ships with the plug-in stand-in.</summary>
        public static string Header => Text(Path.Combine(Folder, "FolderAccounting.xml"));

        public static SimpleTokenMapper Mapper() => new SimpleTokenMapper(Example("tokens.xml"));

        public static XmlElement Xml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>A fresh copy of the stand-in's accounting folder.</summary>
        public static string AccountingFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "FolderAccounting-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Test("accounting")))
            {
                System.IO.File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            return folder;
        }
    }
}
