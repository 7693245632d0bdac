namespace Obdalia.Int.Pub.Integration
{
    public partial class IntegrationConfigurationEventArgs
    {
        /// <summary>True when the document counter is kept per partner rather than per company.</summary>
        public bool PartnerLevelSettings;
        /// <summary>Names the document counter asked for.</summary>
        public string NextDocumentControl = string.Empty;
        /// <summary>The next document number, filled by the handler.</summary>
        public int NextDocumentNumber;
    }
}
