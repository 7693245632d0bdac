/*
 * Declares two integer-coded enumerations, BspType and BspVersion. The BspVersion members after
 * the existing comment mostly reuse earlier values as extra names rather than adding new numbers.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// BspType enumeration.
	/// </summary>
	public enum BspType
	{
		/// <summary>
		/// An unassigned BspType holds 0, which is Accounting, not Undefined.
		/// </summary>
		Undefined     =	-1,
		Accounting    =	0,
		BarCode       =	1,
		Shipping      =	2,
		PackingList   =	3,
		Matrix        =	4,
		PackAndShip   =	5,
		PointToPointV1 = 6,
		PointToPointV2 = 7
	}
	
	public enum BspVersion
	{
		Undefined      =   -1, 
		UnknownVersion1 =   1,
		UnknownVersion2 =   2,
		UnknownVersion3 =   3,
		UnknownVersion4 =   4,
		UnknownVersion5 =   5,
		UnknownVersion6 =   6,
		Standard       =	7,
		SplitFile      =	9,
		MoreParams     =	10,
		Launch         =	11,
		Labels         =	12,
		Sku            =	13,
		AsnImport      =	13,
		SecondLink     =	15,
		NextGen_1_0 = 16,
		NextGen_1_2 = 17,
        NextGen_1_3 = 18,
		NextGen_2_0 = 19,
		NextGen_2_0b = 20,
		NextGen_2_1 = 21,
		NextGen_4_1 = 22,
		NextGen_4_1b = 23,
		NextGen_5_0 = 32,
		NextGen_6_7 = 33,
        NextGen_8_9 = 34,
		// Names of the versions that introduced a header or format field.
		Urgency = Standard,
		TranslatorSession = Launch,
		CommonSecondFormat = SecondLink,
		UseUpdatedLoopKeyLogic = NextGen_1_0,
		FrameworkIntegrations = NextGen_1_3,
		XmlChildRecords = NextGen_2_0,
		MultipleStoreLinkbacks = NextGen_2_1,
		DalisMigration4 = NextGen_4_1,
		LinkPartnerIDToParameter = NextGen_4_1b,
		/// <summary>
		/// Version27 is the one new value in this group, 27, which falls between NextGen_4_1b (23)
		/// and NextGen_5_0 (32).
		/// </summary>
		Version27 = 27,
		IntegratedTxnID = NextGen_5_0,
		UpdatedLinkTransIDColRef = NextGen_5_0
	}


}
