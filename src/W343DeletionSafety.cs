using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Every permanent deletion is confirmed twice. Both questions name what is deleted and what
    /// depends on it, and No is the default button, so Enter never deletes.
    /// </summary>
    internal static class W343DeletionSafety
    {
        internal static bool Confirm(IWin32Window owner, string title, string line1, string line2)
        {
            string details = W500Localization.ProgramText(title) + "\r\n\r\n" + W500Localization.ProgramText(line1) + "\r\n" + W500Localization.ProgramText(line2);
            if (W500Localization.ShowMessage(owner, details + "\r\n\r\n" + W500Localization.T("Löschung weiter prüfen") + "?", "Erste Löschbestätigung", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;
            return W500Localization.ShowMessage(owner, details + "\r\n\r\n" + W500Localization.T("Endgültige Löschung nochmals bestätigen") + ": " + W500Localization.T("Jetzt endgültig löschen") + "?", "Zweite Löschbestätigung", MessageBoxButtons.YesNo, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
