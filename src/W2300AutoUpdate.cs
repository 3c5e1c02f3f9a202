namespace SchiesssportManagerW
{
    /// <summary>
    /// Texts for update failures. A code that names a known update text gives that text; any
    /// other code is appended to the general failure text so it can be reported.
    /// </summary>
    internal static class W2300AutoUpdate
    {
        internal static string ErrorText(string code)
        {
            string key = (code ?? "").Trim();
            string text = W2300AutoUpdateText.T(key);
            if (key.Length > 0 && text != key) return text;
            return W2300AutoUpdateText.T("Failed") + (key.Length == 0 ? "" : " (" + key + ")");
        }
    }
}
