using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Loads and saves the W data pair (competitions and shared master data) through
    /// W1703DataSeparation and keeps the latest jointly saved generation as a verified full
    /// backup beside the pair. A checksum file in the sha256sum layout ("hash  name" per line)
    /// records which member files belong to that generation.
    /// </summary>
    internal static class W6100DataSafety
    {
        private const string PairBackupName = "w-letzter-gemeinsamer-stand.xml";
        private const string PairManifestName = "w-datenpaar.sha256.txt";

        internal static AppData LoadPair(string dataFile, string sharedFile)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            string pairBackup = Path.Combine(folder, PairBackupName);
            string manifest = Path.Combine(folder, PairManifestName);
            // A competition file without a shared file and without a pair record still holds the
            // full data set of the single-file era; its master data becomes the shared file.
            if (!File.Exists(sharedFile) && !File.Exists(manifest))
                W1703DataSeparation.MigrateLegacy(dataFile, dataFile, sharedFile);
            if (!File.Exists(dataFile) && !File.Exists(sharedFile) && !File.Exists(pairBackup))
                return W1703DataSeparation.Merge(null, null);
            string failure;
            try
            {
                AppData competition = W1703DataSeparation.TryLoad(dataFile);
                AppData shared = W1703DataSeparation.TryLoad(sharedFile);
                // Both members must be the generation recorded last; a pair of mixed generations
                // is never combined.
                if (!File.Exists(manifest) || (ChecksumMatches(manifest, dataFile) && ChecksumMatches(manifest, sharedFile)))
                    return W1703DataSeparation.Merge(competition, shared);
                failure = "Die beiden W-Datendateien stammen nicht aus demselben gespeicherten Stand.";
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
            AppData recovered;
            string backupError;
            if (TryLoadVerifiedFullBackup(pairBackup, out recovered, out backupError))
                return recovered;
            throw new InvalidDataException(failure + "\r\nDer letzte gemeinsam geprüfte Stand ist nicht verwendbar: " + backupError);
        }

        /// <summary>
        /// The verified full backup of the new generation is written first, then both members,
        /// and the pair record last. An interruption therefore leaves either the old pair with its
        /// record or the new full backup as the latest jointly verified generation.
        /// </summary>
        internal static void SavePair(AppData data, string dataFile, string sharedFile)
        {
            if (data == null) throw new ArgumentNullException("data");
            string folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            string pairBackup = Path.Combine(folder, PairBackupName);
            string backupHash = SaveVerifiedFullBackup(data, pairBackup);
            WriteChecksums(pairBackup + ".sha256.txt", new[] { pairBackup }, new[] { backupHash });
            W1703DataSeparation.SaveCompetition(data, dataFile);
            W1703DataSeparation.SaveShared(data, sharedFile);
            WriteChecksums(Path.Combine(folder, PairManifestName), new[] { dataFile, sharedFile },
                new[] { W1703DataSeparation.Sha256File(dataFile), W1703DataSeparation.Sha256File(sharedFile) });
        }

        /// <summary>
        /// Writes the merged data as "prefix-yyyy-MM-dd-HHmmss-fff-guid.xml" with its checksum file
        /// into folder and returns the path. A null data set needs no snapshot and returns "".
        /// </summary>
        internal static string CreateVerifiedMergedSnapshot(AppData data, string folder, string prefix)
        {
            if (data == null) return "";
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, prefix + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".xml");
            string hash = SaveVerifiedFullBackup(data, path);
            WriteChecksums(path + ".sha256.txt", new[] { path }, new[] { hash });
            return path;
        }

        /// <summary>
        /// Accepts a file only when it reads as a complete W data set and, where a checksum file
        /// lies beside it, when its SHA-256 matches. data stays null on failure.
        /// </summary>
        internal static bool TryLoadVerifiedFullBackup(string path, out AppData data, out string error)
        {
            data = null;
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    error = "Die Sicherungsdatei fehlt: " + path;
                    return false;
                }
                string checksum = path + ".sha256.txt";
                if (File.Exists(checksum) && !ChecksumMatches(checksum, path))
                {
                    error = "Die SHA-256-Prüfsumme der Sicherung stimmt nicht mit der Datei überein. Die Datei ist beschädigt oder verändert.";
                    return false;
                }
                AppData loaded;
                if (!W1703DataSeparation.TryDeserialize(path, out loaded, out error))
                {
                    error = "Die Datei ist keine lesbare W-Datensicherung. " + error;
                    return false;
                }
                // Missing sections are filled exactly as the pair load fills them.
                data = W1703DataSeparation.Merge(loaded, loaded);
                return true;
            }
            catch (Exception ex)
            {
                data = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves the complete data set atomically, reads it back and returns the lowercase hex
        /// SHA-256 of the stored file.
        /// </summary>
        internal static string SaveVerifiedFullBackup(AppData data, string path)
        {
            if (data == null) throw new ArgumentNullException("data");
            string hash = W1703DataSeparation.SaveMergedBackup(W1703DataSeparation.Merge(data, data), path);
            AppData check;
            string error;
            if (!W1703DataSeparation.TryDeserialize(path, out check, out error) || !string.Equals(hash, W1703DataSeparation.Sha256File(path), StringComparison.Ordinal))
                throw new InvalidDataException("Die Sicherung konnte nach dem Schreiben nicht bestätigt werden: " + path + " " + error);
            return hash;
        }

        private static bool ChecksumMatches(string checksumFile, string file)
        {
            string name = Path.GetFileName(file);
            string line = File.ReadAllLines(checksumFile, Encoding.UTF8)
                .FirstOrDefault(x => x.Length > 66 && string.Equals(x.Substring(66).Trim(), name, StringComparison.OrdinalIgnoreCase));
            return line != null && File.Exists(file) &&
                   string.Equals(line.Substring(0, 64), W1703DataSeparation.Sha256File(file), StringComparison.OrdinalIgnoreCase);
        }

        private static void WriteChecksums(string checksumFile, string[] files, string[] hashes)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < files.Length; i++)
                text.Append(hashes[i]).Append("  ").Append(Path.GetFileName(files[i])).Append(Environment.NewLine);
            string temp = checksumFile + ".tmp";
            File.WriteAllText(temp, text.ToString(), Encoding.ASCII);
            if (File.Exists(checksumFile)) File.Replace(temp, checksumFile, null, true);
            else File.Move(temp, checksumFile);
        }
    }
}
