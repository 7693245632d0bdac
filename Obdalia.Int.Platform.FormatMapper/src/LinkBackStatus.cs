//Holds the backlink statuses
namespace Obdalia.Int.Platform.FormatMapper
{
	public enum LinkBackStatus
	{
		//Backlink information not verified
		Unchecked = 0,
		//Backlink information has been verified
		Found = 1,
		//Backlink information could not be found
		NotFound = 2,
		//Backlink information was found and loaded
		Loaded = 3
	}
}
