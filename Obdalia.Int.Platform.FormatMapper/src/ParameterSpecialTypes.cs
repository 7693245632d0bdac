/*
 * Declares the integer codes for special parameter values, numbered without gaps from AccountId at
 * 0 to TxnOrderIndex at 34, with Undefined at -1. Because 0 to 34 is contiguous, any integer v is
 * a named member exactly when v is -1 or 0 <= v <= 34.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// ParameterSpecialTypes enumeration.
	/// </summary>
	public enum	ParameterSpecialTypes
	{
		Undefined                                                                                               = -1,
		/// <summary>
		/// AccountId is 0, so an unassigned ParameterSpecialTypes reads as AccountId, not
		/// Undefined.
		/// </summary>
		AccountId                                                                               = 0,
		GlIncomeAccount                                                                 = 1,
		GlExpenseAccount                                                                = 2,
		ReceivableAccount                                                               = 3,
		PayableAccount                                                                  = 4,
		InvoiceNumber                                                                   = 5,
		RowCount                                                                                = 6,
		ItemNumber                                                                              = 7,
		TransactionNumber                                                               = 8,
		TradingPartnerName                                                      = 9,
		UserItemId                                                                              = 10,
		GlCostOfSalesAccount                                                    = 11,
		/// <summary>
		/// These members come in adjacent pairs, each Index one below its Count: PackIndex 12 and
		/// PackCount 13, OrderIndex 14 and OrderCount 15, TareIndex 16 and TareCount 17.
		/// </summary>
		PackIndex                                                                               = 12,
		PackCount                                                                               = 13,
		OrderIndex                                                                              = 14,
		OrderCount                                                                              = 15,
		TareIndex                                                                               = 16,
		TareCount                                                                               = 17,
		/// <summary>
		/// Here the order differs from the pairs above: both row indexes come first (18, 19), then
		/// both row counts (20, 21).
		/// </summary>
		FileRowIndex                                                                    = 18,
		TransactionRowIndex                                                     = 19,
		FileRowCount                                                                    = 20,
		TransactionRowCount                                                     = 21,
		ParentFileRowIndex                                                      = 22,
		ParentTxnRowIndex                                                               = 23,
		Ucc128                                                                                  = 24,
		CompanyName                                                                             = 25,
		CustomerID                                                                              = 26,
		TradingPartnerID                                                                = 27,
		UniqueDocumentID                                                                = 28,
		/// <summary>
		/// IntegratedTxnID is 29 here, while BspVersion.IntegratedTxnID is 32, so the shared name
		/// does not mean a shared number.
		/// </summary>
		IntegratedTxnID                                                                 = 29,
		InternalCompanyID                                                               = 30,
		/// <summary>
		/// The Txn-prefixed index members 31 to 34 are separate values from PackIndex 12, TareIndex
		/// 16 and OrderIndex 14, so a switch case on one set does not match the other.
		/// </summary>
		TxnItemIndex                                                                    = 31,
		TxnPackIndex                                                                    = 32,
		TxnTareIndex                                                                    = 33,
		TxnOrderIndex                                                                   = 34
	}
}
