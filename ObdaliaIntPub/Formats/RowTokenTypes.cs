namespace Obdalia.Int.Pub.Formats
{
    /// <summary>
    /// Token values of a format's RowIDToken. RowID (0) means the row id column holds the row
    /// (store) number itself rather than a mapped token.
    /// </summary>
    public static class RowTokenTypes
    {
        public const int RowID = 0;
    }
}
