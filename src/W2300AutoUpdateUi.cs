using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Online update checks are not released (W1101UiSettings.OnlineUpdatesReleased), so W never
    /// contacts the internet by itself. A check requested by the user explains the manual way:
    /// download in the browser or check a local update folder.
    /// </summary>
    internal static class W2300AutoUpdateUi
    {
        internal static void Check(Form owner, bool interactive)
        {
            if (!interactive) return;
            MessageBox.Show(owner, W2300UpdateText.T("ManualOnly"), W2300AutoUpdateText.T("Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
