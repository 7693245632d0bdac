namespace Obdalia.Pub.Utils
{
    /// <summary>
    /// XML text helpers shared by the format mapper and the helper program.
    /// </summary>
    public static partial class TcXml
    {
        /// <summary>
        /// Escapes text for use as element content or an attribute value: a &lt; b becomes
        /// a &amp;lt; b. Null gives an empty string.
        /// </summary>
        public static string SerializeElement(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Reverses SerializeElement: a &amp;lt; b becomes a &lt; b. Null gives an empty string.
        /// </summary>
        public static string DeserializeElement(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return value.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }
    }
}
