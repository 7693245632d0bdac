namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ParameterDataTypes enumeration.
	/// </summary>
	public enum	ParameterDataTypes
	{
		Undefined = -1, // Data type not set.
		/// <summary>
		/// Values start at 1. Undefined is -1 and 0 is unassigned, so a zero cast to this enum
		/// matches no member.
		/// </summary>
		Column = 1, // Maps the value of a point to point delimited column during the process of token replacement, arithmetic, and normalization.
		Token = 2, // Maps the value of a token during the process of token replacement, arithmetic, and normalization.
		Information = 3, // Maps TX, Customer, Trading Partner values with the exception of item quanity.
		Address = 4, // Maps a point to point column value during token replacement using the address table.
		DiscountTerms = 5, // Maps trading partner information during the process of normalization.
		Link = 6, // Maps a link ID.
		/// <summary>
		/// This value is the row position handed on to the external calculation program.
		/// </summary>
		RowPosition = 7, // Pass row position to C program.
		FieldConversion = 8
	}
}
