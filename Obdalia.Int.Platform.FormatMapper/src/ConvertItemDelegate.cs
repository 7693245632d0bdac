namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ConvertItemDelegate delegate.
	/// </summary>
	public delegate bool ConvertItemDelegate(Format oFormat,int LoopId,bool PopulateLoop,bool PopulateSubLoop);
}
