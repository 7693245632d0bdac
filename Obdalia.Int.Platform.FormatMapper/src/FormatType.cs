namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// FormatType enumeration.
	/// </summary>
	public enum	FormatType
	{
		/// <summary>
		/// Whether a format lays out its fields by column or by row.
		/// </summary>
		Undefined = -1,
		ColumnBased = 0,
		RowBased = 1
	}
}
