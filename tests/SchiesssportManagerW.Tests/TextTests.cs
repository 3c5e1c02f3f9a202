/*
 * Tests program texts and the helpers that shape what the window shows. A live dialog checks that
 * switching the language at runtime rewrites label texts and tooltips and switches them back,
 * while an object-bound list item is left as it is. A scan of the source files collects every text
 * key the code uses, directly or through helper calls, and checks that each has a non-empty text;
 * a further test checks the fallback to German for empty columns. Other tests cover club search
 * keys, club logos stored as Base64, syncing a club into the organization list, two-line control
 * numbers, logical millimetres and compact font scaling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace SchiesssportManagerW.Tests
{
    public class TextTests
    {
        private const string GermanLabel = "Feldnummern ein";
        private const string GermanTip = "Feldnummern aus";

        [Fact]
        public void WindowKeepsItsTextsThroughLanguageSwitch()
        {
            // The expected Russian texts are fetched up front, and the inequality shows a
            // translation really exists, since otherwise the switch would prove nothing.
            string russianLabel = W500Localization.ProgramTextForLanguage(GermanLabel, "ru");
            string russianTip = W500Localization.ProgramTextForLanguage(GermanTip, "ru");
            Assert.NotEqual(GermanLabel, russianLabel);
            List<string> seen = new List<string>();
            Exception failure = null;
            // Language 0 gives the German texts and language 1 the Russian ones, as the expected
            // sequence shows.
            W500Localization.SetLanguage(0);
            using (Form form = new Form { StartPosition = FormStartPosition.CenterParent, Size = new Size(400, 200) })
            using (ToolTip tip = new ToolTip())
            using (Timer timer = new Timer { Interval = 300 })
            {
                Label label = new Label { Text = GermanLabel, Dock = DockStyle.Top, AutoSize = false, Width = 380 };
                form.Controls.Add(label);
                W500Localization.SetToolTip(tip, label, GermanTip);
                // A list bound to objects shows the display member, which has no translation.
                ComboBox clubs = new ComboBox { DisplayMember = "Value", Dock = DockStyle.Top };
                clubs.Items.Add(new KeyValuePair<string, string>("c1", "SV Nord"));
                form.Controls.Add(clubs);
                // The tick runs inside the dialog's message loop, so all checks happen on a shown
                // form; the timer stops first so the checks run once.
                timer.Tick += delegate
                {
                    timer.Stop();
                    try
                    {
                        seen.Add(label.Text + "|" + tip.GetToolTip(label));
                        W500Localization.SetLanguage(1);
                        seen.Add(label.Text + "|" + tip.GetToolTip(label));
                        seen.Add(clubs.GetItemText(clubs.Items[0]));
                        W500Localization.SetLanguage(0);
                        seen.Add(label.Text + "|" + tip.GetToolTip(label));
                    }
                    catch (Exception ex) { failure = ex; }
                    // Closing the form ends the modal call below, so the test cannot hang while
                    // the checks run.
                    form.Close();
                };
                timer.Start();
                W400ThemeManager.ShowDialogPrepared(form, null);
            }
            // The language is reset even if the tick never ran, so later tests start with German.
            W500Localization.SetLanguage(0);
            Assert.Null(failure);
            // Expected order: German, then Russian after the switch, the list item unchanged as
            // "SV Nord", then German again.
            Assert.Equal(new[] { GermanLabel + "|" + GermanTip, russianLabel + "|" + russianTip, "SV Nord", GermanLabel + "|" + GermanTip }, seen.ToArray());
        }

        [Fact]
        public void EveryW6400KeyTheCodeUsesHasAText()
        {
            // Only .cs files directly in src are read; subfolders are not searched.
            string src = Path.Combine(ProjectRoot(), "src");
            // Keys handed on to a helper that looks them up: report lines, field help, glossary items
            // and list validation errors.
            Regex[] indirect =
            {
                new Regex("\\bLine\\(\"([A-Za-z0-9]+)\""),
                new Regex("SetW6400Help\\([^,()]+,\\s*\"([A-Za-z0-9]+)\"\\)"),
                new Regex("AppendW6400GlossaryItem\\(text,\\s*\"([A-Za-z0-9]+)\",\\s*\"([A-Za-z0-9]+)\"\\)"),
                new Regex("NormalizeStringList\\([^;]*,\\s*\"([A-Za-z0-9]+)\"\\);")
            };
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string file in Directory.GetFiles(src, "*.cs"))
            {
                string code = File.ReadAllText(file);
                // Group 2 is the literal key passed to T or F.
                foreach (Match match in Regex.Matches(code, "W6400Text\\.(T|F)\\(\"([^\"]+)\"")) keys.Add(match.Groups[2].Value);
                // The indirect patterns run only in files that look keys up through a variable or
                // set field help, and every capture group is kept, so a glossary call adds both of
                // its keys.
                if (code.Contains("W6400Text.T(labelKey)") || code.Contains("W6400Text.T(termKey)") || code.Contains("W6400Text.T(textKey)") || code.Contains("W6400Text.T(errorKey)") || code.Contains("SetW6400Help("))
                    foreach (Regex pattern in indirect)
                        foreach (Match match in pattern.Matches(code))
                            for (int g = 1; g < match.Groups.Count; g++) keys.Add(match.Groups[g].Value);
            }
            // Requiring more than 300 keys guards against broken patterns finding nothing, which
            // would let the missing-key check pass empty.
            Assert.True(keys.Count > 300, "keys found: " + keys.Count);
            List<string> missing = new List<string>();
            foreach (string key in keys)
            {
                // A key counts as missing if its text is blank or if the lookup throws, which an
                // unknown key does.
                try { if (string.IsNullOrWhiteSpace(W6400Text.T(key))) missing.Add(key); }
                catch (InvalidOperationException) { missing.Add(key); }
            }
            Assert.Empty(missing);
            // F fills exactly as many placeholders as its callers pass: {0} and {1} here.
            Assert.Equal("Version 2.0.0.0 (intern A02000) installiert", W6400Text.F("EventInstalledVersion", "2.0.0.0", "A02000"));
        }

        [Fact]
        public void W6400TextFallsBackToGermanForEmptyColumns()
        {
            try
            {
                // In language 1 "Yes" yields German "Ja" because its Russian column is empty,
                // while "Ready" has its own Russian text; finally restores German for other tests.
                W500Localization.SetLanguage(1);
                Assert.Equal("Ja", W6400Text.T("Yes"));
                Assert.Equal("Готово", W6400Text.T("Ready"));
            }
            finally { W500Localization.SetLanguage(0); }
            Assert.Throws<InvalidOperationException>(() => W6400Text.T("NoSuchKeyAnywhere"));
        }

        [Fact]
        public void ClubSearchKeyIgnoresCaseUmlautsAndPunctuation()
        {
            // Case is folded, ü becomes "ue", dots and hyphens become spaces, and runs of spaces
            // collapse and are trimmed.
            Assert.Equal("schuetzengilde st hubertus ost", W31ClubDirectoryTools.SearchKey("  Schützengilde  St. Hubertus-Ost "));
            Assert.Equal(W31ClubDirectoryTools.SearchKey("SCHUETZEN"), W31ClubDirectoryTools.SearchKey("schützen"));
            // Accents are dropped, so "Café" becomes "cafe", and null gives an empty key.
            Assert.Equal("cafe", W31ClubDirectoryTools.SearchKey("Café"));
            Assert.Equal("", W31ClubDirectoryTools.SearchKey(null));
            // Normalized keys let a partial name be found inside a longer club name.
            Assert.Contains(W31ClubDirectoryTools.SearchKey("Hubertus"), W31ClubDirectoryTools.SearchKey("SG St. Hubertus 1887 e.V."));
        }

        [Fact]
        public void ClubLogoRoundTripsThroughBase64()
        {
            ClubDirectoryRecord club = new ClubDirectoryRecord { Name = "SV Logo" };
            // A 7 by 5 PNG with one coloured pixel checks that both the size and the pixel data
            // survive the Base64 round trip.
            using (Bitmap source = new Bitmap(7, 5))
            using (MemoryStream stream = new MemoryStream())
            {
                source.SetPixel(3, 2, Color.FromArgb(255, 200, 40, 10));
                source.Save(stream, ImageFormat.Png);
                club.LogoDataBase64 = Convert.ToBase64String(stream.ToArray());
            }
            using (Image image = W31ClubDirectoryTools.ImageFromRecord(club))
            {
                Assert.NotNull(image);
                Assert.Equal(new Size(7, 5), image.Size);
                Assert.Equal(Color.FromArgb(255, 200, 40, 10).ToArgb(), ((Bitmap)image).GetPixel(3, 2).ToArgb());
            }
            // A null record, text that is not Base64 and valid Base64 that is not an image all
            // give null instead of an exception.
            Assert.Null(W31ClubDirectoryTools.ImageFromRecord(null));
            Assert.Null(W31ClubDirectoryTools.ImageFromRecord(new ClubDirectoryRecord { LogoDataBase64 = "kein Bild" }));
            Assert.Null(W31ClubDirectoryTools.ImageFromRecord(new ClubDirectoryRecord { LogoDataBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }) }));
        }

        [Fact]
        public void ClubDirectorySynchronizesOneOrganization()
        {
            // EnsureDefaults replaces a null club directory with a list.
            AppData data = new AppData { ClubDirectory = null };
            W31ClubDirectoryTools.EnsureDefaults(data);
            Assert.NotNull(data.ClubDirectory);
            ClubDirectoryRecord club = new ClubDirectoryRecord { Name = "SV Testhausen 1900", Federation = "DSU", State = "Hessen", OrganizationCode = "2600042" };
            data.ClubDirectory.Add(club);
            // Syncing creates exactly one organization with the club's name, copying the
            // organization code and turning State into Region.
            W31ClubDirectoryTools.SynchronizeOrganization(data, club);
            OrganizationRecord organization = Assert.Single(data.Organizations, x => x.Name == club.Name);
            Assert.Equal("2600042", organization.OrganizationCode);
            Assert.Equal("Hessen", organization.Region);
            int revision = organization.Revision;
            // Syncing again with nothing changed keeps the revision; a changed state updates the
            // region and raises the revision by exactly one.
            W31ClubDirectoryTools.SynchronizeOrganization(data, club);
            Assert.Single(data.Organizations, x => x.Name == club.Name);
            Assert.Equal(revision, organization.Revision);
            club.State = "Bayern";
            W31ClubDirectoryTools.SynchronizeOrganization(data, club);
            Assert.Equal("Bayern", organization.Region);
            Assert.Equal(revision + 1, organization.Revision);
        }

        [Fact]
        public void NumberedControlShowsItsNumberOnOwnLine()
        {
            // The tag marks the box for two-line display; after Attach the number before the first
            // space goes on its own line.
            using (CheckBox box = new CheckBox { Text = "W-10-02-81 Text speichern", Tag = "W5210-TwoLineNumber" })
            {
                W5210ControlNumbering.Attach(box);
                Assert.Equal("W-10-02-81" + Environment.NewLine + "Text speichern", box.Text);
                // The split still applies to text set later, such as a translated label.
                box.Text = "W-10-02-81 Сохранить текст";
                Assert.Equal("W-10-02-81" + Environment.NewLine + "Сохранить текст", box.Text);
            }
            // 25.4 mm is one inch, so 96 logical units means 96 units per inch.
            Assert.Equal(96, MainForm.W2309LogicalMillimetres(25.4));
        }

        [Fact]
        public void CompactLayoutShrinksInheritedFontsOnlyOnce()
        {
            // The label inherits the form's 10 pt font through two panels; after Apply it must be
            // 9.5 pt, a single step, not one more shrink for each nesting level.
            using (Form form = new Form { Font = new Font("Segoe UI", 10f) })
            {
                Panel outer = new Panel(), inner = new Panel();
                Label label = new Label { Text = "Tiefe Beschriftung" };
                inner.Controls.Add(label); outer.Controls.Add(inner); form.Controls.Add(outer);
                W5209ResponsiveLayout.Apply(form);
                Assert.Equal(9.5f, label.Font.SizeInPoints, 2);
            }
        }

        /// <summary>
        /// Walks up from the test output folder until it finds the project file; reaching the drive
        /// root gives null, which fails the assertion.
        /// </summary>
        private static string ProjectRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "SchiesssportManagerW.csproj"))) folder = folder.Parent;
            Assert.NotNull(folder);
            return folder.FullName;
        }
    }
}
