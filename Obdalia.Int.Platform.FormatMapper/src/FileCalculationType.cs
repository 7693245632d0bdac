/*
 * Two integer codes, Transaction 0 and File 1, with no Undefined member.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// FileCalculationType enumeration.
	/// </summary>
	public enum FileCalculationType
	{
		Transaction                 = 0,
		File                        = 1
	}
}
