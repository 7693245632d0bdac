namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ProcessMapperLoop delegate.
	/// </summary>
	public delegate void ProcessMapperLoop(Format oFormat, int MapLoopId);
}
