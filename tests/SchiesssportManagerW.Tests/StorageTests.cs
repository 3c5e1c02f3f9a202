/*
 * Tests the storage layer, in which competition data and shared master data live in two separate
 * XML files written and read as a pair. Each test works in its own temporary folder, built in the
 * constructor and deleted in Dispose, so no test sees another's files. The tests save through the
 * pair methods or the single-file methods, then check what the pair loader returns: a merged
 * state, a split of a legacy single file, or a fallback to the last state both files share. Backup
 * tests create a hashed snapshot, restore it only after verification, and check that damaged or
 * foreign files are refused without touching the live data.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace SchiesssportManagerW.Tests
{
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each test instance its own folder, so parallel or repeated runs
        /// never share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "w-storage-" + Guid.NewGuid().ToString("N"));
        private readonly string dataFile;
        private readonly string sharedFile;

        public StorageTests()
        {
            Directory.CreateDirectory(folder);
            dataFile = Path.Combine(folder, "w-wettkaempfe.xml");
            sharedFile = Path.Combine(folder, "gemeinsame-stammdaten.xml");
        }

        public void Dispose()
        {
            // Errors during cleanup are swallowed so a locked or missing folder cannot turn a
            // passed test into a failure.
            try { Directory.Delete(folder, true); } catch { }
        }

        /// <summary>
        /// Builds one competition whose name doubles as its id, plus one member and one club, so
        /// the competition name alone tells which saved state came back.
        /// </summary>
        private static AppData Sample(string competition)
        {
            AppData data = new AppData();
            data.Competitions.Add(new CompetitionRecord { Id = competition, Name = competition });
            data.Members.Add(new MemberRecord { Id = "m1", FirstName = "Erika", LastName = "Muster" });
            data.Clubs.Add("SV Musterdorf");
            return data;
        }

        [Fact]
        public void SaveAndLoadKeepCompetitionsAndMasterDataInTheirOwnFiles()
        {
            W6100DataSafety.SavePair(Sample("K1"), dataFile, sharedFile);

            // Loading each file on its own shows the split: competitions only in the data file,
            // members only in the shared file.
            AppData competitionPart = W1703DataSeparation.TryLoad(dataFile);
            AppData sharedPart = W1703DataSeparation.TryLoad(sharedFile);
            Assert.Single(competitionPart.Competitions);
            Assert.Empty(competitionPart.Members);
            Assert.Empty(sharedPart.Competitions);
            Assert.Equal("Muster", sharedPart.Members[0].LastName);

            AppData loaded = W6100DataSafety.LoadPair(dataFile, sharedFile);
            Assert.Equal("K1", loaded.Competitions[0].Name);
            Assert.Equal("SV Musterdorf", loaded.Clubs[0]);
        }

        [Fact]
        public void BackupFromSnapshotRestoresThroughThePair()
        {
            // The snapshot is written under a backup subfolder with the given name prefix, and the
            // returned path gets a ".sha256.txt" sidecar next to it.
            string backup = W6100DataSafety.CreateVerifiedMergedSnapshot(Sample("K1"), Path.Combine(folder, "Sicherungen"), "W-Sicherung");
            Assert.True(File.Exists(backup + ".sha256.txt"));
            // Saving K2 over the live pair afterwards means only a real restore can bring K1 back.
            W6100DataSafety.SavePair(Sample("K2"), dataFile, sharedFile);

            AppData restored;
            string error;
            // The error text is passed as the assertion message, so a failed verification shows
            // its reason.
            Assert.True(W6100DataSafety.TryLoadVerifiedFullBackup(backup, out restored, out error), error);
            W6100DataSafety.SavePair(restored, dataFile, sharedFile);

            AppData loaded = W6100DataSafety.LoadPair(dataFile, sharedFile);
            Assert.Equal("K1", loaded.Competitions[0].Name);
            Assert.Equal("Erika", loaded.Members[0].FirstName);
        }

        [Fact]
        public void BackupCopyOf63PassesTheCheckOf64()
        {
            // Only the copy helper of 6.3 runs, so the form itself is never constructed or shown.
            MainForm form = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
            // The form's constructor never ran, so its finalizer is suppressed to keep it from
            // running on a half-built object.
            GC.SuppressFinalize(form);
            string snapshot = W6100DataSafety.CreateVerifiedMergedSnapshot(Sample("K1"), Path.Combine(folder, "Sicherungen"), "W-Sicherung");
            string target = Path.Combine(folder, "USB", "W-Sicherung.xml");

            // The helper is private, so reflection calls it with the snapshot path and a target in
            // a subfolder the test never creates; the returned string must equal the target file's
            // SHA-256.
            string hash = (string)typeof(MainForm).GetMethod("CreateVerifiedBackupCopy", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { snapshot, target });

            Assert.Equal(W1703DataSeparation.Sha256File(target), hash);
            AppData restored;
            string error;
            Assert.True(W6100DataSafety.TryLoadVerifiedFullBackup(target, out restored, out error), error);
            Assert.Equal("K1", restored.Competitions[0].Name);
        }

        [Fact]
        public void DamagedOrForeignBackupIsRefusedAndDataStay()
        {
            W6100DataSafety.SavePair(Sample("K1"), dataFile, sharedFile);
            string backup = W6100DataSafety.CreateVerifiedMergedSnapshot(Sample("K9"), Path.Combine(folder, "Sicherungen"), "W-Sicherung");
            byte[] bytes = File.ReadAllBytes(backup);
            // Flipping the lowest bit of the middle byte changes the content without breaking the
            // file's length, so only the hash check can catch it.
            bytes[bytes.Length / 2] ^= 0x01;
            File.WriteAllBytes(backup, bytes);
            string foreign = Path.Combine(folder, "fremd.xml");
            // Well-formed XML with a different root stands in for a file from another program; it
            // must be refused too.
            File.WriteAllText(foreign, "<Kalender><Termin/></Kalender>");

            AppData restored;
            string error;
            Assert.False(W6100DataSafety.TryLoadVerifiedFullBackup(backup, out restored, out error));
            Assert.Null(restored);
            Assert.Contains("SHA-256", error);
            Assert.False(W6100DataSafety.TryLoadVerifiedFullBackup(foreign, out restored, out error));
            // After both refusals the live pair still holds K1.
            Assert.Equal("K1", W6100DataSafety.LoadPair(dataFile, sharedFile).Competitions[0].Name);
        }

        [Fact]
        public void PairOfMixedGenerationsFallsBackToLastJointState()
        {
            W6100DataSafety.SavePair(Sample("K1"), dataFile, sharedFile);
            // Only the data file is rewritten, so the two files now come from different saves and
            // the loader must return K1, the last state both agree on.
            W1703DataSeparation.SaveCompetition(Sample("K2"), dataFile);

            Assert.Equal("K1", W6100DataSafety.LoadPair(dataFile, sharedFile).Competitions[0].Name);
        }

        [Fact]
        public void SingleLegacyFileIsSplitIntoThePair()
        {
            // A full data set written into the data file alone, with no shared file yet.
            W1703DataSeparation.SaveAtomic(Sample("K1"), dataFile);

            AppData loaded = W6100DataSafety.LoadPair(dataFile, sharedFile);
            // Loading writes the missing shared file and still returns competitions and members
            // together.
            Assert.True(File.Exists(sharedFile));
            Assert.Equal("K1", loaded.Competitions[0].Name);
            Assert.Single(loaded.Members);
        }

        [Fact]
        public void StorageRuleStillRefusesCloudFolders()
        {
            // A cloud-sync folder name is refused both alone and with a suffix after a dash.
            Assert.Throws<InvalidDataException>(() => W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(folder, "OneDrive", "Daten"), "Test"));
            Assert.Throws<InvalidDataException>(() => W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(folder, "OneDrive - Verein", "Daten"), "Test"));
            // On Unix a plain temporary folder passes the policy and comes back unchanged, and the
            // data root ends with the name it was given.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Assert.Equal(folder, W1703DataSeparation.ValidateLocalCStoragePolicy(folder, "Test"));
                Assert.EndsWith("DATEN", W1703DataSeparation.DataRoot("DATEN"));
            }
        }
    }
}
