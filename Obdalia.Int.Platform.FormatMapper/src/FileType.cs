/*
 * Integer codes for file layouts; an unassigned FileType reads as 0, CommaSeparated, not
 * Undefined.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// Possible file types.
	/// </summary>
	public enum	FileType
	{
		Undefined						= -1,
		CommaSeparated					= 0,
		TabSeparated					= 1,
		FixedLength						= 2,
		Xml								= 3,
		UserDelimited					= 4,
		JSON							= 5
	}
}
