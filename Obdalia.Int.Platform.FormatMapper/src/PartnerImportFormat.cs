/*
 * Provides a partner import format that behaves exactly like AddressImportFormat.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
    public class PartnerImportFormat : AddressImportFormat
    {
        public PartnerImportFormat(Formats Owner) : base(Owner) { }
    }
}
