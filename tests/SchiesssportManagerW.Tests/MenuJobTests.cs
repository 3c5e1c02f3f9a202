/*
 * Tests jobs behind the main window's menus: importing members from CSV, recognising a known
 * member, taking a club over from the club directory, the quality report, finding update packages,
 * refusing unsigned document packages, and reading back a filled Excel registration template.
 * Private MainForm methods are reached by reflection on a form whose constructor never ran, so
 * only the fields set in NewMainForm hold values. xUnit builds a new instance of the class for
 * each test, so every test gets its own temporary folder, created in the constructor and deleted
 * in Dispose. Message boxes raised during a click are closed by a WinForms timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace SchiesssportManagerW.Tests
{
    public class MenuJobTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form makes the folder name unique to this instance, so tests and
        /// leftover runs never share files.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "w-menu-tests-" + Guid.NewGuid().ToString("N"));

        public MenuJobTests() { Directory.CreateDirectory(temp); }

        /// <summary>
        /// Errors are swallowed so a file still held open cannot turn a passed test into a failure;
        /// the folder then stays in the temp path.
        /// </summary>
        public void Dispose() { try { Directory.Delete(temp, true); } catch { } }

        /// <summary>
        /// A MainForm whose constructor did not run: only the fields set here are used by the
        /// helpers under test, none of which touch controls.
        /// </summary>
        private MainForm NewMainForm(AppData data)
        {
            // GetUninitializedObject allocates the form without running any constructor, so there
            // are no controls or window handle, and every field not set below keeps its default.
            MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            // Its base constructor never ran, so it must not reach the finalizer.
            GC.SuppressFinalize(form);
            // Field names must match MainForm's private instance fields exactly; GetField returns
            // null for an unknown name and SetValue then throws.
            Set(form, "data", data);
            Set(form, "dataDirectory", temp);
            // The data file lies inside the test folder, so anything a helper saves stays within
            // this test.
            Set(form, "dataFile", Path.Combine(temp, "daten.xml"));
            return form;
        }

        private static void Set(object target, string field, object value)
        {
            typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        private static object Call(object target, string method, params object[] args)
        {
            // The first method with this name and parameter count wins; overloads with the same
            // count are not told apart, and a missing method makes First throw.
            MethodInfo info = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length);
            // Static methods get a null target; the inner exception is rethrown so a test sees the
            // method's own exception instead of the reflection wrapper.
            try { return info.Invoke(info.IsStatic ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>The same steps ImportMembersCsv runs after the file was chosen.</summary>
        private static void ImportCsv(MainForm form, AppData data, string path)
        {
            // lines[0] must be the header row, so an empty file fails here with an index error.
            string[] lines = (string[])Call(form, "ReadCsvLinesUtf8First", path);
            // Headers are trimmed and lose trailing '*', so "Vorname*" and "Vorname" both reach
            // Canonical as "Vorname".
            List<string> headers = ((List<string>)Call(form, "ParseDelimitedLine", lines[0], ';')).Select(x => W500Localization.Canonical(x.Trim().TrimEnd('*'))).ToList();
            for (int i = 1; i < lines.Length; i++)
            {
                List<string> row = (List<string>)Call(form, "ParseDelimitedLine", lines[i], ';');
                Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A row shorter than the header gets "" for its missing columns, and cells beyond
                // the last header are dropped; the dictionary ignores case, so "verein" finds
                // "Verein".
                for (int c = 0; c < headers.Count; c++) v[headers[c]] = c < row.Count ? row[c].Trim() : "";
                // The result of Prefer, fed with the row's club and the text "Gastgeber", is used
                // both to match the member and as the club added to the list.
                string club = (string)Call(form, "Prefer", Call(form, "Value", v, "Verein"), "Gastgeber");
                MemberRecord existing = (MemberRecord)Call(form, "FindExistingMember", v, club);
                // A new record is added to the list before it is filled, so FillMember writes into
                // the object the list holds.
                if (existing == null) { existing = new MemberRecord(); data.Members.Add(existing); }
                Call(form, "FillMember", existing, v, club, Call(form, "Value", v, "Melde-ID"));
                // AddClub runs once per row; the first test expects one club entry after four rows
                // of the same club.
                Call(form, "AddClub", club);
            }
        }

        [Fact]
        public void CsvMembersAreImportedOnceAndMergedOnRepeat()
        {
            AppData data = new AppData();
            MainForm form = NewMainForm(data);
            string csv = Path.Combine(temp, "mitglieder.csv");
            // UTF8Encoding(true) writes a byte order mark; the second row leaves birth date and
            // e-mail empty.
            File.WriteAllText(csv, "Melde-ID;Vorname*;Nachname*;Geburtsdatum;Verein;E-Mail\r\nS1;Anna;Adler;1990-03-04;SV Nord;anna@example.org\r\nS2;Bernd;Berg;;SV Nord;\r\n", new UTF8Encoding(true));

            ImportCsv(form, data, csv);
            Assert.Equal(2, data.Members.Count);
            MemberRecord anna = data.Members.Single(x => x.FirstName == "Anna");
            // The year-month-day birth date is stored as day.month.year.
            Assert.Equal("04.03.1990", anna.BirthDate);
            Assert.Equal("SV Nord", anna.Club);

            // Only the second row changes, gaining an e-mail address, so the repeat import must
            // update that member, not add one.
            File.WriteAllText(csv, File.ReadAllText(csv).Replace("Berg;;SV Nord;", "Berg;;SV Nord;bernd@example.org"), new UTF8Encoding(true));
            ImportCsv(form, data, csv);
            // The count stays 2, so FindExistingMember matched both rows of the second run.
            Assert.Equal(2, data.Members.Count);
            Assert.Equal("bernd@example.org", data.Members.Single(x => x.FirstName == "Bernd").Email);
            Assert.Single(data.Clubs, x => x == "SV Nord");

            // A file saved in the Windows ANSI code page keeps its umlauts.
            File.WriteAllText(csv, "Vorname*;Nachname*;Verein\r\nJürgen;Müller;SV Nord\r\n", Encoding.GetEncoding(1252));
            // This file has no Melde-ID or birth date column, so its row becomes a third member.
            ImportCsv(form, data, csv);
            // A reader that only understood UTF-8 would not reproduce the umlauts read from the
            // code page 1252 file.
            Assert.Equal("Müller", data.Members.Single(x => x.FirstName == "Jürgen").LastName);
        }

        [Fact]
        public void SameNameInAnotherClubOrWithOtherBirthDateIsANewMember()
        {
            AppData data = new AppData();
            data.Members.Add(new MemberRecord { FirstName = "Anna", LastName = "Adler", Club = "SV Nord", BirthDate = "04.03.1990" });
            MainForm form = NewMainForm(data);
            // The row's names differ in case from the stored record, and its birth date is empty.
            Dictionary<string, string> row = new Dictionary<string, string> { { "Vorname", "anna" }, { "Nachname", "ADLER" }, { "Geburtsdatum", "" } };
            // Names and club match regardless of case, and an empty birth date in the row does not
            // prevent the match.
            Assert.NotNull(Call(form, "FindExistingMember", row, "sv nord"));
            Assert.Null(Call(form, "FindExistingMember", row, "SV Süd"));
            // With names and club equal, a birth date that differs from the stored one makes the
            // row a new member.
            row["Geburtsdatum"] = "05.03.1990";
            Assert.Null(Call(form, "FindExistingMember", row, "SV Nord"));
        }

        [Fact]
        public void ClubTakenFromDirectoryAppearsInClubList()
        {
            AppData data = new AppData();
            data.ClubDirectory.Add(new ClubDirectoryRecord { Id = "c1", Name = "SV Testhausen 1920", City = "Testhausen", Active = true, Revision = 1 });
            int saves = 0;
            // The callback counts how often the form asks for a save.
            using (W31ClubDirectoryForm form = new W31ClubDirectoryForm(data, () => saves++, false))
            {
                // Show makes the form and its button visible, which PerformClick needs before it
                // raises Click.
                form.Show();
                // The first TextBox in depth-first control order receives the search text; the
                // club is matched by its city.
                All(form).OfType<TextBox>().First().Text = "Testhausen";
                Button take = All(form).OfType<Button>().Single(b => b.Text == "Ausgewählten Verein übernehmen");
                // A modal message box runs its own message loop, so the timer still ticks and
                // closes it, letting PerformClick return.
                using (Timer closer = CloseMessageBoxes()) take.PerformClick();
                form.Close();
            }
            Assert.Contains("SV Testhausen 1920", data.Clubs);
            Assert.True(saves > 0);
        }

        [Fact]
        public void QualityReportNamesPlantedFault()
        {
            AppData data = new AppData();
            data.Members.Add(new MemberRecord { FirstName = "Anna", LastName = "Adler", Club = "SV Nord" });
            // The registration names a member id that no member in Members has.
            data.StartRegistrations.Add(new StartRegistration { MemberId = "GEISTER-4711", CompetitionName = "Frühjahrspokal", DisciplineCode = "K2" });
            // The report is built from a form that has only its data fields set.
            string report = W5223QualityHardening.BuildAuditReport(NewMainForm(data));
            Assert.Contains("FEHLER", report);
            Assert.Contains("GEISTER-4711", report);
            Assert.DoesNotContain("Keine Fehler gefunden", report);
        }

        [Fact]
        public void NewerUpdatePackageIsFoundAndOlderIsNot()
        {
            MainForm form = NewMainForm(new AppData());
            Version installed = MainForm.W6328InstalledInternalVersion;
            string folder = Path.Combine(temp, "Updates");
            Directory.CreateDirectory(folder);
            string newer = Zip(Path.Combine(folder, "paket-a.zip"), "W-Update.txt", "VISIBLE_VERSION=W-1.1.3.2\r\nTECHNICAL_VERSION=" + new Version(installed.Major, installed.Minor, installed.Build + 1, 0));
            string older = Zip(Path.Combine(folder, "paket-b.zip"), "W-Update.txt", "TECHNICAL_VERSION=" + new Version(installed.Major, installed.Minor, installed.Build - 1, 0));
            List<string> found = new List<string>();
            foreach (string file in Directory.GetFiles(folder, "*.zip"))
            {
                // The null slot receives the out value, so after Invoke args[1] holds the version
                // read from the package.
                object[] args = { file, null };
                MethodInfo read = typeof(MainForm).GetMethod("TryReadW1101PackageVersion", BindingFlags.Instance | BindingFlags.NonPublic);
                // Only packages whose version was read and is strictly greater than the installed
                // one are kept; an equal version is not an update.
                if ((bool)read.Invoke(form, args) && ((Version)args[1]).CompareTo(installed) > 0) found.Add(file);
            }
            Assert.Equal(new[] { newer }, found);
            Assert.DoesNotContain(older, found);
        }

        [Fact]
        public void UnsignedDocumentPackageIsRefused()
        {
            string package = Path.Combine(temp, "dokumente.wdu");
            using (ZipArchive zip = new ZipArchive(File.Create(package), ZipArchiveMode.Create))
            {
                // The manifest lists one document and the archive holds no signature entry.
                Write(zip, "W-Dokumente.manifest.json", "{\"Format\":\"W-DOCUMENT-CATALOG\",\"FormatVersion\":\"1.0\",\"Revision\":9,\"Documents\":[{\"LanguageCode\":\"DE\",\"Role\":\"FLYER\",\"RelativePath\":\"DE/Flyer.pdf\",\"Size\":4,\"Pages\":1,\"Sha256\":\"" + new string('0', 64) + "\"}]}");
                Write(zip, "DE/Flyer.pdf", "%PDF");
            }
            W6328DocumentUpdateResult result = W6328DocumentUpdater.Import(package);
            // The package is recognised as a document package but not imported.
            Assert.True(result.Recognized);
            Assert.False(result.Success);
            Assert.Contains("nicht signiert", result.Message);

            // A signature that does not verify is refused the same way.
            using (ZipArchive zip = new ZipArchive(File.Open(package, FileMode.Open), ZipArchiveMode.Update))
                using (Stream s = zip.CreateEntry("W-Dokumente.manifest.sig").Open()) s.Write(new byte[384], 0, 384);
            result = W6328DocumentUpdater.Import(package);
            Assert.False(result.Success);
            Assert.Contains("Signatur", result.Message);
            W6328DocumentCatalog catalog; string error;
            // Whether or not an active catalog loads, it must not be revision 9 from the refused
            // package.
            Assert.False(W6328DocumentUpdater.TryLoadActiveCatalog(out catalog, out error) && catalog.Revision == 9);
        }

        [Fact]
        public void ExcelTemplateFilledWithTwoShootersIsReadBack()
        {
            string path = Path.Combine(temp, "meldung.xlsx");
            // The template is written with competition name, date, two clubs and a version string;
            // only the second club is expected back as the guest club.
            XlsxLite.WriteRegistrationTemplate(path, "Frühjahrspokal", new DateTime(2026, 4, 18), "SV Nord", "SV Süd", "1.0");
            // Member rows go into the first sheet, start rows into the second.
            FillRows(path, "xl/worksheets/sheet1.xml", new[] { "S1", "Anna", "Adler" }, new[] { "S2", "Bernd", "Berg" });
            FillRows(path, "xl/worksheets/sheet2.xml", new[] { "S1", "K2" }, new[] { "S2", "K18" });

            RegistrationImportFile import = XlsxLite.ReadRegistrationTemplate(path);
            Assert.Equal("Frühjahrspokal", import.CompetitionName);
            Assert.Equal(new DateTime(2026, 4, 18), import.CompetitionDate);
            Assert.Equal("SV Süd", import.GuestClub);
            // Cells are read back by header name, so each row keeps its own values in its own
            // columns.
            Assert.Equal(new[] { "S1|Anna|Adler", "S2|Bernd|Berg" }, import.MemberRows.Select(r => r["Melde-ID"] + "|" + r["Vorname"] + "|" + r["Nachname"]));
            Assert.Equal(new[] { "S1|K2", "S2|K18" }, import.StartRows.Select(r => r["Melde-ID"] + "|" + r["Disziplin"]));
        }

        /// <summary>Types rows under the header row 7 of a sheet, as a guest club fills the template.</summary>
        private static void FillRows(string path, string sheet, params string[][] rows)
        {
            using (ZipArchive zip = new ZipArchive(File.Open(path, FileMode.Open), ZipArchiveMode.Update))
            {
                ZipArchiveEntry entry = zip.GetEntry(sheet);
                XDocument doc;
                using (Stream s = entry.Open()) doc = XDocument.Load(s);
                // New elements take the root's namespace; without it they would not be recognised
                // as sheet elements.
                XNamespace ns = doc.Root.Name.Namespace;
                // Single requires exactly one sheetData element in the sheet.
                XElement data = doc.Descendants(ns + "sheetData").Single();
                for (int r = 0; r < rows.Length; r++)
                    data.Add(new XElement(ns + "row", new XAttribute("r", 8 + r), rows[r].Select((v, c) => new XElement(ns + "c", new XAttribute("r", (char)('A' + c) + (8 + r).ToString()), new XAttribute("t", "inlineStr"), new XElement(ns + "is", new XElement(ns + "t", v))))));
                // The old entry is deleted and a new one written, so the saved XML replaces its
                // content entirely.
                entry.Delete();
                using (Stream s = zip.CreateEntry(sheet).Open()) doc.Save(s);
            }
        }

        private static string Zip(string path, string entry, string text)
        {
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create)) Write(zip, entry, text);
            return path;
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            // UTF8Encoding(false) writes no byte order mark, so each entry starts with its first
            // character.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(text);
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth-first in pre-order: each control is returned before its children.
            foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; }
        }

        /// <summary>Closes message boxes shown while the returned timer lives.</summary>
        private static Timer CloseMessageBoxes()
        {
            // A WinForms timer ticks on the thread that runs the message loop, every 150 ms while
            // it lives.
            Timer timer = new Timer { Interval = 150 };
            timer.Tick += delegate
            {
                // Forms are matched by a type name containing "MessageBox"; ToList copies the set
                // first because closing a form changes OpenForms.
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.GetType().FullName.Contains("MessageBox")).ToList()) open.Close();
            };
            timer.Start();
            return timer;
        }
    }
}
