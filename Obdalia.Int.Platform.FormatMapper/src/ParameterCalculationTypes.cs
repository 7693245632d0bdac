/*
 * Declares the integer codes for a parameter's calculation kind: Undefined -1, String 0 and
 * Numeric 1.
 */
using System;


namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ParameterCalculationTypes enumeration.
	/// </summary>
	public enum	ParameterCalculationTypes
	{
		Undefined                                                                                               = -1,
		/// <summary>
		/// An unassigned value is 0, String, not Undefined.
		/// </summary>
		String                                                                                  = 0,
		Numeric                                                                                 = 1
	}
}
