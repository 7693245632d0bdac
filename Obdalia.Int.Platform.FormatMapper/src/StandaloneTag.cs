namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// Tags for XML Writing of Standalone docs.
	/// </summary>
	public enum StandaloneTag
	{
		/// <summary>
		/// None means no standalone attribute is written. False and True write the matching
		/// standalone value.
		/// </summary>
		None,
		False,
		True
	}
}
