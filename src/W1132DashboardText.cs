/*
 * Supplies two dashboard strings: the localized word for Exit, and a two-line network header that
 * joins a fixed code with the given status text.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class W1132DashboardText
    {
        private static readonly string[] ExitWords = new[] { "Beenden", "Выход", "Exit", "Afsluiten", "Quitter", "Salir", "Sair", "Έξοδος" };
        internal static string Exit
        {
            // The language index is clamped into the table, so a negative index gives the first
            // word and one past the end gives the last.
            get { return ExitWords[Math.Max(0, Math.Min(W500Localization.CurrentIndex, ExitWords.Length - 1))]; }
        }
        internal static string NetworkHeader(bool server, string status)
        {
            var text = status ?? "";
            if (!server) return "W-00-00-84" + Environment.NewLine + text.Replace("\r", " ").Replace("\n", " ");
            var parts = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            return (parts[0] + " \u00B7 W-00-00-84") + Environment.NewLine + (parts.Length > 1 ? parts[1] : "");
        }
    }

}
