/*
 * Builds the start window. It holds a grouped list of route buttons, a network status line
 * refreshed by a timer, and buttons for colour theme, language, network role and exit. Route
 * buttons create one MainForm on first use and reuse it until it is disposed, and closing the
 * dashboard disposes it. Each localizable caption is registered as a text factory, so any language
 * or theme choice rebuilds all captions in one pass. Theme and language are written back into the
 * settings file. ReadStoredChoice reads them back and shifts old language numbers when the
 * LanguageSchema=2 line is absent. Closing is refused while W6100MultiUser says the application
 * cannot close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Start screen. Each route opens the work window: "main" shows MainForm itself, every other
    /// route is handed to MainForm.OpenDashboardTarget on one hidden, reusable MainForm.
    /// Colour and language are kept in dashboard-w5201.ini.
    /// </summary>
    internal partial class W400DashboardForm : Form
    {
        /// <summary>
        /// Each entry pairs a route key with its German caption. The key gives the number, the
        /// group and the click target, and the caption is translated when displayed. A group header
        /// is inserted whenever the group differs from the previous entry, so interleaving work and
        /// settings routes would repeat headers.
        /// </summary>
        private static readonly string[][] Routes =
        {
            new[] { "main", "Wettkampf anlegen und bearbeiten" },
            new[] { "analysis", "Ergebnisse und Auswertungen" },
            new[] { "nominations", "Mitglieder, Starts und Meldungen" },
            new[] { "mobile", "M-Daten, Import und Export" },
            new[] { "output", "Druck, PDF und CSV" },
            new[] { "certificates", "Urkunden erstellen" },
            new[] { "finish", "Wettkampf abschließen und sichern" },
            new[] { "communications", "Einladungen und Vereinskommunikation" },
            new[] { "catalog", "Katalogzentrum" },
            new[] { "administration", "Verwaltung" },
            new[] { "help", "Hilfe und Dokumentation" }
        };

        /// <summary>
        /// Created on first use and recreated only after it has been disposed; the dashboard
        /// disposes it when it closes.
        /// </summary>
        private MainForm host;
        private readonly Label networkLine;
        private readonly Button themeButton;
        private readonly Button languageButton;
        private readonly Timer networkTimer;
        /// <summary>
        /// Pairs each control with a function that produces its caption, so UpdateChoiceTexts can
        /// re-evaluate every caption after a language change instead of keeping fixed strings.
        /// </summary>
        private readonly List<KeyValuePair<Control, Func<string>>> texts = new List<KeyValuePair<Control, Func<string>>>();

        internal W400DashboardForm()
        {
            Text = W1703EditionConfig.ProductTitle + " – " + W1703EditionConfig.EditionText;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 720);
            MinimumSize = new Size(760, 560);
            AutoScaleMode = AutoScaleMode.Dpi;

            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            // The title label is not registered in texts, so its text is set once and does not
            // change with the language.
            root.Controls.Add(new Label { Text = W1703EditionConfig.ProductTitle, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 18F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" }, 0, 0);

            FlowLayoutPanel routes = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = true, AutoScroll = true };
            // Holds the last group that got a header; starting at null makes the first route
            // always add one.
            string group = null;
            foreach (string[] route in Routes)
            {
                string number = W2530Navigation.Number(route[0]);
                // A route whose number starts with "1." goes into the work group and any other
                // route into the settings group; a number "1.3" gives Work, "9.5" gives Settings.
                string routeGroup = number.StartsWith("1.", StringComparison.Ordinal) ? W2530Navigation.Work : W2530Navigation.Settings;
                if (routeGroup != group)
                {
                    group = routeGroup;
                    // A separate copy is captured because group keeps changing as the loop goes
                    // on; a lambda capturing group itself would read its final value for every
                    // header.
                    string groupTitle = group;
                    Label groupLabel = new Label { AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Margin = new Padding(3, 12, 3, 4), Tag = "NO_LOCALIZE" };
                    texts.Add(new KeyValuePair<Control, Func<string>>(groupLabel, () => W2530Navigation.T(groupTitle)));
                    routes.Controls.Add(groupLabel);
                }
                // Loop-local copies, so each click handler and caption factory keep their own
                // route.
                string target = route[0], title = route[1];
                Button button = new Button { Width = 420, Height = 40, TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                // The caption is the number, two spaces and the translated title, rebuilt on each
                // language change.
                texts.Add(new KeyValuePair<Control, Func<string>>(button, () => number + "  " + W2530Navigation.T(title)));
                button.Click += delegate { OpenRoute(target); };
                routes.Controls.Add(button);
                // The communications route is registered under the key invitations; every other
                // route uses its own key.
                W1101UiSettings.RegisterNavigation(button, target == "communications" ? "invitations" : target);
            }
            root.Controls.Add(routes, 0, 1);

            networkLine = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
            root.Controls.Add(networkLine, 0, 2);

            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            themeButton = new Button { Width = 230, Height = 40 };
            // Steps to the next theme and wraps from the last one back to index 0, then stores the
            // choice and refreshes the captions.
            themeButton.Click += delegate { W400ThemeManager.SetTheme((CurrentThemeIndex() + 1) % W400ThemeManager.ThemeCount); SaveChoices(); UpdateChoiceTexts(); };
            languageButton = new Button { Width = 260, Height = 40 };
            ContextMenuStrip languages = new ContextMenuStrip();
            for (int i = 0; i < W500Localization.LanguageCount; i++)
            {
                // index copies i so each menu item keeps its own language number; the menu item
                // names are set once here and are not refreshed on a language change.
                int index = i;
                languages.Items.Add(W500Localization.LanguageName(i), null, delegate { W500Localization.SetLanguage(index); SaveChoices(); UpdateChoiceTexts(); });
            }
            languageButton.Click += delegate { languages.Show(languageButton, new Point(0, languageButton.Height)); };
            Button roleButton = new Button { Width = 180, Height = 40, Tag = "NO_LOCALIZE" };
            texts.Add(new KeyValuePair<Control, Func<string>>(roleButton, () => W500Localization.ProgramText("Netzwerkrolle")));
            roleButton.Click += delegate { ShowNetworkRoleDialog(this); UpdateNetworkLine(); };
            Button exit = new Button { Width = 150, Height = 40, Tag = "NO_LOCALIZE" };
            texts.Add(new KeyValuePair<Control, Func<string>>(exit, () => W1132DashboardText.Exit));
            exit.Click += delegate { Close(); };
            bottom.Controls.AddRange(new Control[] { themeButton, languageButton, roleButton, exit });
            root.Controls.Add(bottom, 0, 3);
            Controls.Add(root);

            UpdateChoiceTexts();
            UpdateNetworkLine();
            // The status line is kept current by polling every 2.5 seconds rather than by an
            // event.
            networkTimer = new Timer { Interval = 2500 };
            networkTimer.Tick += delegate { UpdateNetworkLine(); };
            networkTimer.Start();
            // The static event is unsubscribed in OnFormClosed, so the closed form is no longer
            // called or kept alive by it.
            W500Localization.LanguageChanged += OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            if (!IsDisposed) UpdateChoiceTexts();
        }

        private void OpenRoute(string target)
        {
            if (host == null || host.IsDisposed)
                host = new MainForm(true);
            if (target == "main")
            {
                // The main route shows the work window modally over the dashboard; every other
                // route hands its key to the hidden window, which opens the target itself.
                W400ThemeManager.ShowDialogPrepared(host, this);
                // The work window only hides itself on "← Zurück"; Mono then leaves its owner
                // disabled.
                Enabled = true;
            }
            else
                host.OpenDashboardTarget(target);
            // Refreshed at once, because the opened route may have changed the role or connection.
            UpdateNetworkLine();
        }

        private static int CurrentThemeIndex()
        {
            // Finds the current theme by reference among the definitions; when none matches, 0 is
            // returned, so the next click on the theme button moves on to index 1.
            for (int i = 0; i < W400ThemeManager.ThemeCount; i++)
                if (ReferenceEquals(W400ThemeManager.DefinitionAt(i), W400ThemeManager.Current)) return i;
            return 0;
        }

        private void UpdateChoiceTexts()
        {
            foreach (KeyValuePair<Control, Func<string>> text in texts) text.Key.Text = text.Value();
            // The prefix and current name are joined first and the whole string is then
            // translated.
            themeButton.Text = W500Localization.T("Farbe: " + W400ThemeManager.Current.Name);
            languageButton.Text = W500Localization.T("Sprache: " + W500Localization.CurrentLanguageName);
        }

        private void UpdateNetworkLine()
        {
            networkLine.Text = W1132DashboardText.NetworkHeader(W6100MultiUser.IsServer, W6100MultiUser.StatusMessage);
        }

        /// <summary>
        /// Theme= and Language= (with LanguageSchema=2) replace their old lines; every other line,
        /// such as SplashVariant, keeps its place.
        /// </summary>
        private static void SaveChoices()
        {
            try
            {
                string path = W1131StartupOptions.DefaultSettingsPath;
                List<string> lines = new List<string>();
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        // A line without '=' gets an empty key and is kept unchanged, so blank and
                        // comment lines survive.
                        string key = line.IndexOf('=') < 0 ? "" : line.Substring(0, line.IndexOf('=')).Trim();
                        // Every old Theme, Language and LanguageSchema line is dropped, duplicates
                        // included, so the written file has exactly one of each.
                        if (!key.Equals("Theme", StringComparison.OrdinalIgnoreCase) && !key.Equals("Language", StringComparison.OrdinalIgnoreCase) && !key.Equals("LanguageSchema", StringComparison.OrdinalIgnoreCase))
                            lines.Add(line);
                    }
                // Appended at the end; since ReadStoredChoice keeps the last match, these values
                // win in any case.
                lines.Add("Theme=" + CurrentThemeIndex());
                lines.Add("Language=" + W500Localization.CurrentIndex);
                lines.Add("LanguageSchema=2");
                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception ex)
            {
                // A write failure is only shown; the choice stays active for this session but is
                // not stored.
                W500Localization.ShowMessage(ex.Message, W1703EditionConfig.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Reads a value of dashboard-w5201.ini; the last line of a key wins.</summary>
        internal static int ReadStoredChoice(string key, int fallback)
        {
            int result = fallback;
            try
            {
                string path = W1131StartupOptions.DefaultSettingsPath;
                if (!File.Exists(path)) return fallback;
                string[] lines = File.ReadAllLines(path);
                // The schema line is searched across the whole file before any value is read, so
                // its position does not matter.
                bool schema2 = Array.Exists(lines, l => l.Trim().Equals("LanguageSchema=2", StringComparison.OrdinalIgnoreCase));
                foreach (string line in lines)
                {
                    int i = line.IndexOf('=');
                    int value;
                    // Lines without '=', with another key or with a non-integer value are skipped;
                    // the key comparison ignores case.
                    if (i < 0 || !line.Substring(0, i).Trim().Equals(key, StringComparison.OrdinalIgnoreCase) || !int.TryParse(line.Substring(i + 1).Trim(), out value)) continue;
                    // Without LanguageSchema=2 the old language numbers 1..5 are one slot lower.
                    if (key == "Language" && !schema2 && value >= 1 && value <= 5) value++;
                    // Later matches overwrite earlier ones. With key "Language" and no schema
                    // line, Language=2 yields 3, but with the schema line it stays 2. Values of 0
                    // or above 5 are never shifted, and the shift uses a case-sensitive key
                    // comparison, so it applies only to the exact key "Language".
                    result = value;
                }
            }
            catch { }
            // Any exception keeps whatever result held, which is the fallback when no line matched
            // before the error.
            return result;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            string message;
            // When closing is not allowed, the reason is shown and the close is cancelled, leaving
            // the dashboard open.
            if (!W6100MultiUser.CanCloseApplication(out message))
            {
                W500Localization.ShowMessage(message, W1703EditionConfig.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped first, so no tick writes to the label while the form is being
            // torn down.
            networkTimer.Stop();
            W500Localization.LanguageChanged -= OnLanguageChanged;
            // The hidden work window belongs to the dashboard, so it is disposed here unless it is
            // already disposed.
            if (host != null && !host.IsDisposed) host.Dispose();
            base.OnFormClosed(e);
        }
    }
}
