/*
 * Declares the integer codes for row kinds: Undefined is -1, and StartOfFile 0 runs through
 * DOCTYPE 8.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// RowTypes enumeration.
	/// </summary>
	public enum	RowTypes
	{
		Undefined                                                                               = -1,
		/// <summary>
		/// StartOfFile is 0, so an unassigned RowTypes reads as StartOfFile, not Undefined.
		/// </summary>
		StartOfFile                                                                                     = 0,
		StartOfTransaction                                                              = 1,
		Loop                                                                                    = 2,
		SubLoop                                                                                 = 3,
		EndOfTransaction                                                                                = 4,
		EndOfFile                                                                               = 5,
		/// <summary>
		/// SubHeader, Child and DOCTYPE (6 to 8) are numbered after EndOfFile (5), so a value range
		/// test from StartOfFile to EndOfFile leaves them out.
		/// </summary>
		SubHeader                                                                                       = 6,
		Child                                                                                   = 7,
		DOCTYPE													= 8
	}
}
