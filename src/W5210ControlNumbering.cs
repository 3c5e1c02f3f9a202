using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Field numbering (W-xx.yy support ids). Controls tagged "W5210-TwoLineNumber" carry their
    /// number in front of their text ("W-10.01 Urkunde"); they show it on a line of its own above
    /// the text while numbering is enabled, and only the text while it is off.
    /// </summary>
    internal static class W5210ControlNumbering
    {
        private const string TwoLineTag = "W5210-TwoLineNumber";
        private sealed class CacheMarker {}

        private static readonly ConditionalWeakTable<Control, CacheMarker> Hooked = new ConditionalWeakTable<Control, CacheMarker>();
        private static readonly Regex NumberedText = new Regex("^(W-[0-9][0-9.\\-]*[0-9])\\s+(.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private static bool enabled = true;

        /// <summary>
        /// Field numbers stay visible by default; switching applies to all open windows.
        /// </summary>
        internal static bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value) return;
                enabled = value;
                foreach (Form form in Application.OpenForms) Attach(form);
            }
        }

        /// <summary>
        /// Formats every numbered control in the subtree and keeps it formatted when its text is
        /// set again, for example by a language switch.
        /// </summary>
        internal static void Attach(Control control)
        {
            if (control == null || control.IsDisposed) return;
            if (IsTwoLine(control))
            {
                CacheMarker marker;
                if (!Hooked.TryGetValue(control, out marker))
                {
                    Hooked.Add(control, new CacheMarker());
                    control.TextChanged += delegate { Format(control); };
                }
                Format(control);
            }
            foreach (Control child in control.Controls) Attach(child);
        }

        private static bool IsTwoLine(Control control)
        {
            return string.Equals(Convert.ToString(control.Tag), TwoLineTag, StringComparison.Ordinal);
        }

        private static void Format(Control control)
        {
            if (control.IsDisposed) return;
            string text = control.Text ?? "";
            Match match = NumberedText.Match(text);
            string number = "", rest = text;
            if (match.Success) { number = match.Groups[1].Value; rest = match.Groups[2].Value; }
            else
            {
                // A hidden number lives on in AccessibleName ("W-10.01 Urkunde").
                Match known = NumberedText.Match(control.AccessibleName ?? "");
                if (!known.Success) return;
                number = known.Groups[1].Value;
            }
            rest = rest.TrimStart('\r', '\n', ' ');
            string wanted = enabled ? number + Environment.NewLine + rest : rest;
            control.AccessibleName = number + (rest.Length == 0 ? "" : " " + rest);
            // Assigning the same text raises no TextChanged, so the handler does not loop.
            if (!string.Equals(control.Text, wanted, StringComparison.Ordinal)) control.Text = wanted;
        }
    }
}
