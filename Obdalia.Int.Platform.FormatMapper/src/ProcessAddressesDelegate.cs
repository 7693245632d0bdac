namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ProcessAddressesDelegate delegate.
	/// </summary>
	public delegate void ProcessAddressesDelegate(Format oFormat);
}
