using System;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// An error raised by the format mapper. Processed is set only by the message-and-flag
    /// constructor, as in FormatMapperParameterException.
    /// </summary>
    public class FormatMapperException : Exception
    {
        /// <summary>
        /// Indicate if Exception as already been processed
        /// </summary>
        public bool Processed;

        public FormatMapperException(string message) : base(message)
        {
        }

        public FormatMapperException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public FormatMapperException(string message, bool Processed) : base(message)
        {
            this.Processed = Processed;
        }
    }

    /// <summary>
    /// An XPath query of a format column failed; the message names the format, row, column and
    /// query so the failing configuration can be found.
    /// </summary>
    public class FormatMapperXPathException : FormatMapperException
    {
        public FormatMapperXPathException(string formatName, string rowName, string columnTitle, string xpathQuery, string message, Exception innerException)
            : base(string.Format("XPath error in format {0}, row {1}, column {2}, query {3}: {4}", formatName, rowName, columnTitle, xpathQuery, message), innerException)
        {
        }
    }
}
