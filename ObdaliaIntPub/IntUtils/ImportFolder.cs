namespace Obdalia.Int.Pub.Utils
{
    /// <summary>
    /// The folders an import file moves between.
    /// </summary>
    public enum ImportFolder
    {
        Import,
        Processing,
        Archive,
        Error
    }
}
