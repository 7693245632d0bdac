/*
 * Declares six comparison codes, Equal 0 through GreaterThanOrEqual 5, with Undefined at -1.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ParameterLogicTypes enumeration.
	/// </summary>
	public enum	ParameterLogicTypes
	{
		Undefined                                                                                                       = -1,
		/// <summary>
		/// Equal is 0, so an unassigned ParameterLogicTypes reads as Equal, not Undefined.
		/// </summary>
		Equal                                                                                   = 0,
		NotEqual                                                                                = 1,
		LessThan                                                                                = 2,
		GreaterThan                                                                             = 3,
		LessThanOrEqual                                                                                 = 4,
		GreaterThanOrEqual                                                                              = 5
	}
}
