namespace SchiesssportManagerW
{
    /// <summary>
    /// One incoming record of an SMX package with its classification from W1101Exchange.Preview
    /// and the decisions collected in the import preview.
    /// </summary>
    internal sealed class W1101ExchangePreview
    {
        internal SmxJsonNode Incoming;
        internal MobileSessionRecord Existing;
        internal string Status;
        internal string Reason;
        internal bool Apply;
        internal bool Conflict;
        internal string LocalDisciplineKey;
        internal string RuleChecksum;
        internal string ExternalCompetitionId;
    }
}
