/*
 * Declares the operating-system codes Windows 0, Mac 1 and Unix 2; an unassigned SystemType reads
 * as Windows, not Undefined.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// SystemType enumeration.
	/// </summary>
	public enum	SystemType
	{
		Undefined                                                       = -1,
		Windows                                                         = 0,
		Mac                                                                     = 1,
		Unix                                                            = 2
	}
}
