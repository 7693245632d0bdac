using System.Xml;

namespace Obdalia.Pub.Utils
{
    public static partial class TcXml
    {
        /// <summary>
        /// The text of the first node that xpath selects in node, or defaultValue when none does.
        /// </summary>
        public static object GetValueFromXml(XmlNode node, string xpath, object defaultValue)
        {
            XmlNode found = node.SelectSingleNode(xpath);
            return found == null ? defaultValue : found.InnerText;
        }

        /// <summary>
        /// The value as an XPath string literal: 'a', "it's", or concat('a', "'", 'b') when the
        /// value holds both quotes.
        /// </summary>
        public static string BuildXPathString(string value)
        {
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }
    }
}
