using System;

namespace SchiesssportManagerW
{
    /// <summary>
    /// W 4.03: certificate text for a range of places (per value class), stored in
    /// StandSettings.CertificateTextRules.
    /// </summary>
    [Serializable]
    public class CertificateTextRule
    {
        public int FromPlace { get; set; }
        public int ToPlace { get; set; }
        public string Text { get; set; }
    }
}
