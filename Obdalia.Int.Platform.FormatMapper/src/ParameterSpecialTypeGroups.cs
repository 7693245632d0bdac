/*
 * Three group codes; the value of All, 3, equals Misc (1) OR Accounting (2).
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ParameterSpecialTypeGroups enumeration.
	/// </summary>
	public enum	ParameterSpecialTypeGroups
	{
		Misc						= 1,
		Accounting					= 2,
		All							= 3
	}
}
