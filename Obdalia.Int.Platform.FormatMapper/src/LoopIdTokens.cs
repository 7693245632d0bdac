namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// LoopIdTokens enumeration.
	/// </summary>
	public enum LoopIdTokens
	{
		/// <summary>
		/// Zero means not mapped. Header is 1 and the other loops use IDs of 1130 and above, with
		/// gaps at 1131, 1132 and 1136 to 1142.
		/// </summary>
		Undefined = 0, // Not mapped.
		Header  = 1,
		Order   = 1130,
		Tare	= 1133,
		Pack    = 1134,
		Item	= 1135,
		Allowances		= 1143,
		Charges			= 1144,
		Contacts		= 1145,
		Equipment		= 1146,
		Forecast		= 1147,
		Kit				= 1148,
		Notes			= 1149,
		References		= 1150,
		SDQ				= 1151,
		Shipment		= 1152,
		Lot				= 1153,
		FOB				= 1154,
		Address         = 1155,
		TDS             = 1156,
		Terms			= 1157,
		Tax				= 1158
	}

    /// <summary>
    /// Describes the primary level/position of a token within a document.
    /// </summary>
    public enum LoopLevel { 
		/// <summary>
		/// Token is (primarily) in the header of a document.
		/// </summary>
		Header = 0, 
		/// <summary>
		/// Token is (primarily) on the line/item level of the document.
		/// </summary>
		Item = 100,
		/// <summary>
		/// Token is (primarily) on the package level of the document
		/// </summary>
        Pack = 101,

        /// <summary>
        /// A large negative sentinel keeps unmapped tokens clear of real levels such as 0, 100 and
        /// 101.
        /// </summary>
        UnMapped = -99999
    }
}
