/*
 * Integer codes; an unassigned value is 0, DocumentNumber, not Unknown (-1).
 */
namespace Obdalia.Int.Platform.FormatMapper
{
public enum LinkbackTxnIDType
{
	Unknown = -1,
	DocumentNumber = 0,
	FileControlNumber = 1,
	GroupControlNumber = 2,
	TransactionControlNumber = 3
}
}
