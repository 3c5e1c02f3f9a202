/*
 * Resolves manuals and flyers from an installed signed document index, or from W1101Documents when
 * no such index loads. Every lookup first runs RecoverInterruptedCommit, then LoadCatalog, which
 * verifies the index signature through ParseVerified and then each listed file's size and SHA-256.
 * Import opens a ZIP package, verifies its index before extracting anything, classifies the
 * current folder with Classify, extracts into a fresh staging folder, verifies that folder as a
 * whole and passes it to Commit. Commit swaps the folders while recording its phase in a four-line
 * journal beside the document folder. The staging folder name, the backup name and the journal are
 * tied together by one random token per import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Manuals and flyers outside the program (W-11). A signed .wdu package (ZIP) carries a
    /// document index (W-Dokumente.manifest.json), its publisher signature
    /// (W-Dokumente.manifest.sig, RSA-3072 PKCS#1 v1.5 over SHA-256 of "W-DOCUMENT-CATALOG\n"
    /// followed by the index bytes) and the PDF files the index names with size and SHA-256.
    /// Import checks everything in a staging folder next to DOKUMENTE and swaps the folders under
    /// a journal, so an interrupted swap is undone on the next access. Without an installed signed
    /// index the fixed document table of W1101Documents applies.
    /// </summary>
    internal static class W6328DocumentUpdater
    {
        private const string ManifestName = "W-Dokumente.manifest.json";
        private const string SignatureName = "W-Dokumente.manifest.sig";
        private const string Format = "W-DOCUMENT-CATALOG";
        /// <summary>
        /// The package file may be at most 1 GiB.
        /// </summary>
        private const long MaximumPackageBytes = 1024L * 1024 * 1024;
        /// <summary>
        /// The only roles an index entry may name. Incoming roles are upper-cased before the check.
        /// </summary>
        private static readonly string[] Roles = { "KURZ", "STANDARD", "KOMPLETT", "FLYER" };

        private static string Root { get { return W1101Documents.OpenDocumentFolderPath; } }
        /// <summary>
        /// The journal sits beside the folder, not inside it. For example, a Root of
        /// "C:\W\DOKUMENTE\" gives "C:\W\DOKUMENTE.journal".
        /// </summary>
        private static string JournalPath { get { return Root.TrimEnd(Path.DirectorySeparatorChar) + ".journal"; } }

        internal static bool HasInstalledDocumentSet
        {
            get
            {
                W6328DocumentCatalog catalog; string error;
                // The fixed table is used only when no signed set loads. A loaded catalog has at
                // least one document, because ParseVerified rejects an empty list.
                return TryLoadActiveCatalog(out catalog, out error) ? catalog.Documents.Count > 0 : W1101Documents.HasInstalledDocumentSet;
            }
        }

        internal static string DocumentRevisionText
        {
            get
            {
                W6328DocumentCatalog catalog; string error;
                // The revision is formatted with invariant culture; revision 7 gives "R7".
                return TryLoadActiveCatalog(out catalog, out error) ? "R" + catalog.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture) : W1101Documents.DocumentRevisionText;
            }
        }

        internal static bool TryGetDocumentPath(string language, string role, out string path, out int pages)
        {
            path = ""; pages = 0;
            W6328DocumentCatalog catalog; string error;
            // The fixed table is used only when the signed catalog fails to load. A loaded catalog
            // without a matching entry returns false without falling back.
            if (!TryLoadActiveCatalog(out catalog, out error)) return W1101Documents.TryGetDocumentPath(language, role, out path, out pages);
            // Language is normalised to its primary code, so null becomes "DE" and "de-AT" becomes
            // "DE". The role aliases "KURZANLEITUNG" and "AUSFUEHRLICH" map to "KURZ" and
            // "KOMPLETT", and other roles pass through upper-cased.
            string lang = (language ?? "DE").Trim().ToUpperInvariant(); int dash = lang.IndexOf('-'); if (dash > 0) lang = lang.Substring(0, dash);
            string roleKey = (role ?? "").Trim().ToUpperInvariant(); if (roleKey == "KURZANLEITUNG") roleKey = "KURZ"; if (roleKey == "AUSFUEHRLICH") roleKey = "KOMPLETT";
            W6328DocumentDescriptor found = catalog.Find(lang, roleKey);
            if (found == null) return false;
            path = found.FullPath; pages = found.Pages;
            return true;
        }

        /// <summary>
        /// Loads the installed index, verifies its signature and checks every listed file by size
        /// and SHA-256. Any deviation makes the whole set invalid.
        /// </summary>
        internal static bool TryLoadActiveCatalog(out W6328DocumentCatalog catalog, out string error)
        {
            catalog = null; error = "";
            try
            {
                // Recovery runs first, so a swap cut off midway is put back before the folder is
                // read. Only the listed exception types turn into false; any other exception
                // propagates.
                RecoverInterruptedCommit();
                catalog = LoadCatalog(Root, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException)
            {
                catalog = null; error = ex.Message;
                return false;
            }
        }

        internal static W6328DocumentUpdateResult Import(string packagePath)
        {
            W6328DocumentUpdateResult result = new W6328DocumentUpdateResult();
            // The token names both the staging folder (".neu-") and the backup (".alt-"), and it
            // is written into the journal. That is how recovery finds the folders belonging to one
            // import.
            string token = Guid.NewGuid().ToString("N");
            string staging = Root.TrimEnd(Path.DirectorySeparatorChar) + ".neu-" + token;
            try
            {
                RecoverInterruptedCommit();
                FileInfo file = new FileInfo(packagePath ?? "");
                // A null path becomes "", and FileInfo rejects it with an ArgumentException, which
                // the catch below reports.
                if (!file.Exists || file.Length <= 0 || file.Length > MaximumPackageBytes) throw new InvalidDataException("Die Dokumentpaketdatei fehlt oder ist zu groß.");
                using (FileStream stream = file.OpenRead())
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry manifestEntry = archive.GetEntry(ManifestName), signatureEntry = archive.GetEntry(SignatureName);
                    if (manifestEntry == null) throw new InvalidDataException("Die Datei ist kein W-Dokumentpaket.");
                    // Recognized is set as soon as an index exists, so an unsigned package is
                    // reported as recognised and then refused.
                    result.Recognized = true;
                    if (signatureEntry == null) throw new InvalidDataException("Das Dokumentpaket ist nicht signiert und wurde abgelehnt.");
                    // ReadEntry applies these limits to the declared uncompressed lengths: 4 MiB
                    // for the index and 4096 bytes for the signature.
                    byte[] manifest = ReadEntry(manifestEntry, 4 * 1024 * 1024), signature = ReadEntry(signatureEntry, 4096);
                    // Parsing against the staging folder resolves each FullPath inside staging, so
                    // the extraction loop below writes there and never into the live folder.
                    W6328DocumentCatalog incoming = ParseVerified(manifest, signature, staging);
                    result.Revision = incoming.Revision;
                    if (incoming.MinimumInternalVersion > MainForm.W6328InstalledInternalVersion) throw new InvalidDataException("Das Dokumentpaket setzt einen neueren Programmstand voraus: " + incoming.MinimumInternalVersion);
                    W6330DocumentRootState state = Classify();
                    // A lower incoming revision is refused. The same revision with an identical
                    // index hash is reported as already installed without touching any file. The
                    // same revision with a different hash goes on to install.
                    if (state.SignedCatalog != null && state.SignedCatalog.Revision > incoming.Revision) throw new InvalidDataException("Installiert ist bereits ein neuerer Dokumentstand (R" + state.SignedCatalog.Revision + ").");
                    if (state.SignedCatalog != null && state.SignedCatalog.Revision == incoming.Revision && state.SignedCatalog.ManifestSha256 == incoming.ManifestSha256)
                    {
                        result.Success = true; result.AlreadyInstalled = true;
                        result.Message = "Der Dokumentstand R" + incoming.Revision + " ist bereits vollständig installiert.";
                        return result;
                    }
                    Directory.CreateDirectory(staging);
                    foreach (W6328DocumentDescriptor document in incoming.Documents)
                    {
                        // Each document is looked up by its forward-slash RelativePath as a ZIP
                        // entry name, and the entry's declared length must equal the indexed size.
                        // Hashes are checked afterwards, when LoadCatalog runs on the staging
                        // folder.
                        ZipArchiveEntry entry = archive.GetEntry(document.RelativePath);
                        if (entry == null || entry.Length != document.Size) throw new InvalidDataException("Dokumentpaket unvollständig. " + document.RelativePath);
                        Directory.CreateDirectory(Path.GetDirectoryName(document.FullPath));
                        using (Stream source = entry.Open()) using (FileStream target = new FileStream(document.FullPath, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(target);
                    }
                    // The index and signature are written byte for byte, so the staged folder
                    // verifies exactly as it will once installed.
                    File.WriteAllBytes(Path.Combine(staging, ManifestName), manifest);
                    File.WriteAllBytes(Path.Combine(staging, SignatureName), signature);
                    // The full check of the staged folder, including file hashes, runs before
                    // Commit touches the live folder.
                    LoadCatalog(staging, true);
                    W6330CommitResult commit = Commit(staging, state, token);
                    result.Success = true;
                    result.RepairedDocumentRoot = commit.Repaired;
                    result.RepairCleanupComplete = commit.CleanupComplete;
                    result.RepairBackupPath = commit.RepairBackupPath;
                    result.Message = "Der signierte Dokumentstand R" + incoming.Revision + " mit " + incoming.Documents.Count + " Dateien wurde geprüft und installiert."
                        + (commit.Repaired ? "\r\n\r\nDer vorherige, ungültige Dokumentbestand wurde gesichert: " + commit.RepairBackupPath : "");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException)
            {
                result.Success = false;
                result.Message = "Das Dokumentpaket wurde nicht übernommen.\r\n\r\n" + ex.Message;
            }
            finally
            {
                // After a successful Commit the staging folder has become Root and no longer
                // exists. Delete errors are ignored so they do not replace the result.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
            return result;
        }

        private static byte[] ReadEntry(ZipArchiveEntry entry, int maximum)
        {
            // Length is the entry's declared uncompressed size. The limit is checked before any
            // data is read.
            if (entry.Length <= 0 || entry.Length > maximum) throw new InvalidDataException("Ungültiger Eintrag im Dokumentpaket: " + entry.FullName);
            using (Stream source = entry.Open()) using (MemoryStream memory = new MemoryStream()) { source.CopyTo(memory); return memory.ToArray(); }
        }

        private static W6328DocumentCatalog LoadCatalog(string root, bool checkFiles)
        {
            string manifestPath = Path.Combine(root, ManifestName), signaturePath = Path.Combine(root, SignatureName);
            // Missing files throw InvalidDataException, which TryLoadActiveCatalog turns into the
            // fallback to W1101Documents.
            if (!File.Exists(manifestPath)) throw new InvalidDataException("Kein signierter Dokumentindex installiert.");
            if (!File.Exists(signaturePath)) throw new InvalidDataException("Der Dokumentindex ist nicht signiert.");
            W6328DocumentCatalog catalog = ParseVerified(File.ReadAllBytes(manifestPath), File.ReadAllBytes(signaturePath), root);
            if (!checkFiles) return catalog;
            // With checkFiles set, every listed file is read in full and hashed on each call,
            // including each access to the public properties.
            foreach (W6328DocumentDescriptor document in catalog.Documents)
            {
                FileInfo info = new FileInfo(document.FullPath);
                if (!info.Exists || info.Length != document.Size || Sha256(document.FullPath) != document.Sha256) throw new InvalidDataException("Dokumentpaket unvollständig. " + document.RelativePath);
            }
            return catalog;
        }

        /// <summary>
        /// The signature is checked before the index is read at all; a package that does not carry
        /// the publisher's signature is refused.
        /// </summary>
        private static W6328DocumentCatalog ParseVerified(byte[] manifest, byte[] signature, string root)
        {
            // 384 bytes is the length of an RSA-3072 signature. Any other length is refused before
            // any cryptographic work.
            if (signature == null || signature.Length != 384) throw new InvalidDataException("Die Signatur des Dokumentpakets ist ungültig.");
            byte[] prefix = Encoding.UTF8.GetBytes(Format + "\n");
            byte[] signed = new byte[prefix.Length + manifest.Length];
            Buffer.BlockCopy(prefix, 0, signed, 0, prefix.Length);
            Buffer.BlockCopy(manifest, 0, signed, prefix.Length, manifest.Length);
            // The public key from W2103CatalogExchange is imported into a provider that does not
            // persist it. VerifyData hashes the prefixed index with SHA-256, and a
            // CryptographicException counts as an invalid signature.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(W2103CatalogExchange.Modulus), Exponent = Convert.FromBase64String(W2103CatalogExchange.Exponent) });
                bool valid;
                try { valid = rsa.VerifyData(signed, CryptoConfig.MapNameToOID("SHA256"), signature); }
                catch (CryptographicException) { valid = false; }
                if (!valid) throw new InvalidDataException("Die Signatur des Dokumentpakets ist ungültig.");
            }
            // The index is decoded as strict UTF-8. A JSON value that is not an object gives null
            // and is refused as an unknown format. Format and FormatVersion are compared after
            // trimming.
            Dictionary<string, object> index = new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(manifest)) as Dictionary<string, object>;
            if (index == null || Text(index, "Format") != Format || Text(index, "FormatVersion") != "1.0") throw new InvalidDataException("Der Dokumentindex hat ein unbekanntes Format.");
            W6328DocumentCatalog catalog = new W6328DocumentCatalog { ManifestBytes = manifest, SignatureBytes = signature, ManifestSha256 = Sha256(manifest) };
            // A missing Revision becomes 0, which the check below rejects.
            catalog.Revision = Convert.ToInt64(index.ContainsKey("Revision") ? index["Revision"] : 0, System.Globalization.CultureInfo.InvariantCulture);
            Version minimum;
            // A missing or unparsable value leaves MinimumInternalVersion at the catalog's
            // default.
            if (Version.TryParse(Text(index, "MinimumInternalVersion"), out minimum)) catalog.MinimumInternalVersion = minimum;
            object[] documents = index.ContainsKey("Documents") ? index["Documents"] as object[] : null;
            if (catalog.Revision <= 0 || documents == null || documents.Length == 0) throw new InvalidDataException("Dokumentpaket unvollständig.");
            // The trailing separator makes the prefix test exact. For example, a root of
            // "C:\W\DOKUMENTE" gives "C:\W\DOKUMENTE\", so a path resolving to
            // "C:\W\DOKUMENTE.alt\x.pdf" fails.
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // OfType skips entries that are not JSON objects. The count check after the loop then
            // rejects the index.
            foreach (Dictionary<string, object> item in documents.OfType<Dictionary<string, object>>())
            {
                W6328DocumentDescriptor d = new W6328DocumentDescriptor { LanguageCode = Text(item, "LanguageCode").ToUpperInvariant(), Role = Text(item, "Role").ToUpperInvariant(), RelativePath = Text(item, "RelativePath").Replace('\\', '/'), Sha256 = Text(item, "Sha256").ToLowerInvariant() };
                d.Size = Convert.ToInt64(item.ContainsKey("Size") ? item["Size"] : 0, System.Globalization.CultureInfo.InvariantCulture);
                d.Pages = Convert.ToInt32(item.ContainsKey("Pages") ? item["Pages"] : 0, System.Globalization.CultureInfo.InvariantCulture);
                // GetFullPath collapses ".." and "." segments before the prefix test.
                d.FullPath = Path.GetFullPath(Path.Combine(root, d.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                // Paths must stay inside the document folder and must not name the index itself.
                if (d.RelativePath.Length == 0 || d.RelativePath.StartsWith("/") || d.RelativePath.Split('/').Contains("..") || !d.FullPath.StartsWith(fullRoot, StringComparison.Ordinal)
                    || d.RelativePath == ManifestName || d.RelativePath == SignatureName || d.Sha256.Length != 64 || d.Size <= 0 || d.Pages <= 0
                    || d.LanguageCode.Length != 2 || !Roles.Contains(d.Role) || catalog.Find(d.LanguageCode, d.Role) != null || catalog.Documents.Any(x => string.Equals(x.RelativePath, d.RelativePath, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Ungültiger Dokumenteintrag: " + d.RelativePath);
                // An entry reaching this line also has a 64-character hash, a positive size and
                // page count, a two-letter language and a listed role. No earlier entry shares its
                // language and role, or its path ignoring case.
                catalog.Documents.Add(d);
            }
            // Every element must have become a document, so a non-object entry makes the index
            // invalid.
            if (catalog.Documents.Count != documents.Length) throw new InvalidDataException("Dokumentpaket unvollständig.");
            return catalog;
        }

        /// <summary>
        /// Empty or missing roots are replaced directly, a valid signed root is replaced by the
        /// newer set, and any other content is inventoried and kept as a repair backup.
        /// </summary>
        private static W6330DocumentRootState Classify()
        {
            W6330DocumentRootState state = new W6330DocumentRootState { Exists = Directory.Exists(Root) };
            // A folder that is missing or has no entries at all counts as empty and is replaced
            // directly.
            state.Empty = !state.Exists || !Directory.EnumerateFileSystemEntries(Root).Any();
            if (state.Empty) return state;
            // A folder that verifies completely is recorded as the signed predecessor. The listed
            // exceptions mean the content is something else and needs repair.
            try { state.SignedCatalog = LoadCatalog(Root, true); return state; }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException) { }
            // The repair inventory lists directories and then files, each sorted ordinally with
            // relative paths. The tree text uses lines such as "D sub" and "F sub/a.pdf 1234
            // <hash>", and its SHA-256 becomes TreeSha256 for the journal.
            state.Repair = true;
            W6330RepairSnapshot snapshot = new W6330RepairSnapshot();
            StringBuilder tree = new StringBuilder();
            foreach (string directory in Directory.GetDirectories(Root, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            { snapshot.Directories.Add(directory.Substring(Root.Length).TrimStart(Path.DirectorySeparatorChar)); tree.Append("D ").AppendLine(snapshot.Directories.Last()); }
            foreach (string path in Directory.GetFiles(Root, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                W6330RepairFile file = new W6330RepairFile { FullPath = path, RelativePath = path.Substring(Root.Length).TrimStart(Path.DirectorySeparatorChar), Size = new FileInfo(path).Length, Sha256 = Sha256(path) };
                snapshot.Files.Add(file); snapshot.TotalBytes += file.Size;
                tree.Append("F ").Append(file.RelativePath).Append(' ').Append(file.Size).Append(' ').AppendLine(file.Sha256);
            }
            snapshot.TreeSha256 = Sha256(Encoding.UTF8.GetBytes(tree.ToString()));
            state.RepairSnapshot = snapshot;
            return state;
        }

        private static W6330CommitResult Commit(string staging, W6330DocumentRootState state, string token)
        {
            W6330CommitResult result = new W6330CommitResult();
            // The old folder is parked beside Root under the same token as the staging folder.
            string previous = Root.TrimEnd(Path.DirectorySeparatorChar) + ".alt-" + token;
            // PreviousState is "empty", "repair" or "signed". PreviousHash is the tree hash for
            // repair, the index hash for signed, and "" for an empty folder.
            W6330TransactionJournal journal = new W6330TransactionJournal { Token = token, Phase = "prepared", PreviousState = state.Empty ? "empty" : (state.Repair ? "repair" : "signed"), PreviousHash = state.Repair ? state.RepairSnapshot.TreeSha256 : (state.SignedCatalog == null ? "" : state.SignedCatalog.ManifestSha256) };
            // The journal is written before any move, so a crash at any later point leaves a
            // record. Its phase then advances from prepared to moved-away to activated.
            WriteJournal(journal);
            // An existing folder is moved away even if it is empty.
            if (state.Exists) { Directory.Move(Root, previous); journal.Phase = "moved-away"; WriteJournal(journal); }
            try
            {
                // After the rename, the new folder is verified again in its final location before
                // the swap counts as done.
                Directory.Move(staging, Root);
                journal.Phase = "activated"; WriteJournal(journal);
                LoadCatalog(Root, true);
            }
            catch
            {
                // On failure, the new folder is moved back to staging, where Import's finally
                // block deletes it. The old folder returns if Root is free, the journal is removed
                // and the exception is rethrown for Import to report.
                try { if (Directory.Exists(Root)) Directory.Move(Root, staging); } catch { }
                if (Directory.Exists(previous) && !Directory.Exists(Root)) Directory.Move(previous, Root);
                DeleteJournal();
                throw;
            }
            if (state.Repair)
            {
                // The rejected tree stays as a backup; it is only accepted as one when its content
                // still matches the inventory taken before the swap.
                result.Repaired = true;
                result.RepairBackupPath = previous;
                // CleanupComplete is true only when the backup holds the inventoried number of
                // files and each file still has its inventoried hash. In the other branch only a
                // failed delete sets it to false.
                try { result.CleanupComplete = Directory.GetFiles(previous, "*", SearchOption.AllDirectories).Length == state.RepairSnapshot.Files.Count && state.RepairSnapshot.Files.All(f => Sha256(Path.Combine(previous, f.RelativePath)) == f.Sha256); }
                catch { result.CleanupComplete = false; }
            }
            else if (Directory.Exists(previous))
            {
                try { Directory.Delete(previous, true); } catch { result.CleanupComplete = false; }
            }
            // The journal is removed only once the swap has been verified and the old folder
            // handled.
            DeleteJournal();
            return result;
        }

        /// <summary>
        /// After an interruption between moving the old root away and activating the new one, the
        /// old root is put back; an activated root is kept.
        /// </summary>
        private static void RecoverInterruptedCommit()
        {
            // With no journal there is nothing to recover.
            if (!File.Exists(JournalPath)) return;
            string[] lines = File.ReadAllLines(JournalPath, Encoding.UTF8);
            // A journal of fewer than four lines has no token. It is deleted without moving or
            // removing any folder.
            W6330TransactionJournal journal = new W6330TransactionJournal { Legacy = lines.Length < 4 };
            if (!journal.Legacy) { journal.Token = lines[0]; journal.Phase = lines[1]; journal.PreviousState = lines[2]; journal.PreviousHash = lines[3]; }
            string previous = Root.TrimEnd(Path.DirectorySeparatorChar) + ".alt-" + journal.Token;
            // The old folder is restored only when the record stopped at moved-away, Root is
            // absent and the backup exists. In the prepared and activated phases the folders stay
            // as found, so an activated new folder is kept.
            if (!journal.Legacy && journal.Phase == "moved-away" && !Directory.Exists(Root) && Directory.Exists(previous)) Directory.Move(previous, Root);
            string staging = Root.TrimEnd(Path.DirectorySeparatorChar) + ".neu-" + journal.Token;
            // A leftover staging folder of the recorded import is removed. A delete failure is
            // ignored so that the journal still gets removed.
            if (!journal.Legacy && Directory.Exists(staging)) { try { Directory.Delete(staging, true); } catch { } }
            DeleteJournal();
        }

        private static void WriteJournal(W6330TransactionJournal journal)
        {
            string temp = JournalPath + ".tmp";
            // The four lines are written in the order that RecoverInterruptedCommit reads them:
            // Token, Phase, PreviousState, PreviousHash.
            File.WriteAllLines(temp, new[] { journal.Token, journal.Phase, journal.PreviousState, journal.PreviousHash }, Encoding.UTF8);
            if (File.Exists(JournalPath)) File.Delete(JournalPath);
            File.Move(temp, JournalPath);
        }

        /// <summary>
        /// Errors are ignored, so a locked journal does not fail an otherwise finished operation.
        /// </summary>
        private static void DeleteJournal() { try { if (File.Exists(JournalPath)) File.Delete(JournalPath); } catch { } }

        private static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            // A missing key or a null value gives "". Numbers and other values are converted with
            // invariant culture and trimmed, so a numeric FormatVersion of 1.0 would read as "1"
            // and fail the comparison with "1.0".
            return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim() : "";
        }

        private static string Sha256(string path) { using (FileStream file = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(file)); }
        private static string Sha256(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
        /// <summary>
        /// Lower-case hex matches the lower-cased index hashes, so the ordinal != comparisons in
        /// LoadCatalog and Commit work.
        /// </summary>
        private static string Hex(byte[] hash) { StringBuilder hex = new StringBuilder(hash.Length * 2); foreach (byte b in hash) hex.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)); return hex.ToString(); }
    }
}
