/*
 * Loads the competition data store into the form, fills in missing values in every loaded record,
 * and saves it back through the multi-user layer. LoadData and SaveData both pass data through
 * NormalizeLoadedData, so the rest of the form can rely on non-null lists, ids, timestamps and
 * revisions. A save that reports a changed server generation is not retried: the server state is
 * reloaded and a dedicated conflict exception is raised, and any failed reload sets
 * dataWriteBlocked. The history combo, the delete checkbox and button, and
 * selectedCompetitionIdForDelete are kept in step by RefreshHistory, HistoryChanged and
 * UpdateCompetitionDeleteUi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Repairs a loaded object graph in place, filling only values that are missing or out of
        /// range. Because of this, it can run after a load, before and after every save, and on the
        /// empty fallback data, and running it again changes nothing that is already set. The
        /// exceptions are the fixed host club and director, which are forced on every run when they
        /// are not editable. Null input returns without effect.
        /// </summary>
        private void NormalizeLoadedData(AppData loaded)
        {
            if (loaded == null) { return; }
            if (loaded.Competitions == null) { loaded.Competitions = new List<CompetitionRecord>(); }
            if (loaded.Clubs == null) { loaded.Clubs = new List<string>(); }
            if (loaded.Members == null) { loaded.Members = new List<MemberRecord>(); }
            if (loaded.StartRegistrations == null) { loaded.StartRegistrations = new List<StartRegistration>(); }
            if (loaded.CustomDisciplines == null) { loaded.CustomDisciplines = new List<CustomDisciplineRecord>(); }
            if (loaded.Organizations == null) { loaded.Organizations = new List<OrganizationRecord>(); }
            if (loaded.Memberships == null) { loaded.Memberships = new List<MembershipRecord>(); }
            if (loaded.ImportLogs == null) { loaded.ImportLogs = new List<ImportLogRecord>(); }
            if (loaded.MobileSessions == null) { loaded.MobileSessions = new List<MobileSessionRecord>(); }
            if (loaded.ClubDirectory == null) { loaded.ClubDirectory = new List<ClubDirectoryRecord>(); }
            if (loaded.InvitationCampaigns == null) { loaded.InvitationCampaigns = new List<InvitationCampaignRecord>(); }
            if (loaded.DemoGroups == null) { loaded.DemoGroups = new List<DemoGroupRecord>(); }
            // Missing settings get defaults. Normalize runs on both new and loaded settings, so
            // later code never sees settings in an unnormalized form.
            if (loaded.Settings == null) { loaded.Settings = StandSettings.CreateDefaults(); }
            loaded.Settings.Normalize();
            // Runs only after every top-level list above is non-null, so it never receives a null
            // collection.
            W3DataTools.EnsureW3Data(loaded);
            // When the host club is locked, the stored value is overwritten here and on each
            // competition below, whatever the file contained.
            if (!HostClubEditable)
            {
                loaded.Settings.DefaultHostClub = FixedHostClub;
            }

            foreach (CompetitionRecord record in loaded.Competitions)
            {
                if (record == null) { continue; }
                // Ids are GUIDs in "N" format: 32 hex digits with no hyphens. They are created
                // only when the id is blank, so existing ids are never replaced.
                if (string.IsNullOrWhiteSpace(record.Id)) { record.Id = Guid.NewGuid().ToString("N"); }
                if (record.Participants == null) { record.Participants = new List<ParticipantResult>(); }
                if (record.GuestClubs == null) { record.GuestClubs = new List<string>(); }
                // The single legacy GuestClub value moves into the list only while the list is
                // empty. The list then wins over the single field.
                if (record.GuestClubs.Count == 0 && !string.IsNullOrWhiteSpace(record.GuestClub)) { record.GuestClubs.Add(record.GuestClub); }
                // Drops blank names, trims the rest and removes case-insensitive duplicates,
                // keeping the first spelling. For example, [" TSV ", "tsv", ""] becomes ["TSV"].
                record.GuestClubs = record.GuestClubs.Where(delegate(string x) { return !string.IsNullOrWhiteSpace(x); }).Select(delegate(string x) { return x.Trim(); }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // GuestClub is set to mirror the first list entry, or "" when the list is empty.
                record.GuestClub = record.GuestClubs.FirstOrDefault() ?? "";
                if (!HostClubEditable)
                {
                    record.HostClub = FixedHostClub;
                }
                if (!DirectorEditable)
                {
                    record.Director = FixedDirector;
                }
                if (string.IsNullOrWhiteSpace(record.Status)) { record.Status = "Entwurf"; }
                // An unset CreatedAt falls back to the competition Date, and to the current time
                // only when Date is also unset. ModifiedAt then follows CreatedAt.
                if (record.CreatedAt == DateTime.MinValue) { record.CreatedAt = record.Date == DateTime.MinValue ? DateTime.Now : record.Date; }
                if (record.ModifiedAt == DateTime.MinValue) { record.ModifiedAt = record.CreatedAt; }
                if (record.Revision < 1) { record.Revision = 1; }
                if (string.IsNullOrWhiteSpace(record.SourceSystem)) { record.SourceSystem = "W"; }
                if (string.IsNullOrWhiteSpace(record.RecordStatus)) { record.RecordStatus = "aktiv"; }
                // The host organization id is resolved by the host club name only while it is
                // blank. An unmatched name leaves it blank, so each later normalization tries the
                // lookup again.
                if (string.IsNullOrWhiteSpace(record.HostOrganizationId))
                {
                    OrganizationRecord host = W3DataTools.FindByName(loaded, record.HostClub);
                    if (host != null) { record.HostOrganizationId = host.Id; }
                }
                foreach (ParticipantResult p in record.Participants)
                {
                    if (p == null) { continue; }
                    if (string.IsNullOrWhiteSpace(p.Id)) { p.Id = Guid.NewGuid().ToString("N"); }
                    if (p.SeriesValues == null) { p.SeriesValues = new List<decimal>(); }
                    if (p.TotalCorrectionReason == null) { p.TotalCorrectionReason = ""; }
                    // Without the correction flag, all correction fields are reset to empty
                    // values, so stale numbers from an earlier correction cannot remain.
                    if (!p.HasTotalCorrection) { p.CorrectedTotal = 0m; p.CalculatedTotalAtCorrection = 0m; p.TotalCorrectedAt = DateTime.MinValue; }
                    // A positive tie distance implies it was entered. The flag is only ever raised
                    // here, never cleared.
                    if (!p.TieDistanceEntered && p.TieDistanceMm > 0m) { p.TieDistanceEntered = true; }
                    if (p.ManualPriority < 0) { p.ManualPriority = 0; }
                    // Participant timestamps inherit the competition's CreatedAt, which the loop
                    // above has already filled.
                    if (p.CreatedAt == DateTime.MinValue) { p.CreatedAt = record.CreatedAt; }
                    if (p.ModifiedAt == DateTime.MinValue) { p.ModifiedAt = p.CreatedAt; }
                    if (p.Revision < 1) { p.Revision = 1; }
                    if (string.IsNullOrWhiteSpace(p.SourceSystem)) { p.SourceSystem = "W"; }
                    if (string.IsNullOrWhiteSpace(p.RecordStatus)) { p.RecordStatus = "aktiv"; }
                    if (string.IsNullOrWhiteSpace(p.OrganizationNameSnapshot)) { p.OrganizationNameSnapshot = p.Club; }
                    // The organization id and federation snapshots are taken from the club name
                    // only when no id snapshot exists. The federation is copied only if an
                    // organization matches.
                    if (string.IsNullOrWhiteSpace(p.OrganizationIdSnapshot))
                    {
                        OrganizationRecord org = W3DataTools.FindByName(loaded, p.Club);
                        if (org != null)
                        {
                            p.OrganizationIdSnapshot = org.Id;
                            if (string.IsNullOrWhiteSpace(p.FederationSnapshot)) { p.FederationSnapshot = org.Federation; }
                        }
                    }
                }
            }
            // These three loops pass every entry, null ones included, to W3DataTools, unlike the
            // other loops here, which skip nulls themselves.
            foreach (MemberRecord member in loaded.Members) { W3DataTools.EnsureMemberMetadata(member); }
            foreach (OrganizationRecord org in loaded.Organizations) { W3DataTools.EnsureOrganizationMetadata(org); }
            foreach (MembershipRecord membership in loaded.Memberships) { W3DataTools.EnsureMembershipMetadata(membership); }
            foreach (InvitationCampaignRecord campaign in loaded.InvitationCampaigns)
            {
                if (campaign == null) { continue; }
                if (string.IsNullOrWhiteSpace(campaign.Id)) { campaign.Id = Guid.NewGuid().ToString("N"); }
                if (campaign.CreatedAt == DateTime.MinValue) { campaign.CreatedAt = DateTime.Now; }
                if (campaign.ModifiedAt == DateTime.MinValue) { campaign.ModifiedAt = campaign.CreatedAt; }
                if (campaign.Revision < 1) { campaign.Revision = 1; }
                if (string.IsNullOrWhiteSpace(campaign.OutputMode)) { campaign.OutputMode = "E-Mail-Programm"; }
                if (campaign.Recipients == null) { campaign.Recipients = new List<InvitationRecipientRecord>(); }
                foreach (InvitationRecipientRecord recipient in campaign.Recipients)
                {
                    if (recipient == null) { continue; }
                    if (string.IsNullOrWhiteSpace(recipient.Id)) { recipient.Id = Guid.NewGuid().ToString("N"); }
                    if (string.IsNullOrWhiteSpace(recipient.Status)) { recipient.Status = "Einladung erstellt"; }
                    if (string.IsNullOrWhiteSpace(recipient.DispatchStatus)) { recipient.DispatchStatus = recipient.Status; }
                    // Status is kept as the response only when it already names a response
                    // ("zugesagt", "abgesagt" or "Starterliste eingegangen"). For example,
                    // "Einladung erstellt" becomes "Rückmeldung ausstehend".
                    if (string.IsNullOrWhiteSpace(recipient.ResponseStatus)) { recipient.ResponseStatus = recipient.Status == "zugesagt" || recipient.Status == "abgesagt" || recipient.Status == "Starterliste eingegangen" ? recipient.Status : "Rückmeldung ausstehend"; }
                    if (recipient.ReminderStatus == null) { recipient.ReminderStatus = ""; }
                    // Falls back to the campaign's ModifiedAt, which is guaranteed to be set by
                    // the lines above.
                    if (recipient.UpdatedAt == DateTime.MinValue) { recipient.UpdatedAt = campaign.ModifiedAt; }
                }
            }
            foreach (StartRegistration registration in loaded.StartRegistrations)
            {
                if (registration == null) { continue; }
                if (string.IsNullOrWhiteSpace(registration.Id)) { registration.Id = Guid.NewGuid().ToString("N"); }
                // Same scheme as for competitions, but the fallback is ImportedAt rather than a
                // competition date.
                if (registration.CreatedAt == DateTime.MinValue) { registration.CreatedAt = registration.ImportedAt == DateTime.MinValue ? DateTime.Now : registration.ImportedAt; }
                if (registration.ModifiedAt == DateTime.MinValue) { registration.ModifiedAt = registration.CreatedAt; }
                if (registration.Revision < 1) { registration.Revision = 1; }
                if (string.IsNullOrWhiteSpace(registration.SourceSystem)) { registration.SourceSystem = "W"; }
                if (string.IsNullOrWhiteSpace(registration.RecordStatus)) { registration.RecordStatus = "aktiv"; }
            }

            foreach (CustomDisciplineRecord customDisciplineForMetadata in loaded.CustomDisciplines)
            {
                if (customDisciplineForMetadata != null)
                {
                    W6400FreeDisciplineService.EnsureMetadata(customDisciplineForMetadata);
                }
            }
            foreach (MobileSessionRecord session in loaded.MobileSessions)
            {
                if (session == null) { continue; }
                if (string.IsNullOrWhiteSpace(session.Id)) { session.Id = Guid.NewGuid().ToString("N"); }
                if (session.ShotSeries == null) { session.ShotSeries = new List<MobileShotSeries>(); }
                if (session.ImportedAt == DateTime.MinValue) { session.ImportedAt = DateTime.Now; }
                if (session.CreatedAt == DateTime.MinValue) { session.CreatedAt = session.ImportedAt; }
                if (session.ModifiedAt == DateTime.MinValue) { session.ModifiedAt = session.CreatedAt; }
                if (session.Revision < 1) { session.Revision = 1; }
                // Mobile sessions default to source "M", while all other records here default to
                // "W".
                if (string.IsNullOrWhiteSpace(session.SourceSystem)) { session.SourceSystem = "M"; }
                if (string.IsNullOrWhiteSpace(session.RecordStatus)) { session.RecordStatus = "aktiv"; }
                if (string.IsNullOrWhiteSpace(session.ReleaseLevel)) { session.ReleaseLevel = "summary"; }
            }
            // Club directory defaults are applied last, after organization metadata has been
            // ensured.
            W31ClubDirectoryTools.EnsureDefaults(loaded);
        }
        /// <summary>
        /// Copies an existing file into the "Datenrettung" folder under dataDirectory as
        /// prefix-timestamp plus the original extension, and returns the new path. The timestamp
        /// goes down to seven fractional-second digits. Because overwrite is false, File.Copy
        /// throws if that name already exists. A blank or missing source returns "" without
        /// touching the disk.
        /// </summary>
        private string ArchiveFile(string path, string prefix)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { return ""; }
            string archiveDirectory = Path.Combine(dataDirectory, "Datenrettung");
            Directory.CreateDirectory(archiveDirectory);
            string archivePath = Path.Combine(archiveDirectory, prefix + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fffffff") + Path.GetExtension(path));
            File.Copy(path, archivePath, false);
            return archivePath;
        }
        /// <summary>
        /// Loads the authoritative data, runs the one-time migrations, and normalizes the result.
        /// On success, writing is unblocked. On any exception, the form keeps working on empty
        /// in-memory data with writing blocked, so nothing empty or demo-filled can overwrite the
        /// stored data.
        /// </summary>
        private void LoadData()
        {
            try
            {
                data = W6100MultiUser.LoadAuthoritativeData(out w6100LoadedGeneration);
                // Migration steps run only when this instance is not a client, so clients never
                // rewrite shared data on load.
                bool customDisciplineMetadataMigration = data != null
                    && !W6100MultiUser.IsClient
                    && W6400FreeDisciplineService.RequiresMetadataMigration(data.CustomDisciplines);
                string customDisciplineMigrationBackup = "";
                if (customDisciplineMetadataMigration)
                {
                    // The backup is taken before NormalizeLoadedData, so it captures the data
                    // exactly as loaded, before any metadata is filled in.
                    customDisciplineMigrationBackup = W6100DataSafety.CreateVerifiedMergedSnapshot(
                        data,
                        Path.Combine(dataDirectory, "Datenrettung"),
                        "VOR-W6400-DISZIPLINKENNUNGEN");
                }
                NormalizeLoadedData(data);
                // These branches are exclusive, so at most one save happens per load. Since
                // normalization has already run, either demo save also persists the discipline
                // metadata migration.
                if (!W6100MultiUser.IsClient && W1713DemoData.NeedsSharedCompetitionMigration(data))
                {
                    // An emergency snapshot precedes the shared-competition demo migration. Plain
                    // first-time demo provisioning below takes no snapshot.
                    W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMO-MIGRATION");
                    W1713DemoData.CreateOrReplace(data);
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                }
                else if (!W6100MultiUser.IsClient && data.Settings != null && !data.Settings.K2DemoDataProvisioned)
                {
                    W1713DemoData.CreateOrReplace(data);
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                }
                else if (customDisciplineMetadataMigration)
                {
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                }
                // The generation is taken from KnownGeneration after any save, so the next
                // SaveData compares against the state just written or read.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                if (customDisciplineMetadataMigration)
                {
                    string auditError;
                    // The audit error is ignored. The backup is recorded only after the branches
                    // above completed without throwing.
                    W6400OperationStore.RecordBackup(dataDirectory, true, customDisciplineMigrationBackup, out auditError);
                }
                dataWriteBlocked = false;
                dataLoadFailure = "";
            }
            catch (Exception ex)
            {
                // Writing is blocked first, then data is replaced by a normalized empty AppData so
                // the UI can bind to non-null lists. SaveData refuses to write while
                // dataWriteBlocked is set.
                dataWriteBlocked = true;
                dataLoadFailure = ex.Message;
                data = new AppData();
                NormalizeLoadedData(data);
                W500Localization.ShowMessage(
                    "Der W-Datenbestand konnte nicht sicher geladen werden.\r\n\r\nW bleibt vollständig schreibgesperrt; es werden keine Leer- oder Demodaten gespeichert.\r\n\r\n" + ex.Message,
                    "DATENSCHUTZSPERRE – W schreibt nicht",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Takes a verified snapshot into AutoSicherungen at most once per 30 minutes, judged by
        /// the creation time of the newest W-Auto-*.xml file. If the newest is 20 minutes old,
        /// nothing happens; if it is 31 minutes old, a new snapshot is taken. Every exception,
        /// including from the storage policy check, is swallowed.
        /// </summary>
        private void CreateAutomaticSnapshot()
        {
            try
            {
                // The validated path is the one used from here on. If the check throws, the catch
                // below ends the snapshot attempt.
                string autoDirectory = W1703DataSeparation.ValidateLocalCStoragePolicy(
                    Path.Combine(dataDirectory, "AutoSicherungen"),
                    "automatische W-Sicherung");
                Directory.CreateDirectory(autoDirectory);
                FileInfo latest = new DirectoryInfo(autoDirectory).GetFiles("W-Auto-*.xml")
                    .OrderByDescending(delegate(FileInfo x) { return x.CreationTimeUtc; })
                    .FirstOrDefault();
                if (latest != null && DateTime.UtcNow - latest.CreationTimeUtc < TimeSpan.FromMinutes(30)) { return; }
                string autoBackup = W6100DataSafety.CreateVerifiedMergedSnapshot(data, autoDirectory, "W-Auto");
                string auditError;
                W6400OperationStore.RecordBackup(dataDirectory, true, autoBackup, out auditError);
            }
            catch
            {
                // Eine Sicherung darf das Arbeiten nicht blockieren.
            }
        }

        /// <summary>
        /// Read-only mode returns silently, while blocked writing throws, so callers must handle
        /// that exception. The steps are: normalize, save, rebind the selected competition by id,
        /// update the generation, snapshot, refresh the combos, then report status.
        /// </summary>
        private void SaveData()
        {
            if (readOnlyMode) { return; }
            if (dataWriteBlocked)
            {
                throw new InvalidOperationException("Das Schreiben ist wegen eines Datenrettungsfehlers gesperrt. Bitte zuerst eine gültige Sicherung einlesen.");
            }
            Directory.CreateDirectory(dataDirectory);
            // Normalizes before saving so that stored records always carry ids and defaults.
            NormalizeLoadedData(data);
            // The selection is remembered by id because a client save replaces data with a new
            // object graph, which would leave current pointing into the old one.
            CompetitionRecord selectedBeforeSave = current;
            string currentId = selectedBeforeSave == null ? "" : selectedBeforeSave.Id;

            try
            {
                bool clientMode = W6100MultiUser.IsClient;
                AppData savedData = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                // Only a client adopts the returned data. Other modes keep their own in-memory
                // object.
                if (clientMode)
                {
                    data = savedData;
                }
            }
            catch (InvalidOperationException exception)
            {
                // A changed authoritative server generation is not an ordinary save
                // failure.  Never keep operating with the stale in-memory snapshot.
                // Reload the complete server state immediately, then raise a
                // dedicated conflict exception for the UI.
                if (!W6100MultiUser.IsServer ||
                    exception.Message.IndexOf("Datenstand wurde inzwischen", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Anything that is not a server-side generation conflict is rethrown
                    // unchanged, keeping its stack trace.
                    throw;
                }

                try
                {
                    // The reload restores the same competition by id where it still exists.
                    ReloadAuthoritativeStateAfterGenerationConflict(currentId);
                }
                catch (Exception reloadError)
                {
                    // Whether or not the reload set these itself, this path ends with writing
                    // blocked and a conflict exception that carries the reload error as its inner
                    // exception.
                    dataWriteBlocked = true;
                    dataLoadFailure = "Der aktuelle Serverstand konnte nach einem Generationskonflikt nicht geladen werden: " + reloadError.Message;
                    throw new W6100GenerationConflictException(
                        exception.Message + "\r\n\r\n" +
                        "W wurde schreibgesperrt, weil der aktuelle Serverstand nicht sicher neu geladen werden konnte.",
                        reloadError);
                }

                // Even after a successful reload, the method throws, so the caller's operation
                // stops instead of continuing as if the save had worked.
                throw new W6100GenerationConflictException(
                    exception.Message + "\r\n\r\n" +
                    "Der aktuelle autoritative Serverstand wurde geladen. Der verworfene lokale Stand wurde nicht gespeichert.",
                    exception);
            }

            // Normalizes again because in client mode data is now the server's copy.
            NormalizeLoadedData(data);
            if (!string.IsNullOrWhiteSpace(currentId))
            {
                // Rebinds current to the saved record with the same id. If none is found, the
                // object selected before the save is kept.
                CompetitionRecord savedCurrent = data.Competitions.FirstOrDefault(delegate(CompetitionRecord x) { return x != null && x.Id == currentId; });
                current = savedCurrent ?? selectedBeforeSave;
            }

            w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
            // Only non-client instances take automatic local snapshots after a save.
            if (!W6100MultiUser.IsClient)
            {
                CreateAutomaticSnapshot();
            }
            RefreshClubCombos();
            UpdateStatus((W6100MultiUser.IsClient ? "Am Server gespeichert: " : "Gespeichert: ") + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Walks the exception and its inner exceptions. It returns true for the dedicated conflict
        /// type, or for an InvalidOperationException whose message contains the same marker text
        /// that SaveData checks. For example, a wrapper around a W6100GenerationConflictException
        /// counts as a conflict.
        /// </summary>
        private static bool IsW6100GenerationConflict(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is W6100GenerationConflictException) { return true; }
                if (current is InvalidOperationException && current.Message.IndexOf("Datenstand wurde inzwischen", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces data with the current server state. If loading fails or returns null, writing
        /// is blocked and the exception propagates with data left unchanged. On success, it
        /// unblocks writing, restores the preferred competition or else the one with the latest
        /// Date, clears the participant selection and the unsaved flag, and redraws whichever
        /// controls exist.
        /// </summary>
        private void ReloadAuthoritativeStateAfterGenerationConflict(string preferredCompetitionId)
        {
            AppData authoritativeData;
            try
            {
                authoritativeData = W6100MultiUser.LoadAuthoritativeData(out w6100LoadedGeneration);
                // A null result is turned into an exception so that it takes the same blocking
                // path as a load failure.
                if (authoritativeData == null) { throw new InvalidDataException("Der autoritative Serverstand ist leer."); }
            }
            catch (Exception ex)
            {
                dataWriteBlocked = true;
                dataLoadFailure = "Der aktuelle Serverstand konnte nach einem Generationskonflikt nicht geladen werden: " + ex.Message;
                throw;
            }

            NormalizeLoadedData(authoritativeData);
            data = authoritativeData;
            dataWriteBlocked = false;
            dataLoadFailure = "";
            CompetitionRecord restored = string.IsNullOrWhiteSpace(preferredCompetitionId)
                ? null
                : data.Competitions.FirstOrDefault(delegate(CompetitionRecord x)
                    {
                        return x != null && x.Id == preferredCompetitionId;
                    });
            current = restored ?? data.Competitions
                .OrderByDescending(delegate(CompetitionRecord x) { return x.Date; })
                .FirstOrDefault();
            // The discarded local state must not look unsaved or keep a participant selected that
            // may no longer exist.
            selectedParticipantId = null;
            hasUnsavedChanges = false;

            // The controls are null-checked, so this can run before the form's controls have been
            // created.
            if (cmbHistory != null)
            {
                RefreshHistory(current == null ? "" : current.Id);
            }
            if (current != null && txtCompetitionName != null)
            {
                LoadCurrentToControls();
            }
            else
            {
                // With no competition to show, the grids and summary are emptied instead of
                // keeping data from the discarded state.
                if (gridParticipants != null) { gridParticipants.Rows.Clear(); }
                if (gridRanking != null) { gridRanking.Rows.Clear(); }
                if (lblSummary != null) { lblSummary.Text = ""; }
            }
            UpdateStatus("Aktuellen autoritativen Serverstand nach Generationskonflikt übernommen");
        }

        /// <summary>
        /// Called after a data change fails, with a snapshot taken before that change. It returns a
        /// message suffix for the user. A conflict reloads the server state and drops the snapshot.
        /// A null snapshot returns "". Otherwise, the snapshot becomes data and is saved; if that
        /// save fails for any reason other than a conflict, writing is blocked and an
        /// InvalidOperationException is thrown.
        /// </summary>
        private string RecoverFailedDataMutation(AppData snapshot, Exception failure, string operation)
        {
            // The id is captured before data is replaced, so a later reload can reselect the same
            // competition.
            string currentId = current == null ? "" : current.Id;
            if (IsW6100GenerationConflict(failure))
            {
                ReloadAuthoritativeStateAfterGenerationConflict(currentId);
                return "\r\n\r\nDer aktuelle autoritative Serverstand wurde neu geladen. Der alte " + operation + "-Snapshot wurde nicht gespeichert.";
            }

            if (snapshot == null)
            {
                return "";
            }

            // SaveData writes whatever data holds, so assigning the snapshot first is what makes
            // the save a restore.
            data = snapshot;
            try
            {
                SaveData();
                return "\r\n\r\nAlle bereits begonnenen Änderungen wurden vollständig zurückgesetzt.";
            }
            catch (Exception restoreFailure)
            {
                if (IsW6100GenerationConflict(restoreFailure))
                {
                    ReloadAuthoritativeStateAfterGenerationConflict(currentId);
                    return "\r\n\r\nWährend der Rücksetzung wurde ein neuerer Serverstand erkannt und übernommen. Der alte " + operation + "-Snapshot wurde nicht gespeichert.";
                }

                dataWriteBlocked = true;
                dataLoadFailure = operation + "-Rücksetzung konnte nicht sicher gespeichert werden: " + restoreFailure.Message;
                throw new InvalidOperationException(dataLoadFailure, restoreFailure);
            }
        }

        /// <summary>
        /// Fills the three club combos with the same sorted list: stored club names, active
        /// organizations that are not regional bodies, and the current competition's host and
        /// guests. Names are trimmed, deduplicated ignoring case, and sorted by current culture.
        /// isLoadingControls is raised for the duration and restored to its previous value rather
        /// than to false.
        /// </summary>
        private void RefreshClubCombos()
        {
            bool oldLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                // The typed texts are captured before Items.Clear and written back afterwards.
                string currentHost = cmbHostClub == null ? "" : cmbHostClub.Text;
                string currentGuest = cmbGuestClub == null ? "" : cmbGuestClub.Text;
                string currentParticipant = cmbParticipantClub == null ? "" : cmbParticipantClub.Text;
                List<string> clubValues = new List<string>(data.Clubs ?? new List<string>());
                if (data.Organizations != null)
                {
                    clubValues.AddRange(data.Organizations
                        .Where(delegate(OrganizationRecord x)
                        {
                            if (x == null || !x.Active) { return false; }
                            string type = x.OrganizationType ?? "";
                            // Excludes any organization whose type contains one of these words,
                            // ignoring case. For example, "Landesverband" is excluded and "Verein"
                            // is kept. A null type counts as "" and is kept.
                            return type.IndexOf("Bund", StringComparison.OrdinalIgnoreCase) < 0
                                && type.IndexOf("Landes", StringComparison.OrdinalIgnoreCase) < 0
                                && type.IndexOf("Region", StringComparison.OrdinalIgnoreCase) < 0
                                && type.IndexOf("Bezirk", StringComparison.OrdinalIgnoreCase) < 0
                                && type.IndexOf("Kreis", StringComparison.OrdinalIgnoreCase) < 0;
                        })
                        .Select(delegate(OrganizationRecord x) { return x.Name; }));
                }
                if (current != null)
                {
                    if (!string.IsNullOrWhiteSpace(current.HostClub)) { clubValues.Add(current.HostClub); }
                    foreach (string guest in GetCurrentGuestClubs())
                    {
                        if (!string.IsNullOrWhiteSpace(guest)) { clubValues.Add(guest); }
                    }
                }
                List<string> merged = clubValues
                    .Where(delegate(string x) { return !string.IsNullOrWhiteSpace(x); })
                    .Select(delegate(string x) { return x.Trim(); })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(delegate(string x) { return x; }, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                ComboBox[] combos = new ComboBox[] { cmbHostClub, cmbGuestClub, cmbParticipantClub };
                foreach (ComboBox combo in combos)
                {
                    if (combo == null) { continue; }
                    combo.Items.Clear();
                    foreach (string club in merged) { combo.Items.Add(club); }
                }
                // The host text goes back to what the user had, or is forced to the fixed host
                // club when it is locked.
                if (cmbHostClub != null) { cmbHostClub.Text = HostClubEditable ? currentHost : FixedHostClub; }
                if (cmbGuestClub != null) { cmbGuestClub.Text = currentGuest; }
                if (cmbParticipantClub != null) { cmbParticipantClub.Text = currentParticipant; }
                UpdateGuestClubSummary();
            }
            finally
            {
                isLoadingControls = oldLoading;
            }
        }
        private void RefreshHistory()
        {
            RefreshHistory(current == null ? "" : current.Id);
        }

        /// <summary>
        /// Rebuilds the history list: a placeholder at index 0, then competitions by Date, newest
        /// first. It then selects the item with the given id, or the placeholder if the id is not
        /// found. Afterwards, the delete checkbox is reset and the delete UI and club combos are
        /// refreshed.
        /// </summary>
        private void RefreshHistory(string selectedCompetitionId)
        {
            if (cmbHistory == null) { return; }
            // HistoryChanged is detached so that setting SelectedIndex while refilling does not
            // load a competition or show the unsaved-changes prompt.
            cmbHistory.SelectedIndexChanged -= HistoryChanged;
            cmbHistory.BeginUpdate();
            try
            {
                cmbHistory.Items.Clear();
                cmbHistory.Items.Add("– gespeicherten Wettkampf wählen –");
                foreach (CompetitionRecord record in data.Competitions.OrderByDescending(delegate(CompetitionRecord x) { return x.Date; }))
                {
                    cmbHistory.Items.Add(record);
                }

                int selectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(selectedCompetitionId))
                {
                    // The search starts at 1 to skip the placeholder string.
                    for (int i = 1; i < cmbHistory.Items.Count; i++)
                    {
                        CompetitionRecord candidate = cmbHistory.Items[i] as CompetitionRecord;
                        if (candidate != null && string.Equals(candidate.Id, selectedCompetitionId, StringComparison.Ordinal))
                        {
                            selectedIndex = i;
                            break;
                        }
                    }
                }
                cmbHistory.SelectedIndex = selectedIndex;
                CompetitionRecord selected = cmbHistory.SelectedItem as CompetitionRecord;
                selectedCompetitionIdForDelete = selected == null ? "" : selected.Id;
            }
            finally
            {
                // Runs in finally so the handler is reattached even if refilling throws.
                cmbHistory.EndUpdate();
                cmbHistory.SelectedIndexChanged += HistoryChanged;
            }
            if (chkDeleteCompetition != null) { chkDeleteCompetition.Checked = false; }
            UpdateCompetitionDeleteUi();
            RefreshClubCombos();
        }
        /// <summary>
        /// Loads the competition picked in the history combo. It looks up the live record by id,
        /// because the combo items may belong to a data graph replaced since the list was filled. A
        /// vanished record rebuilds the list. With unsaved changes, the user must confirm (No is
        /// the default), and declining reselects the current competition.
        /// </summary>
        private void HistoryChanged(object sender, EventArgs e)
        {
            CompetitionRecord selectedItem = cmbHistory == null ? null : cmbHistory.SelectedItem as CompetitionRecord;
            selectedCompetitionIdForDelete = selectedItem == null ? "" : selectedItem.Id;
            UpdateCompetitionDeleteUi();
            // The placeholder only updates the delete state and loads nothing.
            if (selectedItem == null) { return; }
            CompetitionRecord selected = data.Competitions.FirstOrDefault(delegate(CompetitionRecord x) { return x != null && x.Id == selectedItem.Id; });
            if (selected == null)
            {
                selectedCompetitionIdForDelete = "";
                RefreshHistory(current == null ? "" : current.Id);
                return;
            }
            if (dirtyTrackingEnabled && hasUnsavedChanges)
            {
                DialogResult choice = W500Localization.ShowMessage(
                    "Ungespeicherte Änderungen verwerfen und den ausgewählten Wettkampf laden?",
                    "Ungespeicherte Änderungen",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (choice != DialogResult.Yes)
                {
                    RefreshHistory(current == null ? "" : current.Id);
                    return;
                }
            }
            current = selected;
            LoadCurrentToControls();
            selectedCompetitionIdForDelete = current.Id;
            UpdateCompetitionDeleteUi();
        }

        /// <summary>
        /// Two-step delete: the checkbox is enabled only for an existing record, and the button
        /// appears only once that checkbox is checked. Read-only mode leaves both disabled. A
        /// record that no longer exists unchecks the box.
        /// </summary>
        private void UpdateCompetitionDeleteUi()
        {
            if (cmbHistory == null || chkDeleteCompetition == null || btnDeleteCompetition == null) { return; }
            CompetitionRecord selected = cmbHistory.SelectedItem as CompetitionRecord;
            if (selected != null) { selectedCompetitionIdForDelete = selected.Id; }
            bool exists = !string.IsNullOrWhiteSpace(selectedCompetitionIdForDelete) &&
                          data.Competitions.Any(delegate(CompetitionRecord x) { return x != null && x.Id == selectedCompetitionIdForDelete; });
            if (!exists && chkDeleteCompetition.Checked) { chkDeleteCompetition.Checked = false; }
            chkDeleteCompetition.Enabled = exists && !readOnlyMode;
            btnDeleteCompetition.Visible = exists && chkDeleteCompetition.Checked;
            btnDeleteCompetition.Enabled = btnDeleteCompetition.Visible && !readOnlyMode;
        }
        /// <summary>
        /// Deletes the selected competition after confirmation, with the dependent participant
        /// count shown. It then saves, and either starts a new competition (when the deleted one
        /// was open or none was open) or reloads the one still open.
        /// </summary>
        private void DeleteSelectedCompetition()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            CompetitionRecord selected = cmbHistory == null ? null : cmbHistory.SelectedItem as CompetitionRecord;
            // When the combo shows the placeholder, the id remembered for deletion is used
            // instead.
            string selectedId = selected == null ? selectedCompetitionIdForDelete : selected.Id;
            CompetitionRecord competition = data.Competitions.FirstOrDefault(delegate(CompetitionRecord x)
            {
                return x != null && x.Id == selectedId;
            });
            if (competition == null)
            {
                selectedCompetitionIdForDelete = "";
                UpdateCompetitionDeleteUi();
                W500Localization.ShowMessage("Bitte zuerst unter 'Gespeichert' einen Wettkampf auswählen.", "Kein Wettkampf ausgewählt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!W343DeletionSafety.Confirm(this, "Wettkampf endgültig löschen", competition.ToString(), "Abhängige Teilnehmer und Ergebnisse: " + (competition.Participants == null ? 0 : competition.Participants.Count).ToString())) { return; }
            // Computed before removal, because afterwards the record can no longer be compared.
            bool deletedCurrent = current != null && current.Id == competition.Id;
            // RemoveAll drops every record carrying this id, not just the first one.
            data.Competitions.RemoveAll(delegate(CompetitionRecord x) { return x != null && x.Id == competition.Id; });
            selectedCompetitionIdForDelete = "";
            SaveData();
            if (deletedCurrent || current == null)
            {
                NewCompetition(false);
                RefreshHistory("");
            }
            else
            {
                RefreshHistory(current.Id);
                LoadCurrentToControls();
            }
            W500Localization.ShowMessage("Der ausgewählte Wettkampf wurde gelöscht.", "Wettkampf gelöscht", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        private void NewCompetition()
        {
            NewCompetition(true);
        }
    }
}
