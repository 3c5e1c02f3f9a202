namespace SchiesssportManagerW
{
    /// <summary>
    /// 11.9 Qualitätsprüfung: the checks run inside MainForm, which owns the data set and its
    /// folders.
    /// </summary>
    internal static class W5223QualityHardening
    {
        internal static string BuildAuditReport(MainForm mainForm)
        {
            return mainForm.BuildW5223AuditReport();
        }
    }
}
