namespace Obdalia.Int.Platform.FormatMapper
{
/// <summary>
/// Possible extra row types.
/// </summary>
public enum ExtraRowType
{
	/// <summary>
	/// Extra-row positions, ordered by where they fall in the output, from before the main header
	/// to the end of the file.
	/// </summary>
	Undefined = -1,
	BeforeMainHeader = 0,
	AfterMainHeader = 1,
	BeforeTransaction = 2,
	BeforeItem = 3,
	AfterItem = 4,
	AfterTransaction = 5,
	EndOfFile = 6
}
}
