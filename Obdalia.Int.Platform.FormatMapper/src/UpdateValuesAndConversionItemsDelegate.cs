namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// UpdateValuesAndConversionItemsDelegate delegate.
	/// </summary>
	public delegate bool UpdateValuesAndConversionItemsDelegate(Format oFormat,int RowLoopId,int MapLoopId);
}
