namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// FillValuesAndConversionItemsDelegate delegate.
	/// </summary>
	public delegate void FillValuesAndConversionItemsDelegate(Format oFormat,int RowLoopId,int MapLoopId);
}
