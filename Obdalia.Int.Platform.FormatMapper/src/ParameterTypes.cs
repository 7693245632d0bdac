/*
 * Declares the five parameter kinds, Constant 0 through LogicOperation 4.
 */
using System;


namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ParameterTypes enumeration.
	/// </summary>
	public enum	ParameterTypes
	{
		/// <summary>
		/// There is no Undefined member, so an unassigned ParameterTypes reads as 0, Constant.
		/// </summary>
		Constant                                                                                                = 0,
		Data                                                                                                    = 1,
		Math                                                                                                    = 2,
		Function                                                                                                = 3,
		LogicOperation                                                                  = 4
	}
}
