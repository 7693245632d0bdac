namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// Summary description for iPartnerFormulas.
	/// </summary>
	public interface IPartnerFormulas
	{
		/// <summary>
		/// Gives access to the partner formula set held by the implementing object.
		/// </summary>
		PartnerFormulas PrtnrFormulas
		{
			get;
			set;
		}
	}
}
