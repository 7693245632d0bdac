namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// Carries one format-mapper request to the caller's handler and its answer back. Response
    /// starts empty; Success starts false, so an error counts unless a handler marks it handled.
    /// </summary>
    public class FormatMapperEventArgs
    {
        public string Request = "";
        public string Response = "";
        public bool Success = false;

        public FormatMapperEventArgs() { }

        public FormatMapperEventArgs(string request)
        {
            Request = request;
        }

        public delegate void FormatMapperEvtHandler(object sender, FormatMapperEventArgs e);
    }
}
