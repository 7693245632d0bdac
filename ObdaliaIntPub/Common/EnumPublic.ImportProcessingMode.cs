namespace Obdalia.Int.Pub.Common
{
    public static partial class EnumPublic
    {
        /// <summary>
        /// How an import is processed. None, the default, is the ordinary import; SignatureMatch
        /// matches transactions by signature rather than by partner and transaction id.
        /// </summary>
        public enum ImportProcessingMode
        {
            None = 0,
            SignatureMatch,
            Offline,
            SearchQueueId
        }
    }
}
