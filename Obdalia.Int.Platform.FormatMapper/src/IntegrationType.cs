/*
 * Integer codes; an unassigned value is 0, FileSystem, not Undefined.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	public enum IntegrationType
	{
		Undefined = -1,
		FileSystem = 0,
		BspFramework = 1,
		CloudIntegration = 2,
		CloudFlatFile = 3,
		RestAPI = 4,
		AS2 = 5
	}
}
