/*
 * Declares the integer codes for the functions a parameter can apply. They run without gaps from
 * Sum at 0 through Error at 38, then jump to StrEqual, InstrCS and StrEqualCS at 551 to 553, with
 * Undefined at -1. Because the values are not contiguous, treating a value as an array index or
 * looping from 0 to the member count would miss the last three members. Naming the members
 * explicitly, as in a switch on the names, covers the whole set.
 */
using System;


namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ParameterFunctionTypes enumeration.
	/// </summary>
	public enum	ParameterFunctionTypes
	{
		Undefined                                                                          = -1,
		/// <summary>
		/// Sum is 0, so an unassigned ParameterFunctionTypes reads as Sum, not Undefined.
		/// </summary>
		Sum                                                                                = 0,
		SumItems                                                                           = 1,
		Num                                                                                = 2,
		/// <summary>
		/// String is 3 here, while ParameterCalculationTypes.String is 0. The same name maps to
		/// different numbers, so a value cast from one of these enums to the other changes meaning.
		/// </summary>
		String                                                                             = 3,
		LTrim                                                                              = 4,
		RTrim                                                                              = 5,
		Trim                                                                               = 6,
		Switch                                                                             = 7,
		Copy                                                                               = 8,
		DateAdd                                                                            = 9,
		Int                                                                                = 10,
		Sign                                                                               = 11,
		/// <summary>
		/// Instr (12) and InstrCS (552) are separate values, so a switch case for Instr does not
		/// match InstrCS. The same holds for StrEqual and StrEqualCS.
		/// </summary>
		Instr                                                                              = 12,
		Len                                                                                = 13,
		Abs                                                                                = 14,
		StripChars                                                                         = 15,
		UpperCase                                                                          = 16,
		LowerCase                                                                          = 17,
		ReplaceString                                                                      = 18,
		Ucc128Parse                                                                        = 19,
		RoundReal                                                                          = 20,
		TruncateReal                                                                       = 21,
		IfThenElse                                                                         = 22,
		SubLoop                                                                            = 23,
		IsNumeric                                                                          = 24,
		IfOrThenElse                                                                       = 25,
		IfAndThenElse                                                                      = 26,
		IsChildToken                                                                       = 27,
		Case                                                                               = 28,
		IsTranslatable                                                                     = 29,
		Unescape                                                                           = 30,
		TxnSum                                                                             = 31,
		FileSum                                                                            = 32,
		TxnCount                                                                           = 33,
		FileCount                                                                          = 34,
		IndexValue                                                                         = 35,
		FirstValue                                                                         = 36,
		LastValue                                                                          = 37,
		Error                                                                              = 38,
		/// <summary>
		/// The three values from 551 to 553 leave a gap after Error (38). Any number from 39 to 550
		/// passed in matches no member, and Enum.IsDefined returns false for it.
		/// </summary>
		StrEqual                                                                           = 551,
		InstrCS                                                                            = 552,
		StrEqualCS                                                                         = 553
    }
}
