/*
 * Tests of invitation campaigns and starter packages. Campaign jobs are private MainForm methods
 * called by reflection on a form whose Form base is constructed but whose MainForm constructor is
 * not. They run on their own STA thread, where a WinForms timer hands each open form to a callback
 * that closes message boxes or fills in dialogs. Results are checked through the files written
 * into a per-test folder: PDFs, .eml drafts and .wsx packages. Other tests cover W1800Storage
 * saving and loading, refusal of changed packages, names of built-in templates and XML
 * serialization of AppData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace SchiesssportManagerW.Tests
{
    public class InvitationTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test keeps the output folders of different tests apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "w-invitation-tests-" + Guid.NewGuid().ToString("N"));

        public InvitationTests() { Directory.CreateDirectory(folder); }

        /// <summary>
        /// An IOException during cleanup is ignored so that it does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        /// <summary>
        /// clubAndMail holds pairs of club name and address. ClubId uses the index of the name, so
        /// two pairs give club0 and club2. The texts contain placeholders such as {Verein} and
        /// {Wettkampf}.
        /// </summary>
        private static InvitationCampaignRecord Campaign(bool wsx, params string[] clubAndMail)
        {
            InvitationCampaignRecord campaign = new InvitationCampaignRecord
            {
                CompetitionId = "c1", CompetitionName = "Kreismeisterschaft", CompetitionDate = new DateTime(2027, 3, 6), StartTime = "09:00",
                Deadline = new DateTime(2027, 2, 20), HostClub = "SV Gastgeber", Venue = "Schiessstand", DisciplinesText = "LG 10 m\r\nLP 10 m",
                Subject = "Einladung – {Wettkampf}", InvitationText = "wir laden {Verein} zu {Wettkampf} ein.", MailBody = "Anbei die Einladung für {Verein}.",
                OutputMode = "E-Mail-Programm", CreateWsxPackages = wsx
            };
            // An odd number of arguments would read past the end of the array, so callers always
            // pass pairs.
            for (int i = 0; i < clubAndMail.Length; i += 2)
                campaign.Recipients.Add(new InvitationRecipientRecord { ClubId = "club" + i, ClubName = clubAndMail[i], Email = clubAndMail[i + 1] });
            return campaign;
        }

        /// <summary>Runs the 8.0 job ExecuteW2007Campaign and closes its message boxes.</summary>
        private AppData RunCampaign(InvitationCampaignRecord campaign)
        {
            AppData data = new AppData();
            RunJob(data, "ExecuteW2007Campaign", new object[] { campaign }, open =>
            {
                // Only message boxes are closed; every other form is left alone.
                if (!open.GetType().Name.Contains("MessageBox")) return;
                // BeginInvoke is used when the form belongs to another thread, so Close runs on
                // the form's own thread.
                if (open.InvokeRequired) open.BeginInvoke((Action)open.Close); else open.Close();
            });
            return data;
        }

        /// <summary>
        /// Runs a MainForm job on a main window without its start-up (read-only, so SaveData
        /// writes nothing); a timer hands every open form to answer, as a user would.
        /// </summary>
        private void RunJob(AppData data, string method, object[] args, Action<Form> answer)
        {
            MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            GC.SuppressFinalize(form);
            // Only the Form part is constructed, so the job's dialogs have a real owner window.
            typeof(Form).GetConstructor(Type.EmptyTypes).Invoke(form, null);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // dataDirectory points at the test folder, so every output the job writes lands there
            // and is deleted with it.
            typeof(MainForm).GetField("dataDirectory", flags).SetValue(form, folder);
            typeof(MainForm).GetField("data", flags).SetValue(form, data);
            typeof(MainForm).GetProperty("readOnlyMode", flags).SetValue(form, true);
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                // The timer is created on the job thread, so its Tick is raised by that thread's
                // message loop, which keeps running while the job shows modal dialogs.
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    // ToArray copies the list first, because closing a form changes
                    // Application.OpenForms while it is being walked.
                    timer.Tick += (s, e) => { foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) answer(open); };
                    timer.Start();
                    // Reflection wraps exceptions in TargetInvocationException. The inner
                    // exception is kept and thrown again on the test thread.
                    try { typeof(MainForm).GetMethod(method, flags).Invoke(form, args); }
                    catch (TargetInvocationException ex) { error = ex.InnerException; }
                }
            });
            // WinForms dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The two-minute limit fails the test if a dialog stays unanswered, instead of hanging
            // forever.
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)));
            if (error != null) throw new InvalidOperationException(method, error);
        }

        [Fact]
        public void CampaignForTwoClubsWritesInvitationsReportAndDrafts()
        {
            InvitationCampaignRecord campaign = Campaign(false, "SV Nord", "nord@example.org", "SV Sued", "sued@example.org");
            AppData data = RunCampaign(campaign);

            // Assert.Same checks that the campaign object itself was stored, not a copy.
            Assert.Same(campaign, data.InvitationCampaigns.Single());
            Assert.StartsWith(Path.Combine(folder, "Einladungen"), campaign.OutputFolder);
            // The report is recognized as a PDF by its header.
            Assert.StartsWith("%PDF-1.4", File.ReadAllText(campaign.InternalReportPath));
            foreach (InvitationRecipientRecord recipient in campaign.Recipients)
            {
                // Spaces in the club name become hyphens, so "SV Nord" gives
                // Einladung-Kreismeisterschaft-SV-Nord.pdf.
                Assert.Equal(Path.Combine(campaign.OutputFolder, "Einladung-Kreismeisterschaft-" + recipient.ClubName.Replace(' ', '-') + ".pdf"), recipient.PdfPath);
                Assert.StartsWith("%PDF-1.4", File.ReadAllText(recipient.PdfPath));
                // Without a mail program here the draft still stays; with one it was opened.
                Assert.Contains(recipient.DispatchStatus, new[] { "E-Mail-Entwurf geöffnet", "Versand fehlgeschlagen" });
                // Each draft is found by its To header, including the CRLF, so an address that is
                // a prefix of another cannot match.
                string draft = Directory.GetFiles(campaign.OutputFolder, "*.eml").Select(File.ReadAllText).Single(x => x.Contains("To: " + recipient.Email + "\r\n"));
                Assert.Contains("X-Unsent: 1", draft);
                Assert.Contains("Content-Disposition: attachment; filename=\"" + Path.GetFileName(recipient.PdfPath) + "\"", draft);
                Assert.Contains("Content-Type: application/pdf", draft);
            }
            // Exactly one draft per recipient is expected.
            Assert.Equal(2, Directory.GetFiles(campaign.OutputFolder, "*.eml").Length);
        }

        [Fact]
        public void ClubWithInvalidAddressIsMarkedFailedWithoutDraft()
        {
            // The second address has a doubled @ and no top-level domain.
            InvitationCampaignRecord campaign = Campaign(false, "SV Nord", "nord@example.org", "SV Kaputt", "kaputt@@example");
            RunCampaign(campaign);

            InvitationRecipientRecord invalid = campaign.Recipients.Single(x => x.ClubName == "SV Kaputt");
            Assert.Equal("Versand fehlgeschlagen", invalid.DispatchStatus);
            // Status mirrors DispatchStatus for the failed recipient.
            Assert.Equal(invalid.DispatchStatus, invalid.Status);
            Assert.Equal("Die E-Mail-Adresse ist ungültig.", invalid.Error);
            // The PDF is still written even though dispatch failed.
            Assert.True(File.Exists(invalid.PdfPath));
            Assert.DoesNotContain(Directory.GetFiles(campaign.OutputFolder, "*.eml").Select(File.ReadAllText), x => x.Contains("kaputt"));
        }

        [Fact]
        public void BuiltInTemplatesLastSavedUnderTheirDutchNamesKeepTheirTexts()
        {
            // Switches to language 0 before checking the names, since the expected names depend on
            // the active language.
            W500Localization.SetLanguage(0);
            Assert.Equal("Standard – sportlich", W2007Text.LocalizeBuiltIn(new W2007InvitationTemplateRecord { Id = "a", Name = "Standaard – sportief", BuiltIn = true }).Name);
            Assert.Equal("Kurz und freundlich", W2007Text.LocalizeBuiltIn(new W2007InvitationTemplateRecord { Id = "b", Name = "Kort en vriendelijk", BuiltIn = true }).Name);
        }

        [Fact]
        public void CampaignWithPackagesAttachesAWsxTheGuestClubCanRead()
        {
            InvitationCampaignRecord campaign = Campaign(true, "SV Nord", "nord@example.org");
            RunCampaign(campaign);

            InvitationRecipientRecord recipient = campaign.Recipients.Single();
            // The attached .wsx is read back as an Invitation for the guest club.
            W1800StarterPackage invitation = W1800Storage.LoadStarterPackage(recipient.WsxPath);
            Assert.Equal("Invitation", invitation.PackageType);
            Assert.Equal("SV Nord", invitation.GuestClubName);
            // The allowed disciplines come from the CRLF-separated lines of DisciplinesText.
            Assert.Equal(new[] { "LG 10 m", "LP 10 m" }, invitation.AllowedDisciplines);
            Assert.Equal(campaign.Deadline, invitation.Deadline);
            // The job also records the invitation in the exchange store of the data folder, under
            // the same PackageId.
            Assert.Equal(invitation.PackageId, W1800Storage.LoadExchangeStore(folder).Invitations.Single().PackageId);
            string draft = File.ReadAllText(Directory.GetFiles(campaign.OutputFolder, "*.eml").Single());
            Assert.Contains("filename=\"" + Path.GetFileName(recipient.WsxPath) + "\"", draft);
        }

        [Fact]
        public void StarterPackageWrittenBy22ReadsBackWithEntries()
        {
            W1800StarterPackage package = new W1800StarterPackage
            {
                PackageType = "Submission", CompetitionId = "c1", CompetitionName = "Kreismeisterschaft", GuestClubName = "SV Nord", Revision = 2,
                WithdrawalDeadline = new DateTime(2027, 2, 27), EntryDeadline = W1800Date.Text(new DateTime(2027, 2, 20))
            };
            package.Entries.Add(new W1800StarterEntry { MemberId = "m1", FirstName = "Anna", LastName = "Ärger", Discipline = "LG 10 m", ClassName = "Damen", StartLabel = "Start 1", DateOfBirth = "2001-05-04", Gender = "w" });
            package.Entries.Add(new W1800StarterEntry { MemberId = "m2", FirstName = "Bernd", LastName = "Bauer", Discipline = "LP 10 m", ClassName = "Herren", StartLabel = "Start 2" });

            // Saving into a folder sets Filename on the package itself, and the load below uses
            // it.
            W1800Storage.SaveStarterPackage(folder, package);
            W1800StarterPackage read = W1800Storage.LoadStarterPackage(package.Filename);

            // The name is built from the package type, the competition, the club with hyphens for
            // spaces, and R plus the revision.
            Assert.Equal(Path.Combine(folder, "Starteraustausch", "W-Meldung-Kreismeisterschaft-SV-Nord-R2.wsx"), package.Filename);
            Assert.Equal(package.PackageId, read.PackageId);
            // EntryDeadline is kept as text in year-month-day form.
            Assert.Equal("2027-02-20", read.EntryDeadline);
            Assert.Equal(package.WithdrawalDeadline, read.WithdrawalDeadline);
            // The second entry has no birth date or gender, so its line ends in two spaces. The
            // non-ASCII last name must also survive.
            Assert.Equal(new[] { "Anna Ärger 2001-05-04 w", "Bernd Bauer  " }, read.Entries.Select(x => x.FirstName + " " + x.LastName + " " + x.DateOfBirth + " " + x.Gender));
            // Entry RecordIds must come back the same, not newly created.
            Assert.Equal(package.Entries.Select(x => x.RecordId), read.Entries.Select(x => x.RecordId));
        }

        [Fact]
        public void SubmissionForAStoredInvitationKeepsItsReservationInTheStore()
        {
            W1800StarterPackage invitation = new W1800StarterPackage { PackageType = "Invitation", CompetitionId = "c1", CompetitionName = "Kreismeisterschaft", HostClubName = "SV Gastgeber" };
            invitation.AllowedDisciplines.Add("LG 10 m"); invitation.AllowedClasses.Add("Damen"); invitation.AllowedStarts.Add("Start 1");
            W1800ExchangeStoreData store = new W1800ExchangeStoreData();
            store.Invitations.Add(invitation);
            W1800Storage.SaveExchangeStore(folder, store);
            AppData data = new AppData();
            // One active member of the guest club, so the grid has exactly one row.
            data.Members.Add(new MemberRecord { Id = "m1", FirstName = "Anna", LastName = "Adler", Club = "SV Nord", Active = true });
            bool created = false;
            // Accepts the invitation choice, ticks the member in the grid and creates the file, as a user does.
            RunJob(data, "CreateW1800SubmissionPackage", null, open =>
            {
                // Hidden forms are skipped.
                if (!open.Visible) return;
                DataGridView grid = open.Controls.OfType<DataGridView>().FirstOrDefault();
                if (open.GetType().Name.Contains("MessageBox")) open.Close();
                else if (grid == null) open.DialogResult = DialogResult.OK;
                else if (!created) { created = true; grid.Rows[0].Cells["Selected"].Value = true; open.BeginInvoke((Action)open.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Last().PerformClick); }
            });

            W1800ExchangeStoreData read = W1800Storage.LoadExchangeStore(folder);
            W1800StarterPackage submission = read.Submissions.Single();
            Assert.Equal("Anna", submission.Entries.Single().FirstName);
            // The submission's id is recorded as a reservation on the stored invitation.
            Assert.Equal(submission.PackageId, read.Invitations.Single().GuestClubReservations.Single().PackageId);
        }

        [Fact]
        public void ChangedStarterPackageIsRefused()
        {
            W1800StarterPackage package = new W1800StarterPackage { PackageType = "Invitation", CompetitionName = "Kreismeisterschaft" };
            string path = Path.Combine(folder, "einladung.wsx");
            W1800Storage.SaveStarterPackage(path, package);
            // Changing the competition name after saving must make loading throw.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Kreismeisterschaft", "Landesmeisterschaft"));

            Assert.Throws<InvalidDataException>(() => W1800Storage.LoadStarterPackage(path));
        }

        [Fact]
        public void CampaignSurvivesSaveAndLoadOfTheData()
        {
            AppData data = new AppData();
            // The second recipient has an empty address. That is only stored here and must survive
            // serialization.
            InvitationCampaignRecord campaign = Campaign(true, "SV Nord", "nord@example.org", "SV Sued", "");
            campaign.Recipients[0].DispatchStatus = "E-Mail-Entwurf geöffnet";
            campaign.Recipients[0].StatusChangedManually = true;
            campaign.Revision = 3;
            data.InvitationCampaigns.Add(campaign);
            string path = Path.Combine(folder, "daten.xml");
            // The XmlSerializer round trip stands for saving and loading the application data.
            XmlSerializer serializer = new XmlSerializer(typeof(AppData));
            using (FileStream stream = File.Create(path)) serializer.Serialize(stream, data);
            AppData loaded;
            using (FileStream stream = File.OpenRead(path)) loaded = (AppData)serializer.Deserialize(stream);

            InvitationCampaignRecord read = loaded.InvitationCampaigns.Single();
            Assert.Equal(campaign.Id, read.Id);
            Assert.Equal(campaign.Deadline, read.Deadline);
            Assert.Equal(campaign.Subject, read.Subject);
            Assert.True(read.CreateWsxPackages);
            Assert.Equal(3, read.Revision);
            Assert.Equal(new[] { "SV Nord", "SV Sued" }, read.Recipients.Select(x => x.ClubName));
            Assert.Equal("E-Mail-Entwurf geöffnet", read.Recipients[0].DispatchStatus);
            Assert.True(read.Recipients[0].StatusChangedManually);
            // The recipient Id is kept as stored, not created anew on load.
            Assert.Equal(campaign.Recipients[1].Id, read.Recipients[1].Id);
        }
    }
}
