/*
 * Declares the four arithmetic codes, Addition 1 through Division 4, with Undefined at -1.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ParameterMathTypes enumeration.
	/// </summary>
	public enum	ParameterMathTypes
	{
		Undefined                                                                                               = -1,
		/// <summary>
		/// No member is 0, so an unassigned ParameterMathTypes matches no name, and Enum.IsDefined
		/// returns false for it.
		/// </summary>
		Addition                                                                                = 1,
		Subtraction                                                                             = 2,
		Multiplication                                                                  = 3,
		Division                                                                                = 4
	}
}
